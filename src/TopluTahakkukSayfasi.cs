/*
 * Builds a bulk accrual page with three modes, selected by the "mod" page parameter. A segment
 * control switches between the modes, and the matching builder appends cards to a shared vertical
 * stack and adds action buttons to the page. Overdue mode lists late instalments with checkboxes
 * so a manager can accrue late charges for the checked rows. Expense mode previews how one
 * selected expense splits among partners and lets an authorised user distribute it. SonrakiAdimlar
 * adds letter and SMS buttons for a season's finalised bulk accruals, and every successful write
 * announces the change and reloads the page.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using System.Windows;
using System.Windows.Controls;

namespace SuNobetiPro;

/// <summary>Toplu tahakkuk sayfası: sezon tahakkuku, gecikme tahakkuku ve gider dağıtımı.</summary>
public static partial class TopluTahakkukSayfasi
{
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Any value other than "gecikme" or "gider", including a missing parameter, falls back to
        // "sezon", so the null-forgiving operator applies only to a matched value.
        var mod = b.Al("mod") == "gecikme" || b.Al("mod") == "gider" ? b.Al("mod")! : "sezon";

        // Each segment's active flag is compared with the resolved mode, so exactly one segment is
        // highlighted.
        var segment = Ui.Segment([
            ("Sezon tahakkuku", mod == "sezon", () => Git(b, "sezon")),
            ("Gecikme tahakkuku", mod == "gecikme", () => Git(b, "gecikme")),
            ("Gider dağıtımı", mod == "gider", () => Git(b, "gider")),
        ]);

        // The mode builder appends its cards to govde, and sayfa gathers its buttons through
        // Aksiyonlar.
        var govde = Ui.Dikey(16, segment);
        var sayfa = new SayfaIcerigi(govde);

        if (mod == "gecikme")
            GecikmeKipi(app, b, govde, sayfa);
        else if (mod == "gider")
            GiderKipi(app, b, govde, sayfa);
        else
            SezonKipi(app, b, govde, sayfa);

        return sayfa;
    }

    private static void Git(SayfaBaglami b, string mod)
    {
        // Clearing first drops the expense-mode "id" parameter, so switching modes never carries a
        // selection across.
        b.Parametreler.Clear();
        b.Parametre("mod", mod).Yenile();
    }

    // ----------------------------------------------------------- mektup ve SMS

    /// <summary>Kesinleşmiş toplu tahakkuku olan ortaklar için borç bildirim mektubu ve SMS kuyruğu düğmelerini ekler.</summary>
    private static void SonrakiAdimlar(Uygulama app, SayfaBaglami b, Kayit sezon, SayfaIcerigi sayfa)
    {
        // Collects the distinct partner ids that have a finalised accrual in this season whose
        // type is one of Snp.TopluTurler.
        var ortaklar = app.Db.KolonTam(
            "SELECT DISTINCT `ortak_id` FROM `tahakkuk` WHERE `sezon_id` = ? AND `durum` = 'kesinlesti' AND `tur` IN (" + Snp.In(Snp.TopluTurler) + ")", sezon.Id);
        // With no such partner, neither button is added.
        if (ortaklar.Count == 0) return;

        sayfa.Aksiyonlar.Add(Ui.Buton("Borç bildirim mektupları (PDF)", "ikincil", "yazdir", () =>
        {
            var yazici = BelgeServisi.Yazici(app, "Borç Bildirim ve Tahakkuk Mektubu",
                sezon.Metin("sezon_kodu") + " sezonu · " + ortaklar.Count + " ortak", null, DateTime.Today, false);
            // A page break goes before every partner except the first, so N partners get N−1
            // breaks in one PDF.
            var ilk = true;
            foreach (var ortak in ortaklar)
            {
                if (!ilk) yazici.SayfaSonu();
                ilk = false;
                SnpBelgeler.BorcBildirimGovdesi(yazici, app, ortak, sezon.Id);
            }
            DisaAktar.Pdf(app, yazici, "borc-bildirim-" + sezon.Metin("sezon_kodu"));
        }));

        // Only users with write permission on bildirim_kaydi see the SMS button.
        if (app.Kimlik.Izin("bildirim_kaydi", "yaz"))
            sayfa.Aksiyonlar.Add(Ui.Buton("SMS kuyruğu", "hayalet", "mesaj", () =>
            {
                int n = 0, atlanan = 0;
                foreach (var ortakId in ortaklar)
                {
                    var ortak = app.Bul("ortak", ortakId);
                    // Takes the open instalment with the earliest due date, limited to one row;
                    // the SMS message refers to it.
                    var taksit = app.Listele("taksit", new Kosul { ["ortak_id"] = ortakId, ["sezon_id"] = sezon.Id, ["durum"] = Snp.AcikTaksit }, "vade_tarihi ASC", 1).FirstOrDefault();
                    // A partner with no record or no open instalment is skipped silently and is
                    // not counted in atlanan.
                    if (ortak == null || taksit == null) continue;
                    try
                    {
                        app.Kaydet("bildirim_kaydi", new Kayit
                        {
                            ["kanal"] = "sms", ["tur"] = "borc", ["ortak_id"] = ortakId,
                            ["taksit_id"] = taksit.Id, ["mesaj"] = Snp.BorcMesaji(app, ortak, taksit),
                        }, null, null, KaydetSecenek.SessizSecenek);
                        n++;
                    }
                    catch (Hata) { atlanan++; }
                }
                KayitIslemleri.Duyur("bildirim_kaydi");
                // With 5 partners, 3 saved, 1 throwing and 1 without an instalment, the message
                // reports 3 added and 1 skipped; with n = 0 it is shown as a warning.
                Gezgin.Bildir(n > 0 ? "basari" : "uyari", n + " borç mesajı SMS kuyruğuna eklendi" + (atlanan > 0 ? ", " + atlanan + " ortak atlandı (izin, telefon ya da 7 gün sınırı)." : "."));
            }));
    }

    // ----------------------------------------------------------- gecikme tahakkuku

    private static void GecikmeKipi(Uygulama app, SayfaBaglami b, Yigin govde, SayfaIcerigi sayfa)
    {
        var liste = Snp.GecikmeOnizle(app);

        // Per this formula, a remaining balance of 1000 at 2% a month for 45 days gives 1000 × 2 /
        // 100 × 45 / 30 = 30.
        govde.Children.Add(Ui.Uyari("Gecikme = kalan × aylık oran / 100 × gün / 30 (basit faiz). Gün, vadeden ya da aynı taksitin son gecikme tahakkukundan itibaren sayılır; aynı aralık iki kez tahakkuk edilmez. Gecikme tahakkukuna faiz işletilmez."));

        if (liste.Count == 0)
        {
            govde.Children.Add(Ui.Kart(Ui.Bos("Gecikme tahakkuk edilecek taksit yok.", "saat")));
            return;
        }

        // Pairs each checkbox with its preview row; it is filled inside the row projection as the
        // table builds its rows.
        var secimler = new List<(CheckBox Kutu, Snp.GecikmeSatiri Satir)>();
        var tablo = Ui.Tablo(
            [new TabloSutunu("", false, "34"), "Ortak", "Taksit", new("Vade", false), new("Kalan", true), new("Gün", true), new("Gecikme", true)],
            liste.Select(s =>
            {
                var kutu = new CheckBox { IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
                secimler.Add((kutu, s));
                return (object[])[kutu, s.OrtakAdi, app.GorunumAdi("taksit", s.Taksit), Tr.TarihBicim(s.Taksit.Metin("vade_tarihi")), Tr.ParaBicim(s.Taksit.Ondalik("kalan"), "₺"), s.Gun.ToString(Snp.Inv), Tr.ParaBicim(s.Tutar, "₺")];
            }),
            ["", "Toplam", "", "", Tr.ParaBicim(liste.Sum(s => s.Taksit.Ondalik("kalan")), "₺"), "", Tr.ParaBicim(liste.Sum(s => s.Tutar), "₺")],
            null, "Kayıt bulunamadı.", true, null, true);

        // One partner can have several instalments, so the caption counts distinct partner ids
        // rather than rows.
        govde.Children.Add(Ui.Kart(tablo, "Vadesi geçen taksitler", null, liste.Select(s => s.OrtakId).Distinct().Count() + " ortak"));

        // Non-managers get a hint instead of the create button.
        if (Snp.Yonetici(app))
            sayfa.Aksiyonlar.Add(Ui.Buton("Gecikme tahakkuku oluştur", "ana", "onay", () =>
            {
                // All boxes start checked, so only the rows the user unticked are left out.
                var secili = secimler.Where(x => x.Kutu.IsChecked == true).Select(x => x.Satir).ToList();
                // Nothing happens if no row is checked or the user cancels the confirmation.
                if (secili.Count == 0 || !Ileti.Sor(secili.Count + " taksit için toplam " + Tr.ParaBicim(secili.Sum(s => s.Tutar), "₺") + " gecikme tahakkuk edilecek.", "Gecikme tahakkuku", "Oluştur")) return;
                // Announcing and reloading happen only when Dene reports success, so the preview
                // is rebuilt without the accrued ranges.
                if (KayitIslemleri.Dene(app, () => Snp.GecikmeTahakkukEt(app, secili)))
                {
                    KayitIslemleri.Duyur("tahakkuk");
                    b.Yenile();
                }
            }));
        else
            govde.Children.Add(Ui.Ipucu("Gecikme tahakkukunu yönetici kesinleştirir."));
    }

    // ----------------------------------------------------------- gider dağıtımı

    private static void GiderKipi(Uygulama app, SayfaBaglami b, Yigin govde, SayfaIcerigi sayfa)
    {
        // Lists expenses marked for distribution and not yet distributed, newest first.
        var giderler = app.Listele("gider", new() { ["ortaklara_dagitilacak"] = 1, ["dagitildi"] = 0 }, "tarih DESC");
        if (giderler.Count == 0)
        {
            govde.Children.Add(Ui.Kart(Ui.Bos("Ortaklara dağıtılacak gider yok. Gider kaydında \"Ortaklara dağıtılacak\" seçeneğini işaretleyin.", "alet")));
            return;
        }

        // A missing or non-numeric "id" becomes 0, which matches no expense. As with a stale id,
        // this falls back to the newest expense.
        var seciliId = Cevir.SayisalMi(b.Al("id") ?? "") ? Cevir.Tam(b.Al("id")) : 0L;
        var gider = giderler.FirstOrDefault(g => g.Id == seciliId) ?? giderler[0];

        var secim = Ui.Secim(null, giderler.Select(g => new SecimOgesi(g.Id.ToString(Snp.Inv), g.Metin("gider_no") + " · " + app.Goster("gider", "kategori", g["kategori"]) + " · " + Tr.ParaBicim(g.Ondalik("tutar") + g.Ondalik("kdv"), "₺"))), gider.Id.ToString(Snp.Inv));
        secim.Width = 380;
        // Only "id" is changed here, so the current mode stays in the parameters on reload.
        secim.Degisti += (_, _) => b.Parametre("id", secim.SeciliDeger).Yenile();
        govde.Children.Add(Ui.Kart(SnpArayuz.Satir(Ui.Yazi("Gider", false, 13, true, false), secim),
            null, null, "Anahtar: " + app.Goster("gider", "dagitim_anahtari", gider["dagitim_anahtari"]) + " · Karar no: " + (gider.Bos("dagitim_karar_no") ? "girilmemiş" : gider.Metin("dagitim_karar_no"))));

        // A missing decision number only triggers a warning; the distribute button is still
        // offered.
        if (gider.Bos("dagitim_karar_no"))
            govde.Children.Add(Ui.Uyari("Dağıtım için yönetim kurulu karar numarası zorunludur; gider kaydına karar numarasını girin.", "hata"));

        var paylar = Snp.GiderDagitimOnizle(app, gider.Id);
        govde.Children.Add(Ui.Kart(Ui.Tablo(
            ["Ortak", "Ölçü:sag", "Pay:sag"],
            paylar.Select(p => (object[])[p.Ad, gider.Metin("dagitim_anahtari") == "esit" ? "1" : Tr.SayiKisa(p.Olcu, 2) + (gider.Metin("dagitim_anahtari") == "kullanim_saati" ? " sa" : " da"), Tr.ParaBicim(p.Pay, "₺")]),
            ["Toplam", "", Tr.ParaBicim(paylar.Sum(p => p.Pay), "₺")], null, "Dağıtım anahtarına göre pay alacak ortak yok.", true, null, false),
            "Dağıtım önizlemesi", null,
            gider.Bos("su_kaynagi_id") ? "Tüm aktif ortaklar" : "Yalnızca " + app.GorunumAdi("su_kaynagi", gider.Tam("su_kaynagi_id")) + " kaynağındaki ortaklar"));

        // The button needs tahakkuk write permission and at least one share in the preview.
        if (app.Kimlik.Izin("tahakkuk", "yaz") && paylar.Count > 0)
            sayfa.Aksiyonlar.Add(Ui.Buton("Ortaklara dağıt", "ana", "onay", () =>
            {
                if (!Ileti.Sor(paylar.Count + " ortağa toplam " + Tr.ParaBicim(paylar.Sum(p => p.Pay), "₺") + " gider payı tahakkuk edilecek.", "Gider dağıtımı", "Dağıt")) return;
                if (KayitIslemleri.Dene(app, () => Snp.GiderDagit(app, gider.Id)))
                {
                    // Both the expense and the accruals change, so listeners for each are notified
                    // before the reload.
                    KayitIslemleri.Duyur("gider", gider.Id);
                    KayitIslemleri.Duyur("tahakkuk");
                    b.Yenile();
                }
            }));
    }
}
