using CY.Veri;
using Xunit;

namespace SuNobetiPro.Tests;

/// <summary>
/// Job 2's rules beyond the self-tests, and the data layer's save semantics the program relies on:
/// partial saves merged onto the stored row, detail lines replaced, a refused save rolling back its
/// transaction, the watchman's list filter, typed dates, auto-numbers and derived totals.
/// </summary>
[Collection("Demo")]
public sealed class KuralTestleri(DemoFirma firma)
{
    [Fact]
    public void KismiKayitSaklananSatiraBirlesirVarsayilanlarYalnizYeniKaydaUygulanir()
    {
        var app = Kur.Yonetici(firma);
        var o = app.Kaydet("ortak", new Kayit { ["ad_soyad_unvan"] = "İş Testi Su Kullanıcısı", ["tckn"] = Demo.Tckn(), ["uyelik_turu"] = "su_kullanicisi",
            ["telefon"] = "05321234567", ["koy_mahalle"] = "İş köyü", ["giris_tarihi"] = "2015-03-01", ["durum"] = "aktif" });
        var no = app.Bul("ortak", o)!.Metin("ortak_no");
        app.Kaydet("ortak", new Kayit { ["telefon"] = "05329876543" }, o);
        var k = app.Bul("ortak", o)!;
        Assert.Equal(("05329876543", "su_kullanicisi", no, "2015-03-01", "yok"),
            (k.Metin("telefon"), k.Metin("uyelik_turu"), k.Metin("ortak_no"), k.Metin("giris_tarihi"), k.Metin("su_kesme_durumu")));
        // A finalised accrual's note can change: its total comes from its stored lines, so the amount rule holds.
        var t = Kur.Tahakkuk(app, o, 450m, Kur.AktifSezon(app));
        app.Kaydet("tahakkuk", new Kayit { ["aciklama"] = "Not düzeltildi" }, t);
        Assert.Equal(("Not düzeltildi", 450m, 1L), (app.Bul("tahakkuk", t)!.Metin("aciklama"), app.Bul("tahakkuk", t)!.Ondalik("toplam"),
            app.Say("taksit", new Kosul { ["tahakkuk_id"] = t })));
    }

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
        Assert.Equal((8000m, 16m), (app.Bul("urun_beyan", b)!.Ondalik("tahmini_ucret"), app.Bul("urun_beyan", b)!.Ondalik("toplam_dekar")));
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
    public void DbIslemIcindeReddedilenKayitOncekiKayitVeKancalarinYazdiklariylaGeriAlinir()
    {
        var app = Kur.Yonetici(firma);
        var o = Kur.Ortak(app);
        Kur.Tahakkuk(app, o, 300m, Kur.AktifSezon(app));
        // As the bulk jobs run their saves: one transaction, the second save refused (cancelled without a reason).
        Assert.ThrowsAny<Hata>(() => app.Db.Islem(() =>
        {
            Kur.Tahsilat(app, o, 300m);
            app.Kaydet("tahsilat", new Kayit { ["tarih"] = Tr.Bugun(), ["ortak_id"] = o, ["tutar"] = 50, ["iptal"] = 1 });
        }));
        var taksit = app.Listele("taksit", new Kosul { ["ortak_id"] = o }).Single();
        Assert.Equal((0L, 300m, "acik"), (app.Say("tahsilat", new Kosul { ["ortak_id"] = o }), taksit.Ondalik("kalan"), taksit.Metin("durum")));
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM `tahsilat_mahsup` WHERE `taksit_id` = ?", taksit.Id));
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
    public void SahaFormundaYazilanTarihlerIsoSaklanirParseldenTamamlanirCakismaYakalanir()
    {
        var app = Kur.Yonetici(firma);
        var (_, _, yil) = Kur.Sezon(app);
        var kay = Kur.Kaynak(app, puantYok: false);
        var h = Kur.Hidrant(app, kay);
        var o = Kur.Ortak(app);
        var p = Kur.Parsel(app, o, kay, h);
        // "Plan dışı kaydı ekle": the parcel as picked (text), no hydrant, times as typed.
        long Ekle(string bas, string bit, decimal? ilk = null, decimal? son = null) => app.Kaydet("sulama_kaydi", new Kayit
        {
            ["parsel_id"] = p.ToString(Snp.Inv), ["hidrant_id"] = null, ["su_kaynagi_id"] = kay, ["baslangic"] = bas, ["bitis"] = bit,
            ["sayac_ilk"] = ilk, ["sayac_son"] = son, ["tur"] = "plan_disi", ["veri_kaynagi"] = "saha_girisi",
        });
        var k = app.Bul("sulama_kaydi", Ekle($"10.06.{yil} 21:00", $"11.06.{yil} 00:30", 1000m, 1500m))!;
        Assert.Equal(($"{yil}-06-10 21:00:00", $"{yil}-06-11 00:30:00", o, h), (k.Metin("baslangic"), k.Metin("bitis"), k.Tam("ortak_id"), k.Tam("hidrant_id")));
        Assert.Equal((3.5m, 1m, 2.5m, 500m), (k.Ondalik("sure_saat"), k.Ondalik("puant_saat"), k.Ondalik("gece_saat"), k.Ondalik("m3")));
        // On the same hydrant a typed overlap is refused, a record starting at its end is kept.
        Assert.Throws<Hata>(() => Ekle($"11.06.{yil} 00:00", $"11.06.{yil} 01:00"));
        Ekle($"11.06.{yil} 00:30", $"11.06.{yil} 01:30");
        Assert.Equal($"{yil}-06-11", app.Bul("parsel", p)!.Metin("son_sulama_tarihi"));
    }

    [Fact]
    public void OtomatikNumaraSeriyiSurdururIptalEdilenTekrarlanmazElleVerilenKorunur()
    {
        var app = Kur.Yonetici(firma);
        var o = Kur.Ortak(app);
        int No(long id) => int.Parse(app.Bul("tahsilat", id)!.Metin("makbuz_no")[2..], Snp.Inv);
        long a = Kur.Tahsilat(app, o, 10m), b = Kur.Tahsilat(app, o, 20m);
        Assert.Matches(@"^M-\d{5}$", app.Bul("tahsilat", a)!.Metin("makbuz_no"));
        Assert.Equal(No(a) + 1, No(b));
        app.Kaydet("tahsilat", new Kayit { ["iptal"] = 1, ["iptal_nedeni"] = "Yanlış tutar" }, b);
        var c = Kur.Tahsilat(app, o, 30m);
        Assert.Equal(No(b) + 1, No(c));
        var elle = app.Kaydet("tahsilat", new Kayit { ["tarih"] = Tr.Bugun(), ["ortak_id"] = o, ["tutar"] = 40, ["odeme_sekli"] = "nakit",
            ["makbuz_no"] = "M-" + (No(c) + 10).ToString("00000", Snp.Inv) });
        Assert.Equal(No(c) + 10, No(elle));
        Assert.Equal(No(elle) + 1, No(Kur.Tahsilat(app, o, 50m)));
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
        // Each line is rounded on its own (an empty factor counts 1); the total and its instalment follow.
        Assert.Equal([749.99m, 100m], app.Kalemler("tahakkuk", t).Select(k => k.Ondalik("tutar")));
        Assert.Equal((849.99m, 849.99m), (app.Bul("tahakkuk", t)!.Ondalik("toplam"), app.Listele("taksit", new Kosul { ["tahakkuk_id"] = t }).Single().Ondalik("tutar")));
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
        // Undeclared parcel: 4 × 500 × 2; the board has 15 days from the report.
        var t = Tutanak("kacak_sulama", Kur.Parsel(app, o, kay, h), 4);
        Assert.Equal((4000m, $"{yil}-07-16"), (app.Bul("tutanak", t)!.Ondalik("ceza_tutari"), app.Bul("tutanak", t)!.Metin("karar_son_tarihi")));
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
