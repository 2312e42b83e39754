/*
 * Builds a suite of automated behaviour tests for the irrigation cooperative rules: member and
 * parcel area limits, crop declarations, irrigation records and planning, invoice sharing,
 * accruals and collections, and management decisions. Kaydet passes one Davranis to five group
 * methods, and each group registers tests through d.Test with a name and a lambda that receives
 * the Uygulama. The private helpers at the top create records through app.Kaydet with fixed
 * defaults, so every test builds its own fresh members, sources and parcels. Engellendi turns a
 * thrown Hata into true, which lets app.Dogrula assert that a rule rejected an operation. RolIle
 * switches the signed-in user for one block and then restores it. The tests rely on the active
 * season, on product tariffs found by name in it, and on demo users named teknik, bekci and
 * muhasip.
 */
using System.Linq;
using CY.Veri;

namespace SuNobetiPro;

/// <summary>38 otomatik test: ölçme-beyan, ÇKS, sulama, plan, paylaştırma, finans, yönetim.</summary>
public static class SnpTestler
{
    #region Kayıt ve sezon yardımcıları

    /// <summary>
    /// Shared by every Kod call for the life of the process. Interlocked.Increment keeps the
    /// counter part of each code distinct even when calls overlap.
    /// </summary>
    private static int _sayac;

    /// <summary>
    /// Builds a code from the prefix, the zero-padded counter (at least three digits) and a random
    /// three-digit number. For example, the first call with "TK" gives "TK-001-" followed by a
    /// value from Demo.Sayi(100, 999).
    /// </summary>
    private static string Kod(string onek) =>
        onek + "-" + Interlocked.Increment(ref _sayac).ToString("000", Snp.Inv) + "-" + Demo.Sayi(100, 999).ToString(Snp.Inv);

    /// <summary>
    /// Returns true only when the action throws Hata, meaning a business rule refused it. It
    /// returns false when the action completes. Any other exception type is not caught, so it still
    /// fails the test instead of counting as a rejection.
    /// </summary>
    private static bool Engellendi(Action islem)
    {
        try
        {
            islem();
            return false;
        }
        catch (Hata)
        {
            return true;
        }
    }

    /// <summary>
    /// Id of the active season. It throws Hata when Snp.AktifSezon returns null, so every helper
    /// that defaults to the active season fails the same way.
    /// </summary>
    private static long Sezon(Uygulama app) => Snp.AktifSezon(app)?.Id ?? throw new Hata("Test için sezon yok.");

    /// <summary>
    /// Looks up a product tariff id by exact name within the given season, or the active one when
    /// none is passed. A result of zero or less counts as missing and throws Hata with the product
    /// name.
    /// </summary>
    private static long Urun(Uygulama app, string ad, long? sezon = null) =>
        app.Db.DegerTam("SELECT `id` FROM `urun_tarife` WHERE `sezon_id` = ? AND `urun_adi` = ?", sezon ?? Sezon(app), ad)
        is var d && d > 0 ? d : throw new Hata("Ürün tarifesi yok: " + ad);

    /// <summary>
    /// Creates an active member with a generated name and TCKN and SMS consent on. The entry date
    /// defaults to 2010-01-01, so the member exists before any date the tests use; the meeting test
    /// overrides it to add a member who joins later.
    /// </summary>
    private static long Ortak(Uygulama app, string? ad = null, string? giris = null) => app.Kaydet("ortak",
        new Kayit { ["ad_soyad_unvan"] = ad ?? ("Test " + Demo.AdSoyad()), ["tckn"] = Demo.Tckn(), ["telefon"] = "05321234567",
            ["koy_mahalle"] = "Test köyü", ["giris_tarihi"] = giris ?? "2010-01-01", ["durum"] = "aktif", ["sms_bilgilendirme"] = 1 });

    /// <summary>
    /// Creates an active deep-well source with a generated code. The meter multiplier is 1, so
    /// metered m³ equals the last reading minus the first. Debit defaults to 80 l/s, exactly two
    /// default 40 l/s hydrants. Annual allocation defaults to 0 unless a test sets it.
    /// </summary>
    private static long Kaynak(Uygulama app, decimal debi = 80m, bool puantYok = true, decimal tahsis = 0m) => app.Kaydet("su_kaynagi",
        new Kayit
        {
            ["kaynak_kodu"] = Kod("TK"), ["ad"] = "Test kuyusu", ["tur"] = "derin_kuyu", ["durum"] = "aktif", ["debi_lt_sn"] = debi,
            ["dinamik_seviye_m"] = 95, ["ek_basinc_m"] = 10, ["pompa_verimi"] = 62, ["tarife_turu"] = "uc_zamanli",
            ["puantta_sulama_yok"] = puantYok ? 1 : 0, ["sayac_carpani"] = 1, ["randiman"] = 0.85, ["tahsis_m3_yil"] = tahsis
        });

    /// <summary>
    /// Creates an active hydrant on the given source. Its 40 l/s default debit is the figure behind
    /// the expected volumes in the meter and planning tests.
    /// </summary>
    private static long Hidrant(Uygulama app, long kaynak, decimal debi = 40m) => app.Kaydet("hidrant",
        new Kayit { ["hidrant_no"] = Kod("TH"), ["su_kaynagi_id"] = kaynak, ["debi_lt_sn"] = debi, ["durum"] = "aktif" });

    /// <summary>
    /// Creates an active parcel whose operator is ortak and whose owner is malik when given,
    /// otherwise the same member. The title area is dekar × 1000 m² with a 100% share, so the
    /// irrigable area sits exactly at the limit that the first test enforces. Ada and parcel
    /// numbers are random.
    /// </summary>
    private static long Parsel(Uygulama app, long ortak, long kaynak, long hidrant, decimal dekar = 20m, long? malik = null) =>
        app.Kaydet("parsel", new Kayit
        {
            ["malik_id"] = malik ?? ortak, ["isleten_id"] = ortak, ["mahalle_koy"] = "Test köyü",
            ["ada"] = Demo.Sayi(500, 899).ToString(Snp.Inv), ["parsel_no"] = Demo.Sayi(1, 90).ToString(Snp.Inv),
            ["tapu_alani_m2"] = dekar * 1000, ["hisse_orani"] = 100, ["sulanabilir_alan_dekar"] = dekar,
            ["su_kaynagi_id"] = kaynak, ["hidrant_id"] = hidrant, ["aktif"] = 1
        });

    /// <summary>
    /// Returns the date part of the active season's start plus gun days, falling back to Saat.Bugun
    /// when the start value gives no date. Offsetting each test by a different day keeps their
    /// irrigation records from overlapping.
    /// </summary>
    private static DateTime SezonGunu(Uygulama app, int gun)
    {
        var s = Cevir.Tarih(app.Bul("sezon", Sezon(app))["baslangic"]) ?? Saat.Bugun;
        return s.Date.AddDays(gun);
    }

    /// <summary>
    /// Saves an unplanned, office-entered irrigation record lasting saat hours from bas. A negative
    /// saat puts the end before the start, which the reversed-duration test relies on. A parsel of
    /// 0 stores null, and meter readings stay null unless both are passed.
    /// </summary>
    private static long Sulama(Uygulama app, long hidrant, long ortak, DateTime bas, double saat,
        decimal? ilk = null, decimal? son = null, long parsel = 0) => app.Kaydet("sulama_kaydi", new Kayit
        {
            ["hidrant_id"] = hidrant, ["ortak_id"] = ortak, ["parsel_id"] = parsel > 0 ? parsel : null,
            ["baslangic"] = Snp.TarihSaatMetni(bas), ["bitis"] = Snp.TarihSaatMetni(bas.AddHours(saat)),
            ["sayac_ilk"] = ilk, ["sayac_son"] = son, ["tur"] = "plan_disi", ["veri_kaynagi"] = "ofis"
        });

    /// <summary>
    /// Saves an accrual that is already finalised, with a single line of quantity 1 and factor 1,
    /// so its total equals tutar. The date defaults to today and the instalment count to 1.
    /// </summary>
    private static long Tahakkuk(Uygulama app, long ortak, decimal tutar, string tur = "diger", int taksit = 1,
        string? tarih = null, long? sezon = null) => app.Kaydet("tahakkuk", new Kayit
        {
            ["sezon_id"] = sezon ?? Sezon(app), ["ortak_id"] = ortak, ["tur"] = tur, ["tarih"] = tarih ?? Tr.Bugun(),
            ["taksit_sayisi"] = taksit, ["durum"] = "kesinlesti"
        }, kalemler: new[] { new Kayit { ["aciklama"] = "Test kalemi", ["miktar"] = 1, ["birim"] = "tutar", ["birim_fiyat"] = tutar, ["katsayi"] = 1 } });
    /// <summary>
    /// Saves a cash receipt dated today by default. The collection tests check how the amount is
    /// offset against open instalments and how much is left as advance.
    /// </summary>
    private static long Tahsilat(Uygulama app, long ortak, decimal tutar, string? tarih = null) => app.Kaydet("tahsilat",
        new Kayit { ["ortak_id"] = ortak, ["tutar"] = tutar, ["tarih"] = tarih ?? Tr.Bugun(), ["odeme_sekli"] = "nakit" });

    /// <summary>
    /// Saves a three-rate invoice for season days 40–70, which covers the irrigation days the
    /// sharing tests use (45–48). Band costs are 100 kWh × 3 = 300 daytime, t2 × 4 peak and 200 × 2
    /// = 400 night. With the usual t2 = 50 that is 300 + 200 + 400 = 900 of energy against the 1000
    /// default total.
    /// </summary>
    private static long Fatura(Uygulama app, long kaynak, decimal toplam = 1000m, decimal? anaSayac = null, decimal t2 = 50m) =>
        app.Kaydet("elektrik_fatura", new Kayit
        {
            ["fatura_no"] = Kod("TF"), ["su_kaynagi_id"] = kaynak, ["donem_baslangic"] = Snp.TarihMetni(SezonGunu(app, 40)),
            ["donem_bitis"] = Snp.TarihMetni(SezonGunu(app, 70)), ["tarife_turu"] = "uc_zamanli",
            ["kwh_t1_gunduz"] = 100, ["kwh_t2_puant"] = t2, ["kwh_t3_gece"] = 200,
            ["birim_t1"] = 3, ["birim_t2"] = 4, ["birim_t3"] = 2, ["toplam_tutar"] = toplam, ["ana_sayac_m3"] = anaSayac
        });

    /// <summary>
    /// Runs islem as the named demo user. The lookup happens before the try, so a missing user
    /// throws Hata without changing the session. Once signed in, finally restores the previous user
    /// even when islem or an assertion throws. If no one was signed in before, the new session
    /// stays open.
    /// </summary>
    private static void RolIle(Uygulama app, string kullanici, Action islem)
    {
        var eski = app.Kimlik.Kullanici;
        app.Kimlik.OturumAc(app.Kimlik.KullaniciBul(kullanici) ?? throw new Hata("Demo kullanıcısı yok: " + kullanici));
        try { islem(); }
        finally { if (eski is not null) app.Kimlik.OturumAc(eski); }
    }

    #endregion

    #region 1-6. Ölçme, beyan, ÇKS

