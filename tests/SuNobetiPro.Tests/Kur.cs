using CY.Veri;

namespace SuNobetiPro.Tests;

/// <summary>
/// Fresh records for the page and rule tests, in a village and block range of their own so the demo's and the
/// self-tests' matching (ÇKS, bank) never meets them; their season lies six years back so the active
/// season stays as the demo made it.
/// </summary>
internal static class Kur
{
    private static int _sayac;
    private static int Sira() => Interlocked.Increment(ref _sayac);
    public static string Kod(string onek) => onek + "-" + Sira() + "-" + Guid.NewGuid().ToString("N")[..6];

    public static Uygulama Yonetici(DemoFirma firma)
    {
        firma.App.Kimlik.OturumAc(firma.Yonetici);
        return firma.App;
    }

    public static void Rol(Uygulama app, string kullanici) => app.Kimlik.OturumAc(app.Kimlik.KullaniciBul(kullanici));

    public static long Ortak(Uygulama app, string telefon = "05321234567") => app.Kaydet("ortak", new Kayit
    {
        ["ad_soyad_unvan"] = "İş Testi " + Demo.AdSoyad(), ["tckn"] = Demo.Tckn(), ["telefon"] = telefon,
        ["koy_mahalle"] = "İş köyü", ["giris_tarihi"] = "2010-01-01", ["durum"] = "aktif", ["sms_bilgilendirme"] = 1,
    });

    public static long Kaynak(Uygulama app, decimal debi = 80m, bool puantYok = true) => app.Kaydet("su_kaynagi", new Kayit
    {
        ["kaynak_kodu"] = Kod("IK"), ["ad"] = "İş testi kuyusu", ["tur"] = "derin_kuyu", ["durum"] = "aktif", ["debi_lt_sn"] = debi,
        ["puantta_sulama_yok"] = puantYok ? 1 : 0, ["sayac_carpani"] = 1, ["randiman"] = 0.85, ["tarife_turu"] = "uc_zamanli",
    });

    public static long Hidrant(Uygulama app, long kaynak) => app.Kaydet("hidrant", new Kayit
        { ["hidrant_no"] = Kod("IH"), ["su_kaynagi_id"] = kaynak, ["debi_lt_sn"] = 40, ["durum"] = "aktif" });

    public static long Parsel(Uygulama app, long ortak, long kaynak, long hidrant, decimal dekar = 10m) => app.Kaydet("parsel", new Kayit
    {
        ["malik_id"] = ortak, ["mahalle_koy"] = "İş köyü", ["ada"] = (1000 + Sira()).ToString(Snp.Inv), ["parsel_no"] = "1",
        ["tapu_alani_m2"] = dekar * 1000, ["hisse_orani"] = 100, ["sulanabilir_alan_dekar"] = dekar,
        ["su_kaynagi_id"] = kaynak, ["hidrant_id"] = hidrant, ["aktif"] = 1,
    });

    /// <summary>
    /// These tests' season: 2 instalments a month apart from 15 November, a main crop at 500 ₺/da and a
    /// second crop, losses borne by the cooperative, electricity shared by hours.
    /// </summary>
    public static (long Sezon, long Urun, int Yil) Sezon(Uygulama app)
    {
        var yil = Saat.Bugun.Year - 6;
        var id = app.Db.DegerTam("SELECT `id` FROM `sezon` WHERE `sezon_kodu` = ?", "IS" + yil);
        if (id == 0)
        {
            id = app.Kaydet("sezon", new Kayit
            {
                ["sezon_kodu"] = "IS" + yil, ["baslangic"] = yil + "-04-01", ["bitis"] = yil + "-10-31", ["sabit_aidat"] = 600,
                ["dekar_basi_altyapi"] = 30, ["taksit_sayisi"] = 2, ["taksit_araligi_ay"] = 1, ["ilk_vade"] = yil + "-11-15",
                ["gecikme_aylik_oran"] = 3, ["kacak_ceza_katsayisi"] = 2, ["kayip_dagitimi"] = "kooperatif_gideri",
                ["elektrik_paylasim_anahtari"] = "saat", ["yonetim_gider_orani"] = 5, ["durum"] = "beyan_acik",
            });
            app.Kaydet("urun_tarife", new Kayit
            {
                ["sezon_id"] = id, ["urun_adi"] = "İş yoncası", ["urun_grubu"] = "yem_bitkisi", ["net_su_mm"] = 50,
                ["sulama_araligi_gun"] = 10, ["dekar_ucreti"] = 500, ["saat_ucreti"] = 900, ["m3_ucreti"] = 3,
                ["sulama_donemi_baslangic"] = yil + "-04-15", ["sulama_donemi_bitis"] = yil + "-10-31", ["aktif"] = 1,
            });
            app.Kaydet("urun_tarife", new Kayit
            {
                ["sezon_id"] = id, ["urun_adi"] = "İş ikinci ürünü", ["urun_grubu"] = "yem_bitkisi", ["ikinci_urun_mu"] = 1,
                ["net_su_mm"] = 50, ["sulama_araligi_gun"] = 8, ["dekar_ucreti"] = 300, ["aktif"] = 1,
            });
        }
        return (id, app.Db.DegerTam("SELECT `id` FROM `urun_tarife` WHERE `sezon_id` = ? AND `ikinci_urun_mu` = 0", id), yil);
    }

    public static long AktifSezon(Uygulama app) => Snp.AktifSezon(app)!.Id;

    /// <summary>A finalised accrual of one line dated today (by the app clock).</summary>
    public static long Tahakkuk(Uygulama app, long ortak, decimal tutar, long sezon, int taksit = 1) => app.Kaydet("tahakkuk", new Kayit
    {
        ["sezon_id"] = sezon, ["ortak_id"] = ortak, ["tur"] = "diger", ["tarih"] = Tr.Bugun(), ["taksit_sayisi"] = taksit, ["durum"] = "kesinlesti",
    }, kalemler: [new Kayit { ["aciklama"] = "İş testi", ["miktar"] = 1, ["birim"] = "tutar", ["birim_fiyat"] = tutar }]);

    public static long Tahsilat(Uygulama app, long ortak, decimal tutar) => app.Kaydet("tahsilat", new Kayit
        { ["tarih"] = Tr.Bugun(), ["ortak_id"] = ortak, ["tutar"] = tutar, ["odeme_sekli"] = "nakit" });

    public static long Sulama(Uygulama app, long hidrant, long ortak, DateTime bas, double saat, decimal? ilk = null, decimal? son = null) =>
        app.Kaydet("sulama_kaydi", new Kayit
        {
            ["hidrant_id"] = hidrant, ["ortak_id"] = ortak, ["baslangic"] = Snp.TarihSaatMetni(bas),
            ["bitis"] = Snp.TarihSaatMetni(bas.AddHours(saat)), ["sayac_ilk"] = ilk, ["sayac_son"] = son, ["tur"] = "plan_disi",
        });

    /// <summary>Every member but one: the bulk page's unticked rows when only that member is accrued.</summary>
    public static List<long> Digerleri(Uygulama app, long ortak) => app.Db.KolonTam("SELECT `id` FROM `ortak` WHERE `id` <> ?", ortak);
}
