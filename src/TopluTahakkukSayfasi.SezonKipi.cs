/*
 * Builds the season accrual page from the "sezon" and "turler" page parameters: each picker change
 * writes its parameter and reloads the page, so every run rebuilds the whole view. With a season
 * and at least one type chosen, it shows Snp.TopluKontrolEt findings and the Snp.TopluOnizle
 * preview. The row check boxes feed the action button, which passes the unticked members to
 * Snp.TopluKesinlestir. Existing drafts of the season get their own finalise action or a waiting
 * notice, and SonrakiAdimlar closes the page.
 */
using CY.Arayuz;
using CY.Veri;
using System.Windows;
using System.Windows.Controls;

namespace SuNobetiPro;

public static partial class TopluTahakkukSayfasi
{
    // ----------------------------------------------------------- sezon tahakkuku

    private static void SezonKipi(Uygulama app, SayfaBaglami b, Yigin govde, SayfaIcerigi sayfa)
    {
        // Sorted newest first, so sezonlar[0] is the newest season used by every fallback below.
        var sezonlar = app.Listele("sezon", null, "baslangic DESC");
        if (sezonlar.Count == 0)
        {
            // With no seasons the page stops here with no pickers and no actions.
            govde.Children.Add(Ui.Kart(Ui.Bos("Sezon tanımlanmadı.", "gunes")));
            return;
        }
        // A numeric "sezon" parameter wins; otherwise the active season, then the newest one. An
        // unknown id falls back to the newest.
        var secili = Cevir.SayisalMi(b.Al("sezon") ?? "") ? Cevir.Tam(b.Al("sezon")) : (Snp.AktifSezon(app)?.Id ?? sezonlar[0].Id);
        var sezon = sezonlar.FirstOrDefault(s => s.Id == secili) ?? sezonlar[0];
        // The chosen types travel as a comma list in "turler"; without the parameter every bulk type
        // is chosen, while an empty list really means none.
        var turler = b.Al("turler") is { } t0
            ? t0.Split(',', StringSplitOptions.RemoveEmptyEntries).Where(t => Snp.TopluTurler.Contains(t)).ToList()
            : Snp.TopluTurler.ToList();

        var secim = Ui.Secim(null, sezonlar.Select(s => new SecimOgesi(s.Id.ToString(Snp.Inv), s.Metin("sezon_kodu") + " sezonu")), sezon.Id.ToString(Snp.Inv));
        secim.Width = 180;
        // Picking a season only writes the parameter and reloads; nothing is computed in the
        // handler itself.
        secim.Degisti += (_, _) => b.Parametre("sezon", secim.SeciliDeger).Yenile();
        var turKutulari = Snp.TopluTurler.Select(tur => (Tur: tur, Kutu: new CheckBox { Content = Snp.TurAdi(tur), IsChecked = turler.Contains(tur), VerticalAlignment = VerticalAlignment.Center })).ToList();
        // Each click rebuilds the list from all boxes, so the order follows TopluTurler, not click
        // order; unticking every box joins to an empty string, which leads to the prompt below
        // instead of all types.
        foreach (var (_, kutu) in turKutulari)
            kutu.Click += (_, _) => b.Parametre("turler", string.Join(",", turKutulari.Where(x => x.Kutu.IsChecked == true).Select(x => x.Tur))).Yenile();
        govde.Children.Add(Ui.Kart(Ui.Dikey(8,
                SnpArayuz.Satir(Ui.Yazi("Sezon", false, 13, true, false), secim),
                SnpArayuz.Satir(turKutulari.Select(x => (UIElement)x.Kutu).Prepend(Ui.Yazi("Türler", false, 13, true, false)).ToArray())),
            null, null, app.Goster("sezon", "durum", sezon["durum"]) + " · " + Tr.TarihBicim(sezon.Metin("baslangic")) + " – " + Tr.TarihBicim(sezon.Metin("bitis"))));

        // Without types the pre-check, preview, draft actions and SonrakiAdimlar are all skipped.
        if (turler.Count == 0)
        {
            govde.Children.Add(Ui.Kart(Ui.Bos("Tahakkuk edilecek türü seçin.", "hesap")));
            return;
        }

        // ---- ön kontrol
        var kontrol = Snp.TopluKontrolEt(app, sezon.Id, turler);
        // Blocking items are listed, but the page still goes on to build the preview and the
        // action button.
        if (kontrol.Engeller.Count > 0)
            govde.Children.Add(Ui.Uyari(string.Join("\n", kontrol.Engeller), "hata", "Kesinleştirmeyi engelleyenler"));
        // The success note appears only when there are neither warnings nor blocking items.
        if (kontrol.ToplamUyari > 0)
        {
            var uyarilar = Ui.Dikey(8);
            foreach (var (baslik, liste) in new[]
                     {
                         ("Beyanı olmayan parseller", kontrol.BeyansizParseller), ("Tarifesi eksik ürünler", kontrol.TarifesiEksik),
                         ("Sulanabilir alanı aşan beyanlar", kontrol.AlanAsimi), ("Saha kontrolü yapılmamış beyanlar", kontrol.KontrolEdilmemis),
                         ("Süre / hacim ücreti", kontrol.TahakkukEdilmemisKayit),
                     })
            {
                // Long lists are cut at ten lines; the count in the title still gives the whole size.
                if (liste.Count > 0)
                    uyarilar.Children.Add(Ui.Uyari(string.Join("\n", liste.Take(10)) + (liste.Count > 10 ? "\n… ve " + (liste.Count - 10) + " tane daha" : ""), "uyari", baslik + " (" + liste.Count + ")"));
            }
            govde.Children.Add(Ui.Kart(uyarilar, "Ön kontrol", null, kontrol.ToplamUyari + " uyarı; tahakkuku engellemez."));
        }
        else if (kontrol.Engeller.Count == 0)
            govde.Children.Add(Ui.Uyari("Ön kontrolde sorun bulunmadı.", "basari"));

        // ---- önizleme
        var satirlar = Snp.TopluOnizle(app, sezon.Id, turler);
        if (satirlar.Count == 0)
            govde.Children.Add(Ui.Kart(Ui.Bos("Bu sezonda seçilen türlerde tahakkuk edilecek yeni kalem yok; daha önce tahakkuk edilmiş olabilir.", "hesap")));
        else
        {
            // Summary cards appear only for chosen types that produced rows, in the order of
            // turler.
            govde.Children.Add(Ui.DengeliIzgara(turler.Where(tur => satirlar.Any(s => s.Tur == tur)).Select(tur =>
                Ui.Istatistik(Snp.TurAdi(tur), Tr.ParaBicim(satirlar.Where(s => s.Tur == tur).Sum(s => s.Toplam), "₺"), "hesap", "mor",
                    satirlar.Count(s => s.Tur == tur) + " ortak"))));

            // Exclusion works per member: unticking one row of a member unticks that member's other
            // rows too, since the member is left out of this run as a whole.
            var secimler = new List<(CheckBox Kutu, Snp.TopluSatir Satir)>();
            var tablo = Ui.Tablo(
                [new TabloSutunu("", false, "34"), "Ortak", "Köy", "Tür", "Kalemler", new("Toplam", true), "Not"],
                satirlar.Select(s =>
                {
                    // Every row starts ticked, so by default all previewed members are included.
                    var kutu = new CheckBox { IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
                    kutu.Click += (_, _) =>
                    {
                        // secimler is read when the box is clicked, by which time every row has
                        // been added to it.
                        foreach (var x in secimler.Where(x => x.Satir.OrtakId == s.OrtakId)) x.Kutu.IsChecked = kutu.IsChecked;
                    };
                    secimler.Add((kutu, s));
                    // Sources are listed once each, so items from the same source do not repeat
                    // the name.
                    var kaynaklar = s.Kaynaklar.Distinct().ToList();
                    // For example 3 items with sources A, A, B show as "3 kalem · A, B"; with no
                    // sources only "3 kalem".
                    return (object[])[kutu, s.OrtakAdi, s.Koy, Snp.TurAdi(s.Tur), s.Kalemler.Count + " kalem" + (kaynaklar.Count > 0 ? " · " + string.Join(", ", kaynaklar) : ""), Tr.ParaBicim(s.Toplam, "₺"), s.Not ?? ""];
                }),
                ["", "Toplam", "", "", satirlar.Count + " tahakkuk", Tr.ParaBicim(satirlar.Sum(s => s.Toplam), "₺"), ""],
                null, "Kayıt bulunamadı.", true, null, true);
            govde.Children.Add(Ui.Kart(tablo, "Tahakkuk önizlemesi", null,
                satirlar.Select(s => s.OrtakId).Distinct().Count() + " ortak · işareti kaldırılan ortak bu çalıştırmada tahakkuk almaz"));

            // A non-administrator prepares drafts; the same button finalises at once for an
            // administrator, as TopluKesinlestir decides by role.
            var yonetici = Snp.Yonetici(app);
            // Without write permission on tahakkuk the preview is shown but no button is added.
            if (app.Kimlik.Izin("tahakkuk", "yaz"))
                sayfa.Aksiyonlar.Add(Ui.Buton(yonetici ? "Tahakkuku kesinleştir" : "Taslak olarak hazırla", "ana", "onay", () =>
                {
                    // Exclusion is by member id: a member with su_ucreti and aidat rows has both
                    // boxes unticked together, so haric holds that id once and kalan drops both
                    // rows.
                    var haric = secimler.Where(x => x.Kutu.IsChecked != true).Select(x => x.Satir.OrtakId).ToHashSet();
                    var kalan = satirlar.Where(s => !haric.Contains(s.OrtakId)).ToList();
                    // When every member is excluded the button returns without asking anything.
                    if (kalan.Count == 0 || !Ileti.Sor(kalan.Count + " tahakkuk, toplam " + Tr.ParaBicim(kalan.Sum(s => s.Toplam), "₺")
                            + (yonetici ? " kesinleştirilecek." : " taslak olarak hazırlanacak; yönetici kesinleştirir."),
                            "Sezon tahakkuku", yonetici ? "Kesinleştir" : "Hazırla")) return;
                    var n = 0;
                    // n is set inside the delegate; only a true result from Dene leads to the
                    // announcement, message and reload.
                    if (KayitIslemleri.Dene(app, () => n = Snp.TopluKesinlestir(app, sezon.Id, turler, haric)))
                    {
                        KayitIslemleri.Duyur("tahakkuk");
                        Gezgin.Bildir("basari", n + " tahakkuk " + (yonetici ? "kesinleştirildi." : "taslak olarak hazırlandı."));
                        // Reloading runs the preview again, so the rows just accrued should no
                        // longer appear.
                        b.Yenile();
                    }
                }));
            if (!yonetici)
                govde.Children.Add(Ui.Ipucu("Hazırlanan tahakkuklar taslak kalır; taksitler yönetici kesinleştirince üretilir."));
        }

        // ---- taslaklar
        var taslak = app.Say("tahakkuk", new Kosul { ["sezon_id"] = sezon.Id, ["durum"] = "taslak" });
        // The draft count covers the whole season whatever types are chosen, and it is taken when
        // the page is built.
        if (taslak > 0 && Snp.Yonetici(app))
            sayfa.Aksiyonlar.Add(Ui.Buton("Taslakları kesinleştir (" + taslak + ")", "ikincil", "onay", () =>
            {
                // The count in the question is the one from page build time, not a fresh count.
                if (!Ileti.Sor(sezon.Metin("sezon_kodu") + " sezonundaki " + taslak + " taslak tahakkuk kesinleştirilecek.", "Taslaklar", "Kesinleştir")) return;
                var n = 0;
                // TaslaklariKesinlestir returns the number it finalised, which the message below
                // reports instead of the earlier count.
                if (KayitIslemleri.Dene(app, () => n = Snp.TaslaklariKesinlestir(app, sezon.Id)))
                {
                    KayitIslemleri.Duyur("tahakkuk");
                    Gezgin.Bildir("basari", n + " taslak tahakkuk kesinleştirildi.");
                    b.Yenile();
                }
            }));
        else if (taslak > 0)
            govde.Children.Add(Ui.Uyari(taslak + " taslak tahakkuk yönetici onayı bekliyor.", "bilgi"));

        // Reached only when at least one type is chosen, whether or not the preview had rows.
        SonrakiAdimlar(app, b, sezon, sayfa);
    }
}