    /// <summary>
    /// Registers the tests for area limits, crop declarations, member exit and death, and ÇKS
    /// matching.
    /// </summary>
    private static void AlanVeBeyan(Davranis d)
    {
        d.Test("Parsel sulanabilir alanı tapu alanı ve hisse oranını aşamaz", app =>
        {
            var o = Ortak(app);
            var kay = Kaynak(app);
            var h = Hidrant(app, kay);
            var veri = new Kayit
            {
                ["malik_id"] = o, ["mahalle_koy"] = "Test", ["ada"] = "701", ["parsel_no"] = "3",
                ["tapu_alani_m2"] = 20000, ["hisse_orani"] = 50, ["sulanabilir_alan_dekar"] = 12,
                ["su_kaynagi_id"] = kay, ["hidrant_id"] = h
            };
            //   Test arazi: 20.000 m² × %50 = 10 da; 12 da reddedilmeli.
            app.Dogrula(Engellendi(() => app.Kaydet("parsel", veri)), "20.000 m² × %50 = 10 da sınırını aşan 12 da kaydedilmemeli.");
            // 20,000 m² × 50% = 10,000 m² = 10 da, so exactly 10 da must be accepted. The same
            // record object is reused after the rejected attempt.
            veri["sulanabilir_alan_dekar"] = 10;
            var p = app.Kaydet("parsel", veri);
            // The record set no isleten_id, so this checks that the save filled in the owner as
            // operator.
            app.Dogrula(app.Bul("parsel", p).Tam("isleten_id") == o, "İşleten boşsa malik işletmeli.");
        });

        d.Test("Beyan alanı parselin sulanabilir alanını aşamaz; ikinci ürün ayrı sınırlanır", app =>
        {
            var o = Ortak(app);
            var kay = Kaynak(app);
            // The parcel has a 10 da irrigable area. The first declaration fills it with the main
            // crop and also fills a separate 10 da with a second crop.
            var p = Parsel(app, o, kay, Hidrant(app, kay), 10);
            var sezon = Sezon(app);
            app.Kaydet("urun_beyan", new Kayit { ["sezon_id"] = sezon, ["ortak_id"] = o },
                kalemler: new[]
                {
                    new Kayit { ["parsel_id"] = p, ["urun_id"] = Urun(app, "Buğday"), ["ekili_dekar"] = 10, ["sulama_yontemi"] = "yagmurlama" },
                    //   İkinci ürün ayrı alan: 10 da daha eklenebilir.
                    new Kayit { ["parsel_id"] = p, ["urun_id"] = Urun(app, "İkinci ürün silajlık mısır"), ["ekili_dekar"] = 10, ["sulama_yontemi"] = "yagmurlama" }
                });
            // Any further main-crop area, here 1 da of Yonca in a new declaration, exceeds the 10
            // da already declared.
            app.Dogrula(Engellendi(() => app.Kaydet("urun_beyan", new Kayit { ["sezon_id"] = sezon, ["ortak_id"] = o },
                kalemler: new[] { new Kayit { ["parsel_id"] = p, ["urun_id"] = Urun(app, "Yonca"), ["ekili_dekar"] = 1, ["sulama_yontemi"] = "salma" } })),
                "Ana ürün alanı 10 da'yı aşmamalı.");
            // A second-crop area is also capped at the parcel's 10 da across declarations, so even
            // 0.5 da more is refused.
            app.Dogrula(Engellendi(() => app.Kaydet("urun_beyan", new Kayit { ["sezon_id"] = sezon, ["ortak_id"] = o },
                kalemler: new[] { new Kayit { ["parsel_id"] = p, ["urun_id"] = Urun(app, "İkinci ürün silajlık mısır"), ["ekili_dekar"] = 0.5, ["sulama_yontemi"] = "salma" } })),
                "İkinci ürün alanı da 10 da ile sınırlı olmalı.");
        });

        d.Test("Aynı sezonda bir parsel yalnızca bir ortağın beyanında yer alabilir", app =>
        {
            var a = Ortak(app);
            var b = Ortak(app);
            var kay = Kaynak(app);
            var p = Parsel(app, a, kay, Hidrant(app, kay), 20);
            var sezon = Sezon(app);
            app.Kaydet("urun_beyan", new Kayit { ["sezon_id"] = sezon, ["ortak_id"] = a },
                kalemler: new[] { new Kayit { ["parsel_id"] = p, ["urun_id"] = Urun(app, "Dane mısır"), ["ekili_dekar"] = 8, ["sulama_yontemi"] = "salma" } });
            // The parcel is already in member a's declaration for this season, so member b is
            // refused even with a smaller 5 da area.
            app.Dogrula(Engellendi(() => app.Kaydet("urun_beyan", new Kayit { ["sezon_id"] = sezon, ["ortak_id"] = b },
                kalemler: new[] { new Kayit { ["parsel_id"] = p, ["urun_id"] = Urun(app, "Dane mısır"), ["ekili_dekar"] = 5, ["sulama_yontemi"] = "salma" } })),
                "Başka ortağın beyanındaki parsel reddedilmeli.");
        });

        d.Test("Beyan satırı MAX(ekili, tespit) dekar, yöntem indirimi ve geç beyan artışıyla ücretlenir", app =>
        {
            //   Sınır: 10 da ekili, 12 da tespit → 12 dekar; damla %15 indirimli, geç beyan %10 artışlı.
            var u = Snp.BeyanSatirUcreti(10, 12, 500m, "damla", 15m, true, 10m);
            // The arguments are planted da, observed da, price per da, method, method discount %,
            // late flag and late surcharge %. The charged area is max(10, 12) = 12, and 12 × 500 ×
            // 0.85 × 1.10 = 5,610.
            app.Dogrula(u.UcretlenenDekar == 12 && u.Tutar == 500m * 12 * 0.85m * 1.10m,
                "12 da × 500 × 0,85 × 1,10 = 5.610,00 olmalı, bulunan: " + u.Tutar);
            //   Salmada indirim yok; zamanında beyanda artış yok.
            app.Dogrula(Snp.BeyanSatirUcreti(10, 0, 500m, "salma", 15m, false, 10m).Tutar == 5000m,
                "Salmada indirim, zamanında beyanda artış olmamalı.");

            var o = Ortak(app);
            var kay = Kaynak(app);
            var p = Parsel(app, o, kay, Hidrant(app, kay), 20);
            var sezon = app.Bul("sezon", Sezon(app));
            var urun = app.Bul("urun_tarife", Urun(app, "Şeker pancarı"));
            //   Beyan süresi bitti; bu ortak geç beyan eder → artış uygulanır ve işaretlenir.
            var son = Tr.TarihEkle(sezon.Metin("beyan_son_tarihi"), 5, "day");
            // The declaration date is five days past beyan_son_tarihi, so it is late. The planted
            // area is 10 da and the observed area 12 da.
            var id = app.Kaydet("urun_beyan", new Kayit { ["sezon_id"] = sezon.Id, ["ortak_id"] = o, ["beyan_tarihi"] = son },
                kalemler: new[] { new Kayit { ["parsel_id"] = p, ["urun_id"] = urun.Id, ["ekili_dekar"] = 10, ["tespit_dekar"] = 12, ["sulama_yontemi"] = "damla" } });
            var beyan = app.Bul("urun_beyan", id);
            var kalem = app.Kalemler("urun_beyan", id)[0];
            // The expected amount is recomputed from the stored product and season values rather
            // than fixed numbers, so the test follows whatever those tariffs hold.
            var beklenen = Snp.BeyanSatirUcreti(10, 12, urun.Ondalik("dekar_ucreti"), "damla",
                urun.Ondalik("damla_yagmurlama_indirim"), true, sezon.Ondalik("gec_beyan_artis")).Tutar;
            //   Tespit beyandan büyükse uyumsuzdur.
            app.Dogrula(beyan.Bool("gec_beyan"), "Son tarihten sonraki beyan geç beyan işaretlenmeli.");
            app.Dogrula(kalem.Ondalik("satir_tutar") == beklenen && beyan.Ondalik("tahmini_ucret") == beklenen,
                "Satır tutarı " + beklenen + " olmalı, bulunan: " + kalem.Ondalik("satir_tutar"));
            // The observed 12 da exceeds the planted 10 da.
            app.Dogrula(beyan.Metin("kontrol_durumu") == "uyumsuz", "Tespit beyandan büyükse beyan uyumsuz olmalı.");
        });

        d.Test("İhraç edilen ortakta çıkış karar no zorunludur; vefatta mirasçı olmadan beyan açılmaz", app =>
        {
            var o = Ortak(app);
            // Member exit by expulsion with no decision number must throw Hata.
            app.Dogrula(Engellendi(() => app.Kaydet("ortak", new Kayit { ["durum"] = "ihrac" }, o)),
                "Karar no olmadan ihraç kaydedilmemeli.");
            app.Kaydet("ortak", new Kayit { ["durum"] = "ihrac", ["cikis_karar_no"] = "GK-TEST/1" }, o);
            // A length of 10 matches a date-only text such as yyyy-MM-dd.
            app.Dogrula(app.Bul("ortak", o).Metin("cikis_tarihi").Length == 10, "Çıkış tarihi kendiliğinden yazılmalı.");

            var v = Ortak(app);
            var kay = Kaynak(app);
            var p = Parsel(app, v, kay, Hidrant(app, kay), 15);
            // The death status is saved without a representing heir, which is what blocks the
            // declaration below.
            app.Kaydet("ortak", new Kayit { ["durum"] = "vefat" }, v);
            var kalem = new[] { new Kayit { ["parsel_id"] = p, ["urun_id"] = Urun(app, "Yonca"), ["ekili_dekar"] = 5, ["sulama_yontemi"] = "salma" } };
            // The same line array is reused for the successful declaration after the heir is
            // recorded.
            app.Dogrula(Engellendi(() => app.Kaydet("urun_beyan", new Kayit { ["sezon_id"] = Sezon(app), ["ortak_id"] = v }, kalemler: kalem)),
                "Mirasçı temsilcisi olmadan beyan açılmamalı.");
            app.Kaydet("ortak", new Kayit { ["mirasci_temsilci"] = "Oğlu Test" }, v);
            app.Kaydet("urun_beyan", new Kayit { ["sezon_id"] = Sezon(app), ["ortak_id"] = v }, kalemler: kalem);
        });

        d.Test("ÇKS satırı TCKN ve ada/parsel ile eşleştirilir", app =>
        {
            var o = Ortak(app);
            var kay = Kaynak(app);
            var p = Parsel(app, o, kay, Hidrant(app, kay), 12);
            var par = app.Bul("parsel", p);
            // The village is given in upper case and the name is just "x". The test expects the
            // match to come from TCKN plus ada and parcel numbers despite those differences.
            var c = app.Kaydet("cks_kayit", new Kayit
            {
                ["sezon_id"] = Sezon(app), ["tckn"] = app.Bul("ortak", o).Metin("tckn"),
                ["ad_soyad"] = "x", ["mahalle_koy"] = "TEST KÖYÜ", ["ada"] = par.Metin("ada"),
                ["parsel_no"] = par.Metin("parsel_no"), ["urun_adi"] = "Yonca", ["alan_dekar"] = 12
            });
            var k = app.Bul("cks_kayit", c);
            // The saved ÇKS row is expected to carry the member and parcel ids filled in by
            // matching.
            app.Dogrula(k.Tam("ortak_id") == o && k.Tam("parsel_id") == p, "ÇKS satırı ortak ve parselle eşleşmeli.");
        });
    }

    #endregion

    #region 7-16. Sulama ve plan

