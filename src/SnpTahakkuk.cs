using System.Globalization;
using CY.Veri;

namespace SuNobetiPro;

/// <summary>
/// Ad tabloları, hesap tipleri (dilimler, paylaştırma, plan satırı), mesaj ve toplantı yardımcıları,
/// gider dağıtımı ve tahakkuk, taksit, gider, tutanak, toplantı, bildirim kancaları.
/// </summary>
public static partial class Snp
{
    // ── Sabitler · ad tabloları ───────────────────────────────────────────

    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Open instalment states, the same set as the raw SQL <c>durum IN ('acik','kismi')</c>.</summary>
    public static readonly string[] AcikTaksit = ["acik", "kismi"];

    /// <summary>Split keys in picker order; the first is the default.</summary>
    public static readonly Dictionary<string, string> AnahtarAdlari = new()
    {
        ["dilimli_saat"] = "Dilimli sulama saati (gündüz/puant/gece)", ["saat"] = "Toplam sulama saati",
        ["m3"] = "Sayaç m³", ["kwh"] = "Ölçülen kWh", ["dekar_katsayi"] = "Dekar × su katsayısı",
    };

    public static readonly string[] Aylar = ["Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık"];

    /// <summary>Report types whose fine CezaOner suggests from area or duration.</summary>
    public static readonly HashSet<string> CezaliTutanaklar = ["kacak_sulama", "fazla_alan"];

    /// <summary>Member states that end membership (cf. CikmisSql; a deceased member's heir is judged there).</summary>
    public static readonly HashSet<string> CikisDurumlari = ["istifa", "ihrac", "devir", "vefat"];

    /// <summary>In DilimKwh order: T1, T2, T3.</summary>
    public static readonly string[] DilimAdlari = ["Gündüz (T1)", "Puant (T2)", "Gece (T3)"];

    public static readonly Dictionary<string, string> TahakkukTurleri = new()
    {
        ["su_ucreti"] = "Su ücreti", ["aidat"] = "Aidat", ["altyapi"] = "Altyapı payı", ["sure_ucreti"] = "Süre ücreti",
        ["hacim_ucreti"] = "Hacim ücreti", ["elektrik_payi"] = "Elektrik payı", ["gecikme"] = "Gecikme bedeli",
        ["kacak_ceza"] = "Kaçak sulama cezası", ["gider_payi"] = "Gider payı", ["diger"] = "Diğer",
    };

    /// <summary>The season types TopluOnizle produces; one of each per season and member.</summary>
    public static readonly string[] TopluTurler = ["su_ucreti", "aidat", "altyapi", "sure_ucreti", "hacim_ucreti"];

    // ── Tipler ────────────────────────────────────────────────────────────

    public sealed record SatirUcreti(decimal UcretlenenDekar, decimal BirimUcret, decimal YontemKatsayisi, decimal GecCarpan, decimal Tutar);

    /// <summary>Start times of the tariff slices: gündüz [Gunduz, Puant), puant [Puant, Gece), gece [Gece, next Gunduz).</summary>
    public sealed record Dilimler(TimeSpan Gunduz, TimeSpan Puant, TimeSpan Gece)
    {
        public static Dilimler Varsayilan { get; } = new(TimeSpan.FromHours(6), TimeSpan.FromHours(17), TimeSpan.FromHours(22));
    }

    /// <summary>Hours in each slice.</summary>
    public readonly record struct DilimSaati(decimal Gunduz, decimal Puant, decimal Gece);

    /// <summary>One member's share of an electricity bill.</summary>
    public sealed class OrtakPayi
    {
        public long OrtakId { get; init; }
        public string Ad { get; init; } = "";
        public string Koy { get; init; } = "";
        public decimal Gunduz { get; set; }
        public decimal Puant { get; set; }
        public decimal Gece { get; set; }
        public decimal Saat => Gunduz + Puant + Gece;
        public decimal M3 { get; set; }
        public decimal Kwh { get; set; }
        public int KayitSayisi { get; set; }
        public decimal DekarKatsayi { get; set; }
        public decimal Olcu { get; set; }
        public decimal Pay { get; set; }
        public decimal YonetimPayi { get; set; }
        public decimal Toplam => Pay + YonetimPayi;
    }

