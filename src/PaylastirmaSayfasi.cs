/*
 * Builds the page that splits an electricity bill among members. It loads up to 40 non-cancelled
 * bills, newest period first, and picks one from the page context. It then asks
 * Snp.PaylastirmaHesapla for a distribution under the requested key. The result feeds a summary
 * grid, a per-band table and a per-member table, and the same sorted share list drives the Excel
 * export. Changing either combo box writes a parameter into the page context and calls Yenile, so
 * each interaction rebuilds the whole page. Save, finalize and undo actions depend on the bill's
 * state and the user's rights.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using CY.Arayuz;
using CY.Veri;

namespace SuNobetiPro;

/// <summary>Elektrik faturasının ortaklara dağıtımı: anahtar seçilip önizlenir,
/// kesinleşince şeffaf cetvel oluşur, yazdırılabilir.</summary>
public static class PaylastirmaSayfasi
{
    /// <summary>
    /// Returns one of three views: an empty-state view when there are no bills, an error view when
    /// the calculation throws Hata or yields null, or the full page with actions.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var faturalar = app.Listele("elektrik_fatura",
            new Kosul { ["paylastirma_durumu !="] = "iptal" }, "donem_bitis DESC", 40);
        // With no bills only a message is shown. The "add bill" button is passed only with write
        // permission on elektrik_fatura, otherwise null.
        if (faturalar.Count == 0)
            return Ui.Bos("Henüz elektrik faturası girilmedi.", "simsek",
                app.Kimlik.Izin("elektrik_fatura", "yaz")
                    ? Ui.Buton("Fatura gir", "ana", "ekle",
                        () => Gezgin.YeniKayit("elektrik_fatura")) : null);

        // The "fatura" parameter is used only when it is numeric; otherwise the id stays 0 and the
        // fallbacks below decide.
        var faturaId = Cevir.SayisalMi(b.Al("fatura") ?? "") ? Cevir.Tam(b.Al("fatura")) : 0;
        // When the page is opened from an elektrik_fatura record and no bill parameter was given,
        // that record's id is used.
        if (faturaId == 0 && b.Varlik == "elektrik_fatura" && b.Id.HasValue) faturaId = b.Id.Value;
        // Fallback order: the requested id, then the newest bill whose status is "bekliyor" or
        // "onizleme", then the newest bill. An id that is not among the 40 loaded bills is
        // silently replaced.
        var fatura = faturalar.FirstOrDefault(f => f.Id == faturaId)
            ?? faturalar.FirstOrDefault(f =>
                f.Metin("paylastirma_durumu") is "bekliyor" or "onizleme") ?? faturalar[0];

        var paylasildi = fatura.Metin("paylastirma_durumu") == "paylastirildi";
        // For an undistributed bill the key comes from the "anahtar" parameter only if it is a
        // known key name, else null. A distributed bill always uses its stored key, so the
        // parameter cannot change it.
        var istenen = !paylasildi
            ? (b.Al("anahtar") is { Length: > 0 } a && Snp.AnahtarAdlari.ContainsKey(a) ? a : null)
            : fatura.Metin("paylastirma_anahtari");
        Snp.PaylastirmaSonucu? sonuc = null;
        string hata = null;
        // Only Hata exceptions are caught and shown. Any other exception propagates out of Ciz.
        try { sonuc = Snp.PaylastirmaHesapla(app, fatura.Id, istenen); }
        catch (Hata ex) { hata = ex.Message; }

        // ---- denetimler
        var faturaSecim = Ui.Secim(null, faturalar.Select(f => new SecimOgesi(f.Id.ToString(Snp.Inv),
            f.Metin("fatura_no") + " · " + app.GorunumAdi("su_kaynagi", f.Tam("su_kaynagi_id"))
            + " · " + Tr.TarihBicim(f.Metin("donem_bitis"))
            + " · " + app.Goster("elektrik_fatura", "paylastirma_durumu", f["paylastirma_durumu"]))),
            fatura.Id.ToString(Snp.Inv), "Seçiniz…");
        faturaSecim.Width = 420;
        // Clearing all parameters before setting "fatura" drops the previously chosen key, so a
        // newly selected bill starts from its default key.
        faturaSecim.Degisti += (_, _) => { b.Parametreler.Clear(); b.Parametre("fatura", faturaSecim.SeciliDeger).Yenile(); };

        var anahtarSecim = Ui.Secim(null, Snp.AnahtarAdlari.Select(kv => new SecimOgesi(kv.Key, kv.Value)),
            sonuc?.IstenenAnahtar ?? istenen ?? "dilimli_saat");
        anahtarSecim.Width = 230;
        // Key choice is locked once the bill is distributed, matching istenen being read from the
        // stored key.
        anahtarSecim.IsEnabled = !paylasildi;
        anahtarSecim.Degisti += (_, _) => b.Parametre("anahtar", anahtarSecim.SeciliDeger).Yenile();

        var govde = Ui.Dikey(16, Ui.Kart(SnpArayuz.Satir(
            Ui.Yazi("Fatura"), faturaSecim, Ui.Yazi("Anahtar"), anahtarSecim)));

        if (paylasildi)
        {
            // Counts this bill's non-cancelled accruals for the success banner, passing the bill
            // id as a bound parameter.
            var tahakkukSayisi = app.Db.DegerTam("SELECT COUNT(*) FROM `tahakkuk`"
                + " WHERE `kaynak_fatura_id` = ? AND `durum` <> 'iptal'", fatura.Id);
            govde.Children.Add(Ui.Uyari(
                $"Bu fatura {Tr.TarihSaatBicim(fatura.Metin("paylastirma_tarihi"))} tarihinde {tahakkukSayisi} ortağa paylaştırıldı"
                + $" ({Snp.Etiket(Snp.AnahtarAdlari, fatura["paylastirma_anahtari"])}). Yeniden paylaştırılamaz;"
                + " tahsilat mahsubu yoksa geri alınabilir.", "basari"));
        }

        // The combo boxes and the distributed banner stay visible when the calculation fails. The
        // summary, tables and all actions are skipped.
        if (hata != null || sonuc == null)
        {
            govde.Children.Add(Ui.Uyari(hata ?? "Paylaştırma hesaplanamadı.", "hata"));
            return new SayfaIcerigi(govde) { AltBaslik = fatura.Metin("fatura_no") };
        }

        // ---- özet
        govde.Children.Add(Ui.DengeliIzgara(new[]
        {
            Ui.Istatistik("Fatura toplamı", Tr.ParaBicim(sonuc.ToplamTutar), "simsek", "mavi",
                Tr.SayiBicim(sonuc.DilimKwh.Sum(), 0) + " kWh"),
            Ui.Istatistik("Ortaklara dağıtılan", Tr.ParaBicim(sonuc.HedefTutar), "kullanicilar", "yesil",
                sonuc.Paylar.Count + " ortak · " + sonuc.KayitIdleri.Count + " kayıt"),
            Ui.Istatistik("Ek bedel oranı", Snp.Yuzde(sonuc.EkBedelOrani * 100, 2), "yuzde", "mor",
                "Dağıtım, vergi, reaktif, KDV"),
            Ui.Istatistik("Kayıp oranı", Snp.Yuzde(sonuc.KayipOrani * 100, 1), "damla",
                sonuc.KayipOrani * 100 > app.SektorAyarOndalik("kayip_uyari_orani", 15) ? "kirmizi" : "turkuaz",
                sonuc.KooperatifGideri > 0 ? "Kooperatife kalan " + Tr.ParaBicim(sonuc.KooperatifGideri)
                    : sonuc.KayipDagitimi == "oransal" ? "Ortaklara oransal" : null)
        }, 4));

        // Each warning from the calculation becomes its own banner below the summary.
        foreach (var uyari in sonuc.Uyarilar)
            govde.Children.Add(Ui.Uyari(uyari, "uyari"));

        // ---- dilimler
        var dilimler = Enumerable.Range(0, 3).Select(z =>
        {
            var kwh = sonuc.DilimKwh[z];
            // Under "dilimli_saat" band hours come straight from the calculation. Under other keys
            // bands 0, 1 and 2 are rebuilt by summing each member's Gunduz, Puant and Gece.
            // Example: members with 3 and 5 daytime hours give 8 in row 0.
            var saat = sonuc.Anahtar == "dilimli_saat" ? sonuc.DilimSaat[z]
                : z == 0 ? sonuc.Paylar.Sum(p => p.Gunduz)
                : z == 1 ? sonuc.Paylar.Sum(p => p.Puant) : sonuc.Paylar.Sum(p => p.Gece);
            return new object[] { Snp.DilimAdlari[z], Tr.SayiBicim(kwh, 0),
                Tr.ParaBicim(sonuc.DilimBedeli[z]), Snp.Saatlik(saat) };
        }).ToList();
        // The footer's hour total sums each member's Saat rather than the rows above it. The
        // subtitle mentions the kuruş adjustment only when KurusFarki is nonzero.
        govde.Children.Add(Ui.Kart(Ui.Tablo(new TabloSutunu[] { "Dilim", "kWh:sag", "Enerji bedeli:sag", "Sulama saati:sag" },
            dilimler, new object[] { "Toplam", Tr.SayiBicim(sonuc.DilimKwh.Sum(), 0), Tr.ParaBicim(sonuc.EnerjiBedeli),
                Snp.Saatlik(sonuc.Paylar.Sum(p => p.Saat)) }), "Dilim bedelleri",
            altBaslik: "Anahtar: " + Snp.Etiket(Snp.AnahtarAdlari, sonuc.Anahtar)
                + (sonuc.KurusFarki != 0 ? $" · kuruş düzeltmesi {Tr.ParaBicim(sonuc.KurusFarki)} en büyük paya eklendi" : "")));

        // Rows are sorted by total, descending. The row click handler indexes this same list, so
        // the table order and paylar must stay aligned.
        var paylar = sonuc.Paylar.OrderByDescending(p => p.Toplam).ToList();
        TabloSutunu[] sutunlar =
        {
            "Ortak", new("Köy", false), new("Gündüz", true), new("Puant", true),
            new("Gece", true), new("m³", true), new("Pay", true),
            new("Yönetim", true), new("Toplam", true)
        };
        // The footer's share column uses sonuc.PayToplami, while every other column is summed from
        // the rows.
        govde.Children.Add(Ui.Kart(Ui.Tablo(sutunlar,
            paylar.Select(p => new object[] { p.Ad, p.Koy, Snp.Saatlik(p.Gunduz), Snp.Saatlik(p.Puant),
                Snp.Saatlik(p.Gece), Snp.M3(p.M3), Tr.ParaBicim(p.Pay), Tr.ParaBicim(p.YonetimPayi),
                Tr.ParaBicim(p.Toplam) }),
            new object[] { "Toplam", "", Snp.Saatlik(paylar.Sum(p => p.Gunduz)), Snp.Saatlik(paylar.Sum(p => p.Puant)),
                Snp.Saatlik(paylar.Sum(p => p.Gece)), Snp.M3(paylar.Sum(p => p.M3)), Tr.ParaBicim(sonuc.PayToplami),
                Tr.ParaBicim(paylar.Sum(p => p.YonetimPayi)), Tr.ParaBicim(paylar.Sum(p => p.Toplam)) },
            i => Gezgin.Ac("ortak", paylar[i].OrtakId), "Kayıt bulunamadı.", true, null, true),
            "Ortak payları (şeffaf döküm)", altBaslik: $"Yönetim gideri %{Tr.SayiKisa(sonuc.YonetimOrani, 2)} ayrı kalem olarak tahakkuk eder."));

        var sf = new SayfaIcerigi(govde) { AltBaslik = fatura.Metin("fatura_no") + " · "
            + Tr.TarihBicim(fatura.Metin("donem_baslangic")) + " – " + Tr.TarihBicim(fatura.Metin("donem_bitis")) };
        // The export writes raw numbers instead of formatted text. It adds total hours and kWh,
        // which the on-screen table does not show.
        sf.Aksiyonlar.Add(Ui.Buton("Excel", "hayalet", "excel", () =>
            DisaAktar.Tablo(app, "elektrik-paylastirma-" + fatura.Metin("fatura_no"), "Paylaştırma",
                new[] { "Ortak", "Köy", "Gündüz saat", "Puant saat", "Gece saat", "Toplam saat", "m³", "kWh",
                    "Pay", "Yönetim gideri", "Toplam" },
                paylar.Select(p => new object[] { p.Ad, p.Koy,
                    p.Gunduz, p.Puant, p.Gece, p.Saat, p.M3, p.Kwh, p.Pay, p.YonetimPayi, p.Toplam }))));
        // For an undistributed bill, printing first marks it as previewed, so the printed schedule
        // and the bill status stay in step.
        sf.Aksiyonlar.Add(Ui.Buton("Cetvel (PDF)", "ikincil", "yazdir", () =>
        { if (!paylasildi) Snp.PaylastirmaOnizlendi(app, fatura.Id); Gezgin.Yazdir("elektrik_fatura", fatura.Id, "paylastirma-cetveli"); }));
        // Saving the preview needs write permission. Finalize and undo need Snp.Yonetici instead,
        // and each appears only in its matching state.
        if (!paylasildi && app.Kimlik.Izin("elektrik_fatura", "yaz"))
            sf.Aksiyonlar.Add(Ui.Buton("Önizlemeyi kaydet", "ikincil", "kaydet", () =>
            { Snp.PaylastirmaOnizlendi(app, fatura.Id); KayitIslemleri.Duyur("elektrik_fatura", fatura.Id);
                Gezgin.Bildir("bilgi", "Fatura \"önizlendi\" olarak işaretlendi; kesinleştirme yönetici onayındadır."); b.Yenile(); }));
        if (!paylasildi && Snp.Yonetici(app))
            sf.Aksiyonlar.Add(Ui.Buton("Kesinleştir", "ana", "onay", () =>
            {
                // The confirmed total adds the management shares to HedefTutar, because management
                // cost accrues as a separate item. Example: a 1,000 target plus 50 of management
                // shares is shown as 1,050.
                if (!Ileti.Sor($"{sonuc.Paylar.Count} ortak için toplam {Tr.ParaBicim(sonuc.HedefTutar + sonuc.Paylar.Sum(p => p.YonetimPayi))}"
                    + " elektrik payı tahakkuk edilecek. Onaylıyor musunuz?", "Paylaştırmayı kesinleştir", "Kesinleştir", "Vazgeç")) return;
                // Finalizes with the resolved requested key, not the raw URL value; finalising falls
                // back from it the same way this preview did.
                // Refresh and notifications run only when Dene reports success.
                if (KayitIslemleri.Dene(app, () => Snp.PaylastirmaKesinlestir(app, fatura.Id, sonuc.IstenenAnahtar)))
                { KayitIslemleri.Duyur("elektrik_fatura", fatura.Id); KayitIslemleri.Duyur("tahakkuk", 0);
                    Gezgin.Bildir("basari", "Paylaştırma kesinleşti; elektrik payı tahakkukları oluşturuldu."); b.Yenile(); }
            }));
        if (paylasildi && Snp.Yonetici(app))
            sf.Aksiyonlar.Add(Ui.Buton("Geri al", "tehlike", "geri", () =>
            {
                // Undo asks for confirmation first. On success the bill and accruals (id 0) are
                // announced so other views refresh.
                if (!Ileti.Sor("Bağlı elektrik payı tahakkukları iptal edilecek ve kayıtlar serbest kalacak. Devam edilsin mi?",
                    "Paylaştırmayı geri al", "Geri al", "Vazgeç")) return;
                if (KayitIslemleri.Dene(app, () => Snp.PaylastirmaGeriAl(app, fatura.Id)))
                { KayitIslemleri.Duyur("elektrik_fatura", fatura.Id); KayitIslemleri.Duyur("tahakkuk", 0); b.Yenile(); }
            }));
        // Actions are attached to the page in order: export, print, then the state-dependent
        // buttons.
        return sf;
    }
}
