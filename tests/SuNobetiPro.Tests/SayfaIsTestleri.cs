using CY.Veri;
using MiniExcelLibs;
using Xunit;

namespace SuNobetiPro.Tests;

/// <summary>
/// The water-turn, field entry, electricity split, bulk accrual and collection desk pages, and the
/// sanctions: each page's work through the domain calls and saves the page itself makes, in its order
/// (src/SuNobetiSayfasi.cs, SahaGirisSayfasi.cs, PaylastirmaSayfasi.cs, TopluTahakkukSayfasi*.cs,
/// TahsilatMasasiSayfasi.cs); the WPF around them is not built here.
/// </summary>
[Collection("Demo")]
public sealed class SayfaIsTestleri(DemoFirma firma)
{
    [Fact]
    public void SuNobetiOnerisiKaydedilirSaatleriDuzenlenirYayinlanirSiraSmsleriBirKezKuyruklanir()
    {
        var app = Kur.Yonetici(firma);
        var (sezon, urun, yil) = Kur.Sezon(app);
        var kay = Kur.Kaynak(app);
        var h = Kur.Hidrant(app, kay);
        for (var i = 0; i < 2; i++)
        {
            var o = Kur.Ortak(app);
            app.Kaydet("urun_beyan", new Kayit { ["sezon_id"] = sezon, ["ortak_id"] = o }, kalemler: [new Kayit
                { ["parsel_id"] = Kur.Parsel(app, o, kay, h), ["urun_id"] = urun, ["ekili_dekar"] = 10, ["sulama_yontemi"] = "salma" }]);
        }
        var bas = new DateTime(yil, 6, 10, 6, 0, 0);
        var plan = Snp.PlanKaydet(app, kay, sezon, bas, bas.AddDays(3), Snp.OtomatikSirala(app, kay, sezon, bas, bas.AddDays(3)));
        // The plan page's rows, and its "Saatleri kaydet" with a start typed into the second row.
        var dilim = Snp.DilimleriBul(app, Snp.TarihMetni(bas));
        List<Snp.PlanSatiri> Satirlar() => app.Kalemler("sulama_plani", plan)
            .Select(s => Snp.PlanSatiriOlustur(app, app.Bul("su_kaynagi", kay)!, s, dilim)).OrderBy(s => s.Baslangic).ToList();
        void SaatKaydet(DateTime yeni)
        {
            var l = Satirlar();
            l[1].Baslangic = Cevir.Tarih(Alan.TarihSaatCoz(yeni.ToString("dd.MM.yyyy HH:mm", Snp.Inv)))!.Value;
            app.Kaydet("sulama_plani", new Kayit(), plan, l.OrderBy(s => s.Baslangic).Select((s, n) => s.KalemKaydi(n + 1)).ToList());
        }
        var once = Satirlar();
        Assert.Equal((2, "taslak"), (once.Count, app.Bul("sulama_plani", plan)!.Metin("durum")));
        // Onto the first turn's time on the same hydrant: refused, the stored turns unchanged.
        Assert.Throws<Hata>(() => SaatKaydet(once[0].Baslangic.AddHours(1)));
        Assert.Equal(once.Select(s => (s.Id, s.Baslangic)), Satirlar().Select(s => (s.Id, s.Baslangic)));
        // Two hours after it: the same lines updated in place, the stored end following the start.
        SaatKaydet(once[0].Bitis.AddHours(2));
        var sonra = Satirlar();
        Assert.Equal((once[0].Id, once[1].Id), (sonra[0].Id, sonra[1].Id));
        Assert.Equal(Snp.TarihSaatMetni(once[0].Bitis.AddHours(2).AddMinutes(Snp.SureDakika(once[1].Sure))),
            app.Bul("sulama_plani_kalem", once[1].Id)!.Metin("plan_bitis"));

        // Published, then "Sıra SMS kuyruğu" pressed twice: one queued text per turn.
        app.Kaydet("sulama_plani", new Kayit { ["durum"] = "yayinlandi" }, plan);
        for (var kez = 0; kez < 2; kez++)
            foreach (var s in Satirlar().Where(s => s.Durum == "planlandi"
                && app.Db.DegerTam("SELECT `bildirim_gonderildi` FROM `sulama_plani_kalem` WHERE `id` = ?", s.Id) != 1))
                app.Kaydet("bildirim_kaydi", new Kayit { ["kanal"] = "sms", ["tur"] = "sira", ["ortak_id"] = s.OrtakId,
                    ["plan_kalem_id"] = s.Id, ["mesaj"] = Snp.SiraMesaji(app, s) }, null, null, KaydetSecenek.SessizSecenek);
        var sms = app.Listele("bildirim_kaydi", new Kosul { ["plan_kalem_id"] = sonra.Select(s => s.Id).ToArray(), ["durum"] = "kuyrukta" });
        Assert.Equal(2, sms.Count);
        var ilk = sonra[0];
        Assert.All(new[] { app.Bul("ortak", ilk.OrtakId)!.Metin("ad_soyad_unvan"), ilk.Baslangic.ToString("dd.MM.yyyy HH:mm", Snp.Inv),
            ilk.Bitis.ToString("HH:mm", Snp.Inv), ilk.HidrantNo, app.Firma.Ad },
            parca => Assert.Contains(parca, sms.Single(b => b.Tam("plan_kalem_id") == ilk.Id).Metin("mesaj")));
    }