    /// <summary>
    /// Registers the tests for tariff-band splitting, record validation, meter checks, volume and
    /// duration formulas, the planner, source capacity, allocation, pump efficiency and watchman
    /// permissions.
    /// </summary>
    private static void SulamaVePlan(Davranis d)
    {
        d.Test("Sulama kaydı gündüz, puant ve gece dilimlerine ayrıştırılır (gece yarısını aşan kayıt dahil)", app =>
        {
            //   16:00–07:00 arası 15 saat; gece yarısını aşar.
            var bas = new DateTime(2026, 6, 10, 16, 0, 0);
            // This split uses the fixed default bands, without reading them from the database.
            var ayrisim = Snp.DilimAyristir(bas, bas.AddHours(15), Snp.Dilimler.Varsayilan);
            app.Dogrula(ayrisim.Gunduz == 2 && ayrisim.Puant == 5 && ayrisim.Gece == 8,
                "16:00–07:00: gündüz 2, puant 5, gece 8 saat olmalı; bulunan " + ayrisim.Gunduz + " / " + ayrisim.Puant + " / " + ayrisim.Gece);

            // The source is created with puantYok set to false for this record, which crosses the
            // peak band boundary.
            var kay = Kaynak(app, puantYok: false);
            var h = Hidrant(app, kay);
            var o = Ortak(app);
            // The bands are read for the record's start date, so the expected split matches
            // whatever bands apply that season day.
            var g = SezonGunu(app, 30).AddHours(20.5); //   20:30'dan sabah 08:30'a 12 saat
            var id = Sulama(app, h, o, g, 12);
            var k = app.Bul("sulama_kaydi", id);
            var dilim = Snp.DilimleriBul(app, Snp.TarihMetni(g));
            var dogru = Snp.DilimAyristir(g, g.AddHours(12), dilim);
            // The three band hours must add up to the stored 12-hour duration, with nothing lost
            // around midnight.
            app.Dogrula(k.Ondalik("sure_saat") == 12m && k.Ondalik("gunduz_saat") + k.Ondalik("puant_saat") + k.Ondalik("gece_saat") == 12m,
                "Dilim toplamı süreye eşit olmalı.");
            app.Dogrula(k.Ondalik("gece_saat") == dogru.Gece && k.Ondalik("puant_saat") == dogru.Puant,
                "Kayıt dilimleri ayrıştırmayla aynı olmalı.");
        });

        d.Test("Ters süreli, 48 saati aşan ve sayacı geri giden kayıt reddedilir", app =>
        {
            var kay = Kaynak(app);
            var h = Hidrant(app, kay);
            var o = Ortak(app);
            var bas = SezonGunu(app, 31).AddHours(22);
            // Each of these three records is rejected on its own: an end two hours before the
            // start, a 49-hour span, and a meter falling from 500 to 400.
            app.Dogrula(Engellendi(() => Sulama(app, h, o, bas, -2)), "Bitişi başlangıçtan önce kayıt reddedilmeli.");
            app.Dogrula(Engellendi(() => Sulama(app, h, o, bas, 49)), "48 saati aşan kayıt reddedilmeli.");
            app.Dogrula(Engellendi(() => Sulama(app, h, o, bas, 3, 500m, 400m)), "Sayaç son < ilk reddedilmeli.");
        });

        d.Test("Aynı hidrantta zamanı çakışan sulama kaydedilemez", app =>
        {
            var kay = Kaynak(app);
            var h = Hidrant(app, kay);
            var o = Ortak(app);
            var bas = SezonGunu(app, 32).AddHours(22);
            // This first record runs 22:00–04:00 on hydrant h. It is the record the next three
            // attempts are measured against.
            Sulama(app, h, o, bas, 6);
            //   22:00–04:00 ile 03:00–06:00 çakışıyor → kaydedilemez.
            app.Dogrula(Engellendi(() => Sulama(app, h, o, bas.AddHours(5), 3)), "Kesişen kayıt reddedilmeli.");
            //   Birbirine bitişik ama kesişmeyen kayıt kabul edilir (04:00–06:00).
            Sulama(app, h, o, bas.AddHours(6), 2);
            //   Farklı hidrant aynı zamanda çalışabilir.
            Sulama(app, Hidrant(app, kay), o, bas.AddHours(1), 2);
        });

        d.Test("Sayaç hacmi beklenenin %110'unu aşarsa ya da %50'sinin altında kalırsa şüpheli işaretlenir", app =>
        {
            //   2 saat, 40 lt/sn → beklenen 288 m³.
            var kay = Kaynak(app);
            // At 40 l/s for 2 hours the expected volume is 40 × 7,200 / 1,000 = 288 m³. The three
            // records continue one meter reading, 1000 → 1400 → 1680 → 1780.
            var h = Hidrant(app, kay);
            var o = Ortak(app);
            var bas = SezonGunu(app, 33).AddHours(22);
            // 400 / 288 ≈ 139%, above the 110% bound. 280 / 288 ≈ 97% is inside the band. 100 /
            // 288 ≈ 35% is below the 50% bound.
            var fazla = Sulama(app, h, o, bas, 2, 1000, 1400);          //   400 m³ — beklenenin %139'u
            var normalKayit = Sulama(app, h, o, bas.AddHours(3), 2, 1400, 1680);      //   280 m³ — normal
            var dusukKayit = Sulama(app, h, o, bas.AddHours(6), 2, 1680, 1780);       //   100 m³ — %35
            app.Dogrula(app.Bul("sulama_kaydi", fazla).Bool("sayac_supheli"), "400 m³ (beklenen 288) şüpheli olmalı.");
            app.Dogrula(!app.Bul("sulama_kaydi", normalKayit).Bool("sayac_supheli"), "280 m³ normal olmalı.");
            app.Dogrula(app.Bul("sulama_kaydi", dusukKayit).Bool("sayac_supheli"), "100 m³ (%35) şüpheli olmalı.");
            // With the source multiplier 1, the stored m³ is 1680 − 1400 = 280.
            app.Dogrula(app.Bul("sulama_kaydi", normalKayit).Ondalik("m3") == 280m, "m³ = (son − ilk) × çarpan olmalı.");
        });

        d.Test("Gerekli hacim ve süre: 20 da × 50 mm / 0,85 = 1.176 m³; 40 lt/sn ile 8,2 saat", app =>
        {
            //   A = 20 × 50 = 1.000 m³; m³ = 1.000 / 0,85 = 1.176,47.
            var m3 = Snp.GerekliHacim(20, 50, 0.85m);
            // 40 l/s is 144 m³ per hour, and 1,176.47 / 144 ≈ 8.17 h, which rounds to 8.2.
            var saat = Snp.SulamaSuresi(m3, 40);
            app.Dogrula(Snp.Yuvarla(m3, 0) == 1176 && Snp.Yuvarla(saat, 1) == 8.2m,
                "Hacim 1.176 m³ ve süre 8,2 saat olmalı; bulunan " + m3 + " / " + saat);
        });

        d.Test("Planlayıcı gece dilimine öncelik verir, puantı atlar ve borçlu ortağı bekletir", app =>
        {
            //   Tek kaynak, iki hidrant; kaynak debisi 80 lt/sn.
            var kay = Kaynak(app);
            var h1 = Hidrant(app, kay);
            var h2 = Hidrant(app, kay);
            var sezon = Sezon(app);
            var urun = Urun(app, "Yonca");
            // Three members, each with a 15 da Yonca declaration. Member 0 is on h1 and members 1
            // and 2 share h2.
            var ortaklar = new List<long>();
            //   Üç ortak, üç parsel; üçüncüsü borçlu (bekletilir).
            for (var i = 0; i < 3; i++)
            {
                var o = Ortak(app);
                ortaklar.Add(o);
                var pp = Parsel(app, o, kay, i == 0 ? h1 : h2, 15);
                app.Kaydet("urun_beyan", new Kayit { ["sezon_id"] = sezon, ["ortak_id"] = o },
                    kalemler: new[] { new Kayit { ["parsel_id"] = pp, ["urun_id"] = urun, ["ekili_dekar"] = 15, ["sulama_yontemi"] = "yagmurlama" } });
            }
            // The third member is marked plandan_cikarildi by a direct database update, so the
            // planner sees it as a member to hold back.
            app.Db.Guncelle("ortak", new Kayit { ["su_kesme_durumu"] = "plandan_cikarildi" }, ortaklar[2]);

            var bas = SezonGunu(app, 50).AddHours(6);
            // Plans a three-day window from 06:00 on season day 50 for this source only.
            var oneri = Snp.OtomatikSirala(app, kay, sezon, bas, bas.AddDays(3));
            var dilim = Snp.DilimleriBul(app, Snp.TarihMetni(bas));
            app.Dogrula(oneri.Satirlar.Count == 2, "İki ortak sıraya alınmalı, bulunan: " + oneri.Satirlar.Count);
            // A row passes if it starts at or after the night-band start, or before the daytime
            // start, which is the part of night after midnight.
            app.Dogrula(oneri.Satirlar.All(s => s.Baslangic.TimeOfDay == dilim.Gece || s.Baslangic.TimeOfDay > dilim.Gece
                || s.Baslangic.TimeOfDay < dilim.Gunduz), "Satırlar gece dilimine yerleşmeli.");
            app.Dogrula(oneri.Satirlar[0].Baslangic.TimeOfDay == dilim.Gece, "İlk satır gece başlangıcında olmalı: " + oneri.Satirlar[0].Baslangic);
            // No planned row may overlap the peak band, as judged by Snp.PuantaGiriyor with the
            // same day's bands.
            app.Dogrula(oneri.Satirlar.All(s => !Snp.PuantaGiriyor(s.Baslangic, s.Bitis, dilim)), "Puant diliminde sulama olmamalı.");
            app.Dogrula(oneri.Bekletilen.Count == 1 && oneri.Bekletilen[0].OrtakId == ortaklar[2], "Borçlu ortak bekletilmeli.");

            // Saving the proposal must carry the held-back count into the plan record.
            var p = Snp.PlanKaydet(app, kay, sezon, bas, bas.AddDays(3), oneri);
            app.Dogrula(app.Bul("sulama_plani", p).Tam("bekletilen_ortak_sayisi") == 1, "Planda bir bekletilen ortak görünmeli.");
        });

        d.Test("Eşzamanlı hidrant debisi kaynak debisini aşan plan kaydedilmez", app =>
        {
            // Each plan line runs for 3 hours from baslangic, which sets the overlap in the two
            // attempts below.
            static Kayit PlanKalemi(long ortak, long parsel, long hidrant, DateTime baslangic) => new Kayit
            {
                ["ortak_id"] = ortak, ["parsel_id"] = parsel, ["hidrant_id"] = hidrant, ["sure_saat"] = 3,
                ["plan_baslangic"] = Snp.TarihSaatMetni(baslangic), ["durum"] = "planlandi"
            };

            //   Aynı zaman dilimine 40 + 40 lt/sn; kaynak 50 lt/sn.
            var kay = Kaynak(app, debi: 50);
            var h1 = Hidrant(app, kay);
            var h2 = Hidrant(app, kay);
            var o1 = Ortak(app);
            var o2 = Ortak(app);
            var p1 = Parsel(app, o1, kay, h1, 10);
            var p2 = Parsel(app, o2, kay, h2, 10);
            // The plan window is one day from 22:00 on season day 55. The same header record ust
            // is reused for both save attempts.
            var bas = SezonGunu(app, 55).AddHours(22);
            var ust = new Kayit { ["su_kaynagi_id"] = kay, ["sezon_id"] = Sezon(app), ["donem_baslangic"] = Snp.TarihSaatMetni(bas), ["donem_bitis"] = Snp.TarihSaatMetni(bas.AddDays(1)) };
            // The lines start one hour apart and each lasts 3 hours, so both hydrants draw 40 l/s
            // at once from 23:00 to 01:00. That is 80 l/s against a 50 l/s source.
            app.Dogrula(Engellendi(() => app.Kaydet("sulama_plani", ust, kalemler: new[] { PlanKalemi(o1, p1, h1, bas), PlanKalemi(o2, p2, h2, bas.AddHours(1)) })),
                "40 + 40 lt/sn > 50 lt/sn kaydedilmemeli.");
            //   Ardışık olunca aynı debi sığar.
            app.Kaydet("sulama_plani", ust, kalemler: new[] { PlanKalemi(o1, p1, h1, bas), PlanKalemi(o2, p2, h2, bas.AddHours(3)) });
        });

        d.Test("Tahsis kullanımı %80'de uyarı tarihi yazar, %100'de plan yayını yönetici onayı ister", app =>
        {
            // The allocation percentage below is measured against this 1,000 m³ yearly figure.
            var kay = Kaynak(app, tahsis: 1000);            //   Yıllık tahsis 1.000 m³
            var h = Hidrant(app, kay);
            var o = Ortak(app);
            var p = Parsel(app, o, kay, h, 10);
            //   Sulama bu yıl içinde kalsın: üç gün önce 22:00; yıl değişiyorsa 2 Ocak 22:00.
            var bas = Saat.Bugun.AddDays(-3).AddHours(22);
            // Both records must fall in the current calendar year, because allocation use is
            // yearly. If three days back lands in the previous year, 2 January 22:00 is used
            // instead.
            if (bas.Year != Saat.Bugun.Year) bas = new DateTime(Saat.Bugun.Year, 1, 2, 22, 0, 0);
            // Meter 0 → 850 gives 850 m³, which is 85% of 1,000. That is past the 80% warning
            // level but below 100%.
            Sulama(app, h, o, bas, 2, 0, 850);                    //   850 m³ → %85
            var kay2 = app.Bul("su_kaynagi", kay);
            app.Dogrula(kay2.Ondalik("tahsis_kullanim_orani") == 85m && kay2.Metin("tahsis_uyari_tarihi").Length == 10,
                "%85 kullanımda uyarı tarihi yazılmalı.");
            // The meter continues from 850 to 1050, adding 200 m³ for a total of 1,050, or 105%.
            Sulama(app, h, o, bas.AddHours(3), 2, 850, 1050);     //   +200 m³ → %105
            app.Dogrula(app.Bul("su_kaynagi", kay).Ondalik("tahsis_kullanim_orani") >= 100m, "Kullanım %100'ü geçmeli.");

            // The plan is created as a draft as the current user. Only the publish step below is
            // checked against the full allocation.
            var plan = app.Kaydet("sulama_plani", new Kayit
            {
                ["su_kaynagi_id"] = kay, ["sezon_id"] = Sezon(app),
                ["donem_baslangic"] = Snp.TarihSaatMetni(Saat.Bugun.AddDays(1)),
                ["donem_bitis"] = Snp.TarihSaatMetni(Saat.Bugun.AddDays(3))
            }, kalemler: new[] { new Kayit { ["ortak_id"] = o, ["parsel_id"] = p, ["hidrant_id"] = h, ["sure_saat"] = 2,
                ["plan_baslangic"] = Snp.TarihSaatMetni(Saat.Bugun.AddDays(1).AddHours(22)) } });
            //   %100'ü geçen kaynakta teknik sorumlu yayınlayamaz; yönetici/onay verirse olur.
            RolIle(app, "teknik", () => app.Dogrula(Engellendi(() => app.Kaydet("sulama_plani", new Kayit { ["durum"] = "yayinlandi", ["yayin_onayi"] = 1 }, plan)),
                "Teknik sorumlu tahsis dolan kaynağın planını yayınlayamamalı."));
            // Back in the original session, the same publish request with approval must be
            // accepted.
            app.Kaydet("sulama_plani", new Kayit { ["durum"] = "yayinlandi", ["yayin_onayi"] = 1 }, plan);
        });

        d.Test("Pompa gerçek kWh/m³ teorik değerin %25 üstündeyse bakım uyarısı verilir", app =>
        {
            //   Teorik = 0,002725 × (95 + 10) / 0,62 = 0,4615
            app.Dogrula(Snp.TeorikKwhM3(95, 10, 62m) == 0.4615m, "Teorik = 0,002725 × 105 / 0,62 = 0,4615 olmalı.");
            // 0.002725 × 105 / 0.62 ≈ 0.4615 kWh/m³, and 25% above that is about 0.577. Each
            // invoice uses 1,000 m³: 700 kWh gives 0.70, which warns, and 500 kWh gives 0.50,
            // which does not. A fresh source per case keeps the invoices apart.
            foreach (var (kwh, beklenen) in new[] { (700m, true), (500m, false) })
            {
                var kay = Kaynak(app);
                // Only daytime kWh and price are set, and the period ends today, so this invoice
                // alone feeds Snp.Verim for the new source.
                app.Kaydet("elektrik_fatura", new Kayit
                {
                    ["fatura_no"] = Kod("TF"), ["su_kaynagi_id"] = kay, ["donem_baslangic"] = Tr.TarihEkle(Tr.Bugun(), -30, "day"),
                    ["donem_bitis"] = Tr.Bugun(), ["tarife_turu"] = "uc_zamanli", ["kwh_t1_gunduz"] = kwh,
                    ["birim_t1"] = 3, ["toplam_tutar"] = kwh * 3m, ["ana_sayac_m3"] = 1000
                });
                var v = Snp.Verim(app, app.Bul("su_kaynagi", kay));
                app.Dogrula(v.Uyari == beklenen, kwh + " kWh / 1.000 m³ için uyarı " + (beklenen ? "verilmeli." : "verilmemeli."));
            }
        });

        d.Test("Su bekçisi borç tutarını göremez ve atanmadığı kaynağa kayıt giremez", app =>
        {
            var o = Ortak(app);
            // The 500 accrual gives the member a balance that the watchman must not see.
            Tahakkuk(app, o, 500m);
            var kay = Kaynak(app);
            var h = Hidrant(app, kay);
            RolIle(app, "bekci", () =>
            {
                // A null bakiye field is taken to mean the value is hidden from this role, not
                // that it is zero.
                app.Dogrula(app.Bul("ortak", o)["bakiye"] is null, "Su bekçisi bakiye görmemeli.");
                app.Dogrula(!app.Kimlik.Izin("tahakkuk", "oku") && !app.Kimlik.Izin("tahsilat", "oku"),
                    "Su bekçisi tahakkuk ve tahsilat görmemeli.");
                // Season day 60 at 22:00 is used both here and after assignment. The rejected
                // attempt leaves no record, so the later one does not overlap it.
                app.Dogrula(Engellendi(() => Sulama(app, h, o, SezonGunu(app, 60).AddHours(22), 2)),
                    "Atanmadığı kaynağa kayıt girememeli.");
            });
            // This runs in the original session. It assigns the source to the bekci user, and
            // after that the same record is accepted under that role.
            app.Kaydet("su_kaynagi", new Kayit { ["sorumlu_bekci"] = app.Kimlik.KullaniciBul("bekci").Id }, kay);
            RolIle(app, "bekci", () => Sulama(app, h, o, SezonGunu(app, 60).AddHours(22), 2));
        });
    }