    /// <summary>An electricity split. KayipOrani and EkBedelOrani are fractions, YonetimOrani a percentage.</summary>
    public sealed class PaylastirmaSonucu
    {
        public Kayit Fatura { get; init; } = null!;
        public string IstenenAnahtar { get; set; } = "";
        public string Anahtar { get; set; } = "";
        public string KayipDagitimi { get; set; } = "oransal";
        public decimal YonetimOrani { get; set; }
        public decimal ToplamTutar { get; set; }
        public decimal[] DilimKwh { get; } = new decimal[3];
        public decimal[] DilimBedeli { get; } = new decimal[3];
        public decimal[] DilimSaat { get; } = new decimal[3];
        public decimal EnerjiBedeli { get; set; }
        public decimal EkBedelOrani { get; set; }
        public List<long> KayitIdleri { get; } = [];
        public decimal ToplamM3 { get; set; }
        public decimal KayipOrani { get; set; }
        public decimal HedefTutar { get; set; }
        public decimal KooperatifGideri { get; set; }
        public decimal KurusFarki { get; set; }
        public List<OrtakPayi> Paylar { get; } = [];
        public List<string> Uyarilar { get; } = [];
        public decimal PayToplami => Paylar.Sum(p => p.Pay);
        public bool Tutarli => PayToplami == HedefTutar;
    }

    /// <summary>One turn of a water plan; KalemKaydi gives its sulama_plani_kalem line.</summary>
    public sealed class PlanSatiri
    {
        public long Id { get; init; }
        public long OrtakId { get; init; }
        public string OrtakAdi { get; init; } = "";
        public long ParselId { get; init; }
        public string ParselAdi { get; init; } = "";
        public long HidrantId { get; init; }
        public string HidrantNo { get; init; } = "";
        public long UrunId { get; init; }
        public string UrunAdi { get; init; } = "";
        public decimal Dekar { get; init; }
        public int Oncelik { get; init; }
        public decimal Debi { get; set; }
        public decimal Hacim { get; set; }
        public decimal Sure { get; set; }
        public decimal GeceSaat { get; set; }
        public DateTime Baslangic { get; set; }
        public string Durum { get; set; } = "planlandi";
        public string? Not { get; set; }
        public DateTime Bitis => Baslangic.AddMinutes(SureDakika(Sure));
        /// <summary>Held-back, skipped and postponed rows take no time on the hydrant.</summary>
        public bool Planli => Durum is "planlandi" or "sulaniyor" or "sulandi";

        public Kayit KalemKaydi(int sira)
        {
            var k = new Kayit
            {
                ["sira"] = sira, ["ortak_id"] = OrtakId, ["parsel_id"] = ParselId > 0 ? ParselId : null,
                ["hidrant_id"] = HidrantId > 0 ? HidrantId : null, ["urun_id"] = UrunId > 0 ? UrunId : null,
                ["dekar"] = Dekar, ["hacim_m3"] = Hacim, ["sure_saat"] = Sure, ["plan_baslangic"] = TarihSaatMetni(Baslangic),
                ["plan_bitis"] = TarihSaatMetni(Bitis), ["gece_saat"] = GeceSaat, ["durum"] = Durum,
            };
            // A stored row keeps its id, so saving the plan again updates it in place.
            if (Id > 0) k["id"] = Id;
            if (Not is not null) k["not"] = Not;
            return k;
        }
    }

    public sealed class PlanOnerisi
    {
        public List<PlanSatiri> Satirlar { get; } = [];
        public List<PlanSatiri> Bekletilen { get; } = [];
        public List<string> Yerlesmeyen { get; } = [];
        public List<string> Uyarilar { get; } = [];
    }