    [Fact]
    public void SahaGirisiSirayiBaslatirBitirinceSulamaKaydiYazarKayitSilinceSiraBosalir()
    {
        var app = Kur.Yonetici(firma);
        var kay = Kur.Kaynak(app);
        var h = Kur.Hidrant(app, kay);
        var o = Kur.Ortak(app);
        var p = Kur.Parsel(app, o, kay, h);
        var gun = Saat.Bugun;
        app.Kaydet("sulama_plani", new Kayit { ["su_kaynagi_id"] = kay, ["sezon_id"] = Kur.AktifSezon(app), ["durum"] = "yayinlandi",
            ["donem_baslangic"] = Snp.TarihSaatMetni(gun), ["donem_bitis"] = Snp.TarihSaatMetni(gun.AddDays(1)) },
            kalemler: [new Kayit { ["ortak_id"] = o, ["parsel_id"] = p, ["hidrant_id"] = h, ["sure_saat"] = 2.5,
                ["plan_baslangic"] = Snp.TarihSaatMetni(gun.AddHours(2)) }]);
        // The page's day window of the source's approved or published turns.
        Kayit Sira() => app.Db.Satirlar("SELECT k.* FROM `sulama_plani_kalem` k JOIN `sulama_plani` p ON p.`id` = k.`sulama_plani_id` WHERE p.`su_kaynagi_id` = ? AND p.`durum` IN ('onayli','yayinlandi') AND k.`plan_baslangic` < ? AND k.`plan_bitis` >= ? ORDER BY k.`plan_baslangic` ASC",
            kay, Tr.TarihEkle(Tr.Bugun(), 1, "day") + " 06:00:00", Tr.Bugun()).Single();

        using (Saat.Sabitle(gun.AddHours(2).AddMinutes(5)))
        {
            app.Db.Guncelle("sulama_plani_kalem", new Kayit { ["fiili_baslangic"] = Tr.Simdi(), ["sayac_baslangic"] = 100m, ["durum"] = "sulaniyor" }, Sira().Id);
            app.Motor.OnbellekTemizle();
        }
        var s = Sira();
        long kayit;
        using (Saat.Sabitle(gun.AddHours(4).AddMinutes(35)))
            kayit = app.Kaydet("sulama_kaydi", new Kayit
            {
                ["hidrant_id"] = s.Tam("hidrant_id"), ["ortak_id"] = s.Tam("ortak_id"), ["parsel_id"] = s.Tam("parsel_id"),
                ["urun_id"] = null, ["plan_kalem_id"] = s.Id, ["baslangic"] = s.Metin("fiili_baslangic"), ["bitis"] = Tr.Simdi(),
                ["sayac_ilk"] = s.Ondalik("sayac_baslangic"), ["sayac_son"] = 460m, ["veri_kaynagi"] = "saha_girisi", ["tur"] = "planli",
            });
        Assert.Equal(("sulandi", kayit), (Sira().Metin("durum"), Sira().Tam("sulama_kaydi_id")));
        Assert.Equal(Tr.Bugun(), app.Bul("parsel", p)!.Metin("son_sulama_tarihi"));
        // Deleting the record (a wrong entry) frees the turn and the parcel's last irrigation date.
        app.Sil("sulama_kaydi", kayit);
        Assert.Equal(("planlandi", true), (Sira().Metin("durum"), Sira().Bos("sulama_kaydi_id")));
        Assert.True(app.Bul("parsel", p)!.Bos("son_sulama_tarihi"));
    }

