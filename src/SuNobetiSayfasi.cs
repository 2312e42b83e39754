/*
 * Builds the water-rotation page for one water source, either as a suggestion screen or as the
 * view of a stored plan. Ciz first tries to resolve a plan id from the "plan" parameter or the
 * page's own record and hands it to PlanGoster. Otherwise it shows pickers for source, season,
 * start day and day count, lists open plans, and computes a suggested order when "oneri" is "1".
 * Every control works by rewriting the SayfaBaglami parameters and calling Yenile, so the whole
 * page is rebuilt from those parameters. PlanGoster edits start times, reorders and saves rows,
 * changes plan status through DurumDugmesi, and sends notices by WhatsApp or the SMS queue.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SuNobetiPro;

/// <summary>Su kaynağı nöbet sıralaması: otomatik öneri → düzenleme → kaydet → yayınla → bildirim.</summary>
public static class SuNobetiSayfasi
{
    /// <summary>
    /// Returns the stored plan view when a plan resolves, otherwise the suggestion screen; state
    /// lives only in b's parameters between renders.
    /// </summary>
    public static object? Ciz(Uygulama app, SayfaBaglami b)
    {
        // Write permission gates adding sources, saving drafts and every editing or status button
        // further down.
        var yaz = app.Kimlik.Izin("sulama_plani", "yaz");
        // The "plan" parameter counts only when it is numeric; anything else leaves 0.
        long plan = b.Al("plan") is { } pt && Cevir.SayisalMi(pt) ? Cevir.Tam(b.Al("plan")) : 0;
        // When the page is opened on a sulama_plani record, its id is used as the plan.
        if (plan == 0 && b.Varlik == "sulama_plani" && b.Id is { } pid) plan = pid;
        var kayit = plan > 0 ? app.Bul("sulama_plani", plan) : null;
        // An id that finds no record falls through to the suggestion screen rather than failing.
        if (kayit != null) return PlanGoster(app, b, kayit, yaz);

        // Non-bekci users see every source whose status is not "kapali"; when Snp.Bekci is true
        // the list is filtered on sorumlu_bekci instead.
        var kaynaklar = app.Listele("su_kaynagi",
            !Snp.Bekci(app) ? new Kosul { ["durum !="] = "kapali" } : new Kosul { ["sorumlu_bekci"] = ":kullanici" },
            "kaynak_kodu ASC");
        // The add button appears only with write permission; without it the empty state has no
        // action.
        if (kaynaklar.Count == 0)
            return Ui.Bos("Önce su kaynağı tanımlayın.", "damla",
                yaz ? Ui.Buton("Kaynak ekle", "ana", "ekle", () => Gezgin.YeniKayit("su_kaynagi")) : null);

        long kaynakId = b.Al("kaynak") is { } kt && Cevir.SayisalMi(kt) ? Cevir.Tam(b.Al("kaynak")) : 0;
        if (kaynakId == 0 && b.Varlik == "su_kaynagi" && b.Id is { } kid) kaynakId = kid;
        // A missing id, or an id not in the filtered list, falls back to the first source by code,
        // so a parameter cannot pick a source outside the filter.
        var kaynak = kaynaklar.FirstOrDefault(k => k.Id == kaynakId) ?? kaynaklar[0];
        var sezonlar = app.Listele("sezon", null, "baslangic DESC");
        if (sezonlar.Count == 0) return Ui.Bos("Önce sulama sezonu tanımlayın.", "gunes");
        // Season order is the numeric "sezon" parameter, then the active season, then the newest
        // one (the list is sorted by start, descending).
        long sezonId = b.Al("sezon") is { } st && Cevir.SayisalMi(st) ? Cevir.Tam(b.Al("sezon"))
            : Snp.AktifSezon(app)?.Id ?? sezonlar[0].Id;
        // An id that matches no listed season also falls back to the newest.
        var sezon = sezonlar.FirstOrDefault(s => s.Id == sezonId) ?? sezonlar[0];

        var basGun = Cevir.Tarih(b.Al("bas")) ?? Saat.Bugun;
        // Day count defaults to 7 and is clamped to 1..21; for example "gun=30" gives 21 and
        // "gun=0" gives 1.
        int gunSayisi = (int)Math.Clamp(b.Al("gun") is { } g && Cevir.SayisalMi(g) ? Cevir.Tam(g) : 7, 1, 21);
        var dilim = Snp.SezonDilimleri(sezon);
        // The period starts on the chosen day plus the season's daytime offset and runs whole
        // days, so 3 days from the 10th ends on the 13th at the same offset.
        var donemBas = basGun.Date + dilim.Gunduz;
        var donemBit = donemBas.AddDays(gunSayisi);

        // Values are invariant-culture ids, so they read back through the same numeric parsing on
        // the next render.
        var kaynakSecim = Ui.Secim(null, kaynaklar.Select(k => new SecimOgesi(k.Id.ToString(Snp.Inv),
            k.Metin("kaynak_kodu") + " · " + k.Metin("ad"))), kaynak.Id.ToString(Snp.Inv));
        kaynakSecim.Width = 260;
        var sezonSecim = Ui.Secim(null, sezonlar.Select(s => new SecimOgesi(s.Id.ToString(Snp.Inv),
            s.Metin("sezon_kodu") + " sezonu")), sezon.Id.ToString(Snp.Inv));
        sezonSecim.Width = 150;
        var basGirdi = Ui.Tarih(null, basGun);
        basGirdi.Width = 150;
        var gunGirdi = Ui.Sayi(null, gunSayisi, 0, "gün");
        gunGirdi.Width = 110;

        // Clears all parameters first so a stale "plan" or "oneri" cannot survive; only the button
        // passes true, so only it computes a suggestion.
        void Al(bool oneri)
        {
            b.Parametreler.Clear();
            b.Parametreler["kaynak"] = kaynakSecim.SeciliDeger;
            b.Parametreler["sezon"] = sezonSecim.SeciliDeger;
            // Date and day inputs have no change handler; their values are read only when Al runs.
            b.Parametreler["bas"] = (basGirdi.Deger ?? basGun).ToString("yyyy-MM-dd", Snp.Inv);
            b.Parametreler["gun"] = ((int)(gunGirdi.Deger ?? gunSayisi)).ToString(Snp.Inv);
            if (oneri) b.Parametreler["oneri"] = "1";
            b.Yenile();
        }
        // Changing source or season re-renders without "oneri", which hides any suggestion on
        // screen.
        kaynakSecim.Degisti += (_, _) => Al(false);
        sezonSecim.Degisti += (_, _) => Al(false);

        var satir = SnpArayuz.Satir(Ui.Yazi("Kaynak", false, 13, true), kaynakSecim, sezonSecim, Ui.Yazi("Başlangıç", false, 13, true),
            basGirdi, gunGirdi, Ui.Buton("Öneri oluştur", "ana", "takvim", () => Al(true)));
        var ust = Ui.Dikey(16, Ui.Kart(satir, null, null,
            "Sulama aralığı dolan parseller önce gece dilimine, sonra gündüze yerleştirilir; " +
            "eşzamanlı hidrant debisi kaynak debisini aşamaz."));

        // At most 6 plans that are not "kapandi", newest period first.
        var planlar = app.Listele("sulama_plani", new Kosul { ["su_kaynagi_id"] = kaynak.Id, ["durum !="] = "kapandi" },
            "donem_baslangic DESC", 6);
        if (planlar.Count > 0)
            ust.Children.Add(Ui.Kart(Ui.Tablo(["Plan", "Dönem", "Saat:sag", "Gece:sag", "Durum"],
                planlar.Select(p => (object[])
                [
                    p.Metin("plan_no"),
                    Tr.TarihSaatBicim(p.Metin("donem_baslangic")) + " – " + Tr.TarihSaatBicim(p.Metin("donem_bitis")),
                    Snp.Saatlik(p.Ondalik("planlanan_toplam_saat")), Snp.Yuzde(p.Ondalik("gece_orani"), 0),
                    Ui.SecimRozeti(app, "sulama_plani", "durum", p["durum"])
                ]), null,
                i => b.Parametre("plan", planlar[i].Id).Yenile(),
                "Kayıt bulunamadı."),
                "Açık planlar · " + kaynak.Metin("kaynak_kodu")));

        // The suggestion is computed only when the request carried "oneri" = "1".
        if (b.Al("oneri") != "1")
            ust.Children.Add(Ui.Kart(Ui.Bos("Dönemi seçip \"Öneri oluştur\" düğmesine basın.", "takvim")));
        else
        {
            // YaptirimTara is called before OtomatikSirala on every suggestion.
            Snp.YaptirimTara(app);
            var oneri = Snp.OtomatikSirala(app, kaynak.Id, sezon.Id, donemBas, donemBit);
            foreach (var uyari in oneri.Uyarilar) ust.Children.Add(Ui.Uyari(uyari, "uyari"));
            // Night share is gece / sure × 100, guarded against zero; 10 h in total with 4 h at
            // night shows 40 %.
            decimal sure = oneri.Satirlar.Sum(s => s.Sure), gece = oneri.Satirlar.Sum(s => s.GeceSaat);
            ust.Children.Add(Ui.DengeliIzgara([
                Ui.Istatistik("Sıraya alınan", oneri.Satirlar.Count.ToString(Snp.Inv), "takvim", "mavi", Snp.Saatlik(sure)),
                Ui.Istatistik("Gece dilimi", sure > 0 ? Snp.Yuzde(gece / sure * 100, 0) : "—", "ay", "mor", Snp.Saatlik(gece)),
                Ui.Istatistik("Gerekli hacim", Snp.M3(oneri.Satirlar.Sum(s => s.Hacim)), "damla", "turkuaz"),
                Ui.Istatistik("Borç nedeniyle bekletilen", oneri.Bekletilen.Count.ToString(Snp.Inv), "uyari",
                    oneri.Bekletilen.Count > 0 ? "kirmizi" : "gri")]));

            var eylem = new List<UIElement>();
            // Saving is offered only with write permission and when at least one row was either
            // placed or held back.
            if (yaz && oneri.Satirlar.Count + oneri.Bekletilen.Count > 0)
                eylem.Add(Ui.Buton("Taslak plan olarak kaydet", "ana", "kaydet",
                    () =>
                    {
                        // yeni is set inside the Dene callback and read only after Dene reports
                        // success.
                        long yeni = 0;
                        if (KayitIslemleri.Dene(app, () =>
                            yeni = Snp.PlanKaydet(app, kaynak.Id, sezon.Id, donemBas, donemBit, oneri)))
                        {
                            KayitIslemleri.Duyur("sulama_plani");
                            Gezgin.Bildir("basari", "Taslak plan kaydedildi.");
                            // Clearing before setting "plan" drops "oneri", so the reload opens
                            // the new draft in PlanGoster.
                            b.Parametreler.Clear();
                            b.Parametre("plan", yeni).Yenile();
                        }
                    }));

            // A non-null result from PlanDenetle is shown by SatirTablosu as an error banner above
            // the rows.
            var denetim = Snp.PlanDenetle(app, kaynak, oneri.Satirlar, dilim);
            ust.Children.Add(Ui.Kart(SatirTablosu(app, oneri.Satirlar, denetim),
                "Önerilen sıra", null,
                Tr.TarihSaatBicim(Snp.TarihSaatMetni(donemBas)) + " – " + Tr.TarihSaatBicim(Snp.TarihSaatMetni(donemBit))));

            if (oneri.Bekletilen.Count > 0)
                ust.Children.Add(Ui.Kart(BekletilenTablosu(app, oneri.Bekletilen), "Borç nedeniyle bekletilenler"));
            // Only the first 12 unplaced parcels are listed.
            if (oneri.Yerlesmeyen.Count > 0)
                ust.Children.Add(Ui.Uyari(string.Join("\n", oneri.Yerlesmeyen.Take(12)),
                    "bilgi", "Sıraya alınamayan parseller"));

            // The save action is attached only here; the idle branch below returns without
            // actions.
            var icerik = new SayfaIcerigi(ust, null)
            {
                AltBaslik = kaynak.Metin("kaynak_kodu") + " · " + kaynak.Metin("ad") + " · öneri"
            };
            icerik.Aksiyonlar.AddRange(eylem);
            return icerik;
        }
        return new SayfaIcerigi(ust, null)
        { AltBaslik = kaynak.Metin("kaynak_kodu") + " · " + kaynak.Metin("ad") };
    }

    /// <summary>Çakışan satırlar kırmızıyla işaretlenir.</summary>
    private static UIElement SatirTablosu(Uygulama app, IReadOnlyList<Snp.PlanSatiri> satirlar, string? hata,
        Func<int, UIElement?>? ek = null)
    {
        // Overlap indexes are computed once and used by the row-style callback to paint those rows
        // red.
        var cakisan = CakisanSatirlar(satirlar);
        var sutunlar = new List<TabloSutunu>
        {
            new("Başlangıç", false, "Auto", 0, false),
            new("Bitiş", false, "Auto", 0, false),
            "Ortak", "Parsel",
            new("Hidrant", false, "Auto", 0, false),
            new("Süre", true, "Auto", 0, false),
            new("Gece", true, "Auto", 0, false),
            new("Durum", false, "Auto", 0, false)
        };
        // With ek an untitled extra column is added and ek(i) is called with each row's index in
        // satirlar, so ek must index the same list.
        if (ek != null) sutunlar.Add(new TabloSutunu("", false, "Auto", 0, false));
        var tablo = Ui.Tablo(sutunlar, satirlar.Select((s, i) =>
        {
            var satir = new List<object?>
            {
                s.Baslangic.ToString("dd.MM HH:mm", Snp.Inv), s.Bitis.ToString("dd.MM HH:mm", Snp.Inv),
                s.OrtakAdi, Ui.IkiSatir(s.ParselAdi, s.UrunAdi + " · " + Snp.Da(s.Dekar)),
                s.HidrantNo, Snp.Saatlik(s.Sure), Snp.Saatlik(s.GeceSaat),
                Ui.SecimRozeti(app, "sulama_plani_kalem", "durum", s.Durum)
            };
            if (ek != null) satir.Add(ek(i));
            return satir;
        }), null, null, "Dönemde sulama aralığı dolan parsel yok.", true,
            i => cakisan.Contains(i) ? "kirmizi" : null, true);
        // With an error, the banner is stacked above the table; otherwise the table is returned
        // alone.
        return hata == null ? tablo : Ui.Dikey(10, Ui.Uyari(hata, "hata"), tablo);
    }

    /// <summary>Aynı hidranta bindirilmiş (süresi çakışan) satırlar.</summary>
    private static HashSet<int> CakisanSatirlar(IReadOnlyList<Snp.PlanSatiri> s)
    {
        // Checks every pair of rows, quadratic in the row count.
        var kume = new HashSet<int>();
        for (int a = 0; a < s.Count; a++)
            for (int c = a + 1; c < s.Count; c++)
                if (s[a].Planli && s[c].Planli && s[a].HidrantId == s[c].HidrantId
                    && s[a].Baslangic < s[c].Bitis && s[c].Baslangic < s[a].Bitis)
                { kume.Add(a); kume.Add(c); }
        return kume;
    }

    /// <summary>Satır bildirimi: WhatsApp bağlantısıyla sıra saatini gönderir ve olayı bildirim kaydına yazar.</summary>
    private static UIElement? BildirimDugmesi(Uygulama app, Kayit plan, Snp.PlanSatiri s)
    {
        // Returns null, leaving the cell empty, unless the plan is published and the row is still
        // "planlandi".
        if (plan.Metin("durum") != "yayinlandi" || s.Durum != "planlandi") return null;
        // The phone number is read from the database for each row on every render.
        string tel = app.Db.DegerMetin("SELECT `telefon` FROM `ortak` WHERE `id` = ?", s.OrtakId);
        if (!Snp.CepTelefonu(tel))
            return Ui.Yazi("Telefon yok", true, boyut: 13);
        return Ui.SimgeButon("whatsapp", "WhatsApp ile sıra saatini gönder", () =>
        {
            // The message is built at click time, not when the table is drawn.
            string metin = Snp.SiraMesaji(app, s);
            Ileti.Baglanti(Snp.WhatsAppAdresi(tel, metin));
            // The log write runs after the link is opened, and inside Dene, so a failed write does
            // not stop the link from opening.
            KayitIslemleri.Dene(app, () => app.Kaydet("bildirim_kaydi", new Kayit
            {
                ["kanal"] = "whatsapp", ["tur"] = "sira", ["ortak_id"] = s.OrtakId, ["telefon"] = tel,
                ["plan_kalem_id"] = s.Id, ["mesaj"] = metin, ["durum"] = "whatsapp_acildi"
            }, null, null, KaydetSecenek.SessizSecenek));
        });
    }

    /// <summary>Planlanan satırların sıra mesajlarını bildirim kuyruğuna bekleyen SMS olarak yazar.</summary>
    private static void SmsKuyrugu(Uygulama app, SayfaBaglami b, Kayit plan, List<Snp.PlanSatiri> satirlar)
    {
        int yazan = 0;
        var atlanan = new List<string>();
        // Only "planlandi" rows are queued; rows whose item already has bildirim_gonderildi = 1
        // are skipped.
        foreach (var s in satirlar.Where(s => s.Durum == "planlandi"))
        {
            if (app.Db.DegerTam("SELECT `bildirim_gonderildi` FROM `sulama_plani_kalem` WHERE `id` = ?", s.Id) == 1)
                continue;
            // A Hata on one row is collected and the loop goes on with the rest; only the first
            // such message is shown.
            try
            {
                app.Kaydet("bildirim_kaydi", new Kayit
                {
                    ["kanal"] = "sms", ["tur"] = "sira", ["ortak_id"] = s.OrtakId,
                    ["plan_kalem_id"] = s.Id, ["mesaj"] = Snp.SiraMesaji(app, s)
                }, null, null, KaydetSecenek.SessizSecenek);
                yazan++;
            }
            catch (Hata h) { atlanan.Add(h.Message); }
        }
        // The notice is a warning when nothing was written, and a success otherwise.
        Gezgin.Bildir(yazan > 0 ? "basari" : "uyari",
            yazan + " sıra mesajı SMS kuyruğuna eklendi." +
            (atlanan.Count > 0 ? " Atlanan: " + atlanan.Count + " (" + atlanan[0] + ")" : "") +
            " Gönderim dosyasını Tahsilat ve borç masası › Borç listesinden alın.");
        KayitIslemleri.Duyur("bildirim_kaydi");
        b.Yenile();
    }

    /// <summary>
    /// The Not column is shown only when Snp.ParaGorur is true; otherwise every row reads "Sıraya
    /// alınmaz".
    /// </summary>
    private static UIElement BekletilenTablosu(Uygulama app, IEnumerable<Snp.PlanSatiri> bekletilenler) => Ui.Tablo(
        ["Ortak", "Parsel", "Gereken süre:sag", "Not"],
        bekletilenler.Select(s => (object[])[s.OrtakAdi, s.ParselAdi, Snp.Saatlik(s.Sure),
            Snp.ParaGorur(app) ? s.Not : "Sıraya alınmaz"]),
        bosMetin: "Kayıt bulunamadı.");

    private static object PlanGoster(Uygulama app, SayfaBaglami b, Kayit plan, bool yaz)
    {
        var kaynak = app.Bul("su_kaynagi", plan.Tam("su_kaynagi_id"));
        // Time slices are looked up by the day of the plan's period start, not by its season.
        var dilim = Snp.DilimleriBul(app, Snp.Gun(plan.Metin("donem_baslangic")));
        // Rows come from the stored items and are sorted by start time.
        var satirlar = app.Kalemler("sulama_plani", plan.Id)
            .Select(s => Snp.PlanSatiriOlustur(app, kaynak, s, dilim))
            .OrderBy(s => s.Baslangic).ToList();
        // Held-back rows stay out of planli, so they cannot be edited, moved or notified, and are
        // listed in their own table.
        var planli = satirlar.Where(s => s.Durum != "borc_nedeniyle_bekletildi").ToList();
        var bekletilen = satirlar.Where(s => s.Durum == "borc_nedeniyle_bekletildi").ToList();
        // Editing is allowed only with write permission while the plan is "taslak" or "onayli".
        bool duzenlenebilir = yaz && plan.Metin("durum") is "taslak" or "onayli";

        void Kaydet(IEnumerable<Snp.PlanSatiri> yeni)
        {
            // Held-back rows are merged back in, so saving never drops them; all rows are
            // re-sorted by start and renumbered from 1.
            var liste = yeni.Concat(bekletilen).OrderBy(s => s.Baslangic)
                .Select((s, i) => s.KalemKaydi(i + 1)).ToList();
            // The header Kayit is empty, so only the item list changes.
            if (KayitIslemleri.Dene(app, () =>
                app.Kaydet("sulama_plani", new Kayit(), plan.Id, liste)))
            {
                KayitIslemleri.Duyur("sulama_plani", plan.Id);
                Gezgin.Bildir("basari", "Plan kaydedildi.");
                b.Yenile();
            }
        }

        void Tasi(int i, int yon)
        {
            // A move past either end of planli is ignored.
            int hedef = i + yon;
            if (hedef < 0 || hedef >= planli.Count) return;
            var tasinan = planli[i];
            var diger = planli[hedef];
            // The two rows swap places. The row that ends up first takes the pair's first start, and
            // the other starts where that one now ends, so the pair stays back to back without a
            // gap. The change is saved at once.
            if (yon < 0)
            {
                tasinan.Baslangic = diger.Baslangic;
                diger.Baslangic = tasinan.Bitis;
            }
            else
            {
                diger.Baslangic = tasinan.Baslangic;
                tasinan.Baslangic = diger.Bitis;
            }
            Kaydet(planli);
        }

        // Filled by ek as each row is drawn, keyed by planli index, and read by "Saatleri kaydet";
        // it stays empty when the plan is not editable.
        var girdiler = new Dictionary<int, MetinAlani>();
        var denetim = Snp.PlanDenetle(app, kaynak, planli, dilim);
        UIElement? ek(int i)
        {
            // When not editable the extra column holds the notification button, which may be null.
            if (!duzenlenebilir) return BildirimDugmesi(app, plan, planli[i]);
            var s = planli[i];
            var girdi = Ui.Metin(null, s.Baslangic.ToString("dd.MM.yyyy HH:mm", Snp.Inv));
            girdi.Width = 130;
            girdiler[i] = girdi;
            return Ui.Yatay(4,
                girdi,
                Ui.SimgeButon("yukari", "Yukarı taşı", () => Tasi(i, -1)),
                Ui.SimgeButon("asagi", "Aşağı taşı", () => Tasi(i, +1)));
        }

        var govde = Ui.Dikey(16);
        // The warning shows at 100 % allocation use or more.
        if (kaynak.Ondalik("tahsis_kullanim_orani") >= 100)
            govde.Children.Add(Ui.Uyari("Kaynağın DSİ tahsisi doldu (" + Snp.Yuzde(kaynak.Ondalik("tahsis_kullanim_orani"), 1) +
                "): plan yalnızca yönetici onayıyla yayınlanabilir.", "hata"));
        govde.Children.Add(Ui.DengeliIzgara([
            Ui.Istatistik("Satır", planli.Count.ToString(Snp.Inv), "liste", "mavi", Snp.Saatlik(plan.Ondalik("planlanan_toplam_saat"))),
            Ui.Istatistik("Gece oranı", Snp.Yuzde(plan.Ondalik("gece_orani"), 0), "ay", "mor"),
            Ui.Istatistik("Sulandı", planli.Count(s => s.Durum == "sulandi").ToString(Snp.Inv), "onay", "yesil"),
            Ui.Istatistik("Bekletilen", bekletilen.Count.ToString(Snp.Inv), "uyari",
                bekletilen.Count > 0 ? "kirmizi" : "gri")]));
        govde.Children.Add(Ui.Kart(SatirTablosu(app, planli, denetim, ek),
            "Sulama sırası", null,
            duzenlenebilir
                ? "Başlangıç saatini değiştirip \"Saatleri kaydet\"e basın; çakışan satırlar kırmızıdır ve kaydedilmez."
                : null));
        if (bekletilen.Count > 0)
            govde.Children.Add(Ui.Kart(BekletilenTablosu(app, bekletilen), "Borç nedeniyle bekletilenler"));

        var eylem = new List<UIElement>
        {
            Ui.Buton("Yeni öneri", "hayalet", "geri", () =>
            {
                b.Parametreler.Clear();
                // Start day and day count are not passed, so the new suggestion uses today and 7
                // days.
                b.Parametre("kaynak", kaynak.Id).Parametre("sezon", plan.Tam("sezon_id")).Parametre("oneri", "1").Yenile();
            }),
            Ui.Buton("Çizelge (PDF)", "ikincil", "yazdir", () =>
                Gezgin.Yazdir("sulama_plani", plan.Id, "su-nobeti-cizelgesi"))
        };
        if (duzenlenebilir)
            eylem.Add(Ui.Buton("Saatleri kaydet", "ikincil", "kaydet", () =>
            {
                // An input that does not parse as a date-time leaves that row's start unchanged;
                // every row is then saved.
                foreach (var (i, girdi) in girdiler)
                {
                    string? tarih = Alan.TarihSaatCoz(girdi.Deger);
                    if (tarih != null) planli[i].Baslangic = Cevir.Tarih(tarih) ?? planli[i].Baslangic;
                }
                Kaydet(planli);
            }));
        // A draft gets Onayla and Yayınla, an approved plan only Yayınla, a published one SMS and
        // Kapat; a closed plan gets no status button.
        if (yaz && plan.Metin("durum") == "taslak")
            eylem.Add(DurumDugmesi(app, b, plan, "onayli", "Onayla", "onay"));
        if (yaz && plan.Metin("durum") is "taslak" or "onayli")
            eylem.Add(DurumDugmesi(app, b, plan, "yayinlandi", "Yayınla", "gonder"));
        if (yaz && plan.Metin("durum") == "yayinlandi")
        {
            eylem.Add(Ui.Buton("Sıra SMS kuyruğu", "ikincil", "mesaj", () => SmsKuyrugu(app, b, plan, planli)));
            eylem.Add(DurumDugmesi(app, b, plan, "kapandi", "Kapat", "kilit"));
        }
        var icerik = new SayfaIcerigi(govde, "Su nöbeti planı — " + plan.Metin("plan_no"))
        {
            AltBaslik = kaynak.Metin("kaynak_kodu") + " · " +
                Tr.TarihSaatBicim(plan.Metin("donem_baslangic")) + " – " +
                Tr.TarihSaatBicim(plan.Metin("donem_bitis")) + " · " + app.Goster("sulama_plani", "durum", plan["durum"])
        };
        icerik.Aksiyonlar.AddRange(eylem);
        return icerik;
    }

    private static UIElement DurumDugmesi(Uygulama app, SayfaBaglami b, Kayit plan, string durum, string etiket,
        string simge) => Ui.Buton(etiket, durum == "yayinlandi" ? "ana" : "ikincil", simge,
            () =>
            {
                var veri = new Kayit { ["durum"] = durum };
                // Usage is read fresh from the database; only when publishing, with Snp.Yonetici
                // true and usage at 100 or more, is the user asked to confirm.
                if (durum == "yayinlandi" && Snp.Yonetici(app) &&
                    app.Db.DegerOndalik("SELECT `tahsis_kullanim_orani` FROM `su_kaynagi` WHERE `id` = ?",
                        plan.Tam("su_kaynagi_id")) >= 100)
                {
                    // Declining returns before anything is saved.
                    if (!Ileti.Sor("Kaynağın DSİ tahsisi doldu. Planı yönetici onayıyla yayınlamak istiyor musunuz?",
                        "Tahsis aşımı", "Onayla ve yayınla", "Vazgeç")) return;
                    veri["yayin_onayi"] = 1;
                }
                if (KayitIslemleri.Dene(app, () => app.Kaydet("sulama_plani", veri, plan.Id)))
                {
                    // The publish log entry is written only after the status save succeeds.
                    if (durum == "yayinlandi")
                        app.KayitEkle("plan_yayin", "sulama_plani", plan.Id, plan.Metin("plan_no") + " yayınlandı.");
                    KayitIslemleri.Duyur("sulama_plani", plan.Id);
                    b.Yenile();
                }
            });
}