    public sealed record TaksitPlanSatiri(int No, string Vade, decimal Tutar);

    // ── Yardımcılar ───────────────────────────────────────────────────────

    /// <summary>Taksit planı: eşit taksitler, son taksit kuruş farkını alır; vadeler ilk vadeden ay aralığıyla ilerler.</summary>
    public static List<TaksitPlanSatiri> TaksitPlani(decimal toplam, int sayi, string ilkVade, int aralikAy)
    {
        sayi = Math.Max(1, sayi);
        aralikAy = Math.Max(1, aralikAy);
        DateTime ilk = Tarih(ilkVade);
        decimal pay = Yuvarla(toplam / sayi, 2);
        // Each due date is counted from the first one, so month ends do not drift.
        return Enumerable.Range(0, sayi).Select(i => new TaksitPlanSatiri(i + 1, TarihMetni(ilk.AddMonths(i * aralikAy)),
            i < sayi - 1 ? pay : toplam - pay * (sayi - 1))).ToList();
    }

    /// <summary>The ten-digit mobile number (5XXXXXXXXX), or null when the text is not a Turkish mobile.</summary>
    private static string? CepNo(string? telefon)
    {
        string r = new((telefon ?? "").Where(char.IsDigit).ToArray());
        if (r.Length == 12 && r.StartsWith("90", StringComparison.Ordinal)) r = r[2..];
        else if (r.Length == 11 && r[0] == '0') r = r[1..];
        return r.Length == 10 && r[0] == '5' ? r : null;
    }

    public static bool CepTelefonu(string? telefon) => CepNo(telefon) is not null;

    public static string WhatsAppAdresi(string? telefon, string mesaj) => "https://wa.me/90" + CepNo(telefon) + "?text=" + Uri.EscapeDataString(mesaj);

    public static bool GenelKurulMu(Kayit toplanti) => toplanti.Metin("tur") is "olagan_genel_kurul" or "olaganustu_genel_kurul";

    /// <summary>Borç hatırlatma SMS'i: verilen taksitin kalanı (varsa) ve ortağın toplam açık borcu.</summary>
    public static string BorcMesaji(Uygulama app, Kayit ortak, Kayit? taksit)
    {
        string m = "Sayın " + ortak.Metin("ad_soyad_unvan") + ", ";
        // The instalment may not be due yet (bulk accrual sends right away), so only the overdue
        // total is called overdue.
        if (taksit is not null)
            m += Tr.TarihBicim(taksit.Metin("vade_tarihi")) + " vadeli " + Tr.TrKucuk(TurAdi(taksit["tur"])) + " taksitinizin kalan tutarı "
                 + Tr.ParaBicim(taksit.Ondalik("kalan"), "₺") + ". ";
        decimal gecmis = VadesiGecmis(app, ortak.Id);
        return m + "Toplam açık borcunuz " + Tr.ParaBicim(AcikBorc(app, ortak.Id), "₺")
               + (gecmis > 0 ? ", vadesi geçmiş kısmı " + Tr.ParaBicim(gecmis, "₺") : "") + ". " + app.Firma.Ad;
    }

    /// <summary>Members of the cooperative on the given day (joined by then, not yet left); empty date means today.</summary>
    public static List<Kayit> ToplantiOrtaklari(Uygulama app, string? tarih)
    {
        string g = Gun(string.IsNullOrEmpty(tarih) ? Tr.Bugun() : tarih);
        // Tenants and water users are not partners; someone who left after the day still counts.
        return app.Db.Satirlar("SELECT o.* FROM `ortak` o WHERE COALESCE(o.`uyelik_turu`,'ortak') = 'ortak' AND COALESCE(o.`giris_tarihi`,'') <= ? " +
            "AND (NOT " + CikmisSql + " OR COALESCE(o.`cikis_tarihi`,'') > ?) ORDER BY o.`ortak_no`", g, g);
    }