    [Fact]
    public void PaylastirmaOnizlenirSecilenAnahtarlaKesinlesirGeriAlinir()
    {
        var app = Kur.Yonetici(firma);
        var (sezon, urun, yil) = Kur.Sezon(app);
        var kay = Kur.Kaynak(app, 120m, puantYok: false);
        long o1 = Kur.Ortak(app), o2 = Kur.Ortak(app);
        var g = new DateTime(yil, 6, 10, 22, 0, 0);
        Kur.Sulama(app, Kur.Hidrant(app, kay), o1, g, 3, 0, 400);
        Kur.Sulama(app, Kur.Hidrant(app, kay), o2, g, 1, 0, 100);
        var f = app.Kaydet("elektrik_fatura", new Kayit
        {
            ["fatura_no"] = Kur.Kod("IF"), ["su_kaynagi_id"] = kay, ["donem_baslangic"] = yil + "-06-01", ["donem_bitis"] = yil + "-06-30",
            ["tarife_turu"] = "uc_zamanli", ["kwh_t3_gece"] = 500, ["birim_t3"] = 2, ["toplam_tutar"] = 1000,
        });
        Kayit Fatura() => app.Bul("elektrik_fatura", f)!;
        // The key picked on the page (?anahtar=m3), "Önizlemeyi kaydet", then "Kesinleştir" with the key the preview used.
        var s = Snp.PaylastirmaHesapla(app, f, "m3");
        Snp.PaylastirmaOnizlendi(app, f);
        Assert.Equal("onizleme", Fatura().Metin("paylastirma_durumu"));
        Assert.Equal(2, Snp.PaylastirmaKesinlestir(app, f, s.IstenenAnahtar));
        Assert.Equal(("paylastirildi", "m3"), (Fatura().Metin("paylastirma_durumu"), Fatura().Metin("paylastirma_anahtari")));
        // 1.000 shared by m³ (800 / 200), each with its 5 % management line.
        decimal Tahakkuk(long o) => app.Db.DegerOndalik("SELECT `toplam` FROM `tahakkuk` WHERE `kaynak_fatura_id` = ? AND `ortak_id` = ? AND `durum` = 'kesinlesti'", f, o);
        Assert.Equal((840m, 210m), (Tahakkuk(o1), Tahakkuk(o2)));
        // Re-opened without a key, the page shows the stored key; a preview no longer moves the bill.
        Assert.Equal("m3", Snp.PaylastirmaHesapla(app, f).Anahtar);
        Snp.PaylastirmaOnizlendi(app, f);
        Assert.Equal("paylastirildi", Fatura().Metin("paylastirma_durumu"));
        Assert.Throws<Hata>(() => app.Kaydet("elektrik_fatura", new Kayit { ["toplam_tutar"] = 1100 }, f));

        // "Geri al": the bill waits again, and the page offers the season's key.
        Snp.PaylastirmaGeriAl(app, f);
        Assert.Equal("bekliyor", Fatura().Metin("paylastirma_durumu"));
        Assert.Equal("saat", Snp.PaylastirmaHesapla(app, f).IstenenAnahtar);
        // No kWh measured: the kWh key falls back to acreage, which a declared member without records takes too.
        var o3 = Kur.Ortak(app);
        app.Kaydet("urun_beyan", new Kayit { ["sezon_id"] = sezon, ["ortak_id"] = o3 }, kalemler: [new Kayit
            { ["parsel_id"] = Kur.Parsel(app, o3, kay, Kur.Hidrant(app, kay)), ["urun_id"] = urun, ["ekili_dekar"] = 5, ["sulama_yontemi"] = "salma" }]);
        var kwh = Snp.PaylastirmaHesapla(app, f, "kwh");
        Assert.Equal(("dekar_katsayi", o3), (kwh.Anahtar, kwh.Paylar.Single().OrtakId));
    }

