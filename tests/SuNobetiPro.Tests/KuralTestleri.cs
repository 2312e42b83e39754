using CY.Veri;
using Xunit;

namespace SuNobetiPro.Tests;

/// <summary>
/// The records' rules beyond the self-tests: a declaration's lines saved again, the watchman's
/// lists, a field-form record completed from its parcel, derived totals and inspection reports.
/// </summary>
[Collection("Demo")]
public sealed class KuralTestleri(DemoFirma firma)
{
    [Fact]
    public void BeyanKalemleriYenidenKaydedilinceDegisirToplamlarIzlerBosalanParselBaskasinaKalir()
    {
        var app = Kur.Yonetici(firma);
        var (sezon, urun, _) = Kur.Sezon(app);
        var kay = Kur.Kaynak(app);
        var h = Kur.Hidrant(app, kay);
        long o = Kur.Ortak(app), diger = Kur.Ortak(app);
        long p1 = Kur.Parsel(app, o, kay, h), p2 = Kur.Parsel(app, o, kay, h);
        Kayit Kalem(long p, decimal dekar) => new() { ["parsel_id"] = p, ["urun_id"] = urun, ["ekili_dekar"] = dekar, ["sulama_yontemi"] = "salma" };
        var b = app.Kaydet("urun_beyan", new Kayit { ["sezon_id"] = sezon, ["ortak_id"] = o }, kalemler: [Kalem(p1, 10), Kalem(p2, 6)]);
        // Re-saved with the first line only (its id kept, area changed): the second goes, the fee follows.
        var ilk = app.Kalemler("urun_beyan", b)[0];
        var yeni = Kalem(p1, 8);
        yeni["id"] = ilk.Id;
        app.Kaydet("urun_beyan", new Kayit(), b, [yeni]);
        var kalem = app.Kalemler("urun_beyan", b).Single();
        Assert.Equal((ilk.Id, 4000m), (kalem.Id, kalem.Ondalik("satir_tutar")));
        Assert.Equal((4000m, 8m), (app.Bul("urun_beyan", b)!.Ondalik("tahmini_ucret"), app.Bul("urun_beyan", b)!.Ondalik("toplam_dekar")));
        // A save without lines keeps them; the parcel taken off is free for another member's declaration.
        app.Kaydet("urun_beyan", new Kayit { ["kontrol_durumu"] = "onaylandi" }, b);
        Assert.Single(app.Kalemler("urun_beyan", b));
        app.Kaydet("urun_beyan", new Kayit { ["sezon_id"] = sezon, ["ortak_id"] = diger }, kalemler: [Kalem(p2, 10)]);
    }

    [Fact]
    public void BekciListeleriYalnizSorumluOlduguKaynaklarVeOnlarinSulamalariyla()
    {
        var app = Kur.Yonetici(firma);
        var (_, _, yil) = Kur.Sezon(app);
        var kay = Kur.Kaynak(app);
        app.Kaydet("su_kaynagi", new Kayit { ["sorumlu_bekci"] = app.Kimlik.KullaniciBul("bekci2")!.Id }, kay);
        var h = Kur.Hidrant(app, kay);
        Kur.Sulama(app, h, Kur.Ortak(app), new DateTime(yil, 6, 12, 22, 0, 0), 2);
        foreach (var (bekci, gorur) in new[] { ("bekci", false), ("bekci2", true) })
        {
            Kur.Rol(app, bekci);
            var kaynaklar = app.Listele("su_kaynagi", null);
            Assert.All(kaynaklar, k => Assert.Equal(app.Kimlik.KullaniciId, k.Tam("sorumlu_bekci")));
            Assert.Equal(gorur, kaynaklar.Any(k => k.Id == kay));
            // The filter also narrows the caller's own condition, and the count agrees with the list.
            Assert.Equal(gorur ? 1 : 0, app.Listele("sulama_kaydi", new Kosul { ["hidrant_id"] = h }).Count);
            var sulamalar = app.Listele("sulama_kaydi", null);
            Assert.Equal(app.Say("sulama_kaydi", null), sulamalar.Count);
            Assert.All(sulamalar, s => Assert.Contains(kaynaklar, k => k.Id == s.Tam("su_kaynagi_id")));
        }
        Kur.Yonetici(firma);
        Assert.Single(app.Listele("sulama_kaydi", new Kosul { ["hidrant_id"] = h }));
    }