    /// <summary>Is any payment of a non-cancelled receipt allocated to this accrual's instalments?</summary>
    public static bool TahakkukMahsupVar(Uygulama app, long tahakkukId) => app.Db.DegerTam(
        "SELECT COUNT(*) FROM `tahsilat_mahsup` m JOIN `taksit` t ON t.`id` = m.`taksit_id` JOIN `tahsilat` s ON s.`id` = m.`tahsilat_id` " +
        "WHERE t.`tahakkuk_id` = ? AND s.`iptal` = 0", tahakkukId) > 0;

    /// <summary>
    /// Rows (Telefon, Mesaj, Başlık) of the provider's bulk-send file; exported notices leave the queue
    /// as "dosyaya_aktarildi". Notices without a mobile number are left out.
    /// </summary>
    public static List<IReadOnlyList<object?>> SmsDosyasiHazirla(Uygulama app, IEnumerable<long> bildirimIdleri)
    {
        var satirlar = new List<IReadOnlyList<object?>>();
        string baslik = app.SektorAyarMetin("sms_baslik", app.Firma.Ad);
        foreach (long id in bildirimIdleri)
        {
            Kayit? b = app.Bul("bildirim_kaydi", id);
            if (b is null || CepNo(b.Metin("telefon")) is not { } no) continue;
            satirlar.Add(new object?[] { "90" + no, b.Metin("mesaj"), baslik });
            app.Db.Guncelle("bildirim_kaydi", new Kayit { ["durum"] = "dosyaya_aktarildi" }, id);
        }
        app.Motor.OnbellekTemizle();
        return satirlar;
    }

    /// <summary>
    /// Gideri GiderDagitimOnizle paylarıyla ortaklara "gider_payi" tahakkuku olarak dağıtır (yönetici değilse
    /// taslak); karar numarası zorunludur. Oluşan tahakkuk sayısını döndürür.
    /// </summary>
    public static int GiderDagit(Uygulama app, long giderId)
    {
        Kayit g = app.Bul("gider", giderId) ?? throw new Hata("Gider bulunamadı.");
        if (!g.Bool("ortaklara_dagitilacak")) throw new Hata("Bu gider ortaklara dağıtılacak olarak işaretlenmemiş.");
        if (g.Bool("dagitildi")) throw new Hata("Bu gider zaten ortaklara dağıtıldı.");
        if (g.Bos("dagitim_karar_no")) throw new Hata("Gider ancak karar numarası girildikten sonra ortaklara dağıtılır.");
        var paylar = GiderDagitimOnizle(app, giderId).Where(p => p.Pay > 0).ToList();
        if (paylar.Count == 0) throw new Hata("Dağıtım anahtarına göre pay alan ortak yok.");
        long? sezonId = SezonBul(app, g.Metin("tarih"))?.Id;
        bool kesin = Yonetici(app);
        string aciklama = app.Goster("gider", "kategori", g["kategori"]) + " · karar " + g.Metin("dagitim_karar_no");
        app.Db.Islem(() =>
        {
            foreach (var p in paylar)
                app.Kaydet("tahakkuk", new Kayit
                {
                    ["sezon_id"] = sezonId, ["ortak_id"] = p.OrtakId, ["tur"] = "gider_payi", ["tarih"] = Tr.Bugun(),
                    ["durum"] = kesin ? "kesinlesti" : "taslak", ["kaynak_gider_id"] = g.Id, ["taksit_sayisi"] = 1, ["aciklama"] = aciklama,
                }, kalemler: [new Kayit
                {
                    ["aciklama"] = Tr.Kisalt("Gider payı – " + g.Metin("gider_no") + " " + g.Metin("aciklama"), 120),
                    ["miktar"] = 1, ["birim"] = "tutar", ["birim_fiyat"] = p.Pay, ["katsayi"] = 1,
                }], secenek: KaydetSecenek.SessizSecenek);
            app.Db.Guncelle("gider", new Kayit { ["dagitildi"] = 1 }, g.Id);
            app.KayitEkle("gider_dagitim", "gider", g.Id, g.Metin("gider_no") + " " + paylar.Count + " ortağa dağıtıldı ("
                + app.Goster("gider", "dagitim_anahtari", g["dagitim_anahtari"]) + ", " + Tr.ParaBicim(paylar.Sum(p => p.Pay), "₺") + ").");
        });
        app.Motor.OnbellekTemizle();
        return paylar.Count;
    }