    [Fact]
    public void TopluTahakkukTaslaklariniYoneticiKesinlestirirSezonTahakkukEdilir()
    {
        var app = Kur.Yonetici(firma);
        var (sezon, urun, _) = Kur.Sezon(app);
        var kay = Kur.Kaynak(app);
        var o = Kur.Ortak(app);
        app.Kaydet("urun_beyan", new Kayit { ["sezon_id"] = sezon, ["ortak_id"] = o }, kalemler: [new Kayit
            { ["parsel_id"] = Kur.Parsel(app, o, kay, Kur.Hidrant(app, kay), 20), ["urun_id"] = urun, ["ekili_dekar"] = 20, ["sulama_yontemi"] = "salma" }]);
        string[] turler = ["su_ucreti", "aidat", "altyapi"];
        // The accountant's "Taslak olarak hazırla": drafts only, no instalments, and the preview no longer offers them.
        Kur.Rol(app, "muhasip");
        Assert.Equal(3, Snp.TopluKesinlestir(app, sezon, turler, Kur.Digerleri(app, o)));
        Kur.Yonetici(firma);
        var tahakkuklar = app.Listele("tahakkuk", new Kosul { ["sezon_id"] = sezon, ["ortak_id"] = o });
        Assert.All(tahakkuklar, t => Assert.Equal("taslak", t.Metin("durum")));
        Assert.Equal(0, app.Say("taksit", new Kosul { ["ortak_id"] = o }));
        Assert.DoesNotContain(Snp.TopluOnizle(app, sezon, turler), x => x.OrtakId == o);

        // The administrator's "Taslakları kesinleştir".
        Assert.Equal(3, Snp.TaslaklariKesinlestir(app, sezon));
        Assert.Equal("tahakkuk_edildi", app.Bul("sezon", sezon)!.Metin("durum"));
        Assert.All(app.Listele("tahakkuk", new Kosul { ["sezon_id"] = sezon, ["ortak_id"] = o }), t => Assert.Equal("kesinlesti", t.Metin("durum")));
    }

    [Fact]
    public void GecikmeSecilenTaksitlereTekTahakkuktaIslerIptaliAraligiYenidenAcar()
    {
        var app = Kur.Yonetici(firma);
        var o = Kur.Ortak(app);
        // Two instalments, both overdue (their accrual dated 100 days ago).
        using (Saat.Sabitle(Saat.Simdi.AddDays(-100)))
            Kur.Tahakkuk(app, o, 1000m, Kur.AktifSezon(app), 2);
        List<Snp.GecikmeSatiri> Satirlar() => Snp.GecikmeOnizle(app).Where(s => s.OrtakId == o).ToList();
        var secili = Satirlar();
        Assert.Equal(2, secili.Count);
        // Both instalments in one accrual, a line each.
        Assert.Equal(1, Snp.GecikmeTahakkukEt(app, secili));
        var gecikme = app.Listele("tahakkuk", new Kosul { ["ortak_id"] = o, ["tur"] = "gecikme" }).Single();
        Assert.Equal(secili.Select(s => s.Taksit.Id).Order(), app.Kalemler("tahakkuk", gecikme.Id).Select(k => k.Tam("taksit_id")).Order());
        // Cancelled, the interval is open again: the same days and amounts come back.
        app.Kaydet("tahakkuk", new Kayit { ["durum"] = "iptal", ["iptal_nedeni"] = "Yanlış dönem" }, gecikme.Id);
        Assert.Equal(secili.Select(s => (s.Taksit.Id, s.Gun, s.Tutar)), Satirlar().Select(s => (s.Taksit.Id, s.Gun, s.Tutar)));
    }

    [Fact]
    public void TahsilatMasasiMahsupOnizlemesiKaydedilenMahsuplaAyniGecikmeOnce()
    {
        var app = Kur.Yonetici(firma);
        var o = Kur.Ortak(app);
        using (Saat.Sabitle(Saat.Simdi.AddDays(-100)))
            Kur.Tahakkuk(app, o, 1000m, Kur.AktifSezon(app));
        Snp.GecikmeTahakkukEt(app, Snp.GecikmeOnizle(app).Where(s => s.OrtakId == o));
        // The desk's "Mahsup önizlemesi", then "Tahsil et": the interest (not yet due) goes before the overdue principal.
        foreach (var tutar in new[] { 200m, 2000m })
        {
            var (dilimler, artan) = Snp.MahsupOnizle(app, o, tutar);
            var id = app.Kaydet("tahsilat", new Kayit { ["tarih"] = Tr.Bugun(), ["ortak_id"] = o, ["tutar"] = tutar, ["odeme_sekli"] = "nakit", ["aciklama"] = null });
            Assert.Equal(dilimler.Select(d => (d.Taksit.Id, d.MahsupTuru, d.Tutar)),
                app.Kalemler("tahsilat", id).Select(m => (m.Tam("taksit_id"), m.Metin("mahsup_turu"), m.Ondalik("tutar"))));
            Assert.Equal(artan, app.Bul("tahsilat", id)!.Ondalik("avans_kalan"));
            if (tutar == 200m) Assert.Equal(["gecikme", "anapara"], dilimler.Select(d => d.MahsupTuru));
        }
    }

