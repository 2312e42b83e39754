/*
 * Builds the data side of the program for the tests: a Davranis holding the sector's data
 * behaviours, an in-memory Uygulama opened with it, the company name, an administrator and the
 * demo data. One instance serves as the class fixture of BelgeTestleri and as the fixture of the
 * "Demo" collection. The order matters: Kaydet must fill the Davranis before Ac receives it, and
 * DemoYukle exists only after Kaydet has registered it through d.Demo.
 */
using CY.Veri;
using Xunit;

namespace SuNobetiPro.Tests;

/// <summary>
/// The program's data side as the program joins it: a fresh SQLite database from the schema that
/// ships in src/Veri, the sector's data behaviours and the demo company. SuNobetiProSektoru cannot
/// load here (its Davranislar names WPF methods), so <see cref="Kaydet"/> registers its data
/// behaviours line for line as Davranislar does; on Windows the program registers them itself.
/// </summary>
public sealed class DemoFirma : IDisposable
{
    /// <summary>
    /// Written to the "firma_adi" setting; BelgeTestleri expects this exact text in every printed
    /// document.
    /// </summary>
    public const string FirmaAdi = "Kızılyazı Köyü Tarımsal Sulama Kooperatifi";
    public Davranis D { get; } = new();
    public Uygulama App { get; }
    /// <summary>The company's administrator; the self-tests run signed in as it, as the program's runner does.</summary>
    public Kullanici Yonetici { get; }

    public DemoFirma()
    {
        Kaydet(D);
        App = Ac(D);
        App.AyarYaz("firma_adi", FirmaAdi);
        App.KullaniciOlustur("Yönetici", "yonetici@demo.local", "Demo1234", "yonetici");
        // Looks the account up by "yonetici", the value passed as the fourth argument above; the
        // null-forgiving operator assumes that call created it.
        Yonetici = App.Kimlik.KullaniciBul("yonetici")!;
        // Runs after the setting and the administrator exist, so the demo load sees both.
        D.DemoYukle!(App);
    }

    /// <summary>
    /// ":memory:" gives each call a new, empty SQLite database, which is how DemoTestleri gets a
    /// demo load separate from this shared one; the schema is read from the Veri folder next to the
    /// test binaries.
    /// </summary>
    public static Uygulama Ac(Davranis d) => new(":memory:", d, Path.Combine(AppContext.BaseDirectory, "Veri"));