    [Fact]
    public void SahaFormuKaydiParseldenTamamlanirCakismasiReddedilir()
    {
        var app = Kur.Yonetici(firma);
        var (_, _, yil) = Kur.Sezon(app);
        var kay = Kur.Kaynak(app, puantYok: false);
        var h = Kur.Hidrant(app, kay);
        var o = Kur.Ortak(app);
        var p = Kur.Parsel(app, o, kay, h);
        // "Plan dışı kaydı ekle": the parcel as picked (text), no hydrant, times as the form writes them.
        long Ekle(string bas, string bit) => app.Kaydet("sulama_kaydi", new Kayit
        {
            ["parsel_id"] = p.ToString(Snp.Inv), ["hidrant_id"] = null, ["su_kaynagi_id"] = kay, ["baslangic"] = bas, ["bitis"] = bit,
            ["sayac_ilk"] = null, ["sayac_son"] = null, ["tur"] = "plan_disi", ["veri_kaynagi"] = "saha_girisi",
        });
        var k = app.Bul("sulama_kaydi", Ekle($"10.06.{yil} 21:00", $"11.06.{yil} 00:30"))!;
        Assert.Equal((o, h), (k.Tam("ortak_id"), k.Tam("hidrant_id")));
        // The hydrant taken from the parcel: an overlap on it is refused.
        Assert.Throws<Hata>(() => Ekle($"11.06.{yil} 00:00", $"11.06.{yil} 01:00"));
    }

    [Fact]
    public void KapanmisSezonuYoneticiDisindakiYenidenAcamaz()
    {
        var app = Kur.Yonetici(firma);
        var kapali = app.Db.DegerTam("SELECT `id` FROM `sezon` WHERE `durum` = 'kapandi'");
        Kur.Rol(app, "muhasip");
        var hata = Assert.Throws<Hata>(() => app.Kaydet("sezon", new Kayit { ["durum"] = "beyan_acik" }, kapali));
        Kur.Yonetici(firma);
        Assert.Contains("yalnızca yönetici", hata.Message);
        Assert.Equal("kapandi", app.Bul("sezon", kapali)!.Metin("durum"));
    }

    [Fact]
    public void TuretilenTutarlarKalemlerdenVeFaturaParcalarindanHesaplanir()
    {
        var app = Kur.Yonetici(firma);
        var (_, _, yil) = Kur.Sezon(app);
        var t = app.Kaydet("tahakkuk", new Kayit { ["sezon_id"] = Kur.AktifSezon(app), ["ortak_id"] = Kur.Ortak(app), ["tur"] = "diger",
            ["tarih"] = Tr.Bugun(), ["taksit_sayisi"] = 1, ["durum"] = "kesinlesti" }, kalemler:
        [
            new Kayit { ["aciklama"] = "Dekar", ["miktar"] = 2.5, ["birim"] = "dekar", ["birim_fiyat"] = 333.33, ["katsayi"] = 0.9 },
            new Kayit { ["aciklama"] = "Götürü", ["miktar"] = 1, ["birim"] = "tutar", ["birim_fiyat"] = 100 },
        ]);
        // Each line is rounded on its own (an empty factor counts 1); the total follows.
        Assert.Equal([749.99m, 100m], app.Kalemler("tahakkuk", t).Select(k => k.Ondalik("tutar")));
        Assert.Equal(849.99m, app.Bul("tahakkuk", t)!.Ondalik("toplam"));
        // A bill entered without its total (as the demo enters them): energy by band plus the charges.
        var f = app.Bul("elektrik_fatura", app.Kaydet("elektrik_fatura", new Kayit
        {
            ["fatura_no"] = Kur.Kod("IF"), ["su_kaynagi_id"] = Kur.Kaynak(app), ["donem_baslangic"] = yil + "-06-01", ["donem_bitis"] = yil + "-06-30",
            ["tarife_turu"] = "uc_zamanli", ["kwh_t1_gunduz"] = 100, ["birim_t1"] = 3, ["kwh_t3_gece"] = 200, ["birim_t3"] = 2,
            ["dagitim_bedeli"] = 50, ["kdv"] = 150,
        }))!;
        Assert.Equal((300m, 700m, 900m, 28.57m), (f.Ondalik("kwh_toplam"), f.Ondalik("enerji_bedeli"), f.Ondalik("toplam_tutar"), f.Ondalik("ek_bedel_orani")));
    }