    [Fact]
    public void MakbuzuOturumdakiKullaniciTahsilEderVerilenTahsilEdenKalir()
    {
        var app = Kur.Yonetici(firma);
        var o = Kur.Ortak(app);
        // The accountant's "Tahsil et" names no collector; a receipt that names one keeps it.
        Kur.Rol(app, "muhasip");
        var muhasip = app.Kimlik.KullaniciBul("muhasip")!.Id;
        var masa = Kur.Tahsilat(app, o, 10m);
        var verilen = app.Kaydet("tahsilat", new Kayit { ["tarih"] = Tr.Bugun(), ["ortak_id"] = o, ["tutar"] = 20, ["odeme_sekli"] = "nakit",
            ["tahsil_eden"] = firma.Yonetici.Id });
        Kur.Yonetici(firma);
        Assert.Equal((muhasip, firma.Yonetici.Id), (app.Bul("tahsilat", masa)!.Tam("tahsil_eden"), app.Bul("tahsilat", verilen)!.Tam("tahsil_eden")));
    }

    [Fact]
    public void BankaDosyasiIceAktarilirEslesirTahsilataDonusurMakbuzIptalindeGeriGelir()
    {
        var app = Kur.Yonetici(firma);
        var o = Kur.Ortak(app);
        Kur.Tahakkuk(app, o, 300m, Kur.AktifSezon(app));
        string dk1 = Kur.Kod("DK"), dk2 = Kur.Kod("DK");
        // A statement with the headers the desk names: a member's transfer and a bank fee.
        var yol = Path.Combine(Directory.CreateTempSubdirectory("banka").FullName, "hareket.xlsx");
        MiniExcel.SaveAs(yol, new[]
        {
            new Dictionary<string, object?> { ["Tarih"] = Saat.Bugun, ["Açıklama"] = "EFT " + app.Bul("ortak", o)!.Metin("ortak_no") + " SULAMA", ["Tutar"] = 300.0, ["Dekont no"] = dk1 },
            new Dictionary<string, object?> { ["Tarih"] = Saat.Bugun, ["Açıklama"] = "HESAP ISLETIM UCRETI", ["Tutar"] = -12.5, ["Dekont no"] = dk2 },
        });
        app.Excel.IceAktar("banka_hareket", yol);
        Kayit H(string dk) => app.Listele("banka_hareket", new Kosul { ["dekont_no"] = dk }).Single();
        Assert.Equal((o, "ortak_no", "yok"), (H(dk1).Tam("onerilen_ortak_id"), H(dk1).Metin("eslesme_yontemi"), H(dk2).Metin("eslesme_yontemi")));

        var makbuz = Snp.BankaTahsilataDonustur(app, H(dk1).Id);
        Assert.Equal(("tahsilata_donustu", makbuz, dk1, 0m), (H(dk1).Metin("durum"), H(dk1).Tam("tahsilat_id"), app.Bul("tahsilat", makbuz)!.Metin("dekont_no"), Snp.AcikBorc(app, o)));
        Assert.Throws<Hata>(() => Snp.BankaTahsilataDonustur(app, H(dk1).Id));
        Assert.Throws<Hata>(() => Snp.BankaTahsilataDonustur(app, H(dk2).Id));
        // Cancelling the receipt puts the movement back in the waiting list and the debt back on the member.
        app.Kaydet("tahsilat", new Kayit { ["iptal"] = 1, ["iptal_nedeni"] = "Yanlış ortağa işlendi" }, makbuz);
        Assert.Equal(("bekliyor", true, 300m), (H(dk1).Metin("durum"), H(dk1).Bos("tahsilat_id"), Snp.AcikBorc(app, o)));
    }

    [Fact]
    public void BankaEslesmesiKaldirilincaOrtakGeriGelmezEslesmedenDonusmez()
    {
        var app = Kur.Yonetici(firma);
        var o = Kur.Ortak(app);
        var h = app.Kaydet("banka_hareket", new Kayit { ["tarih"] = Tr.Bugun(), ["aciklama"] = "EFT " + app.Bul("ortak", o)!.Metin("ortak_no"),
            ["tutar"] = 120, ["dekont_no"] = Kur.Kod("DK") });
        Assert.Equal(o, app.Bul("banka_hareket", h)!.Tam("onerilen_ortak_id"));
        // The desk's picker set to "Eşleşmedi": the rejected member is not matched again, and the movement waits for one.
        app.Kaydet("banka_hareket", new Kayit { ["onerilen_ortak_id"] = null }, h);
        Assert.True(app.Bul("banka_hareket", h)!.Bos("onerilen_ortak_id"));
        Assert.Equal("Önce hareketi bir ortakla eşleştirin.", Assert.Throws<Hata>(() => Snp.BankaTahsilataDonustur(app, h)).Message);
    }