    /// <summary>
    /// Registrations per table: Sanal adds a computed field, KaydetOnce and KaydetSonra run before
    /// and after a save, SilOnce and SilSonra around a delete, ListeKosul narrows lists,
    /// BelgeKosulu picks which records a document may be printed for, and Belgeler maps a template
    /// name to its writer.
    /// </summary>
    public static void Kaydet(Davranis d)
    {
        d.Sanal("ortak", "kimlik_maskeli", (k, app) =>
        {
            string s = k.Metin("kisi_turu") == "tuzel" ? k.Metin("vkn") : k.Metin("tckn");
            // Uses the VKN for "tuzel" members and the TCKN otherwise. A user who may see
            // identities gets it unchanged; one who may only see money gets Snp.Maske of it;
            // anyone else gets "•••" for a non-empty value and "" for an empty one.
            if (!Snp.KimlikGorur(app)) return Snp.ParaGorur(app) ? Snp.Maske(s) : s.Length > 0 ? "•••" : "";
            return s;
        });
        d.Sanal("ortak", "toplam_dekar", (k, app) => Snp.IsletilenDekar(app, k.Id));
        // Returns null instead of a figure when the user may not see money; the same rule holds
        // for the overdue debt and the late-payment amount.
        d.Sanal("ortak", "bakiye", (k, app) => Snp.ParaGorur(app) ? Snp.Bakiye(app, k.Id) : null);
        d.Sanal("ortak", "vadesi_gecmis_borc", (k, app) => Snp.ParaGorur(app) ? Snp.VadesiGecmis(app, k.Id) : null);
        d.KaydetOnce("ortak", (k, eski, app, kl) => Snp.OrtakOnce(k, eski, app));
        d.KaydetSonra("ortak", (k, eski, app, kl) => Snp.OrtakSonra(k, eski, app));
        d.SilOnce("ortak", Snp.OrtakSilOnce);
        d.KaydetOnce("parsel", (k, eski, app, kl) => Snp.ParselOnce(k, eski, app));
        d.Sanal("su_kaynagi", "gercek_kwh_m3", (k, app) => Snp.Verim(app, k).Gercek);
        d.KaydetOnce("su_kaynagi", (k, eski, app, kl) => Snp.KaynakOnce(k, eski, app));
        d.SilOnce("su_kaynagi", Snp.KaynakSilOnce);
        // A user for whom Snp.Bekci is true only lists water sources whose sorumlu_bekci matches
        // ":kullanici"; other users get no extra condition.
        d.ListeKosul("su_kaynagi", app => Snp.Bekci(app) ? new Kosul { ["sorumlu_bekci"] = ":kullanici" } : null);
        d.KaydetOnce("sezon", (k, eski, app, kl) => Snp.SezonOnce(k, eski, app));
        d.SilOnce("sezon", Snp.SezonSilOnce);
        d.KaydetOnce("urun_tarife", (k, eski, app, kl) => Snp.UrunTarifeOnce(k, eski, app));
        d.KaydetOnce("urun_beyan", (k, eski, app, kl) => Snp.BeyanOnce(k, eski, app, kl));
        d.KaydetSonra("urun_beyan", (k, eski, app, kl) => Snp.BeyanSonra(k, app));
        d.SilOnce("urun_beyan", Snp.BeyanSilOnce);
        d.KaydetOnce("sulama_plani", (k, eski, app, kl) => Snp.PlanOnce(k, eski, app, kl));
        d.KaydetSonra("sulama_plani", (k, eski, app, kl) => Snp.PlanSonra(k, app));
        d.SilOnce("sulama_plani", Snp.PlanSilOnce);
        d.KaydetOnce("sulama_kaydi", (k, eski, app, kl) => Snp.SulamaOnce(k, eski, app));
        d.KaydetSonra("sulama_kaydi", (k, eski, app, kl) => Snp.SulamaSonra(k, eski, app));
        d.SilOnce("sulama_kaydi", Snp.SulamaSilOnce);
        d.SilSonra("sulama_kaydi", Snp.SulamaSilSonra);
        // Irrigation records are narrowed with a raw SQL condition: their source id must be among
        // Snp.BekciKaynaklari for that user.
        d.ListeKosul("sulama_kaydi", app => Snp.Bekci(app)
            ? new Kosul { "`su_kaynagi_id` IN (" + Snp.Idler(Snp.BekciKaynaklari(app)) + ")" }
            : null);
        d.KaydetOnce("elektrik_fatura", (k, eski, app, kl) => Snp.FaturaOnce(k, eski, app));
        d.SilOnce("elektrik_fatura", Snp.FaturaSilOnce);
        d.KaydetOnce("tahakkuk", (k, eski, app, kl) => Snp.TahakkukOnce(k, eski, app, kl));
        d.KaydetSonra("tahakkuk", (k, eski, app, kl) => Snp.TahakkukSonra(k, eski, app));
        d.SilOnce("tahakkuk", Snp.TahakkukSilOnce);
        d.Sanal("taksit", "gecikme_gun", (k, app) => (long)Snp.GecikmeGun(k));
        d.Sanal("taksit", "gecikme_tutari", (k, app) => Snp.ParaGorur(app) ? Snp.GecikmeTutari(app, k, out _) : null);
        d.KaydetOnce("taksit", (k, eski, app, kl) => Snp.TaksitOnce(k, eski, app));
        d.SilOnce("taksit", Snp.TaksitSilOnce);
        d.KaydetOnce("tahsilat", (k, eski, app, kl) => Snp.TahsilatOnce(k, eski, app, kl));
        d.KaydetSonra("tahsilat", (k, eski, app, kl) => Snp.TahsilatSonra(k, eski, app));
        d.SilOnce("tahsilat", Snp.TahsilatSilOnce);
        d.KaydetOnce("gider", (k, eski, app, kl) => Snp.GiderOnce(k, eski, app));
        d.KaydetSonra("gider", (k, eski, app, kl) => Snp.GiderSonra(k, eski, app));
        d.SilOnce("gider", Snp.GiderSilOnce);
        d.KaydetOnce("tutanak", (k, eski, app, kl) => Snp.TutanakOnce(k, eski, app));
        d.KaydetSonra("tutanak", (k, eski, app, kl) => Snp.TutanakSonra(k, eski, app));
        d.SilOnce("tutanak", Snp.TutanakSilOnce);
        d.KaydetOnce("toplanti", (k, eski, app, kl) => Snp.ToplantiOnce(k, eski, app));
        d.KaydetOnce("bildirim_kaydi", (k, eski, app, kl) => Snp.BildirimOnce(k, eski, app));
        d.KaydetSonra("bildirim_kaydi", (k, eski, app, kl) => Snp.BildirimSonra(k, eski, app));
        d.KaydetOnce("banka_hareket", (k, eski, app, kl) => Snp.BankaOnce(k, eski, app));
        d.KaydetOnce("cks_kayit", (k, eski, app, kl) => Snp.CksOnce(k, eski, app));
        // Five documents get no condition here (hesap-ekstresi, beyan-formu, su-nobeti-cizelgesi,
        // tespit-tutanagi, ortak-listesi), so any record of their table qualifies.
        d.BelgeKosulu("ihtarname", (k, app) => Snp.VadesiGecmis(app, k.Id) > 0);
        d.BelgeKosulu("su-kesme-bildirimi", (k, app) => k.Metin("su_kesme_durumu") == "plandan_cikarildi");
        d.BelgeKosulu("borcsuzluk-yazisi", (k, app) => Snp.BorcsuzlukVerilebilir(app, k.Id));
        d.BelgeKosulu("ortaklik-belgesi", (k, app) => k.Metin("uyelik_turu") == "ortak" && k.Metin("durum") == "aktif");
        d.BelgeKosulu("makbuz", (k, app) => !k.Bool("iptal"));
        d.BelgeKosulu("borc-bildirim", (k, app) => k.Metin("durum") == "kesinlesti");
        d.BelgeKosulu("paylastirma-cetveli", (k, app) => k.Metin("paylastirma_durumu") != "iptal");
        d.BelgeKosulu("genel-kurul-cagri", (k, app) => Snp.GenelKurulMu(k));
        d.BelgeKosulu("hazirun-cetveli", (k, app) => Snp.GenelKurulMu(k));
        d.BelgeKosulu("vekaletname", (k, app) => Snp.GenelKurulMu(k));
        d.BelgeKosulu("yk-karar-ornegi", (k, app) =>
            app.Db.DegerTam("SELECT COUNT(*) FROM `toplanti_karar` WHERE `toplanti_id` = ?", k.Id) > 0);
        // Sixteen templates in all; BelgeTestleri holds a row for each and fails if the two sets
        // differ.
        d.Belgeler["hesap-ekstresi"] = SnpBelgeler.HesapEkstresi;
        d.Belgeler["ihtarname"] = SnpBelgeler.Ihtarname;
        d.Belgeler["su-kesme-bildirimi"] = SnpBelgeler.SuKesmeBildirimi;
        d.Belgeler["borcsuzluk-yazisi"] = SnpBelgeler.BorcsuzlukYazisi;
        d.Belgeler["ortaklik-belgesi"] = SnpBelgeler.OrtaklikBelgesi;
        d.Belgeler["makbuz"] = SnpBelgeler.Makbuz;
        d.Belgeler["borc-bildirim"] = SnpBelgeler.BorcBildirim;
        d.Belgeler["beyan-formu"] = SnpBelgeler.BeyanFormu;
        d.Belgeler["su-nobeti-cizelgesi"] = SnpBelgeler.NobetCizelgesi;
        d.Belgeler["paylastirma-cetveli"] = SnpBelgeler.PaylastirmaCetveli;
        d.Belgeler["tespit-tutanagi"] = SnpBelgeler.TespitTutanagi;
        d.Belgeler["genel-kurul-cagri"] = SnpGenelKurulBelgeleri.Cagri;
        d.Belgeler["hazirun-cetveli"] = SnpGenelKurulBelgeleri.Hazirun;
        d.Belgeler["vekaletname"] = SnpGenelKurulBelgeleri.Vekaletname;
        d.Belgeler["ortak-listesi"] = SnpGenelKurulBelgeleri.OrtakListesi;
        d.Belgeler["yk-karar-ornegi"] = SnpGenelKurulBelgeleri.KararOrnegi;
        d.Demo(SnpDemo.Yukle);
        // Runs last, after the demo loader is registered.
        SnpTestler.Kaydet(d);
    }

    public void Dispose() => App.Dispose();
}

/// <summary>
/// Test classes marked [Collection("Demo")] share one DemoFirma and therefore one database.
/// </summary>
[CollectionDefinition("Demo")]
public sealed class DemoKoleksiyonu : ICollectionFixture<DemoFirma>;