    [Fact]
    public void TutanakCezasiOnerilirAktarilincaKilitlenirIkinciUrunAlaniFazlaSayilmaz()
    {
        var app = Kur.Yonetici(firma);
        var (sezon, urun, yil) = Kur.Sezon(app);
        var o = Kur.Ortak(app);
        var kay = Kur.Kaynak(app);
        var h = Kur.Hidrant(app, kay);
        long Tutanak(string tur, long p, decimal dekar) => app.Kaydet("tutanak", new Kayit { ["tur"] = tur, ["sezon_id"] = sezon, ["ortak_id"] = o,
            ["parsel_id"] = p, ["urun_id"] = urun, ["tespit_dekar"] = dekar, ["aciklama"] = "İş testi", ["tarih_saat"] = $"{yil}-07-01 23:00:00" });
        void Aktar(long t) => app.Kaydet("tutanak", new Kayit { ["yk_karar_no"] = "YK-IS/2", ["durum"] = "tahakkuka_aktarildi" }, t);
        // The board has 15 days from the report.
        var t = Tutanak("kacak_sulama", Kur.Parsel(app, o, kay, h), 4);
        Assert.Equal($"{yil}-07-16", app.Bul("tutanak", t)!.Metin("karar_son_tarihi"));
        Aktar(t);
        // Passed on, the fine and the report are locked until the fine's accrual is cancelled.
        Assert.Throws<Hata>(() => app.Kaydet("tutanak", new Kayit { ["ceza_tutari"] = 3000 }, t));
        Assert.Throws<Hata>(() => app.Sil("tutanak", t));
        app.Kaydet("tahakkuk", new Kayit { ["durum"] = "iptal", ["iptal_nedeni"] = "İtiraz kabul edildi" }, app.Bul("tutanak", t)!.Tam("tahakkuk_id"));
        app.Kaydet("tutanak", new Kayit { ["ceza_tutari"] = 3000 }, t);
        app.Sil("tutanak", t);

        // 6 da declared and a second crop on the same 6 da (as the demo's wheat then silage maize): 8 da found is 2 da over.
        var p = Kur.Parsel(app, o, kay, h);
        var ikinci = app.Db.DegerTam("SELECT `id` FROM `urun_tarife` WHERE `sezon_id` = ? AND `ikinci_urun_mu` = 1", sezon);
        app.Kaydet("urun_beyan", new Kayit { ["sezon_id"] = sezon, ["ortak_id"] = o }, kalemler: new[] { urun, ikinci }.Select(u =>
            new Kayit { ["parsel_id"] = p, ["urun_id"] = u, ["ekili_dekar"] = 6, ["sulama_yontemi"] = "salma" }));
        var f = Tutanak("fazla_alan", p, 8);
        Assert.Equal(1000m, app.Bul("tutanak", f)!.Ondalik("onerilen_ceza"));
        Aktar(f);
    }
}