    #endregion

    #region 17-20. Paylaştırma

    /// <summary>
    /// Registers the electricity-invoice sharing tests: band-based shares and rounding, moving the
    /// cost of an empty band, loss handling, and finalising and undoing a share.
    /// </summary>
    private static void Paylastirma(Davranis d)
    {
        d.Test("Üç zamanlı fatura dilim saatlerine göre paylaştırılır; kuruş farkı en büyük paya eklenir", app =>
        {
            // Three 40 l/s hydrants exactly fill the 120 l/s source. Peak irrigation is allowed,
            // so member o3 can irrigate in the peak band.
            var kay = Kaynak(app, debi: 120, puantYok: false);
            var h1 = Hidrant(app, kay, 40);
            var h2 = Hidrant(app, kay, 40);
            var h3 = Hidrant(app, kay, 40);
            var o1 = Ortak(app);
            var o2 = Ortak(app);
            var o3 = Ortak(app);
            //   Dilimleri sulama gününe göre al.
            var g = SezonGunu(app, 45);
            // Record starts are built from the band starts of season day 45. Each record then
            // falls inside one band whatever the season's band times are.
            var dilim = Snp.DilimleriBul(app, Snp.TarihMetni(g));
            //   o1: 2 saat gündüz + 3 saat gece = 5 saat; o2: 5 saat gece; o3: 1 saat puant.
            Sulama(app, h1, o1, g + dilim.Gunduz, 2);
            Sulama(app, h1, o1, g + dilim.Gece, 3);
            Sulama(app, h2, o2, g + dilim.Gece, 5);
            Sulama(app, h3, o3, g + dilim.Puant, 1);
            var faturaId = Fatura(app, kay, toplam: 1000m, t2: 50m);
            // The expected shares follow from splitting each band's cost by hours: daytime 300 to
            // o1, peak 200 to o3, and night 400 as 3/8 and 5/8, giving 150 and 250. That makes
            // 450, 250 and 200, out of 900. Scaling to the 1,000 total (× 10/9) gives 500, 277.78
            // and 222.22.
            var s = Snp.PaylastirmaHesapla(app, faturaId, "dilimli_saat");
            app.Dogrula(s.PayToplami == 1000m, "Paylar toplamı fatura toplamına eşit olmalı, bulunan: " + s.PayToplami);
            static decimal PayBul(Snp.PaylastirmaSonucu s2, long o) => s2.Paylar.First(p => p.OrtakId == o).Pay;
            // A one-cent tolerance allows for rounding of each share.
            app.Dogrula(Math.Abs(PayBul(s, o1) - 500m) <= 0.01m && Math.Abs(PayBul(s, o2) - 277.78m) <= 0.01m && Math.Abs(PayBul(s, o3) - 222.22m) <= 0.01m,
                "Paylar ≈ 500 / 277,78 / 222,22 olmalı; bulunan " + PayBul(s, o1) + " / " + PayBul(s, o2) + " / " + PayBul(s, o3));

            //   Kuruş farkı: üç ortak birer saat, fatura 100 ₺.
            var kay2 = Kaynak(app, debi: 120, puantYok: false);
            var ortaklar = new[] { Ortak(app), Ortak(app), Ortak(app) };
            foreach (var o in ortaklar) Sulama(app, Hidrant(app, kay2, 40), o, g + dilim.Gece, 1);
            // The second invoice has only a night band (50 kWh × 2). The three one-hour night
            // records share 100 equally.
            var fat2 = app.Kaydet("elektrik_fatura", new Kayit
            {
                ["fatura_no"] = Kod("TF"), ["su_kaynagi_id"] = kay2, ["donem_baslangic"] = Snp.TarihMetni(SezonGunu(app, 40)),
                ["donem_bitis"] = Snp.TarihMetni(SezonGunu(app, 70)), ["tarife_turu"] = "uc_zamanli",
                ["kwh_t3_gece"] = 50, ["birim_t3"] = 2, ["toplam_tutar"] = 100
            });
            var s2 = Snp.PaylastirmaHesapla(app, fat2, "dilimli_saat");
            // 100 / 3 = 33.333…, so three rounded shares of 33.33 make 99.99. The 0.01 gap goes to
            // exactly one share, giving 33.34 + 33.33 + 33.33 = 100.
            app.Dogrula(s2.PayToplami == 100m && s2.KurusFarki == 0.01m && s2.Paylar.Count(p => p.Pay == 33.34m) == 1
                && s2.Paylar.Count(p => p.Pay == 33.33m) == 2, "Kuruş farkı (0,01) en büyük paya eklenmeli; paylar: " + string.Join(" / ", s2.Paylar.Select(p => p.Pay)));
        });

        d.Test("Sulama olmayan dilimin bedeli diğer dilimlere saat oranında aktarılır", app =>
        {
            //   Puantta sulama olmayan kaynak; puant bedeli diğer dilimlere aktarılır.
            var kay = Kaynak(app, debi: 120, puantYok: true);
            var o1 = Ortak(app);
            var o2 = Ortak(app);
            var g = SezonGunu(app, 46);
            var dilim = Snp.DilimleriBul(app, Snp.TarihMetni(g));
            Sulama(app, Hidrant(app, kay, 40), o1, g + dilim.Gece, 4);
            Sulama(app, Hidrant(app, kay, 40), o2, g + dilim.Gunduz, 4);
            // With peak irrigation off, the 200 peak cost (50 kWh × 4) has no hours of its own.
            // The 900 total equals the 900 of energy, so no scaling applies.
            var faturaId = Fatura(app, kay, toplam: 900m, t2: 50m);   //   Puant bedeli 200 ₺
            var s = Snp.PaylastirmaHesapla(app, faturaId, "dilimli_saat");
            //   Puant bedeli (200) iki dilime 4/4 saat oranında aktarılır.
            var p1 = s.Paylar.First(p => p.OrtakId == o1).Pay;
            var p2 = s.Paylar.First(p => p.OrtakId == o2).Pay;
            // Night 400 and daytime 300 stay with their users, and the 200 peak cost splits 4 : 4,
            // giving 500 and 400.
            app.Dogrula(p1 == 500m && p2 == 400m, "Puant bedeli (200) iki dileme 4/4 saat oranında aktarılmalı: 400 + 100 ve 300 + 100; bulunan " + p1 + " / " + p2);
            app.Dogrula(s.Uyarilar.Any(u => u.Contains("Puant", StringComparison.Ordinal)), "Sulama olmayan dilim uyarısı verilmeli.");
        });

        d.Test("Kayıp kooperatif gideri seçilirse ortaklara düşen tutar azalır; %15 üstü kayıp uyarı verir", app =>
        {
            //   Sezondaki kayıp ayarı test boyunca değiştirilip sonda eski haliyle geri yüklenir.
            const int OrtakM3 = 400, SayacM3 = 500;      //   Ortak sayacı 400, ana sayaç 500 m³ → %20 kayıp
            // The season's loss setting is saved first so finally can write it back.
            var sezon = app.Bul("sezon", Sezon(app));
            var eskiDagitim = sezon.Metin("kayip_dagitimi");
            // The season is changed by a direct update and then the cache is cleared. The restore
            // in finally does the same, even if an assertion or call throws, so later tests see
            // the original setting.
            app.Db.Guncelle("sezon", new Kayit { ["kayip_dagitimi"] = "kooperatif_gideri" }, sezon.Id);
            app.Motor.OnbellekTemizle();
            try
            {
                var kay = Kaynak(app, debi: 80);
                var o1 = Ortak(app);
                var g = SezonGunu(app, 47);
                var dilim = Snp.DilimleriBul(app, Snp.TarihMetni(g));
                Sulama(app, Hidrant(app, kay, 40), o1, g + dilim.Gece, 3, 0, OrtakM3);
                var faturaId = Fatura(app, kay, toplam: 1000m, anaSayac: SayacM3, t2: 50m);   //   Fatura toplamından kooperatif düşer.
                // Loss is (500 − 400) / 500 = 20%. Under the kooperatif_gideri setting, 20% of the
                // 1,000 invoice, which is 200, is set aside, leaving 800 to share. This one uses
                // the plain hours method.
                var s = Snp.PaylastirmaHesapla(app, faturaId, "saat");
                app.Dogrula(s.KayipOrani == 0.2m && s.HedefTutar == 800m && s.KooperatifGideri == 200m,
                    "Kayıp %20 → ortaklara 800, kooperatife 200 düşmeli; bulunan " + s.HedefTutar);
                app.Dogrula(s.Uyarilar.Any(u => u.StartsWith("Kayıp oranı", StringComparison.Ordinal)), "%15 üstü kayıp uyarısı verilmeli.");
            }
            finally
            {
                app.Db.Guncelle("sezon", new Kayit { ["kayip_dagitimi"] = eskiDagitim }, sezon.Id);
                app.Motor.OnbellekTemizle();
            }
        });

        d.Test("Paylaştırılan fatura yeniden paylaştırılamaz; mahsup yoksa geri alınır", app =>
        {
            var kay = Kaynak(app, debi: 120, puantYok: false);
            var o1 = Ortak(app);
            var o2 = Ortak(app);
            var g = SezonGunu(app, 48);
            var dilim = Snp.DilimleriBul(app, Snp.TarihMetni(g));
            var kayit = Sulama(app, Hidrant(app, kay, 40), o1, g + dilim.Gece, 4);
            Sulama(app, Hidrant(app, kay, 40), o2, g + dilim.Gece, 2);
            var f = Fatura(app, kay, toplam: 1000m, t2: 50m);
            // Finalising returns the number of accruals created, one per member who irrigated: o1
            // with 4 hours and o2 with 2.
            app.Dogrula(Snp.PaylastirmaKesinlestir(app, f) == 2, "İki ortağa tahakkuk oluşmalı.");
            app.Dogrula(app.Bul("sulama_kaydi", kayit).Tam("elektrik_fatura_id") == f, "Kayıt faturaya bağlanmalı.");
            //   Paylaştırılmış fatura ve bağlı sulama kaydı kilitli; paylaştırma yeniden çalışmaz.
            app.Dogrula(Engellendi(() => Snp.PaylastirmaKesinlestir(app, f)), "Paylaştırılmış fatura yeniden paylaştırılmamalı.");
            app.Dogrula(Engellendi(() => app.Kaydet("sulama_kaydi", new Kayit { ["not"] = "değişiklik" }, kayit)),
                "Paylaştırılmış kayıt değiştirilmemeli.");
            //   Hiç mahsup edilmemiş paylaştırma geri alınır; kayıt serbest bırakılır.
            Snp.PaylastirmaGeriAl(app, f);
            // After the undo, no accrual tied to this invoice may remain in any status other than
            // iptal. The record's invoice link must be empty.
            app.Dogrula(app.Say("tahakkuk", new Kosul { ["kaynak_fatura_id"] = f, ["durum !="] = "iptal" }) == 0
                && app.Bul("sulama_kaydi", kayit).Bos("elektrik_fatura_id"), "Geri almada tahakkuklar iptal, kayıt serbest olmalı.");
            // The invoice is shared again after the undo. The 50 receipt is then offset against
            // o1's new accrual, and that offset is what blocks a second undo.
            Snp.PaylastirmaKesinlestir(app, f);
            Tahsilat(app, o1, 50m);
            app.Dogrula(Engellendi(() => Snp.PaylastirmaGeriAl(app, f)), "Mahsup edilmiş paylaştırma geri alınmamalı.");
        });
    }

