/*
 * Fills the application database with a linked demo data set for an irrigation cooperative: users,
 * water sources and hydrants, two seasons with crop tariffs, 26 members, parcels, crop
 * declarations, irrigation records, electricity invoices, collections, expenses, reports,
 * meetings, notifications and CKS rows. Yukle creates one Durum object that carries row ids and
 * running meter totals from step to step. It calls the steps in a fixed order because later steps
 * look up rows written by earlier ones. Member roles are tied to positions in Durum.Ortaklar, so
 * the same index means the same kind of member in every step. Time-dependent rows are computed
 * from Saat.Bugun and written inside Saat.Sabitle scopes, so the history sits around the load day,
 * while Demo supplies the random values that vary between loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Veri;

namespace SuNobetiPro;

/// <summary>Demo veritabanı — 26 ortaklı, dört köyden sulama kooperatifi.</summary>
public static class SnpDemo
{
    /// <summary>
    /// Mutable state shared by every step of Yukle. Each step reads ids written by earlier steps,
    /// so running a step out of order leaves dictionary keys missing, which makes the indexers
    /// throw, or leaves long ids at their default of zero.
    /// </summary>
    private sealed class Durum
    {
        /// <summary>
        /// Row ids of the previous and current sezon records. Sezonlar sets them, and every later
        /// step that files declarations, accruals, plans or reports uses them.
        /// </summary>
        public long OncekiSezon, Sezon;
        /// <summary>
        /// Base year of the current season, computed once in Yukle. The previous season always uses
        /// Yil - 1.
        /// </summary>
        public int Yil;
        /// <summary>
        /// Ids of created users. The two su_bekcisi accounts become sorumlu_bekci of sources and
        /// the giren of irrigation records; Teknik and Muhasip appear as tespit_eden and
        /// tahsil_eden.
        /// </summary>
        public long Bekci1, Bekci2, Teknik, Muhasip;
        /// <summary>
        /// Source code such as "K-01" mapped to its su_kaynagi row id.
        /// </summary>
        public readonly Dictionary<string, long> Kaynak = new();
        /// <summary>
        /// Source id mapped to the ids of its hydrants whose durum is "aktif". Parcels pick their
        /// hydrant only from this list.
        /// </summary>
        public readonly Dictionary<long, List<long>> Hidrantlar = new();
        /// <summary>
        /// Member ids in creation order. Later steps address specific members by index, for example
        /// 7 and 18 as tenants, 20 and 24 as leaving members, 1, 8, 22 and 13 as debtors.
        /// Reordering creation would change every one of these roles.
        /// </summary>
        public readonly List<long> Ortaklar = new();
        /// <summary>
        /// Member id mapped to the village picked for it in Ortaklar. Parseller uses it to place
        /// that member's parcels and choose their source.
        /// </summary>
        public readonly Dictionary<long, string> Koy = new();
        /// <summary>
        /// Crop name mapped to its urun_tarife id in the current season. OncekiUrun below holds the
        /// same map for the previous season.
        /// </summary>
        public readonly Dictionary<string, long> Urun = new();
        public readonly Dictionary<string, long> OncekiUrun = new();
        /// <summary>
        /// Seeded randomly in Kaynaklar and advanced by each saved irrigation, so consecutive
        /// records on one hydrant continue from the last recorded reading.
        /// </summary>
        public readonly Dictionary<long, decimal> Sayac = new(); // hidrant -> m³ sayaç
    }

    /// <summary>
    /// Runs the steps in dependency order. Users come before sources (sorumlu_bekci) and sources
    /// before parcels. Seasons and parcels come before declarations, and declarations before
    /// accruals. Irrigation comes before invoices, which sum sulama_kaydi rows, and invoices come
    /// before GuncelFinans, whose collections look for elektrik_payi accruals. Diger runs last
    /// because it reads declarations, plans, instalments and expenses produced earlier.
    /// </summary>
    public static void Yukle(Uygulama app)
    {
        // The season year switches at month 4. When Saat.Bugun falls in months 1 to 3 the current
        // season is the previous calendar year's; from month 4 on it is the current year's.
        var d = new Durum { Yil = Saat.Bugun.Month < 4 ? Saat.Bugun.Year - 1 : Saat.Bugun.Year };
        Firma(app);
        Kullanicilar(app, d);
        Kaynaklar(app, d);
        Sezonlar(app, d);
        Ortaklar(app, d);
        Parseller(app, d);
        Beyanlar(app, d);
        OncekiSezonFinans(app, d);
        Sulamalar(app, d);
        Faturalar(app, d);
        GuncelFinans(app, d);
        Diger(app, d);
    }

    /// <summary>
    /// Date-only text in invariant culture with a four-digit year, the format used for every date
    /// column written here.
    /// </summary>
    private static string T(DateTime t) => t.ToString("yyyy-MM-dd", Snp.Inv);
    /// <summary>
    /// Same with 24-hour time, used for timestamp columns such as baslangic, bitis and tarih_saat.
    /// </summary>
    private static string TS(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", Snp.Inv);
    /// <summary>
    /// Builds a midnight DateTime. An impossible month or day throws ArgumentOutOfRangeException,
    /// so every call in this class passes days that exist in their month: random days never exceed
    /// 28, and day 31 appears only with 31-day months.
    /// </summary>
    private static DateTime G(int yil, int ay, int gun) => new(yil, ay, gun);

    /// <summary>
    /// Writes the cooperative's identity settings through AyarYaz. The IBAN setting is first
    /// written with a fixed value, then overwritten with a Demo.Iban() value when Tr.IbanGecerli
    /// rejects the fixed one.
    /// </summary>
    private static void Firma(Uygulama app)
    {
        app.AyarYaz("firma_yetkili", "Mehmet Aksoy");
        app.AyarYaz("firma_telefon", "03325171234");
        app.AyarYaz("firma_eposta", "kizilyazisulama@demo.local");
        app.AyarYaz("firma_vergi_dairesi", "Karapınar");
        app.AyarYaz("firma_vergi_no", "5830412967");
        app.AyarYaz("firma_iban", "TR320010009999901234567890");
        app.AyarYaz("firma_adres", "Kızılyazı Mah. Cumhuriyet Cad. No: 12, Karapınar / Konya");
        app.AyarYaz("belge_alt_notu", "Kızılyazı Köyü Tarımsal Sulama Kooperatifi · Tarım ve Orman Bakanlığı tip ana sözleşmesi");
        // Demo IBAN geçerli değilse yerine geçerli bir IBAN yazılır
        if (!Tr.IbanGecerli("TR320010009999901234567890"))
            app.AyarYaz("firma_iban", Demo.Iban());
    }

    /// <summary>
    /// Creates five accounts with one role string each. The denetci id is not kept because no later
    /// step refers to it.
    /// </summary>
    private static void Kullanicilar(Uygulama app, Durum d)
    {
        d.Muhasip = app.KullaniciOlustur("Ayşe Karaca", "muhasip@demo.local", "Demo1234", "muhasip");
        d.Teknik = app.KullaniciOlustur("Hasan Demir", "teknik@demo.local", "Demo1234", "teknik_sorumlu");
        d.Bekci1 = app.KullaniciOlustur("Ali Kurt", "bekci@demo.local", "Demo1234", "su_bekcisi");
        d.Bekci2 = app.KullaniciOlustur("Veli Şahin", "bekci2@demo.local", "Demo1234", "su_bekcisi");
        app.KullaniciOlustur("Fatma Yıldız", "denetci@demo.local", "Demo1234", "denetci");
    }

    /// <summary>Üç su kaynağı ve hidrantlar.</summary>
    private static void Kaynaklar(Uygulama app, Durum d)
    {
        // Every date in these records derives from Yil or from Saat.Bugun. The Bugun-based ones
        // (meter inspection, next maintenance, insurance end) stay a fixed number of days after
        // the load day; for K-01 these are 24, 40 and 95 days.
        var y = d.Yil;
        d.Kaynak["K-01"] = app.Kaydet("su_kaynagi", new Kayit
        {
            ["kaynak_kodu"] = "K-01", ["ad"] = "Kızılyazı 1 No'lu Derin Kuyu", ["tur"] = "derin_kuyu",
            ["durum"] = "aktif", ["dsi_belge_turu"] = "kullanma_belgesi", ["dsi_belge_no"] = "42-KNY-YAS-1187",
            ["belge_tarihi"] = "2014-06-12", ["tahsis_m3_yil"] = 400000, ["debi_lt_sn"] = 80, ["derinlik_m"] = 180,
            ["dinamik_seviye_m"] = 95, ["ek_basinc_m"] = 10, ["pompa_marka_model"] = "Standart Pompa 10\" dalgıç, 12 kademe",
            ["pompa_gucu_kw"] = 160, ["pompa_verimi"] = 62, ["elektrik_abone_no"] = "3001284471",
            ["tesisat_no"] = "4007712093", ["dagitim_sirketi"] = "MEDAŞ", ["tarife_turu"] = "uc_zamanli",
            ["puantta_sulama_yok"] = 1, ["ana_sayac_no"] = "AS-1187", ["sayac_tipi"] = "kartli_on_odemeli",
            ["sayac_carpani"] = 1, ["sayac_muayene_tarihi"] = T(Saat.Bugun.AddDays(24)),
            ["son_bakim_tarihi"] = T(G(y, 3, 18)),
            ["sonraki_bakim_tarihi"] = T(Saat.Bugun.AddDays(40)), ["sigorta_bitis"] = T(Saat.Bugun.AddDays(95)),
            ["randiman"] = 0.85, ["sorumlu_bekci"] = d.Bekci1,
        });
        // K-02 has the nearest deadlines of the three sources: next maintenance in 9 days and
        // insurance ending in 21 days. Its last maintenance lies in month 11 of the year before
        // Yil.
        d.Kaynak["K-02"] = app.Kaydet("su_kaynagi", new Kayit
        {
            ["kaynak_kodu"] = "K-02", ["ad"] = "Yeşilyurt 2 No'lu Derin Kuyu", ["tur"] = "derin_kuyu",
            ["durum"] = "aktif", ["dsi_belge_turu"] = "kullanma_belgesi", ["dsi_belge_no"] = "42-KNY-YAS-1342",
            ["belge_tarihi"] = "2016-04-03", ["tahsis_m3_yil"] = 300000, ["debi_lt_sn"] = 60, ["derinlik_m"] = 210,
            ["dinamik_seviye_m"] = 110, ["ek_basinc_m"] = 10, ["pompa_marka_model"] = "Sumak SDM 8\", 14 kademe",
            ["pompa_gucu_kw"] = 132, ["pompa_verimi"] = 55, ["elektrik_abone_no"] = "3001290315",
            ["tesisat_no"] = "4007719951", ["dagitim_sirketi"] = "MEDAŞ", ["tarife_turu"] = "uc_zamanli",
            ["puantta_sulama_yok"] = 1, ["ana_sayac_no"] = "AS-1342", ["sayac_tipi"] = "mekanik",
            ["sayac_carpani"] = 1, ["sayac_muayene_tarihi"] = T(Saat.Bugun.AddDays(160)),
            ["son_bakim_tarihi"] = T(G(y - 1, 11, 5)),
            ["sonraki_bakim_tarihi"] = T(Saat.Bugun.AddDays(9)), ["sigorta_bitis"] = T(Saat.Bugun.AddDays(21)),
            ["randiman"] = 0.85, ["sorumlu_bekci"] = d.Bekci2,
        });
        // K-03 is the only source with puantta_sulama_yok = 0 and with sayac_tipi akilli_gsm.
        // Sulamalar uses that meter type to mark this source's records as akilli_sayac_aktarim.
        d.Kaynak["K-03"] = app.Kaydet("su_kaynagi", new Kayit
        {
            ["kaynak_kodu"] = "K-03", ["ad"] = "Hotamış Pompaj İstasyonu", ["tur"] = "pompaj_istasyonu",
            ["durum"] = "aktif", ["dsi_belge_turu"] = "devir_protokolu", ["dsi_belge_no"] = "DSİ-4.BÖL-2009/27",
            ["belge_tarihi"] = "2009-05-20", ["tahsis_m3_yil"] = 900000, ["debi_lt_sn"] = 120, ["derinlik_m"] = 0,
            ["dinamik_seviye_m"] = 14, ["ek_basinc_m"] = 35, ["pompa_marka_model"] = "Masdaf yatay milli 2 × 75 kW",
            ["pompa_gucu_kw"] = 150, ["pompa_verimi"] = 70, ["elektrik_abone_no"] = "3001301876",
            ["tesisat_no"] = "4007730402", ["dagitim_sirketi"] = "MEDAŞ", ["tarife_turu"] = "uc_zamanli",
            ["puantta_sulama_yok"] = 0, ["ana_sayac_no"] = "AS-0927", ["sayac_tipi"] = "akilli_gsm",
            ["sayac_carpani"] = 1, ["sayac_muayene_tarihi"] = T(Saat.Bugun.AddDays(210)),
            ["son_bakim_tarihi"] = T(G(y, 2, 25)),
            ["sonraki_bakim_tarihi"] = T(Saat.Bugun.AddDays(130)), ["sigorta_bitis"] = T(Saat.Bugun.AddDays(200)),
            ["randiman"] = 0.8, ["sorumlu_bekci"] = d.Bekci1,
        });
        // Each tuple holds hydrant number, source code, flow in lt/s, canal branch, village and
        // status. Only H-304 is "arizali". H-303 and H-304 lie in Akçasu although they belong to
        // K-03, just as KaynakKodu sends Akçasu parcels to K-03.
        var hidrantlar = new[]
        {
            ("H-101", "K-01", 40m, "Kuzey hattı", "Kızılyazı", "aktif"), ("H-102", "K-01", 40m, "Kuzey hattı", "Kızılyazı", "aktif"),
            ("H-103", "K-01", 35m, "Doğu hattı", "Kızılyazı", "aktif"), ("H-104", "K-01", 30m, "Doğu hattı", "Kızılyazı", "aktif"),
            ("H-201", "K-02", 30m, "Ana hat", "Yeşilyurt", "aktif"), ("H-202", "K-02", 30m, "Ana hat", "Yeşilyurt", "aktif"),
            ("H-203", "K-02", 25m, "Güney hattı", "Yeşilyurt", "aktif"), ("H-301", "K-03", 40m, "1. kol", "Hotamış", "aktif"),
            ("H-302", "K-03", 40m, "1. kol", "Hotamış", "aktif"), ("H-303", "K-03", 40m, "2. kol", "Akçasu", "aktif"),
            ("H-304", "K-03", 35m, "2. kol", "Akçasu", "arizali"),
        };
        // Saves each hydrant, then registers it under its source and gives it a starting meter
        // value.
        foreach (var (no, kod, debi, kol, mah, durum) in hidrantlar)
        {
            var kid = d.Kaynak[kod];
            // sayac_no is "HS-" plus the text after the two-character prefix, e.g. "H-203" →
            // "HS-203". Only K-01 hydrants get kart_okuyuculu = 1, and only the broken hydrant
            // gets a not.
            var hid = app.Kaydet("hidrant", new Kayit
            {
                ["hidrant_no"] = no, ["su_kaynagi_id"] = kid, ["kanal_kolu"] = kol, ["debi_lt_sn"] = debi,
                ["sayac_no"] = "HS-" + no[2..], ["kart_okuyuculu"] = kod == "K-01" ? 1 : 0,
                ["mahalle_koy"] = mah, ["durum"] = durum,
                ["not"] = durum == "arizali" ? "Vana gövdesinde çatlak; parça bekleniyor." : null,
            });
            // Creates the source's list the first time the source appears. The chained assignment
            // stores the same new list in the dictionary and in lst.
            if (!d.Hidrantlar.TryGetValue(kid, out var lst)) d.Hidrantlar[kid] = lst = [];
            // A broken hydrant is saved but left out of the list, so Parseller never links a
            // parcel to it and Sulamalar never plans on it.
            if (durum == "aktif") lst.Add(hid);
            // Every hydrant, broken or not, gets a starting meter total. Later d.Sayac[id] lookups
            // therefore find a value for any hydrant id.
            d.Sayac[hid] = Demo.Sayi(1200, 9800);
        }
    }

    /// <summary>Önceki ve cari sezon — her sezon için ürün tarifeleri.</summary>
    private static void Sezonlar(Uygulama app, Durum d)
    {
        // Both seasons share the same month-day bounds and most rules. The previous one has a
        // lower sabit_aidat, dekar_basi_altyapi and su_kesme_esik_tutar, and is saved as taslak;
        // OncekiSezonFinans later sets it to kapandi.
        var y = d.Yil;
        d.OncekiSezon = app.Kaydet("sezon", new Kayit
        {
            ["sezon_kodu"] = (y - 1).ToString(Snp.Inv), ["baslangic"] = T(G(y - 1, 4, 1)), ["bitis"] = T(G(y - 1, 10, 31)),
            ["beyan_son_tarihi"] = T(G(y - 1, 4, 30)), ["gec_beyan_artis"] = 10,
            ["ucretlendirme_modeli"] = "karma", ["elektrik_paylasim_anahtari"] = "dilimli_saat",
            ["kayip_dagitimi"] = "oransal", ["sabit_aidat"] = 600, ["dekar_basi_altyapi"] = 30,
            ["yonetim_gider_orani"] = 5, ["kacak_ceza_katsayisi"] = 2, ["taksit_sayisi"] = 3,
            ["ilk_vade"] = T(G(y - 1, 11, 15)), ["taksit_araligi_ay"] = 1, ["gecikme_aylik_oran"] = 3,
            ["mahsup_onceligi"] = "once_gecikme", ["su_kesme_esik_tutar"] = 2000, ["su_kesme_esik_gun"] = 60,
            ["gunduz_baslangic"] = "06:00", ["puant_baslangic"] = "17:00", ["gece_baslangic"] = "22:00",
            ["genel_kurul_karar_no"] = $"GK-{y - 1}/4", ["karar_tarihi"] = T(G(y - 1, 3, 12)),
            ["durum"] = "taslak",
        });
        // The current season opens with durum beyan_acik. Its aidat 750, altyapi 35 and cut-off
        // threshold of 2500 over 60 days match the karar_metni texts of the general assembly
        // written at the end of Diger.
        d.Sezon = app.Kaydet("sezon", new Kayit
        {
            ["sezon_kodu"] = y.ToString(Snp.Inv), ["baslangic"] = T(G(y, 4, 1)), ["bitis"] = T(G(y, 10, 31)),
            ["beyan_son_tarihi"] = T(G(y, 4, 30)), ["gec_beyan_artis"] = 10,
            ["ucretlendirme_modeli"] = "karma", ["elektrik_paylasim_anahtari"] = "dilimli_saat",
            ["kayip_dagitimi"] = "oransal", ["sabit_aidat"] = 750, ["dekar_basi_altyapi"] = 35,
            ["yonetim_gider_orani"] = 5, ["kacak_ceza_katsayisi"] = 2, ["taksit_sayisi"] = 3,
            ["ilk_vade"] = T(G(y, 11, 15)), ["taksit_araligi_ay"] = 1, ["gecikme_aylik_oran"] = 3,
            ["mahsup_onceligi"] = "once_gecikme", ["su_kesme_esik_tutar"] = 2500, ["su_kesme_esik_gun"] = 60,
            ["gunduz_baslangic"] = "06:00", ["puant_baslangic"] = "17:00", ["gece_baslangic"] = "22:00",
            ["genel_kurul_karar_no"] = $"GK-{y}/3", ["karar_tarihi"] = T(G(y, 3, 14)),
            ["durum"] = "beyan_acik",
            ["not"] = "Genel kurul kararıyla karma model: alan bazlı su ücreti + sabit aidat + altyapı payı; kuyu elektriği dilimli saatle paylaştırılır.",
        });
        // Ürün tarifeleri — önceki sezon fiyatları cari sezonun %87'si
        foreach (var (sid, oran, harita) in new[] { (d.OncekiSezon, 0.87m, d.OncekiUrun), (d.Sezon, 1m, d.Urun) })
        {
            // Year used to place each crop's irrigation window inside its own season.
            var yil = sid == d.Sezon ? y : y - 1;
            // Each Urunler row becomes one tarife per season, priced with that season's oran
            // before rounding. For Şeker pancarı in the previous season: dekar 520 × 0.87 = 452.4
            // and m3 3.20 × 0.87 = 2.784. These go to Snp.Yuvarla with 0 and 2 digits
            // respectively.
            foreach (var u in Urunler)
                harita[u.Ad] = app.Kaydet("urun_tarife", new Kayit
                {
                    ["sezon_id"] = sid, ["urun_adi"] = u.Ad, ["urun_grubu"] = u.Grup,
                    ["ikinci_urun_mu"] = u.Ikinci ? 1 : 0, ["su_katsayisi"] = u.Katsayi, ["net_su_mm"] = u.NetSu,
                    ["sulama_araligi_gun"] = u.Aralik, ["tahmini_sulama_sayisi"] = u.Sayi,
                    ["sulama_donemi_baslangic"] = T(G(yil, u.BasAy, u.BasGun)),
                    ["sulama_donemi_bitis"] = T(G(yil, u.BitAy, u.BitGun)),
                    ["dekar_ucreti"] = Snp.Yuvarla(u.Dekar * oran, 0), ["saat_ucreti"] = Snp.Yuvarla(u.Saat * oran, 0),
                    ["m3_ucreti"] = Snp.Yuvarla(u.M3 * oran, 2), ["damla_yagmurlama_indirim"] = u.Indirim, ["aktif"] = 1,
                });
        }
    }

    /// <summary>
    /// One row per crop with group, second-crop flag, water coefficient, net water in mm, interval
    /// in days, expected irrigation count, prices per dekar, hour and m³, a drip/sprinkler
    /// discount, and the start and end month/day of the irrigation window. Only the last row has
    /// Ikinci = true, and Beyanlar looks it up by its exact name.
    /// </summary>
    private static readonly (string Ad, string Grup, bool Ikinci, decimal Katsayi, decimal NetSu, int Aralik, int Sayi,
        decimal Dekar, decimal Saat, decimal M3, decimal Indirim, int BasAy, int BasGun, int BitAy, int BitGun)[] Urunler =
    {
        ("Şeker pancarı", "endustri_bitkisi", false, 1.30m, 60, 10, 12, 520, 900, 3.20m, 15, 5, 1, 10, 10),
        ("Dane mısır", "hububat", false, 1.20m, 55, 9, 10, 470, 880, 3.10m, 15, 5, 15, 9, 20),
        ("Silajlık mısır", "yem_bitkisi", false, 1.15m, 55, 8, 10, 450, 880, 3.10m, 15, 5, 20, 9, 25),
        ("Yonca", "yem_bitkisi", false, 1.25m, 50, 12, 12, 430, 860, 3.00m, 15, 4, 15, 10, 31),
        ("Buğday", "hububat", false, 0.70m, 40, 20, 3, 260, 840, 2.80m, 10, 4, 1, 6, 20),
        ("Ayçiçeği", "endustri_bitkisi", false, 0.90m, 45, 12, 5, 340, 860, 2.90m, 15, 5, 20, 8, 31),
        ("Kuru fasulye", "baklagil", false, 1.00m, 40, 8, 7, 380, 860, 3.00m, 20, 6, 1, 8, 31),
        ("Patates", "sebze", false, 1.10m, 45, 7, 10, 560, 900, 3.30m, 20, 5, 10, 9, 15),
        ("İkinci ürün silajlık mısır", "yem_bitkisi", true, 0.90m, 50, 8, 7, 300, 880, 3.10m, 15, 7, 10, 10, 25),
    };

    /// <summary>
    /// Repeated names weight the choice. With i % 7, residues 0–2 give Kızılyazı, 3–4 Yeşilyurt, 5
    /// Hotamış and 6 Akçasu, so the 26 members split 12, 8, 3 and 3.
    /// </summary>
    private static readonly string[] Koyler = ["Kızılyazı", "Kızılyazı", "Kızılyazı", "Yeşilyurt", "Yeşilyurt", "Hotamış", "Akçasu"];

    /// <summary>26 ortak — çeşitli üyelik ve durum.</summary>
    private static void Ortaklar(Uygulama app, Durum d)
    {
        // Fixed index roles: 9 is the only legal entity (vkn, no tckn or baba_adi), 7 and 18 are
        // kiraci_kullanici, 23 is su_kullanicisi, 14 has no telephone, and 5 and 17 have
        // sms_bilgilendirme = 0. Every other field is drawn from Demo.
        var y = d.Yil;
        for (var i = 0; i < 26; i++)
        {
            var koy = Koyler[i % Koyler.Length];
            var tuzel = i == 9;
            var ad = tuzel ? "Yıldız Tarım Ürünleri Ltd. Şti." : Demo.AdSoyad();
            var ur = i is 7 or 18 ? "kiraci_kullanici" : i == 23 ? "su_kullanicisi" : "ortak";
            // Joining year comes from 2004–2016 when Demo.Olasilik(70) holds, otherwise from 2017
            // to Yil - 1. kart_no steps by 7 per index, e.g. i = 3 → KRT-40121. odenen_sermaye is
            // either the full 5000 or half of it.
            var o = app.Kaydet("ortak", new Kayit
            {
                ["uyelik_turu"] = ur, ["kisi_turu"] = tuzel ? "tuzel" : "gercek",
                ["ad_soyad_unvan"] = ad,
                ["tckn"] = tuzel ? null : Demo.Tckn(),
                ["vkn"] = tuzel ? Demo.Vkn() : null,
                ["baba_adi"] = tuzel ? null : Demo.Ad(),
                ["telefon"] = i == 14 ? null : Demo.Telefon(),
                ["koy_mahalle"] = koy,
                ["adres"] = koy + " Mah. " + Demo.Sec("Atatürk Cad.", "Okul Sok.", "Çeşme Sok.", "Değirmen Sok.", "Harman Yolu") + " No: " + Demo.Sayi(1, 48) + ", Karapınar / Konya",
                ["iban"] = Demo.Olasilik(60) ? Demo.Iban() : null,
                ["cks_no"] = "42" + Demo.Sayi(1000000, 9999999),
                ["kart_no"] = "KRT-" + (40100 + i * 7),
                ["giris_tarihi"] = T(G(Demo.Olasilik(70) ? (int)Demo.Sayi(2004, 2016) : (int)Demo.Sayi(2017, y - 1), (int)Demo.Sayi(1, 12), (int)Demo.Sayi(1, 28))),
                ["giris_karar_no"] = "YK-" + Demo.Sayi(2004, y - 1) + "/" + Demo.Sayi(2, 40),
                ["taahhut_sermaye"] = 5000, ["odenen_sermaye"] = Demo.Olasilik(80) ? 5000 : 2500,
                ["durum"] = "aktif", ["sms_bilgilendirme"] = i is 5 or 17 ? 0 : 1,
                ["kvkk_aydinlatma_tarihi"] = Demo.Olasilik(85) ? T(G(y - 1, (int)Demo.Sayi(2, 12), (int)Demo.Sayi(1, 28))) : null,
            });
            d.Ortaklar.Add(o);
            d.Koy[o] = koy;
        }
    }

    /// <summary>
    /// Maps a village to its source code. Any village other than Kızılyazı and Yeşilyurt, which
    /// here means Hotamış and Akçasu, falls to K-03.
    /// </summary>
    private static string KaynakKodu(string koy) => koy switch { "Kızılyazı" => "K-01", "Yeşilyurt" => "K-02", _ => "K-03" };

    /// <summary>Parseller — ortak başına bir ila üç parsel; kiracı, devir ve ihraç durumları.</summary>
    private static void Parseller(Uygulama app, Durum d)
    {
        var y = d.Yil;
        // Per-village ada counter. It is incremented before each parcel is saved, so the first
        // Kızılyazı parcel gets ada 102, and every parcel in a village gets a different ada.
        var ada = new Dictionary<string, int> { ["Kızılyazı"] = 101, ["Yeşilyurt"] = 214, ["Hotamış"] = 305, ["Akçasu"] = 402 };
        for (var i = 0; i < d.Ortaklar.Count; i++)
        {
            if (i is 7 or 18) continue;           // kiracı kullanıcıların kendi parseli yok
            var o = d.Ortaklar[i];
            var koy = d.Koy[o];
            // Member 9, the legal entity, always gets three parcels; every other landholder gets
            // between one and three from Demo.Sayi.
            var adet = i == 9 ? 3 : (int)Demo.Sayi(1, 3);
            for (var p = 0; p < adet; p++)
            {
                var kid = d.Kaynak[KaynakKodu(koy)];
                // Each source has at least one active hydrant, so this lookup finds a list for any
                // village; a source with none would make the indexer throw.
                var hidrantlar = d.Hidrantlar[kid];
                var alan = Demo.Sayi(9, 58) * 1000 + Demo.Sayi(0, 9) * 100;       // 9.000–58.900 m²
                // A half share sets mulkiyet to hisseli, while a full share leaves it malik.
                var hissePay = Demo.Olasilik(15) ? 50m : 100m;
                // Irrigable dekar = m² / 1000 × share % × 0.95, floored to one decimal. For
                // example, 23,400 m² at 100% gives 22.23 → 22.2, and at 50% gives 11.115 → 11.1.
                var net = Math.Floor(alan / 1000m * hissePay / 100m * 0.95m * 10) / 10;
                long isleten = o;
                var mulk = hissePay < 100 ? "hisseli" : "malik";
                string? kiraBit = null;
                if (i is 3 or 12 && p == 0)           // iki ortak ilk parselini kiracı kullanıcıya vermiş
                {
                    // Member 3's first parcel is worked by member 7 and member 12's by member 18.
                    // The two tenants own no land but still have active parcels through
                    // isleten_id.
                    isleten = d.Ortaklar[i == 3 ? 7 : 18];
                    mulk = "kiraci";
                    // Member 3's lease ends 18 days after the load day; member 12's ends on a
                    // fixed day in the year after Yil.
                    kiraBit = T(i == 3 ? Saat.Bugun.AddDays(18) : G(y + 1, 9, 30));
                }
                ada[koy]++;
                // hidrant_id is a random pick from the source's active list, and kanal_kolu
                // numbers the parcel within its member (1., 2., 3. kol).
                app.Kaydet("parsel", new Kayit
                {
                    ["malik_id"] = o, ["isleten_id"] = isleten, ["mulkiyet"] = mulk,
                    ["il"] = "Konya", ["ilce"] = "Karapınar", ["mahalle_koy"] = koy,
                    ["ada"] = ada[koy].ToString(Snp.Inv), ["parsel_no"] = Demo.Sayi(1, 48).ToString(Snp.Inv),
                    ["mevkii"] = Demo.Sec("Göl yanı", "Kırkpınar", "Değirmenaltı", "Karadere", "Hüyük önü", "Ova"),
                    ["tapu_alani_m2"] = alan, ["hisse_orani"] = hissePay, ["sulanabilir_alan_dekar"] = net,
                    ["su_kaynagi_id"] = kid, ["hidrant_id"] = hidrantlar[(int)Demo.Sayi(0, hidrantlar.Count - 1)],
                    ["kanal_kolu"] = koy + " " + (p + 1) + ". kol",
                    ["sulama_yontemi"] = Demo.Sec("yagmurlama", "yagmurlama", "damla", "salma", "pivot"),
                    ["koordinat"] = "37." + Demo.Sayi(6800, 7600) + ", 33." + Demo.Sayi(4200, 6100),
                    ["cks_kayitli"] = Demo.Olasilik(90) ? 1 : 0, ["kira_bitis"] = kiraBit, ["aktif"] = 1,
                });
            }
        }
        // İstifa eden ortağın parselleri başka bir ortağa kiracı olarak devredilir
        var istifaEden = d.Ortaklar[20]; var yeni = d.Ortaklar[21];
        // Runs after every parcel exists. Each parcel worked by member 20 passes to member 21 as
        // kiraci, so member 20 has no active parcel left under its own isleten_id and Beyanlar
        // skips it.
        foreach (var pid in app.Db.KolonTam("SELECT `id` FROM `parsel` WHERE `isleten_id` = ?", istifaEden))
            app.Kaydet("parsel", new Kayit { ["isleten_id"] = yeni, ["mulkiyet"] = "kiraci" }, pid);
        // Member 20's status changes to istifa only after its parcels have been reassigned. Member
        // 16 is marked vefat next but keeps its parcels, so it still declares.
        app.Kaydet("ortak", new Kayit
        {
            ["durum"] = "istifa", ["cikis_tarihi"] = T(G(y, 2, 10)), ["cikis_karar_no"] = $"YK-{y}/4",
        }, istifaEden);
        // Vefat eden ortak — hak sahibi mirasçı
        app.Kaydet("ortak", new Kayit
        {
            ["durum"] = "vefat", ["cikis_tarihi"] = T(G(y, 1, 22)), ["mirasci_temsilci"] = "Oğlu " + Demo.Ad() + " (mirasçılar adına)",
        }, d.Ortaklar[16]);
        // İhraç edilen ortağın parselleri pasife alınır
        var ihrac = d.Ortaklar[24];
        // Member 24's parcels are set aktif = 0 instead of being reassigned. AktifParseller and
        // every query filtered on aktif = 1 then skip them.
        foreach (var pid in app.Db.KolonTam("SELECT `id` FROM `parsel` WHERE `isleten_id` = ?", ihrac))
            app.Kaydet("parsel", new Kayit { ["aktif"] = 0 }, pid);
        // The expulsion date lies in month 12 before Yil, with a decision number from Yil's
        // general assembly.
        app.Kaydet("ortak", new Kayit { ["durum"] = "ihrac", ["cikis_tarihi"] = T(G(y - 1, 12, 20)), ["cikis_karar_no"] = $"GK-{y}/7" }, ihrac);
    }

    /// <summary>
    /// Returns parcels a member currently works (isleten_id, not malik_id) that are still active,
    /// in id order. It therefore reflects the lease, devir and ihraç changes made in Parseller.
    /// </summary>
    private static List<Kayit> AktifParseller(Uygulama app, long ortakId) => app.Listele("parsel",
        new Kosul { ["isleten_id"] = ortakId, ["aktif"] = 1 }, "id ASC");

    /// <summary>Ürün beyanları — önceki sezonda tümü onaylı;
    /// cari sezonda çoğu onaylı, birkaçı beyan aşamasında, iki ortak beyan vermedi.</summary>
    private static void Beyanlar(Uygulama app, Durum d)
    {
        var y = d.Yil;
        // Crop pool for declarations. Yonca and Şeker pancarı appear twice, so a uniform index
        // picks them twice as often as any other crop. The second-crop tarife is never picked
        // here.
        var ekilebilir = new[] { "Şeker pancarı", "Dane mısır", "Silajlık mısır", "Yonca", "Buğday", "Ayçiçeği", "Kuru fasulye", "Patates", "Yonca", "Şeker pancarı" };
        // The same loop runs for both seasons, each with its own tarife map and year.
        foreach (var (sezon, harita, yil) in new[] { (d.OncekiSezon, d.OncekiUrun, y - 1), (d.Sezon, d.Urun, y) })
            for (var i = 0; i < d.Ortaklar.Count; i++)
            {
                var o = d.Ortaklar[i];
                if (sezon == d.Sezon && i is 11 or 19) continue;       // bu iki ortak henüz beyan vermedi
                // Members with no active parcels file nothing: member 20 after the devir, member
                // 24 after expulsion, and members 3 or 12 when their only parcel was leased out.
                var parseller = AktifParseller(app, o);
                if (parseller.Count == 0) continue;
                // Member 6 files late in the current season; the date is chosen below.
                var gecBeyan = sezon == d.Sezon && i == 6;
                // Rows collected here are passed to Kaydet as the child list of a single
                // urun_beyan record.
                var satirlar = new List<Kayit>();
                foreach (var p in parseller)
                {
                    var urun = ekilebilir[Demo.Sayi(0, ekilebilir.Length - 1)];
                    var sulanabilir = p.Ondalik("sulanabilir_alan_dekar");
                    // Planted area is the whole irrigable area when Demo.Olasilik(75) holds.
                    // Otherwise it is 60–95% of that area floored to one decimal, e.g. 20 dekar ×
                    // 0.73 = 14.6.
                    var ekili = Demo.Olasilik(75) ? sulanabilir : Math.Floor(sulanabilir * Demo.Ondalik(0.6m, 0.95m) * 10) / 10;
                    var kalem = new Kayit
                    {
                        ["parsel_id"] = p.Id, ["urun_id"] = harita[urun], ["ekili_dekar"] = ekili,
                        ["sulama_yontemi"] = p.Metin("sulama_yontemi") == "lineer" ? "pivot" : p.Metin("sulama_yontemi"), ["birim_ucret"] = 0,
                    };
                    // Only member 2's first row in the current season, and only when planted is
                    // below irrigable, gets a tespit_dekar above ekili. With 20 irrigable and 15
                    // planted that is min(20, 19) = 19. The other branch sets tespit equal to
                    // ekili, so Diger's fazla_alan query can only find this row.
                    if (sezon == d.Sezon && i == 2 && satirlar.Count == 0 && ekili < sulanabilir)
                        kalem["tespit_dekar"] = Math.Min(sulanabilir, ekili + 4);     // sulama sırasında fazla alan çıktı
                    else if (sezon == d.Sezon && Demo.Olasilik(20))
                        kalem["tespit_dekar"] = ekili;
                    // A Buğday row may be followed by a second-crop row on the same parcel with
                    // the same planted area, so one parcel can carry two rows.
                    satirlar.Add(kalem);
                    // bazı buğdaylardan sonra ikinci ürün silajlık mısır
                    if (urun == "Buğday" && Demo.Olasilik(70))
                        satirlar.Add(new Kayit
                        {
                            ["parsel_id"] = p.Id, ["urun_id"] = harita["İkinci ürün silajlık mısır"],
                            ["ekili_dekar"] = ekili, ["sulama_yontemi"] = p.Metin("sulama_yontemi") == "lineer" ? "pivot" : p.Metin("sulama_yontemi"), ["birim_ucret"] = 0,
                        });
                }
                // The late filer's date is day 12 of month 5, after the season's beyan_son_tarihi
                // at the end of month 4; everyone else files between days 2 and 28 of month 4. In
                // kontrol_durumu the || binds before ?:, so previous-season declarations are
                // always onaylandi and current ones are onaylandi only when Demo.Olasilik(55)
                // holds.
                var tarih = gecBeyan ? G(yil, 5, 12) : G(yil, 4, (int)Demo.Sayi(2, 28));
                // The clock is pinned to the declaration day so that the record's own timestamps
                // match beyan_tarihi.
                using (Saat.Sabitle(tarih.AddHours(10)))
                    app.Kaydet("urun_beyan", new Kayit
                    {
                        ["sezon_id"] = sezon, ["ortak_id"] = o, ["beyan_tarihi"] = T(tarih),
                        ["beyan_sekli"] = Demo.Sec("ofis", "ofis", "saha", "telefon", "cks_aktarim"),
                        ["kontrol_durumu"] = sezon == d.OncekiSezon || Demo.Olasilik(55) ? "onaylandi" : "beyan",
                    }, null, satirlar, KaydetSecenek.SessizSecenek);
            }
    }

    /// <summary>Önceki sezon finansı — tahakkuk, tahsilat, kısmi ödeme, devir.</summary>
    private static void OncekiSezonFinans(Uygulama app, Durum d)
    {
        var y = d.Yil;
        // Finalises previous-season su_ucreti, aidat and altyapi accruals inside a scope pinned
        // near the end of that season. The season is then closed with a direct Db.Guncelle.
        using (Saat.Sabitle(G(y - 1, 10, 27).AddHours(11)))
            Snp.TopluKesinlestir(app, d.OncekiSezon, ["su_ucreti", "aidat", "altyapi"]);
        app.Db.Guncelle("sezon", new Kayit { ["durum"] = "kapandi" }, d.OncekiSezon);

        // Bazı eski ortakların tahakkuku tamamen, bazılarının kısmen ödenmiş — kalanlar devir olarak taşındı.
        // İlk kümedeki dört ortak hiç ödeme yapmadı; ikinci kümedekiler borcun yalnızca bir kısmını ödedi.
        var odemeyenler = new HashSet<long> { d.Ortaklar[1], d.Ortaklar[8], d.Ortaklar[13], d.Ortaklar[22] };
        // Member 13 is among the non-payers because it later receives the only gecikme accrual and
        // the cut-off exemption. Members 1, 8 and 22 are the ones checked for removal from plans.
        var kismiOdeyenler = new HashSet<long> { d.Ortaklar[4], d.Ortaklar[15], d.Ortaklar[25] };
        foreach (var o in d.Ortaklar)
        {
            // Sums only kesinlesti accruals of the previous season. COALESCE turns no rows into 0,
            // so members with nothing accrued are skipped by the next check.
            var borc = app.Db.DegerOndalik("SELECT COALESCE(SUM(`toplam`),0) FROM `tahakkuk` WHERE `ortak_id` = ? AND `sezon_id` = ? AND `durum` = 'kesinlesti'", o, d.OncekiSezon);
            if (borc <= 0 || odemeyenler.Contains(o)) continue;
            // Partial payers pay 35% of the debt rounded to whole units. Everyone else pays in one
            // payment or in two. In the two-part case the second part is the debt minus the
            // rounded half, so the parts add up to exactly the debt however the half was rounded.
            var odemeler = kismiOdeyenler.Contains(o) ? new[] { Snp.Yuvarla(borc * 0.35m, 0) }       // kısmi ödeme
                : Demo.Olasilik(50) ? new[] { borc }                                       // tamamı ödenmiş
                : new[] { Snp.Yuvarla(borc / 2, 2), borc - Snp.Yuvarla(borc / 2, 2) };     // iki taksitte
            // The first payment falls on a random day between 5 and 28 of month 11 before Yil.
            // Each further part is dated 25–50 days after the previous one.
            var t = G(y - 1, 11, (int)Demo.Sayi(5, 28));
            foreach (var tutar in odemeler)
            {
                // Each receipt is saved inside a scope pinned to a random hour between 9 and 16 on
                // its own payment day.
                using (Saat.Sabitle(t.AddHours(Demo.Sayi(9, 16))))
                    app.Kaydet("tahsilat", new Kayit
                    {
                        ["tarih"] = T(t), ["ortak_id"] = o, ["tutar"] = tutar,
                        ["odeme_sekli"] = Demo.Sec("nakit", "havale_eft", "havale_eft", "pos"), ["tahsil_eden"] = d.Muhasip,
                        ["dekont_no"] = Demo.Olasilik(50) ? "EFT" + Demo.Sayi(100000, 999999) : null,
                    }, null, null, KaydetSecenek.SessizSecenek);
                t = t.AddDays(Demo.Sayi(25, 50));
            }
        }

        // 31 Mart: yalnızca bir ortak için gecikme zammı tahakkuk ettirilir
        using (Saat.Sabitle(G(y, 3, 31).AddHours(15)))
        {
            // From the gecikme preview at the pinned day, only member 13's rows are kept. If it
            // has none at that moment, no accrual is written.
            var zamlar = Snp.GecikmeOnizle(app).Where(s => s.OrtakId == d.Ortaklar[13]).ToList();
            if (zamlar.Count > 0) Snp.GecikmeTahakkukEt(app, zamlar);
        }
        // 20 Nisan: yaptırım taraması
        using (Saat.Sabitle(G(y, 4, 20).AddHours(10)))
        {
            // The sanctions scan runs first at the pinned day. EsikAsildi is then asked per
            // member: among 1, 8 and 22, those over the threshold go to Snp.PlandanCikar, and
            // member 13 gets an exemption record instead.
            Snp.YaptirimTara(app);
            // Eşiği aşan borçlular plandan çıkarılır
            foreach (var o in new[] { d.Ortaklar[1], d.Ortaklar[8], d.Ortaklar[22] })
                if (Snp.EsikAsildi(app, o))
                    Snp.PlandanCikar(app, o);
            // Hayvancılık işletmesine su kesme istisnası
            if (Snp.EsikAsildi(app, d.Ortaklar[13]))
                app.Kaydet("ortak", new Kayit { ["su_kesme_durumu"] = "istisna_onayli", ["istisna_gerekcesi"] = "Hasat sonrası ödeme taahhüdü; hayvancılık işletmesinde zorunlu sulama", ["istisna_karar_no"] = $"YK-{y}/9" }, d.Ortaklar[13]);
        }
    }

    /// <summary>Sulamalar — son on hafta (en erken 1 Nisan) için üç kaynağın haftalık planları ve gerçekleşen sulamalar.</summary>
    private static void Sulamalar(Uygulama app, Durum d)
    {
        // The window is bounded by the current season's start and end days.
        var y = d.Yil;
        var bas = G(y, 4, 1);
        var bit = G(y, 10, 31);
        // 70 gün önce ya da sezon başı; önceki pazartesiye çekilir
        var e = Saat.Bugun.AddDays(-70) < bas ? bas : Saat.Bugun.AddDays(-70);
        while (e.DayOfWeek != DayOfWeek.Monday) e = e.AddDays(-1);
        // simdi is read once, before any Saat.Sabitle scope. The check that drops unfinished
        // irrigations therefore compares against the real load time, not against the pinned plan
        // times.
        var simdi = Saat.Simdi;
        var reddedilenGonderildi = false;
        // atlanan caps the items turned into atlandi or ertelendi at six per load. hidrantSonBitis
        // keeps each hydrant's last recorded end across all weeks and sources so records on one
        // hydrant never overlap.
        var atlanan = 0;
        var hidrantSonBitis = new Dictionary<long, DateTime>();
        // One iteration per Monday-aligned week, up to the load day and the season end.
        for (var hafta = e; hafta <= Saat.Bugun && hafta <= bit; hafta = hafta.AddDays(7))
        {
            // The week that would end after today is the current week.
            var sonHafta = hafta.AddDays(7) > Saat.Bugun;
            // The current week's plan starts yesterday at 06:00 instead of on Monday; older weeks
            // start Monday at 06:00. pb is always seven days after p.
            var p = sonHafta ? Saat.Bugun.AddDays(-1).AddHours(6) : hafta.AddHours(6);
            var pb = p.AddDays(7);
            foreach (var kod in new[] { "K-01", "K-02", "K-03" })
            {
                var kid = d.Kaynak[kod];
                long pid;
                // Proposals and plans are built with the clock pinned 20 hours before the plan
                // start, which is 10:00 on the previous day.
                using (Saat.Sabitle(p.AddHours(-20)))
                {
                    var oneri = Snp.OtomatikSirala(app, kid, d.Sezon, p, pb);
                    // A source with neither proposed nor held rows gets no plan. continue leaves
                    // the using scope and moves to the next source.
                    if (oneri.Satirlar.Count + oneri.Bekletilen.Count == 0) continue;
                    pid = Snp.PlanKaydet(app, kid, d.Sezon, p, pb, oneri);
                    if (!sonHafta || kod != "K-02")              // son hafta K-02 planı yayınlanmaz
                        app.Kaydet("sulama_plani", new Kayit { ["durum"] = "yayinlandi", ["yayin_onayi"] = kod == "K-03" ? 1 : 0 }, pid);
                }
                if (sonHafta && kod == "K-02") continue;          // yayınlanmamış plan — dokunma
                // The source row supplies the meter type and responsible watchman for each record.
                // After a source's items are played out, past weeks' plans are closed, while the
                // current week's published plans stay open, which is where Diger later finds an
                // upcoming planlandi item.
                var kaynak = app.Bul("su_kaynagi", kid)!;
                // Only items still planlandi are played out, in start order, with the start text
                // compared ordinally.
                foreach (var k in app.Kalemler("sulama_plani", pid).Where(x => x.Metin("durum") == "planlandi").OrderBy(x => x.Metin("plan_baslangic"), StringComparer.Ordinal))
                {
                    var baslangic = Cevir.Tarih(k["plan_baslangic"]).Value;
                    var sure = k.Ondalik("sure_saat");
                    // Actual start is 0–35 minutes after the planned start. If the hydrant's
                    // previous record ends later, the start moves to 5 minutes after that end; for
                    // example, planned 10:20 with a previous end at 10:40 gives 10:45.
                    var gercekBas = baslangic.AddMinutes(Demo.Sayi(0, 35));
                    if (hidrantSonBitis.TryGetValue(k.Tam("hidrant_id"), out var son) && gercekBas < son.AddMinutes(5))
                        gercekBas = son.AddMinutes(5);
                    // Duration in minutes is planned hours × 60 × a factor between 0.95 and 1.03,
                    // e.g. 4 h × 1.00 → 240 minutes.
                    var gercekBit = gercekBas.AddMinutes((double)(sure * 60 * Demo.Ondalik(0.95m, 1.03m)));
                    if (gercekBit >= simdi) continue;                       // henüz bitmeyen sulamalar kaydedilmez
                    // When Demo.Olasilik(4) holds and fewer than six have been skipped, the item
                    // is marked atlandi or ertelendi instead of being recorded, and the meter does
                    // not move.
                    if (Demo.Olasilik(4) && atlanan < 6)
                    {
                        app.Db.Guncelle("sulama_plani_kalem", new Kayit { ["durum"] = Demo.Olasilik(50) ? "atlandi" : "ertelendi" }, k.Id);
                        atlanan++;
                        continue;
                    }
                    var sureSaat = (decimal)(gercekBit - gercekBas).TotalHours;
                    var id = k.Tam("hidrant_id");
                    var kapasite = app.Db.DegerOndalik("SELECT `debi_lt_sn` FROM `hidrant` WHERE `id` = ?", id);
                    // Flow in lt/s × hours × 3.6 gives m³, since 1 lt/s for one hour is 3600 lt.
                    // For example, 4 h at 40 lt/s → 576 m³, then scaled by 0.90–1.04 and rounded
                    // to one decimal.
                    var m3 = Snp.Yuvarla(sureSaat * kapasite * 3.6m * Demo.Ondalik(0.90m, 1.04m), 1);
                    // At most once per load, a K-02 reading is raised by 32%. The flag is set
                    // whether or not the later save succeeds.
                    if (!reddedilenGonderildi && kod == "K-02" && Demo.Olasilik(20))
                    {
                        m3 = Snp.Yuvarla(m3 * 1.32m, 1);                    // sınır üstü → ret
                        reddedilenGonderildi = true;
                    }
                    // The meter total is advanced before the save and rewound in the catch, so a
                    // rejected record leaves the next reading starting from the old value.
                    var onceki = d.Sayac[id];
                    d.Sayac[id] = onceki + m3;
                    // The end time is stored before the save and is not rewound on failure, so a
                    // rejected item still pushes back later starts on that hydrant.
                    hidrantSonBitis[id] = gercekBit;
                    // The record is saved 20 minutes after its own end time. veri_kaynagi follows
                    // the source's sayac_tipi, and a Hata from Kaydet turns the plan item into
                    // ertelendi.
                    using (Saat.Sabitle(gercekBit.AddMinutes(20)))
                        try
                        {
                            app.Kaydet("sulama_kaydi", new Kayit
                            {
                                ["hidrant_id"] = id, ["ortak_id"] = k.Tam("ortak_id"), ["parsel_id"] = k.Tam("parsel_id"),
                                ["urun_id"] = k["urun_id"], ["plan_kalem_id"] = k.Id,
                                ["baslangic"] = TS(gercekBas), ["bitis"] = TS(gercekBit),
                                ["sayac_ilk"] = onceki, ["sayac_son"] = onceki + m3,
                                ["veri_kaynagi"] = kaynak.Metin("sayac_tipi") == "akilli_gsm" ? "akilli_sayac_aktarim" : "saha_girisi",
                                ["tur"] = "planli", ["giren"] = kaynak.Tam("sorumlu_bekci"),
                                ["kwh"] = null,
                            }, null, null, KaydetSecenek.SessizSecenek);
                        }
                        catch (Hata) { app.Db.Guncelle("sulama_plani_kalem", new Kayit { ["durum"] = "ertelendi" }, k.Id); d.Sayac[id] = onceki; }
                }
                // Geçmiş haftaların planı kapatılır
                if (!sonHafta) app.Db.Guncelle("sulama_plani", new Kayit { ["durum"] = "kapandi" }, pid);
            }
        }
        // K-03'teki ilk parselde plan dışı sulama
        var k3 = d.Kaynak["K-03"];
        // Takes the first active K-03 parcel by id. If K-03 has none, no unplanned record is
        // written.
        var parsel = app.Listele("parsel", new Kosul { ["su_kaynagi_id"] = k3, ["aktif"] = 1 }, "id ASC", 1).FirstOrDefault();
        if (parsel is not null)
        {
            // The unplanned irrigation starts 9 days ago at 13:00, lasts three hours, adds a fixed
            // 410 m³ to the parcel's hydrant meter, and is saved with the clock six hours later. A
            // Hata from the save is ignored.
            var zaman = Saat.Bugun.AddDays(-9).AddHours(13);
            using (Saat.Sabitle(zaman.AddHours(6)))
            try
            {
                var hid3 = parsel.Tam("hidrant_id");
                var onceki = d.Sayac[hid3];
                d.Sayac[hid3] = onceki + 410;
                app.Kaydet("sulama_kaydi", new Kayit
                {
                    ["parsel_id"] = parsel.Id, ["baslangic"] = TS(zaman), ["bitis"] = TS(zaman.AddHours(3)),
                    ["sayac_ilk"] = onceki, ["sayac_son"] = onceki + 410,
                    ["tur"] = "plan_disi", ["veri_kaynagi"] = "ofis",
                    ["not"] = "Hasat öncesi son su, ortağın talebiyle plan dışı.",
                }, null, null, KaydetSecenek.SessizSecenek);
            }
            catch (Hata) { }
        }
        // Refreshes each source's usage before the allocation below is derived from
        // yil_kullanim_m3.
        foreach (var kid2 in d.Kaynak.Values) Snp.KaynakKullanimGuncelle(app, kid2);
        // Tahsis, yıllık kullanımın %86 / %58 / %103'üne denk gelecek biçimde ayarlanır
        foreach (var (kod, pay) in new[] { ("K-01", 0.86m), ("K-02", 0.58m), ("K-03", 1.03m) })
        {
            var kid = d.Kaynak[kod];
            var kullanim = app.Db.DegerOndalik("SELECT COALESCE(`yil_kullanim_m3`,0) FROM `su_kaynagi` WHERE `id` = ?", kid);
            if (kullanim <= 0) continue;
            // New allocation is usage / share, rounded to thousands; for example, 172,000 m³ at
            // 0.86 → 200,000. Math.Round on decimal rounds halves to even. Usage is refreshed
            // again afterwards, and a source with zero usage keeps its original allocation.
            app.Kaydet("su_kaynagi", new Kayit { ["tahsis_m3_yil"] = Math.Round(kullanim / pay / 1000) * 1000 }, kid);
            Snp.KaynakKullanimGuncelle(app, kid);
        }
    }

    /// <summary>Son iki ayın kuyu elektrik faturaları, paylaştırmaları ve ödemeleri.</summary>
    private static void Faturalar(Uygulama app, Durum d)
    {
        // First day of the current month, e.g. day 17 → AddDays(-16) → day 1.
        var buAy = Saat.Bugun.AddDays(1 - Saat.Bugun.Day);
        // Per-source kWh multiplier and loss share, used to turn members' m³ into a gross meter
        // total and an energy figure.
        var payOranlari = new Dictionary<string, (decimal KwhCarpani, decimal KayipPay)> { ["K-01"] = (1.07m, 0.06m), ["K-02"] = (1.45m, 0.18m), ["K-03"] = (1.12m, 0.09m) };
        // Invoice number counter, incremented for each saved invoice across both months and all
        // sources.
        var fatNo = 4810020;
        // The two whole months before the current one, older first.
        foreach (var donem in new[] { buAy.AddMonths(-2), buAy.AddMonths(-1) })
        {
            // Last day of the period: one month later, minus one day.
            var bit = donem.AddMonths(1).AddDays(-1);
            // True for the newer of the two periods, which gets entry and due dates close to the
            // load day.
            var sonAy = donem == buAy.AddMonths(-1);
            foreach (var kod in new[] { "K-01", "K-02", "K-03" })
            {
                var kaynak = app.Bul("su_kaynagi", d.Kaynak[kod])!;
                // Sums the hour bands and m³ of irrigation records starting within the month. The
                // upper bound is the day after bit and is exclusive, so the whole last day counts.
                var ozet = app.Db.Satir("SELECT COALESCE(SUM(`gunduz_saat`),0) AS g, COALESCE(SUM(`puant_saat`),0) AS p, COALESCE(SUM(`gece_saat`),0) AS n, COALESCE(SUM(`m3`),0) AS m FROM `sulama_kaydi` WHERE `su_kaynagi_id` = ? AND `baslangic` >= ? AND `baslangic` < ?",
                    kaynak.Id, T(donem), T(bit.AddDays(1)));
                var ortakM3 = Cevir.Ondalik(ozet?["m"]);
                // A source with no irrigation m³ in the month gets no invoice, no share step and
                // no expense.
                if (ortakM3 <= 0) continue;
                var pay = payOranlari[kod];
                // Gross meter m³ adds back the loss share. For example, 10,000 m³ with 0.18 →
                // 10,000 / 0.82 = 12,195.12 → 12,195.
                var brutM3 = Math.Round(ortakM3 / (1 - pay.KayipPay));
                var teorik = Snp.TeorikKwhM3(kaynak.Ondalik("dinamik_seviye_m"), kaynak.Ondalik("ek_basinc_m"), kaynak.Ondalik("pompa_verimi"));
                // kWh = gross m³ × Snp.TeorikKwhM3 (from dynamic level, extra pressure and pump
                // efficiency) × the multiplier, rounded to a whole number.
                var kwh = Math.Round(brutM3 * teorik * pay.KwhCarpani);
                var gunduz = Cevir.Ondalik(ozet?["g"]); var puant = Cevir.Ondalik(ozet?["p"]); var gece = Cevir.Ondalik(ozet?["n"]);
                // The hour total has a floor of 0.01 so the divisions never divide by zero. With
                // no hours at all, day and peak get 0 kWh and night gets everything.
                var toplamSaat = Math.Max(0.01m, gunduz + puant + gece);
                var gunduzKwh = Math.Round(kwh * gunduz / toplamSaat);
                var puantKwh = Math.Round(kwh * puant / toplamSaat);
                // Night kWh is the remainder, so the three bands always add up to kwh despite
                // rounding: 1000 kWh over 6/2/4 hours gives 500 + 167 + 333.
                var geceKwh = kwh - gunduzKwh - puantKwh;
                // Üç zamanlı tarife birim fiyatları
                var enerjiBedeli = Snp.Yuvarla(gunduzKwh * 0.31520m + puantKwh * 0.47340m + geceKwh * 0.19610m, 2);
                // Distribution is charged on all kWh and the fund charge is 2% of the energy cost.
                // Only K-02 carries a reactive charge, 1.5% of energy.
                var dagitim = Snp.Yuvarla(kwh * 0.09140m, 2);
                var vergi = Snp.Yuvarla(enerjiBedeli * 0.02m, 2);
                var reaktif = kod == "K-02" ? Snp.Yuvarla(enerjiBedeli * 0.015m, 2) : 0m;
                // VAT is 20% of energy, distribution, fund and reactive together.
                var kdv = Snp.Yuvarla((enerjiBedeli + dagitim + vergi + reaktif) * 0.20m, 2);
                // For the newer month, K-02 is entered 12 days ago and the others 6 days ago;
                // older invoices are entered 6 days after period end. Due dates put the newer K-03
                // invoice one day overdue and the others due within days.
                var giris = sonAy ? (kod == "K-02" ? Saat.Bugun.AddDays(-12) : Saat.Bugun.AddDays(-6)) : bit.AddDays(6);
                long fid;
                // fid feeds the share step and the expense. In the newer month, K-01 shares are
                // finalised, K-03 is only previewed and K-02 is left untouched.
                using (Saat.Sabitle(giris.AddHours(10)))
                    fid = app.Kaydet("elektrik_fatura", new Kayit
                    {
                        ["fatura_no"] = "MDS" + (fatNo++).ToString(Snp.Inv), ["su_kaynagi_id"] = kaynak.Id, ["abone_no"] = kaynak.Metin("elektrik_abone_no"),
                        ["giris_tarihi"] = T(giris), ["donem_baslangic"] = T(donem), ["donem_bitis"] = T(bit),
                        ["tarife_turu"] = "uc_zamanli",
                        ["kwh_t1_gunduz"] = gunduzKwh, ["kwh_t2_puant"] = puantKwh, ["kwh_t3_gece"] = geceKwh,
                        ["birim_t1"] = 0.31520m, ["birim_t2"] = 0.47340m, ["birim_t3"] = 0.19610m,
                        ["dagitim_bedeli"] = dagitim, ["vergi_fon"] = vergi, ["reaktif_bedel"] = reaktif, ["kdv"] = kdv,
                        ["son_odeme_tarihi"] = T(sonAy ? (kod == "K-01" ? Saat.Bugun.AddDays(2) : kod == "K-02" ? Saat.Bugun.AddDays(6) : Saat.Bugun.AddDays(-1)) : bit.AddDays(25)),
                        ["ana_sayac_m3"] = brutM3,
                    }, null, null, KaydetSecenek.SessizSecenek);
                // Paylaştırma: önceki ayın tümü ve son ayda K-01 kesinleşir; son ayın K-03 faturası yalnızca önizlenir
                if (!sonAy || kod == "K-01")
                    using (Saat.Sabitle((sonAy ? Saat.Bugun.AddDays(-4) : bit.AddDays(9)).AddHours(14)))
                        Snp.PaylastirmaKesinlestir(app, fid);
                else if (kod == "K-03")
                    Snp.PaylastirmaOnizlendi(app, fid);
                // Only the older month's invoices are booked as a paid expense, 20 days after
                // period end. tutar is the toplam_tutar read back from the saved invoice, minus
                // the VAT computed here.
                if (!sonAy)
                    using (Saat.Sabitle(bit.AddDays(20).AddHours(11)))
                        app.Kaydet("gider", new Kayit
                        {
                            ["tarih"] = T(bit.AddDays(20)), ["su_kaynagi_id"] = kaynak.Id, ["kategori"] = "elektrik",
                            ["elektrik_fatura_id"] = fid, ["tedarikci"] = "MEDAŞ", ["belge_no"] = app.Bul("elektrik_fatura", fid)!.Metin("fatura_no"),
                            ["tutar"] = app.Bul("elektrik_fatura", fid)!.Ondalik("toplam_tutar") - kdv, ["kdv"] = kdv,
                            ["odeme_sekli"] = "banka", ["aciklama"] = Snp.Aylar[donem.Month - 1] + " dönemi kuyu elektrik faturası ödemesi",
                        }, null, null, KaydetSecenek.SessizSecenek);
            }
        }
    }

    /// <summary>Güncel finans durumu — cari sezon tahakkukları, tahsilatlar, iptal edilen makbuz ve banka hareketleri.</summary>
    private static void GuncelFinans(Uygulama app, Durum d)
    {
        var bugun = Saat.Bugun;
        // Finalises current-season accruals four days before the load day, so instalments and open
        // debt exist for the steps below.
        using (Saat.Sabitle(bugun.AddDays(-4).AddHours(10)))
            Snp.TopluKesinlestir(app, d.Sezon, ["su_ucreti", "aidat", "altyapi"]);
        // n counts prepayments across all members, capped at six; the third prepayer gets the
        // overpayment.
        var n = 0;
        foreach (var o in d.Ortaklar)
        {
            // Finalised elektrik_payi accruals of this member, oldest first. Each one is either
            // paid in full or skipped.
            var elektrikPaylari = app.Db.Satirlar("SELECT `id`, `tarih`, `toplam` FROM `tahakkuk` WHERE `ortak_id` = ? AND `tur` = 'elektrik_payi' AND `durum` = 'kesinlesti' ORDER BY `tarih`", o);
            // Members 1, 8 and 22 pay none of them, in line with the debtors handled in
            // OncekiSezonFinans.
            var hicOdemeyen = o == d.Ortaklar[1] || o == d.Ortaklar[8] || o == d.Ortaklar[22];
            foreach (var t in elektrikPaylari)
            {
                if (hicOdemeyen || Demo.Olasilik(30)) continue;
                // Payment lands 3–20 days after the accrual date and is clamped to yesterday, so
                // no receipt is dated today or later.
                var gun = Cevir.Tarih(t["tarih"]).Value.AddDays(Demo.Sayi(3, 20));
                if (gun >= bugun) gun = bugun.AddDays(-1);
                using (Saat.Sabitle(gun.AddHours(Demo.Sayi(9, 16))))
                    app.Kaydet("tahsilat", new Kayit
                    {
                        ["tarih"] = T(gun), ["ortak_id"] = o, ["tutar"] = Cevir.Ondalik(t["toplam"]),
                        ["odeme_sekli"] = Demo.Sec("nakit", "havale_eft", "pos"), ["tahsil_eden"] = d.Muhasip,
                    }, null, null, KaydetSecenek.SessizSecenek);
            }
            // en çok altı ortaktan ön ödeme; üçüncüsü borcunun üstünde avans öder
            if (!hicOdemeyen && n < 6 && Demo.Olasilik(35))
            {
                n++;
                using (Saat.Sabitle(bugun.AddDays(-2).AddHours(11)))
                {
                    // Prepayment is computed from Snp.AcikBorc at the pinned time: a share of
                    // 0.2–0.5 of the open debt, or for the third prepayer the debt plus 1500, e.g.
                    // 4200 → 5700. Results of zero or below are not saved.
                    var borc = Snp.AcikBorc(app, o);
                    var t = n == 3 ? Snp.Yuvarla(borc + 1500, 0) : Snp.Yuvarla(borc * Demo.Ondalik(0.2m, 0.5m), 0);
                    if (t > 0) app.Kaydet("tahsilat", new Kayit
                    {
                        ["tarih"] = T(bugun.AddDays(-2)), ["ortak_id"] = o, ["tutar"] = t,
                        ["odeme_sekli"] = n == 3 ? "havale_eft" : "nakit", ["tahsil_eden"] = d.Muhasip,
                        ["aciklama"] = n == 3 ? "Sezon borcunun tamamı ve sonraki tahakkuklar için avans" : "Hasat sonrası ön ödeme",
                    }, null, null, KaydetSecenek.SessizSecenek);
                }
            }
        }
        // Bir belge iptal edilip yerine yenisi kesilir — seri atlar
        var makbuz = app.Listele("tahsilat", new Kosul { ["iptal"] = 0, ["tarih >="] = T(bugun.AddDays(-40)) }, "tarih DESC", 3).LastOrDefault();
        // Picks the third most recent non-cancelled receipt of the last 40 days, or the oldest
        // when fewer exist, and does nothing when there is none. It is cancelled and reissued at
        // 90% of its amount, with the old makbuz_no in aciklama.
        if (makbuz is not null)
            using (Saat.Sabitle(bugun.AddDays(-1).AddHours(9)))
            {
                app.Kaydet("tahsilat", new Kayit { ["iptal"] = 1, ["iptal_nedeni"] = "Tutar yanlış girildi; doğru tutarla yeniden kesildi." }, makbuz.Id);
                app.Kaydet("tahsilat", new Kayit
                {
                    ["tarih"] = T(bugun.AddDays(-1)), ["ortak_id"] = makbuz.Tam("ortak_id"),
                    ["tutar"] = Snp.Yuvarla(makbuz.Ondalik("tutar") * 0.9m, 0), ["odeme_sekli"] = makbuz.Metin("odeme_sekli"),
                    ["tahsil_eden"] = d.Muhasip, ["aciklama"] = makbuz.Metin("makbuz_no") + " yerine",
                }, null, null, KaydetSecenek.SessizSecenek);
            }
        // Banka hareketleri — açıklamada ortak adı, ortak no ya da TCKN geçen satırlar
        var banka = new[]
        {
            (-3, "EFT " + app.Bul("ortak", d.Ortaklar[3])!.Metin("ad_soyad_unvan").ToUpperInvariant() + " " + app.Bul("ortak", d.Ortaklar[3])!.Metin("ortak_no") + " SULAMA BORCU"),
            (-3, "FAST " + app.Bul("ortak", d.Ortaklar[5])!.Metin("tckn") + " SU UCRETI"),
            (-2, "HAVALE " + Tr.TrBuyuk(app.Bul("ortak", d.Ortaklar[10])!.Metin("ad_soyad_unvan")) + " KUYU ELEKTRIK"),
            (-2, "EFT ORTAK " + app.Bul("ortak", d.Ortaklar[15])!.Metin("ortak_no").Replace("-", "") + " TAKSIT"),
            (-1, "GELEN EFT ZIRAAT TARIM KREDI KOOP"),
            (-1, "BANKA HESAP ISLETIM UCRETI"),
        };
        // Amounts line up with the banka entries by index. The first four descriptions carry a
        // member's name, ortak_no, tckn or dash-free ortak_no; the last amount is negative, the
        // account fee.
        var tutarlar = new[] { 2400m, 1800m, 950m, 3100m, 5000m, -45m };
        for (var i = 0; i < banka.Length; i++)
            app.Kaydet("banka_hareket", new Kayit
            {
                ["tarih"] = T(bugun.AddDays(banka[i].Item1)), ["aciklama"] = banka[i].Item2,
                ["tutar"] = tutarlar[i], ["dekont_no"] = "DK" + Demo.Sayi(1000000, 9999999),
                ["banka_hesabi"] = "Ziraat · Karapınar şubesi",
            }, null, null, KaydetSecenek.SessizSecenek);
        // Ortak numarasıyla eşleşen ilk banka hareketi tahsilata dönüştürülür
        var ortakNoHareketi = app.Listele("banka_hareket", new Kosul { ["eslesme_yontemi"] = "ortak_no" }, "id ASC", 1).FirstOrDefault();
        // Converts only the first movement whose eslesme_yontemi is ortak_no, if one exists. A
        // final sanctions scan then runs outside any Saat.Sabitle scope.
        if (ortakNoHareketi is not null) using (Saat.Sabitle(bugun.AddHours(9))) Snp.BankaTahsilataDonustur(app, ortakNoHareketi.Id);
        Snp.YaptirimTara(app);
    }

    /// <summary>Gider payı tahakkuklarının tahsilatı.</summary>
    private static void GiderPayiTahsilat(Uygulama app, Durum d)
    {
        // Called only from Diger, after GiderDagit. It pays finalised gider_payi accruals that are
        // linked to an expense.
        var bugun = Saat.Bugun;
        var payTahakkuklari = app.Db.Satirlar("""
            SELECT `ortak_id`, `tarih`, `toplam` FROM `tahakkuk`
            WHERE `tur` = 'gider_payi' AND `durum` = 'kesinlesti' AND `kaynak_gider_id` IS NOT NULL
            """);
        foreach (var t in payTahakkuklari)
        {
            // Members 1, 8, 22 and 13 never pay. Of the rest, Demo.Olasilik(12) also skips some.
            var o = t.Tam("ortak_id");
            // Dört borçlu ortak ödemez; kalanların çoğu 5–28 gün içinde öder
            if (o == d.Ortaklar[1] || o == d.Ortaklar[8] || o == d.Ortaklar[22] || o == d.Ortaklar[13]) continue;
            if (Demo.Olasilik(12)) continue;
            // Payment falls 5–28 days after the accrual. Unlike GuncelFinans, a date not before
            // today is dropped instead of clamped.
            var gun = Cevir.Tarih(t["tarih"]).Value.AddDays(Demo.Sayi(5, 28));
            if (gun >= bugun) continue;
            using (Saat.Sabitle(gun.AddHours(10)))
                app.Kaydet("tahsilat", new Kayit
                {
                    ["tarih"] = T(gun), ["ortak_id"] = o, ["tutar"] = Cevir.Ondalik(t["toplam"]),
                    ["odeme_sekli"] = "nakit", ["tahsil_eden"] = d.Muhasip,
                    ["aciklama"] = "Genel kurul gider payı",
                }, null, null, KaydetSecenek.SessizSecenek);
        }
    }

    /// <summary>Giderler, tutanaklar, toplantılar, bildirimler ve CKS kayıtları.</summary>
    private static void Diger(Uygulama app, Durum d)
    {
        var bugun = Saat.Bugun;
        var y = d.Yil;
        var k01 = d.Kaynak["K-01"]; var k02 = d.Kaynak["K-02"]; var k03 = d.Kaynak["K-03"];
        var giderler = new List<Kayit>();
        // One wage expense per month from 6 up to the current month, capped at 9. When the load
        // month is before 6, the loop adds none.
        for (var ay = 6; ay <= Math.Min(9, bugun.Month); ay++)
            giderler.Add(new Kayit { ["tarih"] = T(G(y, ay, 28)), ["kategori"] = "personel_bekci", ["tedarikci"] = "Ali Kurt, Veli Şahin (su bekçileri)", ["tutar"] = 46000, ["odeme_sekli"] = "banka", ["aciklama"] = $"{Snp.Aylar[ay - 1]} ayı su bekçisi ücretleri" });
        giderler.Add(new Kayit { ["tarih"] = T(G(y, 3, 30)), ["kategori"] = "dsi_ucret", ["tedarikci"] = "DSİ 4. Bölge Müdürlüğü", ["tutar"] = 18500, ["odeme_sekli"] = "banka", ["belge_no"] = "DSİ-T-" + y, ["aciklama"] = "Yeraltı suyu kullanma belgesi yıllık ücreti" });
        giderler.Add(new Kayit { ["tarih"] = T(G(y, 4, 5)), ["su_kaynagi_id"] = k01, ["kategori"] = "sigorta", ["tedarikci"] = "Tarsim / Anadolu Sigorta", ["tutar"] = 12800, ["kdv"] = 0, ["odeme_sekli"] = "banka", ["aciklama"] = "K-01 kuyu, pompa ve pano sigortası" });
        giderler.Add(new Kayit { ["tarih"] = T(G(y, 3, 18)), ["su_kaynagi_id"] = k01, ["kategori"] = "periyodik_bakim", ["tedarikci"] = "Karapınar Pompa Servis", ["tutar"] = 24500, ["kdv"] = 4900, ["odeme_sekli"] = "banka", ["aciklama"] = "Sezon öncesi dalgıç pompa ve motor bakımı" });
        // The K-02 breakdown runs for 26 hours from 04:00 23 days ago; its expense is dated a day
        // later and left unpaid (borc).
        var arizaBaslangic = Saat.Bugun.AddDays(-23).AddHours(4);
        giderler.Add(new Kayit { ["tarih"] = T(Saat.Bugun.AddDays(-22)), ["su_kaynagi_id"] = k02, ["kategori"] = "ariza_onarim", ["tedarikci"] = "Konya Sondaj ve Pompa", ["tutar"] = 38700, ["kdv"] = 7740, ["odeme_sekli"] = "borc", ["ariza_baslangic"] = TS(arizaBaslangic), ["ariza_bitis"] = TS(arizaBaslangic.AddHours(26)), ["aciklama"] = "Motor sargısı yandı; sargı yenilendi, kablo eki değişti." });
        giderler.Add(new Kayit
        {
            ["tarih"] = T(Saat.Bugun.AddDays(-8)), ["su_kaynagi_id"] = k03, ["kategori"] = "boru_hidrant",
            ["tedarikci"] = "Akçasu Hidrolik", ["tutar"] = 21400, ["kdv"] = 4280, ["odeme_sekli"] = "borc",
            ["ariza_baslangic"] = TS(Saat.Bugun.AddDays(-9).AddHours(7)), ["ariza_bitis"] = TS(Saat.Bugun.AddDays(-8).AddHours(17)),
            ["ortaklara_dagitilacak"] = 1, ["dagitim_anahtari"] = "dekar", ["dagitim_karar_no"] = $"YK-{y}/14",
            ["aciklama"] = "2. kol ana hat patlağı ve H-304 vana gövdesi; YK kararıyla K-03 ortaklarına dekar oranında dağıtılacak.",
        });
        // The only expense with dagitim_anahtari esit, so it is the one passed to GiderDagit. The
        // K-03 pipe repair also has ortaklara_dagitilacak = 1, but its key is dekar and it is not
        // distributed here.
        giderler.Add(new Kayit { ["tarih"] = T(G(y, 4, 3)), ["kategori"] = "yonetim_buro", ["tedarikci"] = "Genel kurul giderleri", ["tutar"] = 7800, ["kdv"] = 1560, ["odeme_sekli"] = "nakit", ["ortaklara_dagitilacak"] = 1, ["dagitim_anahtari"] = "esit", ["dagitim_karar_no"] = $"GK-{y}/6", ["aciklama"] = "Genel kurul salon, ilan ve Bakanlık temsilcisi giderleri" });
        giderler.Add(new Kayit { ["tarih"] = T(G(y, 5, 12)), ["su_kaynagi_id"] = k01, ["kategori"] = "sayac", ["tedarikci"] = "Ayarlar Müdürlüğü", ["tutar"] = 3200, ["kdv"] = 640, ["odeme_sekli"] = "banka", ["aciklama"] = "Ana sayaç muayene ve damga" });
        // Keeps the id of the esit expense once saved. Zero means none was saved and the
        // distribution is skipped.
        long esitDagitimId = 0;
        foreach (var g in giderler)
        {
            var tarih = Cevir.Tarih(g["tarih"]).Value;
            // Each expense is saved at 14:00 on its own date.
            using (Saat.Sabitle(tarih.AddHours(14)))
            {
                var gid = app.Kaydet("gider", g, null, null, KaydetSecenek.SessizSecenek);
                if (g.Metin("dagitim_anahtari") == "esit") esitDagitimId = gid;
            }
        }
        if (esitDagitimId > 0)
        {
            // Distribution is pinned to day 8 of month 4; GiderPayiTahsilat then collects the
            // gider_payi accruals.
            using (Saat.Sabitle(G(y, 4, 8).AddHours(10)))
                Snp.GiderDagit(app, esitDagitimId);
            GiderPayiTahsilat(app, d);
        }
        // Beyansız parselde kaçak sulama ve tutanağı
        var beyansizParsel = AktifParseller(app, d.Ortaklar[11]).FirstOrDefault();
        // Member 11 filed no current-season declaration, so its first active parcel is used for
        // the kacak irrigation and its report. Without an active parcel, both are skipped.
        if (beyansizParsel is not null)
        {
            // The irrigation starts 6 days ago at 23:00 and lasts 2.5 hours, with the report timed
            // one hour in. A Hata from the record save is ignored, and the report is written
            // either way.
            var zaman = bugun.AddDays(-6).AddHours(23);
            using (Saat.Sabitle(zaman.AddHours(3)))
            {
                try
                {
                    app.Kaydet("sulama_kaydi", new Kayit
                    {
                        ["parsel_id"] = beyansizParsel.Id, ["ortak_id"] = d.Ortaklar[11], ["urun_id"] = d.Urun["Silajlık mısır"],
                        ["baslangic"] = TS(zaman), ["bitis"] = TS(zaman.AddHours(2.5)),
                        ["tur"] = "kacak", ["veri_kaynagi"] = "saha_girisi", ["giren"] = d.Bekci1,
                        ["not"] = "Gece kontrolünde hidrant mühürsüz açık bulundu.",
                    }, null, null, KaydetSecenek.SessizSecenek);
                }
                catch (Hata) { }
                // tespit_dekar is 12 or the parcel's irrigable area, whichever is smaller.
                app.Kaydet("tutanak", new Kayit
                {
                    ["tur"] = "kacak_sulama", ["tarih_saat"] = TS(zaman.AddHours(1)), ["sezon_id"] = d.Sezon, ["ortak_id"] = d.Ortaklar[11],
                    ["parsel_id"] = beyansizParsel.Id, ["urun_id"] = d.Urun["Silajlık mısır"],
                    ["tespit_eden"] = d.Bekci1, ["tanik"] = "Muhtar " + Demo.AdSoyad(),
                    ["tespit_dekar"] = Math.Min(12m, beyansizParsel.Ondalik("sulanabilir_alan_dekar")), ["tespit_sure_saat"] = 2.5,
                    ["aciklama"] = "Ürün beyanı verilmemiş parselde gece saatlerinde mühür koparılarak sulama yapıldığı tespit edilmiştir. Hidrant kapatılmış, mühürlenmiştir.",
                    ["durum"] = "acik",
                }, null, null, KaydetSecenek.SessizSecenek);
            }
        }
        // Beyandan fazla alanda ekili bulunan parsel için tutanak
        var fazlaAlanKalemi = app.Db.Satir("""
            SELECT b.`ortak_id`, bk.`parsel_id`, bk.`urun_id`, bk.`tespit_dekar` FROM `urun_beyan_kalem` bk
            JOIN `urun_beyan` b ON b.`id` = bk.`urun_beyan_id` WHERE b.`sezon_id` = ? AND bk.`tespit_dekar` > bk.`ekili_dekar` LIMIT 1
            """, d.Sezon);
        // A row exists only when Beyanlar raised member 2's tespit above ekili. The report is
        // filed, then updated with a board decision and moved to tahakkuka_aktarildi.
        if (fazlaAlanKalemi is not null)
        {
            var tarih = G(y, 7, 14);
            using (Saat.Sabitle(tarih.AddHours(11)))
            {
                var tid = app.Kaydet("tutanak", new Kayit
                {
                    ["tur"] = "fazla_alan", ["tarih_saat"] = TS(tarih.AddHours(10)), ["sezon_id"] = d.Sezon,
                    ["ortak_id"] = fazlaAlanKalemi.Tam("ortak_id"), ["parsel_id"] = fazlaAlanKalemi.Tam("parsel_id"), ["urun_id"] = fazlaAlanKalemi.Tam("urun_id"),
                    ["tespit_eden"] = d.Teknik, ["tanik"] = "Su bekçisi Ali Kurt", ["tespit_dekar"] = Cevir.Ondalik(fazlaAlanKalemi["tespit_dekar"]),
                    ["aciklama"] = "Saha kontrolünde parselin beyandan fazla alanda ekili olduğu ölçülmüştür (GPS ölçümü ekte).", ["durum"] = "yk_gundeminde",
                }, null, null, KaydetSecenek.SessizSecenek);
                app.Kaydet("tutanak", new Kayit { ["yk_karar_no"] = $"YK-{y}/11", ["karar_tarihi"] = T(G(y, 7, 21)), ["tebellug_tarihi"] = T(G(y, 7, 25)), ["durum"] = "tahakkuka_aktarildi" }, tid);
            }
        }
        // Sayaç müdahalesi — YK gündeminde
        {
            // Two reports dated 12 days ago: meter tampering at K-02 against member 8, and a
            // verbal warning to member 22 over its old debt.
            var tarih = bugun.AddDays(-12);
            using (Saat.Sabitle(tarih.AddHours(9)))
            {
                app.Kaydet("tutanak", new Kayit
                {
                    ["tur"] = "sayac_mudahale", ["tarih_saat"] = TS(bugun.AddDays(-12).AddHours(8)), ["sezon_id"] = d.Sezon, ["ortak_id"] = d.Ortaklar[8],
                    ["su_kaynagi_id"] = k02, ["tespit_eden"] = d.Bekci2, ["tanik"] = Demo.AdSoyad(),
                    ["aciklama"] = "H-202 hidrant sayacının camı kırılmış, mühür sökülmüş hâlde bulundu. Sayaç sökülerek muayeneye gönderildi.",
                    ["durum"] = "yk_gundeminde",
                }, null, null, KaydetSecenek.SessizSecenek);
                // Vadesi geçmiş borca sözlü ihtar — ihtarname belgesi üretmeden de tutanağa kayıt düşülebilir
                app.Kaydet("tutanak", new Kayit
                {
                    ["tur"] = "ihtar", ["tarih_saat"] = TS(bugun.AddDays(-12).AddHours(10)), ["sezon_id"] = d.Sezon,
                    ["ortak_id"] = d.Ortaklar[22], ["tespit_eden"] = d.Muhasip,
                    ["aciklama"] = "Önceki sezondan kalan vadesi geçmiş borç için sözlü uyarı yapıldı; yazılı ihtarname hazırlanacak.",
                    ["durum"] = "acik",
                }, null, null, KaydetSecenek.SessizSecenek);
            }
        }
        // Olağan genel kurul ve kararları
        using (Saat.Sabitle(G(y, 3, 14).AddHours(17)))
        {
            // Counts the list returned by Snp.ToplantiOrtaklari for the meeting date. Attendance
            // and vote counts are ceilings of fractions of it, e.g. 24 × 0.42 = 10.08 → 11.
            var ortakSayisi = Snp.ToplantiOrtaklari(app, T(G(y, 3, 14))).Count;
            app.Kaydet("toplanti", new Kayit
            {
                ["tur"] = "olagan_genel_kurul", ["toplanti_tarihi"] = TS(G(y, 3, 14).AddHours(10)), ["ikinci_toplanti_tarihi"] = TS(G(y, 3, 21).AddHours(10)),
                ["yer"] = "Kızılyazı Köy Konağı", ["ilan_tarihi"] = T(G(y, 2, 20)),
                ["bakanlik_temsilci_basvuru"] = T(G(y, 2, 22)), ["bakanlik_temsilcisi"] = "Konya Ticaret İl Müdürlüğü · " + Demo.AdSoyad(),
                ["gundem"] = "Açılış ve divan seçimi\nYönetim ve denetim kurulu raporlarının okunması\n" + (y - 1) + " hesaplarının görüşülmesi ve ibra\n" + y + " sezonu su ücreti tarifesi ve taksitler\nGecikme oranı ve su kesme eşiği\nDilek ve temenniler",
                // ortakların %42'si asaleten katıldı
                ["asaleten_katilan"] = (long)Math.Ceiling(ortakSayisi * 0.42m), ["vekaleten_katilan"] = 3,
                ["durum"] = "yapildi",
            }, null,
            [
                new Kayit { ["gundem_maddesi"] = 3, ["karar_no"] = $"GK-{y}/2", ["konu"] = (y - 1) + " hesaplarının ibrası", ["karar_metni"] = "Yönetim kurulu oy birliğiyle ibra edildi.", ["kabul"] = (long)Math.Ceiling(ortakSayisi * 0.42m), ["ret"] = 0, ["cekimser"] = 3, ["sonuc"] = "kabul" },
                new Kayit { ["gundem_maddesi"] = 4, ["karar_no"] = $"GK-{y}/3", ["konu"] = y + " sezonu tarifesi", ["karar_metni"] = "Karma model; ürün bazında dekar ücretleri, 750 TL sabit aidat ve dekar başı 35 TL altyapı payı kabul edildi. Kuyu elektriği dilimli saatle paylaştırılacak.", ["kabul"] = (long)Math.Ceiling(ortakSayisi * 0.40m), ["ret"] = 2, ["cekimser"] = 1, ["sonuc"] = "kabul", ["sezon_id"] = d.Sezon },
                new Kayit { ["gundem_maddesi"] = 5, ["karar_no"] = $"GK-{y}/5", ["konu"] = "Gecikme ve su kesme", ["karar_metni"] = "Aylık %3 gecikme; 2.500 TL ve 60 günü aşan vadesi geçmiş borçta su verilmemesi kabul edildi.", ["kabul"] = (long)Math.Ceiling(ortakSayisi * 0.38m), ["ret"] = 4, ["cekimser"] = 2, ["sonuc"] = "kabul", ["sezon_id"] = d.Sezon },
            ], KaydetSecenek.SessizSecenek);
        }
        // Board meeting 10 days ago. Its decision YK-{y}/14 matches the dagitim_karar_no on the
        // K-03 repair expense.
        using (Saat.Sabitle(bugun.AddDays(-10).AddHours(19)))
            app.Kaydet("toplanti", new Kayit
            {
                ["tur"] = "yonetim_kurulu", ["toplanti_tarihi"] = TS(bugun.AddDays(-10).AddHours(18)), ["yer"] = "Kooperatif bürosu",
                ["gundem"] = "Hidrant hattı arızası gideri\nKaçak sulama tutanakları\nSu kesme istisnası",
                ["durum"] = "yapildi",
            }, null,
            [
                new Kayit { ["gundem_maddesi"] = 1, ["karar_no"] = $"YK-{y}/14", ["konu"] = "K-03 2. kol arıza gideri", ["karar_metni"] = "Arıza gideri K-03 kaynağındaki ortaklara dekar oranında dağıtılacaktır.", ["kabul"] = 5, ["ret"] = 0, ["cekimser"] = 0, ["sonuc"] = "kabul" },
                new Kayit { ["gundem_maddesi"] = 2, ["karar_no"] = $"YK-{y}/15", ["konu"] = "Sayaç müdahalesi tutanağı", ["karar_metni"] = "Sayaç muayene sonucu beklenecek; sonuç gelince ceza görüşülecek.", ["kabul"] = 4, ["ret"] = 1, ["cekimser"] = 0, ["sonuc"] = "ertelendi" },
            ], KaydetSecenek.SessizSecenek);
        // Planlanmış olağanüstü genel kurul
        using (Saat.Sabitle(bugun.AddDays(-2).AddHours(16)))
            app.Kaydet("toplanti", new Kayit
            {
                ["tur"] = "olaganustu_genel_kurul", ["toplanti_tarihi"] = TS(bugun.AddDays(26).AddHours(10)),
                ["ikinci_toplanti_tarihi"] = TS(bugun.AddDays(33).AddHours(10)), ["yer"] = "Kızılyazı Köy Konağı",
                ["gundem"] = "Açılış ve divan seçimi\nK-02 kuyusu için yeni dalgıç pompa alımı ve finansmanı\nPompa bedelinin ortaklara dağıtım anahtarı\nDilek ve temenniler",
                ["durum"] = "planlandi",
            }, null, null, KaydetSecenek.SessizSecenek);

        // Vadesi geçmiş taksitler için SMS kayıtları; ilk dördü dosyaya aktarılmış
        var gecikenTaksitler = app.Listele("taksit", new Kosul { ["durum"] = Snp.AcikTaksit, ["vade_tarihi <"] = ":bugun" }, "vade_tarihi ASC", 6);
        // Overdue instalments: open status, vade_tarihi before ":bugun", oldest first, at most
        // six. The first four get an SMS record moved to dosyaya_aktarildi, pinned 9 days ago.
        foreach (var t in gecikenTaksitler.Take(4))
        {
            var o = app.Bul("ortak", t.Tam("ortak_id"))!;
            using (Saat.Sabitle(bugun.AddDays(-9).AddHours(10)))
                try
                {
                    var bildirimId = app.Kaydet("bildirim_kaydi", new Kayit { ["kanal"] = "sms", ["tur"] = "borc", ["ortak_id"] = o.Id, ["taksit_id"] = t.Id, ["mesaj"] = Snp.BorcMesaji(app, o, t) }, null, null, KaydetSecenek.SessizSecenek);
                    app.Db.Guncelle("bildirim_kaydi", new Kayit { ["durum"] = "dosyaya_aktarildi" }, bildirimId);
                }
                catch (Hata) { }
        }
        // The remaining instalments get an SMS record saved outside any Saat.Sabitle scope and
        // left in its initial state. A Hata on either path is ignored.
        foreach (var t in gecikenTaksitler.Skip(4))
        {
            var o = app.Bul("ortak", t.Tam("ortak_id"))!;
            try { app.Kaydet("bildirim_kaydi", new Kayit { ["kanal"] = "sms", ["tur"] = "borc", ["ortak_id"] = o.Id, ["taksit_id"] = t.Id, ["mesaj"] = Snp.BorcMesaji(app, o, t) }, null, null, KaydetSecenek.SessizSecenek); }
            catch (Hata) { }
        }
        // Yaklaşan su sırası WhatsApp bildirimi
        var siraKalem = app.Db.Satir("""
            SELECT k.* FROM `sulama_plani_kalem` k JOIN `sulama_plani` p ON p.`id` = k.`sulama_plani_id`
            WHERE p.`durum` = 'yayinlandi' AND k.`durum` = 'planlandi' ORDER BY k.`plan_baslangic` LIMIT 1
            """);
        // The earliest planlandi item in a published plan. Past weeks' plans are closed in
        // Sulamalar, so this can only come from the current week's K-01 or K-03 plans.
        if (siraKalem is not null)
        {
            var tel = app.Db.DegerMetin("SELECT `telefon` FROM `ortak` WHERE `id` = ?", siraKalem.Tam("ortak_id"));
            // The WhatsApp record is written only when Snp.CepTelefonu accepts the member's stored
            // phone.
            if (Snp.CepTelefonu(tel))
                app.Kaydet("bildirim_kaydi", new Kayit
                {
                    ["kanal"] = "whatsapp", ["tur"] = "sira", ["ortak_id"] = siraKalem.Tam("ortak_id"), ["telefon"] = tel,
                    ["plan_kalem_id"] = siraKalem.Id, ["durum"] = "whatsapp_acildi",
                    ["mesaj"] = "Su sıranız " + Tr.TarihSaatBicim(siraKalem.Metin("plan_baslangic")) + " itibarıyla " + app.GorunumAdi("hidrant", siraKalem.Tam("hidrant_id")) + " hidrantındadır.",
                }, null, null, KaydetSecenek.SessizSecenek);
        }
        // CKS kayıtları — beyanlardan aktarılır; kimi satırlar eksik, kiminin alanı ya da ürünü farklı
        var beyanKalemleri = app.Db.Satirlar("""
            SELECT bk.`parsel_id`, bk.`ekili_dekar`, u.`urun_adi`, b.`ortak_id` FROM `urun_beyan_kalem` bk
            JOIN `urun_beyan` b ON b.`id` = bk.`urun_beyan_id` JOIN `urun_tarife` u ON u.`id` = bk.`urun_id`
            WHERE b.`sezon_id` = ? AND u.`ikinci_urun_mu` = 0 ORDER BY bk.`id` LIMIT 22
            """, d.Sezon);
        // n numbers CKS rows from one, over at most 22 first-crop rows. Rows 7, 14 and 21 are
        // skipped, row 3 is reduced and row 5 gets another crop, so the import holds missing and
        // mismatched rows against the declarations.
        var n = 0;
        foreach (var k in beyanKalemleri)
        {
            n++;
            if (n % 7 == 0) continue;                          // kimi satırlar hiç aktarılmadı
            var p = app.Bul("parsel", k.Tam("parsel_id"))!;
            var o = app.Bul("ortak", k.Tam("ortak_id"))!;
            var alan = Cevir.Ondalik(k["ekili_dekar"]);
            var urunAdi = k.Metin("urun_adi");
            // Row 3 keeps 80% of its area to one decimal, e.g. 15.0 → 12.0.
            if (n == 3) alan = Snp.Yuvarla(alan * 0.8m, 1);
            // Row 5 swaps crops: Şeker pancarı becomes "Mısır (dane)", and any other crop becomes
            // Şeker pancarı.
            if (n == 5) urunAdi = urunAdi == "Şeker pancarı" ? "Mısır (dane)" : "Şeker pancarı";
            app.Kaydet("cks_kayit", new Kayit
            {
                ["sezon_id"] = d.Sezon, ["tckn"] = o.Metin("tckn"), ["ad_soyad"] = o.Metin("ad_soyad_unvan"),
                ["mahalle_koy"] = p.Metin("mahalle_koy"), ["ada"] = p.Metin("ada"), ["parsel_no"] = p.Metin("parsel_no"),
                ["urun_adi"] = urunAdi, ["alan_dekar"] = alan,
            }, null, null, KaydetSecenek.SessizSecenek);
        }
        // Member 11's undeclared parcel appears in CKS as Silajlık mısır on its whole irrigable
        // area, the same crop as its kacak report.
        if (beyansizParsel is not null)
        {
            var o = app.Bul("ortak", d.Ortaklar[11])!;
            app.Kaydet("cks_kayit", new Kayit
            {
                ["sezon_id"] = d.Sezon, ["tckn"] = o.Metin("tckn"), ["ad_soyad"] = o.Metin("ad_soyad_unvan"),
                ["mahalle_koy"] = beyansizParsel.Metin("mahalle_koy"), ["ada"] = beyansizParsel.Metin("ada"), ["parsel_no"] = beyansizParsel.Metin("parsel_no"),
                ["urun_adi"] = "Silajlık mısır", ["alan_dekar"] = beyansizParsel.Ondalik("sulanabilir_alan_dekar"),
            }, null, null, KaydetSecenek.SessizSecenek);
        }
        // One CKS row with a random TCKN and name on parcel 999/7 in Akçasu is not taken from any
        // created member or parcel.
        app.Kaydet("cks_kayit", new Kayit
        {
            ["sezon_id"] = d.Sezon, ["tckn"] = Demo.Tckn(), ["ad_soyad"] = Demo.AdSoyad(),
            ["mahalle_koy"] = "Akçasu", ["ada"] = "999", ["parsel_no"] = "7", ["urun_adi"] = "Buğday", ["alan_dekar"] = 18.5,
        }, null, null, KaydetSecenek.SessizSecenek);
    }
}