    [Fact]
    public void SmsDosyasiKuyruktakiSatirlariAlirVeDosyayaAktarildiIsaretler()
    {
        var app = Kur.Yonetici(firma);
        var o = Kur.Ortak(app, "0 (532) 765 43 21");
        Kur.Tahakkuk(app, o, 400m, Kur.AktifSezon(app));
        var taksit = app.Listele("taksit", new Kosul { ["ortak_id"] = o })[0];
        // "Seçilenlere SMS (kuyruk)" for an instalment not yet due: the text must not call it overdue.
        app.Kaydet("bildirim_kaydi", new Kayit { ["kanal"] = "sms", ["tur"] = "borc", ["ortak_id"] = o, ["taksit_id"] = taksit.Id,
            ["mesaj"] = Snp.BorcMesaji(app, app.Bul("ortak", o)!, taksit) }, null, null, KaydetSecenek.SessizSecenek);
        List<Kayit> Kuyruk() => app.Listele("bildirim_kaydi", new Kosul { ["kanal"] = "sms", ["durum"] = "kuyrukta", ["ortak_id"] = o }, "tarih ASC");
        var kuyruk = Kuyruk();
        var mesaj = kuyruk.Single().Metin("mesaj");
        Assert.Contains(Tr.ParaBicim(400m, "₺"), mesaj);
        Assert.DoesNotContain("vadesi geçmiş", mesaj);
        // "SMS gönderim dosyası": one row (mobile number, text, sender) per queued notice, which leaves the queue.
        var satir = Snp.SmsDosyasiHazirla(app, kuyruk.Select(k => k.Id)).Single();
        Assert.Matches("^(90)?5327654321$", Cevir.Metin(satir[0]));
        Assert.Equal<object?>(mesaj, satir[1]);
        Assert.Equal<object?>(app.SektorAyarMetin("sms_baslik", app.Firma.Ad), satir[2]);
        Assert.Empty(Kuyruk());
        Assert.Equal("dosyaya_aktarildi", app.Bul("bildirim_kaydi", kuyruk[0].Id)!.Metin("durum"));
    }

    [Fact]
    public void YaptirimTaramasiVadesiGecenBorcluyuUyarirBorcuKalmayaninIstisnasiniKaldirir()
    {
        var app = Kur.Yonetici(firma);
        var sezon = Snp.AktifSezon(app)!;
        var esik = Snp.SezonOndalik(sezon, "su_kesme_esik_tutar", 0m);
        var gun = (int)Snp.SezonOndalik(sezon, "su_kesme_esik_gun", 30m);
        long borclu = Kur.Ortak(app), istisnali = Kur.Ortak(app);
        string Durum(long o) => app.Bul("ortak", o)!.Metin("su_kesme_durumu");
        // The debt was accrued before it fell due, so nothing flagged it then.
        using (Saat.Sabitle(Saat.Simdi.AddDays(-(gun + 60))))
            Kur.Tahakkuk(app, borclu, esik + 1000m, sezon.Id);
        app.Kaydet("ortak", new Kayit { ["su_kesme_durumu"] = "istisna_onayli", ["istisna_gerekcesi"] = "Hayvan içme suyu", ["istisna_karar_no"] = "YK-IS/1" }, istisnali);
        Assert.Equal(("yok", "istisna_onayli"), (Durum(borclu), Durum(istisnali)));
        // An administrator cannot take a member below the threshold off the plan.
        Assert.Throws<Hata>(() => Snp.PlandanCikar(app, istisnali));

        Assert.True(Snp.YaptirimTara(app) >= 2);
        Assert.Equal(("uyari", "yok"), (Durum(borclu), Durum(istisnali)));
        Assert.Equal(1, app.Db.DegerTam("SELECT COUNT(*) FROM `sistem_kayit` WHERE `islem` = 'su_kesme_kalkti' AND `kayit_id` = ?", istisnali));
        Assert.Equal(0, Snp.YaptirimTara(app));
        Snp.PlandanCikar(app, borclu);
        Assert.Equal(0, Snp.YaptirimTara(app));
        Assert.Equal("plandan_cikarildi", Durum(borclu));
    }
}