    #endregion

    #region 21-32. Tahakkuk, tahsilat, borçlu/su kesme, banka

    /// <summary>
    /// Registers the tests for instalments, offsetting receipts, advances, cancellation, late
    /// interest, water-cut sanctions, exemptions, duplicate accruals, role limits, clearance
    /// letters, SMS limits and bank matching.
    /// </summary>
    private static void Finans(Davranis d)
    {
        d.Test("Taksitlendirmede son taksit kuruş farkını alır, vadeler sezon aralığıyla ilerler", app =>
        {
            // 1000 / 3 rounds to 333.33 each, and the last instalment takes the rest: 1000 −
            // 666.66 = 333.34. With an interval of 1, the due dates move one month at a time from
            // 15 November.
            var p = Snp.TaksitPlani(1000m, 3, "2026-11-15", 1);
            app.Dogrula(p[0].Tutar == 333.33m && p[1].Tutar == 333.33m && p[2].Tutar == 333.34m, "333,33 + 333,33 + 333,34 olmalı.");
            app.Dogrula(p[0].Vade == "2026-11-15" && p[1].Vade == "2026-12-15" && p[2].Vade == "2027-01-15", "Vadeler aylık ilerlemeli.");
            //   Kaydedilen tahakkukta taksitler bu planla aynı olmalı.
            var o = Ortak(app);
            // A 1000 accrual in 3 instalments must store the same split as the pure plan above.
            var t = Tahakkuk(app, o, 1000m, "diger", 3);
            var taksitler = app.Listele("taksit", new Kosul { ["tahakkuk_id"] = t }, "taksit_no ASC");
            app.Dogrula(taksitler.Count == 3 && taksitler.Sum(x => x.Ondalik("tutar")) == 1000m
                && taksitler[2].Ondalik("tutar") == 333.34m, "Kesinleşen tahakkukun 3 taksiti olmalı.");
        });

        d.Test("Tahsilat en eski vadeden başlayarak (FIFO) mahsup edilir, artan avans olur", app =>
        {
            var o = Ortak(app);
            // 900 in three instalments gives 300 each, listed by due date for the offset checks.
            var t = Tahakkuk(app, o, 900m, "diger", 3);
            var taksitler = app.Listele("taksit", new Kosul { ["tahakkuk_id"] = t }, "vade_tarihi ASC");
            //   650 ₺: ilk iki taksit kapanır, üçüncüye 50 ₺ yazılır.
            Tahsilat(app, o, 650m);
            var sonra = app.Listele("taksit", new Kosul { ["tahakkuk_id"] = t }, "vade_tarihi ASC");
            // 650 closes 300 + 300 and puts 50 on the third instalment. That leaves 250 open
            // there, with partial status.
            app.Dogrula(sonra[0].Ondalik("kalan") == 0m && sonra[1].Ondalik("kalan") == 0m && sonra[2].Ondalik("kalan") == 250m
                && sonra[2].Metin("durum") == "kismi", "650 ₺ önce ilk iki taksiti kapatmalı, üçüncüye 50 ₺ yazmalı.");
            //   400 ₺: 250 mahsup, 150 avans.
            var t2 = Tahsilat(app, o, 400m);
            var makbuz = app.Bul("tahsilat", t2);
            // The second receipt of 400 pays the remaining 250 and keeps 150 as advance.
            app.Dogrula(makbuz.Ondalik("mahsup_edilen") == 250m && makbuz.Ondalik("avans_kalan") == 150m, "Artan 150 ₺ avans olmalı.");
            // A negative balance means the cooperative owes the member: 900 accrued against 1,050
            // paid.
            app.Dogrula(Snp.Bakiye(app, o) == -150m, "Bakiye −150 (alacak) olmalı.");
            // This list was read before any payment. Only its row count is checked, and the row
            // states come from the re-read list.
            app.Dogrula(taksitler.Count == 3, "Üç taksit olmalı.");
        });

        d.Test("Avans, sonradan kesinleşen tahakkuka kendiliğinden mahsup edilir", app =>
        {
            var o = Ortak(app);
            // There is no open debt yet, so the whole 300 is left as advance on the receipt.
            var t1 = Tahsilat(app, o, 300m);
            app.Dogrula(app.Bul("tahsilat", t1).Ondalik("avans_kalan") == 300m, "Açık borç yokken tutarın tamamı avans olmalı.");
            // Finalising this 200 accrual uses 200 of the advance, leaving 100 on the receipt and
            // no open debt.
            Tahakkuk(app, o, 200m);
            app.Dogrula(app.Bul("tahsilat", t1).Ondalik("avans_kalan") == 100m && Snp.AcikBorc(app, o) == 0m,
                "Avans yeni taksite mahsup edilmeli, 100 ₺ kalmalı.");
        });

        d.Test("Tahsilat iptali gerekçe ister ve mahsupları geri alır", app =>
        {
            var o = Ortak(app);
            Tahakkuk(app, o, 400m);
            var t = Tahsilat(app, o, 400m);
            app.Dogrula(Snp.AcikBorc(app, o) == 0m, "Borç kapanmalı.");
            //   Gerekçesiz iptal reddedilir.
            app.Dogrula(Engellendi(() => app.Kaydet("tahsilat", new Kayit { ["iptal"] = 1 }, t)), "Gerekçesiz iptal reddedilmeli.");
            // Besides cancelling without a reason, changing the amount and deleting the receipt
            // are each refused.
            app.Dogrula(Engellendi(() => app.Kaydet("tahsilat", new Kayit { ["tutar"] = 300 }, t)), "Makbuz tutarı değiştirilmemeli.");
            app.Dogrula(Engellendi(() => app.Sil("tahsilat", t)), "Makbuz silinmemeli.");
            // Cancellation with a reason is accepted. It must remove the receipt's offset lines so
            // the 400 debt is open again.
            app.Kaydet("tahsilat", new Kayit { ["iptal"] = 1, ["iptal_nedeni"] = "Test iptali" }, t);
            app.Dogrula(Snp.AcikBorc(app, o) == 400m && app.Kalemler("tahsilat", t).Count == 0, "İptalde mahsup silinmeli, borç geri gelmeli.");
        });

        d.Test("Gecikme basit faizle hesaplanır ve aynı aralık iki kez tahakkuk edilmez", app =>
        {
            // Simple interest: 1000 × 3% × 45 / 30 = 45.
            app.Dogrula(Snp.GecikmeHesapla(1000m, 3m, 45) == 45m, "1.000 × %3 × 45/30 = 45,00 olmalı.");
            var o = Ortak(app);
            // The accrual is dated 100 days ago. The preview is expected to show 70 days overdue
            // for its single instalment.
            var t = Tahakkuk(app, o, 1000m, "diger", tarih: Tr.TarihEkle(Tr.Bugun(), -100, "day"));
            var taksit = app.Listele("taksit", new Kosul { ["tahakkuk_id"] = t }).First();
            var onizleme = Snp.GecikmeOnizle(app).FirstOrDefault(s => s.Taksit.Id == taksit.Id);
            // FirstOrDefault returns null when the instalment is not offered. The null check makes
            // that a failed assertion instead of an exception.
            app.Dogrula(onizleme is not null && onizleme.Gun == 70, "70 gün gecikme görünmeli.");
            var oran = Snp.SezonOndalik(app.Bul("sezon", Sezon(app)), "gecikme_aylik_oran");
            app.Dogrula(onizleme!.Tutar == Snp.GecikmeHesapla(1000m, oran, 70), "Gecikme tutarı basit faizle hesaplanmalı.");
            // Only the preview row for this instalment is turned into an accrual. After that, the
            // same interval must no longer be offered.
            Snp.GecikmeTahakkukEt(app, new[] { onizleme });
            //   Aynı taksit tablosundaki aralık bir daha önerilmemeli.
            app.Dogrula(Snp.GecikmeOnizle(app).All(s => s.Taksit.Id != taksit.Id), "Aynı aralık ikinci kez tahakkuk edilmemeli.");
            // Single throws if the member has zero or several late-interest accruals, so it also
            // checks that exactly one was created.
            var gecikme = app.Listele("tahakkuk", new Kosul { ["ortak_id"] = o, ["tur"] = "gecikme" }).Single();
            app.Dogrula(gecikme.Ondalik("toplam") == onizleme.Tutar && gecikme.Metin("durum") == "kesinlesti", "Gecikme tahakkuku kesinleşmeli.");
        });

        d.Test("Borç eşiğini aşan ortak su nöbetinden çıkarılır; borç ödenince durum yok'a döner", app =>
        {
            // The threshold amount and day count are read from the season, so the test follows its
            // settings.
            var sezon = app.Bul("sezon", Sezon(app));
            var esik = sezon.Ondalik("su_kesme_esik_tutar");
            var gun = (int)sezon.Tam("su_kesme_esik_gun");
            var o = Ortak(app);
            //   Eşiğin üstünde ve vadesi kritik gün eşiğini geçmiş bir taksit.
            Tahakkuk(app, o, esik + 1000m, "diger", 1, Tr.TarihEkle(Tr.Bugun(), -(gun + 45), "day"));
            // The accrual's amount is threshold + 1000 and it is dated gun + 45 days back, putting
            // it past both thresholds. The test expects the sanction update to propose only a
            // warning at this point.
            app.Dogrula(Snp.YaptirimGuncelle(app, o) == "uyari", "Eşik aşılınca öneri (uyarı) olmalı.");
            RolIle(app, "muhasip", () =>
            {
                app.Dogrula(Engellendi(() => Snp.PlandanCikar(app, o)), "Muhasip su nöbetinden çıkaramamalı.");
            });
            // The current session can remove the member from the rota, which the muhasip session
            // could not.
            Snp.PlandanCikar(app, o);
            app.Dogrula(Snp.SiraDisi(app, o), "Ortak su nöbetine alınmamalı.");
            //   Ödeyince borç kalmaz, durum kendiliğinden 'yok' olur.
            Tahsilat(app, o, esik + 1000m);
            // Paying the full threshold + 1000 clears the debt. The status is expected to return
            // to yok on its own, without a further call.
            app.Dogrula(app.Bul("ortak", o).Metin("su_kesme_durumu") == "yok", "Borç ödenince durum yok'a dönmeli.");
        });

        d.Test("Su kesme istisnası yalnızca yönetici tarafından gerekçe ve karar no ile verilir", app =>
        {
            var o = Ortak(app);
            // The muhasip attempt has every field the later accepted save has, so only the role
            // differs.
            RolIle(app, "muhasip", () => app.Dogrula(Engellendi(() =>
                app.Kaydet("ortak", new Kayit { ["su_kesme_durumu"] = "istisna_onayli", ["istisna_gerekcesi"] = "x", ["istisna_karar_no"] = "YK-1" }, o)),
                "Muhasip istisna verememeli."));
            app.Dogrula(Engellendi(() => app.Kaydet("ortak", new Kayit { ["su_kesme_durumu"] = "istisna_onayli", ["istisna_gerekcesi"] = "Gerekçe" }, o)),
                "Karar no olmadan istisna verilmemeli.");
            app.Kaydet("ortak", new Kayit { ["su_kesme_durumu"] = "istisna_onayli", ["istisna_gerekcesi"] = "Hayvan içme suyu", ["istisna_karar_no"] = "YK-TEST/3" }, o);
            // Exactly one log entry of this operation must exist for this record id, showing the
            // exemption was logged once.
            app.Dogrula(app.Db.DegerTam("SELECT COUNT(*) FROM `sistem_kayit` WHERE `islem` = 'su_kesme_degisti' AND `kayit_id` = ?", o) == 1,
                "İstisna işlem kaydına yazılmalı.");
        });

        d.Test("Aynı sezon, ortak ve tür için ikinci tahakkuk engellenir", app =>
        {
            var o = Ortak(app);
            Tahakkuk(app, o, 750m, "aidat");
            // The second accrual has the same season, member and aidat type, so it must be
            // rejected.
            app.Dogrula(Engellendi(() => Tahakkuk(app, o, 750m, "aidat")), "İkinci aidat tahakkuku reddedilmeli.");
            Tahakkuk(app, o, 100m, "elektrik_payi");
            // Two electricity-share accruals of different amounts for the same member and season
            // are both accepted.
            Tahakkuk(app, o, 120m, "elektrik_payi");  //   Elektrik payı birden çok kez tahakkuk edilebilir.
        });

        d.Test("Kesinleştirme ve iptal yalnızca yöneticidedir; muhasip taslak hazırlar", app =>
        {
            var o = Ortak(app);
            // t is assigned inside the muhasip block and then used in the original session.
            long t = 0;
            RolIle(app, "muhasip", () =>
            {
                t = app.Kaydet("tahakkuk", new Kayit { ["sezon_id"] = Sezon(app), ["ortak_id"] = o, ["tur"] = "diger", ["durum"] = "taslak" },
                    kalemler: new[] { new Kayit { ["aciklama"] = "Taslak", ["miktar"] = 1, ["birim"] = "tutar", ["birim_fiyat"] = 100 } });
                app.Dogrula(Engellendi(() => app.Kaydet("tahakkuk", new Kayit { ["durum"] = "kesinlesti" }, t)), "Muhasip kesinleştirememeli.");
            });
            // No instalment count is given, and finalising is expected to produce exactly one
            // instalment.
            app.Kaydet("tahakkuk", new Kayit { ["durum"] = "kesinlesti" }, t);
            app.Dogrula(app.Say("taksit", new Kosul { ["tahakkuk_id"] = t }) == 1, "Kesinleşince taksit üretilmeli.");
            RolIle(app, "muhasip", () => app.Dogrula(Engellendi(() =>
                app.Kaydet("tahakkuk", new Kayit { ["durum"] = "iptal", ["iptal_nedeni"] = "x" }, t)), "Muhasip iptal edememeli."));
            app.Kaydet("tahakkuk", new Kayit { ["durum"] = "iptal", ["iptal_nedeni"] = "Test" }, t);
            // Cancelling the accrual must delete its instalments.
            app.Dogrula(app.Say("taksit", new Kosul { ["tahakkuk_id"] = t }) == 0, "İptalde taksitler silinmeli.");
        });

        d.Test("Borçsuzluk yazısı yalnızca bakiye sıfırken ve açık tutanak yokken verilir", app =>
        {
            var o = Ortak(app);
            Tahakkuk(app, o, 300m);
            // The 300 accrual is open, so a clearance letter is refused. Paying 300 must make it
            // allowed, and an open report must block it again.
            app.Dogrula(!Snp.BorcsuzlukVerilebilir(app, o), "Borçlu ortağa borçsuzluk yazısı verilmemeli.");
            Tahsilat(app, o, 300m);
            app.Dogrula(Snp.BorcsuzlukVerilebilir(app, o), "Borcu kapanan ortağa verilebilmeli.");
            app.Kaydet("tutanak", new Kayit { ["tur"] = "tesis_hasari", ["sezon_id"] = Sezon(app), ["ortak_id"] = o, ["aciklama"] = "Test", ["durum"] = "acik" });
            app.Dogrula(!Snp.BorcsuzlukVerilebilir(app, o), "Açık tutanak varken verilmemeli.");
        });

        d.Test("Aynı taksit için 7 gün içinde ikinci SMS kaydedilmez", app =>
        {
            var o = Ortak(app);
            var t = Tahakkuk(app, o, 500m);
            var taksit = app.Listele("taksit", new Kosul { ["tahakkuk_id"] = t }).First();
            // The message text comes from Snp.BorcMesaji for this member and instalment.
            var kayit = new Kayit { ["kanal"] = "sms", ["tur"] = "borc", ["ortak_id"] = o, ["taksit_id"] = taksit.Id,
                ["mesaj"] = Snp.BorcMesaji(app, app.Bul("ortak", o), taksit) };
            // Each save is given its own copy of the same field set, so the second attempt does
            // not reuse the instance passed to the first.
            app.Kaydet("bildirim_kaydi", kayit.Kopya());
            app.Dogrula(Engellendi(() => app.Kaydet("bildirim_kaydi", kayit.Kopya())), "7 gün içinde ikinci SMS reddedilmeli.");
            // The first SMS record must stamp today's date on the instalment. This is the date the
            // seven-day check works from.
            app.Dogrula(app.Bul("taksit", taksit.Id).Metin("son_bildirim_tarihi") == Tr.Bugun(), "Taksitin son bildirim tarihi yazılmalı.");
            //   SMS izni kapalı ortağa SMS kaydedilemez.
            app.Kaydet("ortak", new Kayit { ["sms_bilgilendirme"] = 0 }, o);
            // This attempt has no instalment id, so the rejection here comes from the member's SMS
            // consent, now set to 0.
            app.Dogrula(Engellendi(() => app.Kaydet("bildirim_kaydi", new Kayit { ["kanal"] = "sms", ["ortak_id"] = o, ["mesaj"] = "x" })),
                "SMS izni olmayan ortağa SMS kaydedilmemeli.");
        });

        d.Test("Banka hareketi açıklamasındaki ortak no ya da TCKN ile eşleştirilir", app =>
        {
            var o = Ortak(app);
            var ortak = app.Bul("ortak", o);
            // The three descriptions hold the member number, the TCKN, and neither. They must give
            // the match methods ortak_no, tckn and yok in that order.
            var h1 = app.Kaydet("banka_hareket", new Kayit { ["tarih"] = Tr.Bugun(), ["aciklama"] = "EFT SULAMA " + ortak.Metin("ortak_no") + " TAKSIT", ["tutar"] = 250 });
            var h2 = app.Kaydet("banka_hareket", new Kayit { ["tarih"] = Tr.Bugun(), ["aciklama"] = "FAST " + ortak.Metin("tckn") + " ODEME", ["tutar"] = 150 });
            var h3 = app.Kaydet("banka_hareket", new Kayit { ["tarih"] = Tr.Bugun(), ["aciklama"] = "BILINMEYEN GONDEREN", ["tutar"] = 99 });
            app.Dogrula(app.Bul("banka_hareket", h1).Tam("onerilen_ortak_id") == o && app.Bul("banka_hareket", h1).Metin("eslesme_yontemi") == "ortak_no",
                "Ortak no ile eşleşmeli.");
            app.Dogrula(app.Bul("banka_hareket", h2).Tam("onerilen_ortak_id") == o && app.Bul("banka_hareket", h2).Metin("eslesme_yontemi") == "tckn",
                "TCKN ile eşleşmeli.");
            app.Dogrula(app.Bul("banka_hareket", h3).Metin("eslesme_yontemi") == "yok", "Eşleşmeyen hareket beklemede kalmalı.");
            // Only the member-number movement is turned into a receipt. Its 250 amount must carry
            // over unchanged.
            var makbuz = Snp.BankaTahsilataDonustur(app, h1);
            app.Dogrula(app.Bul("banka_hareket", h1).Metin("durum") == "tahsilata_donustu" && app.Bul("tahsilat", makbuz).Ondalik("tutar") == 250m,
                "Hareket tahsilata dönüşmeli.");
        });
    }