    // ── Tahakkuk ──────────────────────────────────────────────────────────

    /// <summary>
    /// Tahakkuk kaydedilmeden önce: kesinleştirme ve iptal yöneticide (iptal gerekçeli ve mahsupsuz), kesinleşmiş
    /// tahakkuk yalnızca iptal edilir, sezon türleri sezonda ortak başına birer kez, malik bilgisi, taksit sayısı.
    /// </summary>
    public static Kayit TahakkukOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        string durum = k.Metin("durum"), once = eski?.Metin("durum") ?? "", tur = k.Metin("tur");
        if (once == "iptal") throw new Hata("İptal edilmiş tahakkuk değiştirilemez.");
        // Instalments follow the finalised amount and member, so those stay fixed until cancelled.
        if (once == "kesinlesti" && durum != "iptal"
            && (durum != once || k.Ondalik("toplam") != eski!.Ondalik("toplam") || k.Tam("ortak_id") != eski.Tam("ortak_id")))
            throw new Hata("Kesinleşmiş tahakkukun tutarı ve ortağı değiştirilemez; gerekçe yazarak iptal edin.");
        if (durum != once && durum is ("kesinlesti" or "iptal") && !Yonetici(app))
            throw new Hata(durum == "kesinlesti" ? "Tahakkuku yalnızca yönetici kesinleştirebilir." : "Tahakkuku yalnızca yönetici iptal edebilir.");
        if (durum == "iptal")
        {
            if (k.Bos("iptal_nedeni")) throw new DogrulamaHatasi("iptal_nedeni", "Tahakkuk iptalinde gerekçe zorunludur.");
            // Cancelling deletes the instalments, which must not leave allocations behind.
            if (eski is not null && TahakkukMahsupVar(app, eski.Id))
                throw new Hata("Bu tahakkukun taksitlerine tahsilat mahsup edilmiş; önce ilgili makbuzu iptal edin.");
        }
        if (durum != "iptal" && TopluTurler.Contains(tur) && app.Db.DegerTam(
                "SELECT COUNT(*) FROM `tahakkuk` WHERE `sezon_id` = ? AND `ortak_id` = ? AND `tur` = ? AND `durum` <> 'iptal' AND `id` <> ?",
                k.Tam("sezon_id"), k.Tam("ortak_id"), tur, eski?.Id ?? 0) > 0)
            throw new Hata("Bu ortağa bu sezon için " + Tr.TrKucuk(TurAdi(tur)) + " tahakkuku zaten var.");
        if (Cevir.NullVeyaBos(k["tarih"])) k["tarih"] = Tr.Bugun();
        // Season fee types take the season's instalment count; everything else is one instalment.
        if (durum == "kesinlesti" && once != "kesinlesti" && k.Tam("taksit_sayisi") <= 0)
            k["taksit_sayisi"] = TopluTurler.Contains(tur)
                ? Math.Max(1L, (long)SezonOndalik(k.Bos("sezon_id") ? null : app.Bul("sezon", k.Tam("sezon_id")), "taksit_sayisi", 1m)) : 1L;
        if (kalemler is not null)
        {
            // The fee falls on the operator; an owner who is someone else is noted for information.
            var notlar = new List<string>();
            foreach (long pid in kalemler.Where(s => !s.Bos("parsel_id")).Select(s => s.Tam("parsel_id")).Distinct())
            {
                Kayit? p = app.Bul("parsel", pid);
                if (p is null || p.Bos("malik_id") || p.Tam("malik_id") == k.Tam("ortak_id")) continue;
                notlar.Add(app.GorunumAdi("parsel", p) + " parselinin maliki " + app.Db.DegerMetin("SELECT `ad_soyad_unvan` FROM `ortak` WHERE `id` = ?", p.Tam("malik_id")));
            }
            k["malik_bilgisi"] = notlar.Count > 0 ? string.Join("; ", notlar) : null;
        }
        return k;
    }

    /// <summary>
    /// Kesinleşince: taksitler (TaksitPlani), gecikme damgası, sulama kayıtları tahakkuk edildi, avans mahsubu.
    /// İptalde bunlar geri alınır; taksitler silinir.
    /// </summary>
    public static void TahakkukSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        string durum = k.Metin("durum"), tur = k.Metin("tur"), tarih = Gun(k.Metin("tarih"));
        if (durum == (eski?.Metin("durum") ?? "") || durum is not ("kesinlesti" or "iptal")) return;
        var kalemler = app.Kalemler("tahakkuk", k.Id);
        var sulamalar = k.Metin("sulama_kayitlari").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Cevir.Tam).Where(x => x > 0).ToList();
        if (durum == "kesinlesti")
        {
            Kayit? sezon = k.Bos("sezon_id") ? null : app.Bul("sezon", k.Tam("sezon_id"));
            // Season fees fall due from the season's first due date; other accruals 30 days after their date.
            string ilk = TopluTurler.Contains(tur) && sezon?.Metin("ilk_vade") is { Length: > 0 } iv ? iv : Tr.TarihEkle(tarih, 30, "day");
            string zaman = Tr.Simdi();
            foreach (var t in TaksitPlani(k.Ondalik("toplam"), (int)k.Tam("taksit_sayisi"), ilk, (int)SezonOndalik(sezon, "taksit_araligi_ay", 1m)))
                app.Db.Ekle("taksit", new Kayit
                {
                    ["tahakkuk_id"] = k.Id, ["ortak_id"] = k.Tam("ortak_id"), ["sezon_id"] = k.Bos("sezon_id") ? null : k.Tam("sezon_id"),
                    ["tur"] = tur, ["taksit_no"] = t.No, ["vade_tarihi"] = t.Vade, ["tutar"] = t.Tutar, ["odenen"] = 0m, ["kalan"] = t.Tutar,
                    ["durum"] = "acik", ["olusturma"] = zaman, ["guncelleme"] = zaman, ["olusturan_id"] = app.Kimlik.KullaniciId,
                });
            // Interest on each source instalment now runs from this accrual's date.
            if (tur == "gecikme")
                foreach (var s in kalemler.Where(s => !s.Bos("taksit_id")))
                    app.Db.Guncelle("taksit", new Kayit { ["gecikme_tahakkuk_tarihi"] = tarih }, s.Tam("taksit_id"));
            foreach (long id in sulamalar)
                app.Db.Guncelle("sulama_kaydi", new Kayit { ["tahakkuk_edildi"] = 1 }, id);
            AvansMahsup(app, k.Tam("ortak_id"));
            app.KayitEkle("tahakkuk_kesinlesti", "tahakkuk", k.Id, k.Metin("tahakkuk_no") + " kesinleşti (" + TurAdi(tur) + ", "
                + Tr.ParaBicim(k.Ondalik("toplam"), "₺") + ", " + Math.Max(1, k.Tam("taksit_sayisi")) + " taksit).");
        }
        else
        {
            // The interest window goes back to where it started, unless a later accrual has moved it on.
            if (tur == "gecikme")
                foreach (var s in kalemler.Where(s => !s.Bos("taksit_id")))
                    app.Db.Sorgu("UPDATE `taksit` SET `gecikme_tahakkuk_tarihi` = ? WHERE `id` = ? AND `gecikme_tahakkuk_tarihi` = ?",
                        s["donem_baslangic"], s.Tam("taksit_id"), tarih);
            app.Db.Sorgu("DELETE FROM `taksit` WHERE `tahakkuk_id` = ?", k.Id);
            foreach (long id in sulamalar)
                app.Db.Guncelle("sulama_kaydi", new Kayit { ["tahakkuk_edildi"] = 0 }, id);
            app.KayitEkle("tahakkuk_iptal", "tahakkuk", k.Id, k.Metin("tahakkuk_no") + " iptal edildi (" + Tr.ParaBicim(k.Ondalik("toplam"), "₺") + "): " + k.Metin("iptal_nedeni"));
        }
        YaptirimGuncelle(app, k.Tam("ortak_id"));
        app.Motor.OnbellekTemizle();
    }

    public static void TahakkukSilOnce(Kayit k, Uygulama app)
    {
        if (k.Metin("durum") != "taslak")
            throw new Hata("Yalnızca taslak tahakkuk silinebilir; kesinleşmiş tahakkuku gerekçe yazarak iptal edin.");
    }

    // ── Taksit ────────────────────────────────────────────────────────────

    /// <summary>Taksitler tahakkuktan üretilir; elle yalnızca vade ve bildirim tarihleri değişir.</summary>
    public static Kayit TaksitOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        if (eski is null) throw new Hata("Taksitler tahakkuk kesinleşince kendiliğinden oluşur.");
        foreach (var a in new[] { "tahakkuk_id", "ortak_id", "sezon_id", "tur", "taksit_no", "tutar", "odenen", "kalan", "durum" })
            if (!Cevir.AyniMi(k[a], eski[a]))
                throw new Hata("Taksitin tutarı, ödemesi ve bağlı kayıtları değiştirilemez; tahakkuku iptal edip yeniden kesin.");
        return k;
    }

    public static void TaksitSilOnce(Kayit k, Uygulama app)
    { throw new Hata("Taksit silinemez; bağlı tahakkuku gerekçe yazarak iptal edin."); }

    // ── Gider · Tutanak ───────────────────────────────────────────────────

    public static Kayit GiderOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        if (Cevir.Tarih(k["ariza_baslangic"]) is DateTime a && Cevir.Tarih(k["ariza_bitis"]) is DateTime b)
        {
            if (b <= a) throw new DogrulamaHatasi("ariza_bitis", "Arıza bitişi başlangıçtan sonra olmalı.");
            k["kesinti_saat"] = Yuvarla((decimal)(b - a).TotalHours, 2);
        }
        // Once distributed, the fields the shares were computed from are frozen.
        if (eski is not null && eski.Bool("dagitildi"))
            foreach (var f in new[] { "tutar", "kdv", "su_kaynagi_id", "ortaklara_dagitilacak", "dagitim_anahtari", "dagitildi" })
                if (!Cevir.AyniMi(k[f], eski[f]))
                    throw new Hata("Ortaklara dağıtılmış giderin tutarı ve dağıtım bilgileri değiştirilemez.");
        return k;
    }

    /// <summary>Ödenmiş elektrik gideri faturasını ödendi yapar; kayıp payı satırı ("borc") ödeme değildir.</summary>
    public static void GiderSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        if (k.Bos("elektrik_fatura_id") || k.Metin("kategori") != "elektrik" || k.Metin("odeme_sekli") is "" or "borc") return;
        app.Db.Guncelle("elektrik_fatura", new Kayit { ["odeme_durumu"] = "odendi", ["odeme_tarihi"] = Gun(k.Metin("tarih")) }, k.Tam("elektrik_fatura_id"));
        app.Motor.OnbellekTemizle();
    }

    public static void GiderSilOnce(Kayit k, Uygulama app)
    {
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `tahakkuk` WHERE `kaynak_gider_id` = ? AND `durum` <> 'iptal'", k.Id) > 0)
            throw new Hata("Bu gider ortaklara dağıtıldı; önce gider payı tahakkuklarını iptal edin.");
    }

    public static void TutanakSilOnce(Kayit k, Uygulama app)
    {
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `tahakkuk` WHERE `kaynak_tutanak_id` = ? AND `durum` <> 'iptal'", k.Id) > 0)
            throw new Hata("Bu tutanaktan ceza tahakkuku oluşturuldu; önce tahakkuku iptal edin.");
        if (Bekci(app) && (k.Metin("durum") != "acik" || (!k.Bos("su_kaynagi_id") && !BekciKaynaklari(app).Contains(k.Tam("su_kaynagi_id")))))
            throw new Hata("Su bekçisi yalnızca sorumlu olduğu kaynaklardaki açık tutanakları silebilir.");
    }

    // ── Toplantı · Bildirim ───────────────────────────────────────────────

    /// <summary>Genel kurulda her kayıtta: toplantı tarihindeki ortak sayısı, yeter sayı (yukarı yuvarlanır), önerilen ilan tarihi.</summary>
    public static Kayit ToplantiOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        if (!GenelKurulMu(k)) return k;
        long aktif = ToplantiOrtaklari(app, k.Metin("toplanti_tarihi")).Count;
        long yeter = (long)Math.Ceiling(aktif * app.SektorAyarOndalik("yeter_sayi_orani", 25m) / 100m);
        k["aktif_ortak_sayisi"] = aktif;
        k["yeter_sayi"] = yeter;
        k["yeter_sayi_saglandi"] = yeter > 0 && k.Tam("asaleten_katilan") + k.Tam("vekaleten_katilan") >= yeter ? 1L : 0L;
        if (k.Bos("ilan_tarihi") && !k.Bos("toplanti_tarihi"))
            k["ilan_tarihi"] = Tr.TarihEkle(Gun(k.Metin("toplanti_tarihi")), -(int)app.SektorAyarOndalik("ilan_gun_once", 15m), "day");
        return k;
    }

    /// <summary>SMS: ortağın izni ve cep telefonu gerekir; aynı taksit için 7 gün içinde ikinci SMS yazılmaz.</summary>
    public static Kayit BildirimOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        if (Cevir.NullVeyaBos(k["tarih"])) k["tarih"] = Tr.Simdi();
        if (k.Metin("kanal") != "sms") return k;
        Kayit ortak = app.Bul("ortak", k.Tam("ortak_id")) ?? throw new Hata("Ortak bulunamadı.");
        if (!ortak.Bool("sms_bilgilendirme")) throw new Hata(ortak.Metin("ad_soyad_unvan") + " SMS ile bilgilendirmeye izin vermemiş.");
        if (k.Bos("telefon")) k["telefon"] = ortak.Metin("telefon");
        if (!CepTelefonu(k.Metin("telefon"))) throw new Hata(ortak.Metin("ad_soyad_unvan") + " için cep telefonu kayıtlı değil.");
        // Within 7 days: sent today or on any of the six days before.
        if (!k.Bos("taksit_id") && app.Db.DegerTam(
                "SELECT COUNT(*) FROM `bildirim_kaydi` WHERE `kanal` = 'sms' AND `taksit_id` = ? AND `id` <> ? AND `tarih` >= ?",
                k.Tam("taksit_id"), eski?.Id ?? 0, Tr.TarihEkle(Tr.Bugun(), -6, "day")) > 0)
            throw new Hata("Bu taksit için son 7 gün içinde SMS yazıldı.");
        if (k.Bos("durum")) k["durum"] = "kuyrukta";
        return k;
    }

    /// <summary>Yeni bildirim: taksitin son bildirim tarihi, plan satırının bildirildi işareti.</summary>
    public static void BildirimSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        if (eski is not null) return;
        if (!k.Bos("taksit_id"))
            app.Db.Guncelle("taksit", new Kayit { ["son_bildirim_tarihi"] = Gun(k.Metin("tarih")) }, k.Tam("taksit_id"));
        if (!k.Bos("plan_kalem_id"))
            app.Db.Guncelle("sulama_plani_kalem", new Kayit { ["bildirim_gonderildi"] = 1 }, k.Tam("plan_kalem_id"));
        app.Motor.OnbellekTemizle();
    }
}