    #endregion
    #region 33-38. Yönetim
    /// <summary>
    /// Finds or creates a season three years back, coded "T" plus the year, with one product "Test
    /// pancarı". Values are aidat 600, infrastructure 30 per da, 2 monthly instalments, 3% late
    /// rate and penalty factor 2. Creation runs only when the code is not found, so later calls
    /// reuse the same season. If the season exists without the product, Urun throws Hata.
    /// </summary>
    private static (long sezon, long urun) TestSezonu(Uygulama app)
    {
        var yil = Saat.Bugun.Year - 3;
        var kod = "T" + yil.ToString(Snp.Inv);
        var id = app.Db.DegerTam("SELECT `id` FROM `sezon` WHERE `sezon_kodu` = ?", kod);
        if (id == 0)
        {
            id = app.Kaydet("sezon", new Kayit
            {
                ["sezon_kodu"] = kod, ["baslangic"] = yil + "-04-01", ["bitis"] = yil + "-10-31",
                ["sabit_aidat"] = 600, ["dekar_basi_altyapi"] = 30, ["taksit_sayisi"] = 2, ["taksit_araligi_ay"] = 1,
                ["gecikme_aylik_oran"] = 3, ["kacak_ceza_katsayisi"] = 2, ["durum"] = "beyan_acik"
            });
            app.Kaydet("urun_tarife", new Kayit
            {
                ["sezon_id"] = id, ["urun_adi"] = "Test pancarı", ["urun_grubu"] = "endustri_bitkisi",
                ["net_su_mm"] = 60, ["sulama_araligi_gun"] = 10, ["dekar_ucreti"] = 500, ["saat_ucreti"] = 900,
                ["m3_ucreti"] = 3, ["sulama_donemi_baslangic"] = yil + "-05-01", ["sulama_donemi_bitis"] = yil + "-10-10", ["aktif"] = 1
            });
        }
        return (id, Urun(app, "Test pancarı", id));
    }

    /// <summary>
    /// All member ids in the database except those given. The bulk-finalise tests pass this list to
    /// Snp.TopluKesinlestir.
    /// </summary>
    private static List<long> DigerOrtaklar(Uygulama app, params long[] haric) =>
        app.Db.KolonTam("SELECT `id` FROM `ortak`").Where(x => !haric.Contains(x)).ToList();
    /// <summary>
    /// Registers the tests for illegal-irrigation penalties, bulk accruals, time-based charges,
    /// tenant parcels, general-meeting quorum and expense distribution.
    /// </summary>
    private static void Yonetim(Davranis d)
    {
        d.Test("Kaçak sulama cezası katsayıyla önerilir; karar no olmadan tahakkuka aktarılamaz", app =>
        {
            var sezon = app.Bul("sezon", Sezon(app));
            // The penalty factor is read from the active season, so the expected amounts follow
            // its setting.
            var kat = sezon.Ondalik("kacak_ceza_katsayisi");
            var urun = app.Bul("urun_tarife", Urun(app, "Silajlık mısır"));
            var o = Ortak(app);
            var kay = Kaynak(app);
            var p = Parsel(app, o, kay, Hidrant(app, kay), 15);
            // The record asks for tahakkuka_aktarildi from the start. A copy is saved first and
            // refused, and the original is then reused with status acik.
            var veri = new Kayit
            {
                ["tur"] = "kacak_sulama", ["sezon_id"] = sezon.Id, ["ortak_id"] = o, ["parsel_id"] = p,
                ["urun_id"] = urun.Id, ["tespit_dekar"] = 10, ["aciklama"] = "Test kaçak", ["durum"] = "tahakkuka_aktarildi"
            };
            //   Tahakkuka aktarmak için yönetim kurulu karar no gerekir.
            app.Dogrula(Engellendi(() => app.Kaydet("tutanak", veri.Kopya())), "Karar no olmadan tahakkuka aktarılmamalı.");
            veri["durum"] = "acik";
            var t = app.Kaydet("tutanak", veri);
            //   Beyansız parsel: ceza = tespit × birim ücret × katsayı.
            var beklenen = Snp.Yuvarla(10m * urun.Ondalik("dekar_ucreti") * kat, 2);
            app.Dogrula(app.Bul("tutanak", t).Ondalik("onerilen_ceza") == beklenen && app.Bul("tutanak", t).Ondalik("ceza_tutari") == beklenen,
                "Beyansız parselde ceza " + beklenen + " olmalı.");
            // Adding a board decision number lets the same record move to tahakkuka_aktarildi. The
            // accrual linked through tahakkuk_id must match the proposed penalty.
            app.Kaydet("tutanak", new Kayit { ["yk_karar_no"] = "YK-TEST/7", ["durum"] = "tahakkuka_aktarildi" }, t);
            var tut = app.Bul("tutanak", t);
            var tahakkuk = app.Bul("tahakkuk", tut.Tam("tahakkuk_id"));
            app.Dogrula(tahakkuk is not null && tahakkuk.Metin("tur") == "kacak_ceza" && tahakkuk.Ondalik("toplam") == beklenen
                && tahakkuk.Metin("durum") == "kesinlesti", "Kesinleşmiş kaçak ceza tahakkuku oluşmalı.");

            //   Beyanlı parsel: fark × ücret × (katsayı − 1) → katsayı 2'de fark kadar ceza.
            var p2 = Parsel(app, o, kay, Hidrant(app, kay), 15);
            app.Kaydet("urun_beyan", new Kayit { ["sezon_id"] = sezon.Id, ["ortak_id"] = o },
                kalemler: new[] { new Kayit { ["parsel_id"] = p2, ["urun_id"] = urun.Id, ["ekili_dekar"] = 8, ["sulama_yontemi"] = "salma" } });
            var k = app.Kaydet("tutanak", new Kayit
            {
                ["tur"] = "fazla_alan", ["sezon_id"] = sezon.Id, ["ortak_id"] = o, ["parsel_id"] = p2,
                ["urun_id"] = urun.Id, ["tespit_dekar"] = 10, ["aciklama"] = "Fazla alan"
            });
            // Declared 8 da against an observed 10 da gives a difference of 2. With factor 2, 2 ×
            // price × (2 − 1) is the same as 2 × price.
            app.Dogrula(app.Bul("tutanak", k).Ondalik("onerilen_ceza") == Snp.Yuvarla(2m * urun.Ondalik("dekar_ucreti") * (kat - 1m), 2),
                "Beyanlı parselde fark × ücret × (katsayı − 1) olmalı.");
        });

        d.Test("Toplu tahakkuk alan, aidat ve altyapı kalemlerini üretir ve sezonu tahakkuk edildi yapar", app =>
        {
            // The bulk tests use the back-dated test season, whose fixed tariff gives known
            // totals.
            var (sezon, urun) = TestSezonu(app);
            var o = Ortak(app);
            var kay = Kaynak(app);
            var p = Parsel(app, o, kay, Hidrant(app, kay), 20);
            app.Kaydet("urun_beyan", new Kayit { ["sezon_id"] = sezon, ["ortak_id"] = o },
                kalemler: new[] { new Kayit { ["parsel_id"] = p, ["urun_id"] = urun, ["ekili_dekar"] = 20, ["sulama_yontemi"] = "salma" } });

            // The check must report no blockers for these three types before finalising.
            var turler = new[] { "su_ucreti", "aidat", "altyapi" };
            var kontrol = Snp.TopluKontrolEt(app, sezon, turler);
            app.Dogrula(kontrol.Engeller.Count == 0, "Engel olmamalı: " + string.Join("; ", kontrol.Engeller));
            // Returns the number of accruals created. The list passed holds every other member id,
            // leaving only o out of it.
            var olusan = Snp.TopluKesinlestir(app, sezon, turler, DigerOrtaklar(app, o));
            var tum = app.Listele("tahakkuk", new Kosul { ["sezon_id"] = sezon, ["ortak_id"] = o });
            //   20 da × 500 = 10.000; sabit aidat 600; 20 da × 30 = 600.
            decimal TurToplami(string tur) => tum.Where(t => t.Metin("tur") == tur).Sum(t => t.Ondalik("toplam"));
            // Su ücreti is 20 × 500 = 10,000, aidat is the fixed 600, and altyapı is 20 × 30 =
            // 600. That is three accruals in total.
            app.Dogrula(olusan == 3 && TurToplami("su_ucreti") == 10000m && TurToplami("aidat") == 600m && TurToplami("altyapi") == 600m,
                "Su ücreti 10.000, aidat 600, altyapı 600 olmalı.");
            // Three accruals × the season's 2 instalments = 6 instalments for this member in this
            // season.
            app.Dogrula(tum.All(t => t.Metin("durum") == "kesinlesti") && app.Say("taksit", new Kosul { ["ortak_id"] = o, ["sezon_id"] = sezon }) == 6,
                "Her tahakkukun 2 taksiti olmalı.");
            app.Dogrula(app.Bul("sezon", sezon).Metin("durum") == "tahakkuk_edildi", "Sezon 'tahakkuk edildi' olmalı.");
            //   Aynı ortaklar için ikinci toplu tahakkuk olmaz: önizleme yalnızca diğerlerini gösterir.
            app.Dogrula(Snp.TopluOnizle(app, sezon, turler).All(s => s.OrtakId != o), "Aynı ortak ikinci kez tahakkuk edilmemeli.");
        });

        d.Test("Süre bazlı ücrette kullanılan sulama kayıtları tahakkuk edildi olur, ikinci kez ücretlenmez", app =>
        {
            var (sezon, urun) = TestSezonu(app);
            var o = Ortak(app);
            var kay = Kaynak(app);
            var h = Hidrant(app, kay);
            // The records are dated in the test season's year, which is three years back, inside
            // its April–October span.
            var yil = Saat.Bugun.Year - 3;
            var bas = new DateTime(yil, 6, 10, 22, 0, 0);
            //   4 saat + 2,5 saat = 6,5 saat; 6,5 saat × 900 = 5.850.
            var r1 = app.Kaydet("sulama_kaydi", new Kayit { ["hidrant_id"] = h, ["ortak_id"] = o, ["urun_id"] = urun, ["baslangic"] = Snp.TarihSaatMetni(bas), ["bitis"] = Snp.TarihSaatMetni(bas.AddHours(4)) });
            app.Kaydet("sulama_kaydi", new Kayit { ["hidrant_id"] = h, ["ortak_id"] = o, ["urun_id"] = urun, ["baslangic"] = Snp.TarihSaatMetni(bas.AddDays(10)), ["bitis"] = Snp.TarihSaatMetni(bas.AddDays(10).AddHours(2.5)) });
            // The second record is 10 days later and lasts 2.5 hours. 4 + 2.5 = 6.5 h × the 900
            // hourly price = 5,850.
            Snp.TopluKesinlestir(app, sezon, new[] { "sure_ucreti" }, DigerOrtaklar(app, o));
            var tahakkuk = app.Listele("tahakkuk", new Kosul { ["sezon_id"] = sezon, ["ortak_id"] = o, ["tur"] = "sure_ucreti" }).Single();
            // Single also checks that exactly one time-based accrual was created for the member.
            app.Dogrula(tahakkuk.Ondalik("toplam") == 5850m, "6,5 saat × 900 = 5.850 olmalı, bulunan: " + tahakkuk.Ondalik("toplam"));
            app.Dogrula(app.Bul("sulama_kaydi", r1).Bool("tahakkuk_edildi"), "Kullanılan kayıt 'tahakkuk edildi' olmalı.");
            //   Kullanılan kayıtlar artık toplu tahakkuk önizlemesine girmez — ikinci kez ücretlenemez.
            app.Dogrula(Snp.TopluOnizle(app, sezon, new[] { "sure_ucreti" }).All(s => s.OrtakId != o), "Kayıtlar ikinci kez ücretlenmemeli.");
            //   Tahakkuk edilmiş kayıt değiştirilemez.
            app.Dogrula(Engellendi(() => app.Kaydet("sulama_kaydi", new Kayit { ["bitis"] = Snp.TarihSaatMetni(bas.AddHours(5)) }, r1)),
                "Tahakkuk edilmiş kayıt değiştirilmemeli.");
        });

        d.Test("Kiracı parselde ücret işletene tahakkuk eder, malik bilgi olarak yazılır", app =>
        {
            var (sezon, urun) = TestSezonu(app);
            // The owner gets a fixed name so the owner text on the accrual can be searched for it.
            var malik = Ortak(app, "Malik Test Ortağı");
            var kiraci = Ortak(app);
            var kay = Kaynak(app);
            // The parcel's operator is the tenant and its owner is malik. The declaration is made
            // by the tenant.
            var p = Parsel(app, kiraci, kay, Hidrant(app, kay), 12, malik);
            app.Kaydet("urun_beyan", new Kayit { ["sezon_id"] = sezon, ["ortak_id"] = kiraci },
                kalemler: new[] { new Kayit { ["parsel_id"] = p, ["urun_id"] = urun, ["ekili_dekar"] = 12, ["sulama_yontemi"] = "salma" } });
            // The preview must include the tenant with this parcel and must leave the owner out
            // entirely.
            var onizleme = Snp.TopluOnizle(app, sezon, new[] { "su_ucreti" });
            app.Dogrula(onizleme.Any(s => s.OrtakId == kiraci && s.Kalemler.Any(k => k.Tam("parsel_id") == p))
                && onizleme.All(s => s.OrtakId != malik), "Ücret işletene tahakkuk etmeli.");
            Snp.TopluKesinlestir(app, sezon, new[] { "su_ucreti" }, DigerOrtaklar(app, kiraci));
            var tahakkuk = app.Listele("tahakkuk", new Kosul { ["sezon_id"] = sezon, ["ortak_id"] = kiraci, ["tur"] = "su_ucreti" }).Single();
            // The owner is only named in malik_bilgisi. The accrual itself belongs to the tenant.
            app.Dogrula(tahakkuk.Metin("malik_bilgisi").Contains("Malik Test Ortağı", StringComparison.Ordinal),
                "Malik bilgi olarak yazılmalı: " + tahakkuk.Metin("malik_bilgisi"));
        });

        d.Test("Genel kurul yeter sayısı toplantı tarihindeki aktif ortaklardan hesaplanır", app =>
        {
            // The meeting is 40 days ahead at 10:00. The expected active count is read from the
            // same helper the record should use.
            var tarih = Saat.Bugun.AddDays(40).AddHours(10);
            var aktif = Snp.ToplantiOrtaklari(app, Snp.TarihMetni(tarih)).Count;
            // 25 and 15 are passed as the second argument when reading the quorum ratio and notice
            // days. For example, 37 active members at 25% gives ⌈9.25⌉ = 10.
            var oran = app.SektorAyarOndalik("yeter_sayi_orani", 25m);
            var id = app.Kaydet("toplanti", new Kayit { ["tur"] = "olagan_genel_kurul", ["toplanti_tarihi"] = Snp.TarihSaatMetni(tarih), ["yer"] = "Test" });
            var t = app.Bul("toplanti", id);
            app.Dogrula(t.Tam("aktif_ortak_sayisi") == aktif && t.Tam("yeter_sayi") == (long)Math.Ceiling(aktif * oran / 100m),
                "Yeter sayı ⌈" + aktif + " × %" + oran + "⌉ olmalı.");
            // The suggested notice date is the meeting date minus the notice-day setting.
            app.Dogrula(t.Metin("ilan_tarihi") == Tr.TarihEkle(Snp.TarihMetni(tarih),
                -(int)app.SektorAyarOndalik("ilan_gun_once", 15m), "day"), "İlan tarihi önerilmeli.");
            //   Toplantı tarihine göre: sonradan giren sayılmaz, sonradan çıkan sayılır.
            Ortak(app, giris: Snp.TarihMetni(tarih.AddDays(10)));                        //   Toplantıdan sonra giriş: sayılmaz.
            var cikan = Ortak(app);
            // This member joins in 2010 and leaves five days after the meeting, so on the meeting
            // date they still count. The other new member joins ten days after the meeting and
            // does not count.
            app.Kaydet("ortak", new Kayit { ["durum"] = "istifa", ["cikis_tarihi"] = Snp.TarihMetni(tarih.AddDays(5)) }, cikan);
            // Only the place changes here. Saving must recount active members, giving the original
            // count plus one.
            app.Kaydet("toplanti", new Kayit { ["yer"] = "Test salonu" }, id);          //   Düzenleme aktif ortakları yeniden sayar.
            app.Dogrula(app.Bul("toplanti", id).Tam("aktif_ortak_sayisi") == aktif + 1, "Toplantıdan sonra giren sayılmamalı, sonra çıkan sayılmalı.");
            // In-person attendance is set exactly to ⌈(aktif + 1) × oran / 100⌉, the new quorum,
            // with no proxies. The minimum is enough for yeter_sayi_saglandi.
            app.Kaydet("toplanti", new Kayit { ["asaleten_katilan"] = (long)Math.Ceiling((aktif + 1) * oran / 100m), ["vekaleten_katilan"] = 0, ["durum"] = "yapildi" }, id);
            app.Dogrula(app.Bul("toplanti", id).Bool("yeter_sayi_saglandi"), "Katılım yeter sayıya ulaşınca 'sağlandı' olmalı.");
        });

        d.Test("Gider ortaklara dekar oranında dağıtılır; karar no zorunludur", app =>
        {
            var kay = Kaynak(app);
            var h = Hidrant(app, kay);
            var o1 = Ortak(app);
            var o2 = Ortak(app);
            // Both parcels use source kay, which the expense names, and hold 10 and 30 da.
            Parsel(app, o1, kay, h, dekar: 10);
            Parsel(app, o2, kay, h, dekar: 30);
            var gider = app.Kaydet("gider", new Kayit
            {
                ["tarih"] = Tr.Bugun(), ["su_kaynagi_id"] = kay, ["kategori"] = "boru_hidrant", ["tutar"] = 1000,
                ["kdv"] = 0, ["ortaklara_dagitilacak"] = 1, ["dagitim_anahtari"] = "dekar"
            });
            // The expense has no decision number yet, so distribution must be refused.
            app.Dogrula(Engellendi(() => Snp.GiderDagit(app, gider)), "Karar no olmadan dağıtılmamalı.");
            app.Kaydet("gider", new Kayit { ["dagitim_karar_no"] = "YK-TEST/9" }, gider);
            // 1000 split by area 10 : 30 gives 250 and 750.
            var paylar = Snp.GiderDagitimOnizle(app, gider);
            app.Dogrula(paylar.Count == 2 && paylar.First(p => p.OrtakId == o1).Pay == 250m && paylar.First(p => p.OrtakId == o2).Pay == 750m,
                "Paylar 250 / 750 olmalı.");
            // Distribution returns the number of share accruals created, one per member, and marks
            // the expense as distributed.
            app.Dogrula(Snp.GiderDagit(app, gider) == 2 && app.Bul("gider", gider).Bool("dagitildi"), "Gider dağıtılmış olmalı.");
            app.Dogrula(app.Say("tahakkuk", new Kosul { ["kaynak_gider_id"] = gider, ["tur"] = "gider_payi" }) == 2, "İki gider payı tahakkuku oluşmalı.");
            // Once dagitildi is set, a second distribution attempt must throw.
            app.Dogrula(Engellendi(() => Snp.GiderDagit(app, gider)), "Gider ikinci kez dağıtılmamalı.");
        });
    }
    #endregion

    /// <summary>
    /// Entry point that registers every test group on the given Davranis, in the order the regions
    /// are laid out.
    /// </summary>
    public static void Kaydet(Davranis d)
    {
        AlanVeBeyan(d);
        SulamaVePlan(d);
        Paylastirma(d);
        Finans(d);
        Yonetim(d);
    }
}
