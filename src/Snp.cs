/*
 * Applies the business rules for crop declarations, seasons, product tariffs, members, ÇKS
 * records, bank movements and inspection reports, working against the database through app.Db and
 * app.Bul. Each check method receives the incoming record k and the stored version eski (null for
 * a new record), then either corrects k or throws Hata. On the declaration path, BeyanOnce
 * validates lines and sets flags, and BeyanSonra prices each line through BeyanSatirUcreti. On the
 * report path, TutanakOnce stores the CezaOner suggestion, and TutanakSonra turns an approved fine
 * into an accrual. On the bank path, BankaOnce calls BankaEslestir, and BankaTahsilataDonustur
 * later creates the collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SuNobetiPro;

/// <summary>
/// SuNobetiPro alan kuralları: beyan hesabı, ceza, banka eşleştirme, TCKN eşleme,
/// sezon/ürün/ortak denetimleri ve silme denetimleri. Önce metotları Kaydet'ten ÖNCE çalışır
/// (kaydı düzeltir ya da reddeder); Sonra metotları kayıttan sonra bağlı kayıtları yazar.
/// </summary>
public static partial class Snp
{
    /// <summary>
    /// SQL condition for a member who has left: resigned, expelled, transferred, or deceased with
    /// no heir representative. The member table must be aliased as o in the query that embeds it.
    /// </summary>
    public const string CikmisSql = "(o.`durum` IN ('istifa','ihrac','devir') OR (o.`durum` = 'vefat' AND COALESCE(o.`mirasci_temsilci`,'') = ''))";

    // ── Hesap ─────────────────────────────────────────────────────────────

    /// <summary>Kalem (satır) ücreti: ücretlenen dekar = max(ekili, tespit) × dekar ücreti ×
    /// indirim katsayısı (damla/yağmurlama için (1−indirim/100)) × geç beyan artışı.</summary>
    public static SatirUcreti BeyanSatirUcreti(decimal ekili, decimal tespit, decimal dekarUcreti,
        string yontem, decimal indirimYuzde, bool gecBeyan, decimal gecArtisYuzde)
    {
        // Worked example: ekili 10, tespit 12, unit 50, damla with 20% discount, late with 10%
        // increase. This gives 12 × 50 × 0.8 × 1.1 = 528.00.
        decimal ucretlenen = Math.Max(ekili, tespit);
        // Only these two irrigation methods get the discount; any other method value keeps a
        // factor of 1.
        decimal indirim = yontem is "damla" or "yagmurlama" ? 1m - indirimYuzde / 100m : 1m;
        decimal gec = gecBeyan ? 1m + gecArtisYuzde / 100m : 1m;
        // The constructor argument order must match the SatirUcreti properties that BeyanSonra
        // reads back: charged decares, unit price, method factor, late factor and amount.
        return new(ucretlenen, dekarUcreti, indirim, gec, Yuvarla(ucretlenen * dekarUcreti * indirim * gec, 2));
    }

    // ── Beyan ─────────────────────────────────────────────────────────────

    /// <summary>Beyan kaydedilmeden önce: sezon ve ortak durumu, ürün bu sezona mı ait, parsel
    /// çakışması ve sulanabilir alan denetimi, geç beyan işareti, tespit uyuşmazlığı.</summary>
    public static Kayit BeyanOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // Season and member are loaded first because every later check compares lines against
        // them.
        Kayit sezon = app.Bul("sezon", k.Tam("sezon_id")) ?? throw new Hata("Sezon bulunamadı.");
        if (sezon.Metin("durum") == "kapandi")
            throw new Hata("Kapanmış sezona beyan girilemez.");
        Kayit ortak = app.Bul("ortak", k.Tam("ortak_id")) ?? throw new Hata("Ortak bulunamadı.");
        if (ortak.Metin("durum") == "vefat" && ortak.Bos("mirasci_temsilci"))
            throw new Hata("Vefat eden ortak için mirasçı temsilcisi girilmeden yeni sezon beyanı açılamaz.");
        // A deceased member is allowed here only because the check above has already required an
        // heir representative.
        if (ortak.Metin("durum") is not ("aktif" or "vefat"))
            throw new Hata(app.Goster("ortak", "durum", ortak["durum"]) + " durumundaki ortak adına beyan alınamaz.");

        string son = sezon.Metin("beyan_son_tarihi");
        // Ordinal text comparison orders dates correctly only when both values use the same
        // year-first format. An empty deadline never marks a declaration late.
        k["gec_beyan"] = son.Length > 0 && string.CompareOrdinal(k.Metin("beyan_tarihi"), son) > 0 ? 1L : 0L;

        // Zero for a new record, so the "b.id <> ?" filters below leave out no stored declaration.
        long guncellenenId = eski?.Id ?? 0;
        // Lines supplied by the caller take priority, such as unsaved lines from a form. Otherwise
        // the stored lines of the edited declaration are used. A new declaration with no lines
        // skips every line check.
        List<Kayit> liste = kalemler ?? (eski is not null ? app.Kalemler("urun_beyan", eski.Id) : []);
        bool uyumsuz = false, tespitVar = false;
        foreach (Kayit kal in liste)
        {
            Kayit urun = app.Bul("urun_tarife", kal.Tam("urun_id")) ?? throw new Hata("Ürün tarifesi bulunamadı.");
            if (urun.Tam("sezon_id") != sezon.Id)
                throw new Hata(urun.Metin("urun_adi") + " bu sezonun tarifesinde yok; " + sezon.Metin("sezon_kodu") + " sezonunun ürününü seçin.");
            Kayit par = app.Bul("parsel", kal.Tam("parsel_id")) ?? throw new Hata("Parsel bulunamadı.");
            if (!par.Bool("aktif"))
                throw new Hata(app.GorunumAdi("parsel", par) + " parseli aktif değil.");
            if (par.Tam("isleten_id") != ortak.Id)
                app.Bildir("uyari", app.GorunumAdi("parsel", par) + " parselinin işleteni " + ortak.Metin("ad_soyad_unvan") + " değil; ücret beyan sahibine tahakkuk eder.");

            // A line counts as inspected if either the inspected decares or the inspected product
            // is filled in.
            bool tespitDoluOlan = !Cevir.NullVeyaBos(kal["tespit_dekar"]) || !kal.Bos("tespit_urun_id");
            if (tespitDoluOlan)
            {
                tespitVar = true;
                // A mismatch is either more inspected land than planted land, or an inspected
                // product that differs from the declared one.
                if (kal.Ondalik("tespit_dekar") > kal.Ondalik("ekili_dekar") ||
                    (!kal.Bos("tespit_urun_id") && kal.Tam("tespit_urun_id") != kal.Tam("urun_id")))
                    uyumsuz = true;
            }
        }
        // Bir parsel, sezonda yalnızca bir ortağın beyanı altında yer alabilir.
        foreach (IGrouping<long, Kayit> g in liste.GroupBy(k2 => k2.Tam("parsel_id")))
        {
            // The parcel was already found in the loop above, so the lookup here cannot return
            // null.
            Kayit par = app.Bul("parsel", g.Key)!;
            string ad = app.GorunumAdi("parsel", par);
            // Looks for a declaration by a different member on the same parcel and season. It
            // leaves out the declaration being edited and this member's own other declarations.
            string? digerOrtak = app.Db.DegerMetin(
                "SELECT o.`ad_soyad_unvan` FROM `urun_beyan_kalem` bk JOIN `urun_beyan` b ON b.`id` = bk.`urun_beyan_id` " +
                "JOIN `ortak` o ON o.`id` = b.`ortak_id` WHERE bk.`parsel_id` = ? AND b.`sezon_id` = ? AND b.`id` <> ? AND b.`ortak_id` <> ? LIMIT 1",
                g.Key, sezon.Id, guncellenenId, ortak.Id);
            if (digerOrtak is not null)
                throw new Hata(ad + " bu sezon " + digerOrtak + " adına beyan edilmiş; bir parsel yalnızca bir ortağın beyanında yer alabilir.");
            // Ana ürün alanı ile ikinci ürün alanı ayrı ayrı izlenir; toplamı değil, her birinin
            // beyan edilebilir alanı aşılmaz.
            foreach (bool ikinci in new[] { false, true })
            {
                // Each line's tariff is queried separately for its second-crop flag, so first and
                // second crops are summed apart.
                decimal yeni = g.Where(s => app.Db.DegerTam("SELECT `ikinci_urun_mu` FROM `urun_tarife` WHERE `id` = ?", s.Tam("urun_id")) == (ikinci ? 1 : 0))
                               .Sum(s => s.Ondalik("ekili_dekar"));
                // A group with no area of this kind is skipped, so an existing overshoot is not
                // raised again by unrelated edits.
                if (yeni == 0)
                    continue;
                // The parcel's area already declared this season in other declarations, for the
                // same crop kind.
                decimal onceki = app.Db.DegerOndalik(
                    "SELECT COALESCE(SUM(bk.`ekili_dekar`),0) FROM `urun_beyan_kalem` bk JOIN `urun_beyan` b ON b.`id` = bk.`urun_beyan_id` " +
                    "JOIN `urun_tarife` u ON u.`id` = bk.`urun_id` WHERE bk.`parsel_id` = ? AND b.`sezon_id` = ? AND b.`id` <> ? AND u.`ikinci_urun_mu` = ?",
                    g.Key, sezon.Id, guncellenenId, ikinci ? 1 : 0);
                decimal alan = par.Ondalik("sulanabilir_alan_dekar");
                // A tolerance of 0.005 absorbs rounding. With 20 irrigable decares, 12 + 8.004
                // passes, while 12 + 8.01 is rejected.
                if (yeni + onceki > alan + 0.005m)
                    throw new Hata(ad + ": beyan edilen " + (ikinci ? "ikinci ürün alanı" : "alan") + " (" + Da(yeni + onceki) + ") sulanabilir alanı (" + Da(alan) + ") aşıyor.");
            }
        }
        if (tespitVar)
        {
            // Only the states beyan, kontrol_edildi or empty are recomputed. Any other state,
            // including an earlier uyumsuz, is kept as it stands.
            if (k.Metin("kontrol_durumu") is "beyan" or "kontrol_edildi" or "")
                k["kontrol_durumu"] = uyumsuz ? "uyumsuz" : "kontrol_edildi";
            // Date and inspector are filled only when empty, so values entered by hand survive
            // later saves.
            if (Cevir.NullVeyaBos(k["kontrol_tarihi"]))
                k["kontrol_tarihi"] = Tr.Bugun();
            if (k.Bos("kontrol_eden") && app.Kimlik.KullaniciId is { } uid)
                k["kontrol_eden"] = uid;
        }
        return k;
    }

    /// <summary>Beyan kaydedilince ücret kalem bazında yeniden hesaplanır; toplam başlığa yazılır.</summary>
    public static void BeyanSonra(Kayit k, Uygulama app)
    {
        // The season's late-filing increase, with 0m passed as the fallback value.
        decimal gecArtis = SezonOndalik(app.Bul("sezon", k.Tam("sezon_id")), "gec_beyan_artis", 0m);
        bool gec = k.Bool("gec_beyan");
        decimal toplam = 0, toplamDekar = 0;
        // Reads lines from the database, so it runs after the lines are saved and prices exactly
        // what was stored.
        foreach (Kayit kal in app.Kalemler("urun_beyan", k.Id))
        {
            // Prices with the inspected product when one is set, and falls back to the declared
            // product if that tariff is not found. With no tariff at all, every price is 0 and the
            // line amount is 0.
            Kayit? urun = app.Bul("urun_tarife", kal.Bos("tespit_urun_id") ? kal.Tam("urun_id") : kal.Tam("tespit_urun_id")) ?? app.Bul("urun_tarife", kal.Tam("urun_id"));
            SatirUcreti hesap = BeyanSatirUcreti(kal.Ondalik("ekili_dekar"), kal.Ondalik("tespit_dekar"),
                urun?.Ondalik("dekar_ucreti") ?? 0, kal.Metin("sulama_yontemi"),
                urun?.Ondalik("damla_yagmurlama_indirim") ?? 0, gec, gecArtis);
            // The discount rate is stored as entered on the tariff, next to the factor derived
            // from it. This lets a reader see both the input and the multiplier used.
            app.Db.Guncelle("urun_beyan_kalem", new Kayit
            {
                ["ucretlenen_dekar"] = hesap.UcretlenenDekar,
                ["birim_ucret"] = hesap.BirimUcret,
                ["indirim_orani"] = urun?.Ondalik("damla_yagmurlama_indirim") ?? 0,
                ["yontem_katsayisi"] = hesap.YontemKatsayisi,
                ["gec_carpan"] = hesap.GecCarpan,
                ["satir_tutar"] = hesap.Tutar
            }, kal.Id);
            toplam += hesap.Tutar;
            // Total decares sum the planted area, not the charged area, while the estimated fee
            // sums the rounded line amounts.
            toplamDekar += kal.Ondalik("ekili_dekar");
        }
        app.Db.Guncelle("urun_beyan", new Kayit { ["tahmini_ucret"] = toplam, ["toplam_dekar"] = toplamDekar }, k.Id);
        // The engine cache is cleared after the header and line updates above.
        app.Motor.OnbellekTemizle();
    }

    public static void BeyanSilOnce(Kayit k, Uygulama app)
    {
        // Deletion is blocked while any non-cancelled accrual still points to this declaration.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `tahakkuk` WHERE `kaynak_beyan_id` = ? AND `durum` <> 'iptal'", k.Id) > 0)
            throw new Hata("Bu beyandan tahakkuk oluşturuldu; önce tahakkuku iptal edin.");
    }

    // ── Sezon · Ürün · Ortak ──────────────────────────────────────────────

    public static Kayit SezonOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // Ordinal comparison of date strings; the end date must be strictly after the start date.
        if (string.CompareOrdinal(k.Metin("bitis"), k.Metin("baslangic")) <= 0)
            throw new DogrulamaHatasi("bitis", "Bitiş, başlangıçtan sonra olmalı.");
        var d = SezonDilimleri(k);
        // The three tariff period start times must increase strictly; equal times are rejected.
        if (!(d.Gunduz < d.Puant && d.Puant < d.Gece))
            throw new Hata("Tarife dilim saatleri gündüz < puant < gece sırasında olmalı (ör. 06:00, 17:00, 22:00).");
        // The deadline is optional. When given, it may fall on the season end date but not after
        // it.
        if (!Cevir.NullVeyaBos(k["beyan_son_tarihi"]) && string.CompareOrdinal(k.Metin("beyan_son_tarihi"), k.Metin("bitis")) > 0)
            throw new DogrulamaHatasi("beyan_son_tarihi", "Beyan son tarihi sezon bitişinden sonra olamaz.");
        // Any change to a closed season, reopening it included, needs an administrator.
        if (eski is not null && eski.Metin("durum") == "kapandi" && !Yonetici(app))
            throw new Hata("Kapanmış sezonu yalnızca yönetici değiştirebilir.");
        return k;
    }

    public static void SezonSilOnce(Kayit k, Uygulama app)
    {
        // Table names come only from this fixed list, and the season id is bound as a parameter.
        // The first table that has rows stops the deletion.
        foreach ((string tablo, string ad) in new[] { ("urun_beyan", "beyanı"), ("tahakkuk", "tahakkuku"), ("urun_tarife", "ürün tarifesi"), ("sulama_plani", "su nöbeti planı") })
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `" + tablo + "` WHERE `sezon_id` = ?", k.Id) > 0)
                throw new Hata("Bu sezonun " + ad + " var; sezon silinemez.");
    }

    public static Kayit UrunTarifeOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // The order check runs only when both period dates are present; equal dates pass.
        string a = k.Metin("sulama_donemi_baslangic"), b = k.Metin("sulama_donemi_bitis");
        if (a.Length > 0 && b.Length > 0 && string.CompareOrdinal(b, a) < 0)
            throw new DogrulamaHatasi("sulama_donemi_bitis", "Sulama dönemi sonu başından önce olamaz.");
        decimal ind = k.Ondalik("damla_yagmurlama_indirim");
        // The bounds 0–100 inclusive keep the factor 1 − discount/100 used in BeyanSatirUcreti
        // between 0 and 1.
        if (ind < 0 || ind > 100)
            throw new DogrulamaHatasi("damla_yagmurlama_indirim", "İndirim %0–100 arasında olmalı.");
        return k;
    }

    public static Kayit OrtakOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        string d = k.Metin("durum");
        // Expulsion alone requires a decision number; other exit states do not.
        if (d == "ihrac" && k.Bos("cikis_karar_no"))
            throw new DogrulamaHatasi("cikis_karar_no", "İhraç için çıkış (ihraç) karar numarası zorunludur.");
        // Any exit state without an exit date gets today's date.
        if (CikisDurumlari.Contains(d) && Cevir.NullVeyaBos(k["cikis_tarihi"]))
            k["cikis_tarihi"] = Tr.Bugun();
        // The warnings fire only on the transition into an exit state. They never block the save.
        if (eski is not null && eski.Metin("durum") != d && CikisDurumlari.Contains(d))
        {
            decimal bakiye = Bakiye(app, eski.Id);
            if (bakiye > 0)
                app.Bildir("uyari", k.Metin("ad_soyad_unvan") + " ortağının " + Tr.ParaBicim(bakiye, "₺") + " açık bakiyesi var.");
            // Counts active parcels still operated by the member who is leaving.
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `parsel` WHERE `isleten_id` = ? AND `aktif` = 1", eski.Id) > 0)
                app.Bildir("uyari", "Ortağın işlettiği parseller var; yeni işletene aktarılmadan sezon tahakkuku kesinleştirilemez.");
        }
        // A new member is treated as having had the state "yok", so creating one already in a
        // special cut-off state passes the same checks.
        string once = eski?.Metin("su_kesme_durumu") ?? "yok", yeni = k.Metin("su_kesme_durumu");
        if (yeni != once)
        {
            // Granting an exemption needs an administrator, a reason and a board decision number.
            // Removing from the plan needs only an administrator, and other changes are
            // unrestricted.
            if (yeni == "istisna_onayli")
            {
                if (!Yonetici(app)) throw new Hata("Su kesme istisnasını yalnızca yönetici verebilir.");
                if (k.Bos("istisna_gerekcesi") || k.Bos("istisna_karar_no"))
                    throw new Hata("İstisna için gerekçe ve yönetim kurulu karar numarası zorunludur.");
            }
            else if (yeni == "plandan_cikarildi" && !Yonetici(app))
                throw new Hata("Su nöbetinden çıkarmayı yalnızca yönetici onaylayabilir.");
        }
        return k;
    }

    public static void OrtakSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        // Uses the same "yok" default as OrtakOnce. The eski null guard below still means new
        // members are not logged.
        string once = eski?.Metin("su_kesme_durumu") ?? "yok", yeni = k.Metin("su_kesme_durumu");
        if (eski is not null && once != yeni)
        {
            string anlat = k.Metin("ad_soyad_unvan") + ": " + SuKesmeAdi(once) + " → " + SuKesmeAdi(yeni);
            // For an exemption, the reason and decision number are added to the log text.
            if (yeni == "istisna_onayli")
                anlat += " · Gerekçe: " + k.Metin("istisna_gerekcesi") + " · Karar no: " + k.Metin("istisna_karar_no");
            app.KayitEkle("su_kesme_degisti", "ortak", k.Id, anlat);
        }
    }

    public static void OrtakSilOnce(Kayit k, Uygulama app)
    {
        foreach ((string s, string ad) in new[] { ("SELECT COUNT(*) FROM `tahakkuk` WHERE `ortak_id` = ?", "tahakkuku"),
                                                  ("SELECT COUNT(*) FROM `tahsilat` WHERE `ortak_id` = ?", "tahsilatı"),
                                                  ("SELECT COUNT(*) FROM `parsel` WHERE `malik_id` = ? OR `isleten_id` = ?", "parseli") })
        {
            // The number of bound parameters is chosen by looking for an uppercase "OR" in the
            // query text. Only the parcel query, with two placeholders, contains it, so any query
            // added to this list must respect that test.
            long n = s.Contains("OR", StringComparison.Ordinal) ? app.Db.DegerTam(s, k.Id, k.Id) : app.Db.DegerTam(s, k.Id);
            if (n > 0)
                throw new Hata("Ortağın " + ad + " var; ortak silinemez, durumunu değiştirin.");
        }
    }

    // ── ÇKS · Banka · Kaçak ceza ──────────────────────────────────────────

    /// <summary>ÇKS kaydını ortağa ve (varsa) parsele eşler: TCKN (yalnız rakamlar) → ortak.tckn;
    /// ada/parsel no (kırpılmış) ve varsa mahalle/köy → parsel. Eşleşmeyenler null kalır.</summary>
    public static Kayit CksOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // Keeps only the digits, so spaces or separators in the imported identity number are
        // dropped. An empty result is stored as null.
        string tckn = new(k.Metin("tckn").Where(char.IsDigit).ToArray());
        k["tckn"] = tckn.Length > 0 ? tckn : null;
        // A member is looked up only for exactly 11 digits. A zero result from the query leaves
        // ortak_id null.
        k["ortak_id"] = tckn.Length == 11 ? app.Db.DegerTam("SELECT `id` FROM `ortak` WHERE `tckn` = ? LIMIT 1", tckn) is > 0 and var oid ? oid : null : null;
        // Ada and parcel number are compared after trimming on both sides. When a village is
        // given, it is compared in Turkish lower case.
        string? sorgu = "SELECT `id` FROM `parsel` WHERE TRIM(`ada`) = ? AND TRIM(`parsel_no`) = ?";
        var p = new List<object?> { k.Metin("ada").Trim(), k.Metin("parsel_no").Trim() };
        if (!k.Bos("mahalle_koy"))
        {
            sorgu += " AND tr_kucuk(`mahalle_koy`) = ?";
            p.Add(Tr.TrKucuk(k.Metin("mahalle_koy").Trim()));
        }
        long pid = app.Db.DegerTam(sorgu + " LIMIT 1", p);
        // If the village narrowed the search to nothing, the match is retried on ada and parcel
        // number alone. Example: ada "12 ", parcel " 5", village "Çamlık" first tries all three,
        // then ada 12 and parcel 5.
        if (pid == 0 && !k.Bos("mahalle_koy"))
            pid = app.Db.DegerTam("SELECT `id` FROM `parsel` WHERE TRIM(`ada`) = ? AND TRIM(`parsel_no`) = ? LIMIT 1", p[0], p[1]);
        k["parsel_id"] = pid > 0 ? pid : null;
        return k;
    }

    public static (long OrtakId, string Yontem) BankaEslestir(Uygulama app, string? aciklama)
    {
        // Turkish upper-casing lets the patterns and name comparisons below ignore letter case.
        string metin = Tr.TrBuyuk(aciklama ?? "");
        // The member-number rule is tried first. "ödeme o-123" becomes "ÖDEME O-123", which yields
        // "O-00123". Six digits are kept unpadded, since PadLeft does not shorten.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(metin, @"O[\s\-]?(\d{3,6})"))
        {
            string no = "O-" + m.Groups[1].Value.PadLeft(5, '0');
            long id = app.Db.DegerTam("SELECT `id` FROM `ortak` WHERE `ortak_no` = ?", no);
            if (id > 0)
                return (id, "ortak_no");
        }
        // Accepts only 11 digits that are not part of a longer digit run, and only those passing
        // the TCKN check.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(metin, @"(?<!\d)(\d{11})(?!\d)"))
        {
            if (!Tr.TcknGecerli(m.Groups[1].Value, false)) continue;
            long id = app.Db.DegerTam("SELECT `id` FROM `ortak` WHERE `tckn` = ?", m.Groups[1].Value);
            if (id > 0)
                return (id, "tckn");
        }
        foreach (Kayit o in app.Db.Satirlar("SELECT `id`, `kart_no`, `ad_soyad_unvan` FROM `ortak` WHERE `kart_no` IS NOT NULL AND `kart_no` <> ''"))
        {
            string kart = o.Metin("kart_no").Trim();
            // Card numbers shorter than 5 characters are ignored, so short numbers do not match by
            // chance inside the text.
            if (kart.Length >= 5 && metin.Contains(Tr.TrBuyuk(kart), StringComparison.Ordinal))
                return (o.Id, "kart_no");
        }
        // Longest names are tried first, so a full name wins over a shorter name it contains.
        // Names under 6 characters are skipped.
        foreach (Kayit o in app.Db.Satirlar("SELECT `id`, `ad_soyad_unvan` FROM `ortak` ORDER BY LENGTH(`ad_soyad_unvan`) DESC"))
        {
            string ad = Tr.TrBuyuk(o.Metin("ad_soyad_unvan").Trim());
            if (ad.Length >= 6 && metin.Contains(ad, StringComparison.Ordinal))
                return (o.Id, "ad");
        }
        // No strategy matched; the caller receives member 0 and the method "yok".
        return (0, "yok");
    }

    public static Kayit BankaOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // A suggestion is made only for a new movement that names no member; a member chosen, changed
        // or cleared by hand is marked "elle".
        if (eski is null && k.Bos("onerilen_ortak_id"))
        {
            var (oid, yontem) = BankaEslestir(app, k.Metin("aciklama"));
            k["onerilen_ortak_id"] = oid > 0 ? oid : null;
            // The method is stored even when nothing matched, so an unmatched movement carries
            // "yok".
            k["eslesme_yontemi"] = yontem;
        }
        else if (k.Bos("eslesme_yontemi") || (eski is not null && eski.Tam("onerilen_ortak_id") != k.Tam("onerilen_ortak_id")))
            k["eslesme_yontemi"] = "elle";
        return k;
    }

    /// <summary>Eşleştirilmiş gelen banka hareketi → tahsilat (banka_hareket_id ile iz).</summary>
    public static long BankaTahsilataDonustur(Uygulama app, long hareketId)
    {
        // Each precondition below throws, so a movement becomes a collection only while waiting,
        // matched and positive.
        Kayit h = app.Bul("banka_hareket", hareketId) ?? throw new Hata("Banka hareketi bulunamadı.");
        if (h.Metin("durum") != "bekliyor") throw new Hata("Bu hareket zaten işlenmiş.");
        if (h.Bos("onerilen_ortak_id")) throw new Hata("Önce hareketi bir ortakla eşleştirin.");
        if (h.Ondalik("tutar") <= 0) throw new Hata("Yalnızca gelen (pozitif) tutarlar tahsilata dönüştürülebilir.");
        // Returns the new collection id. The movement id is stored on the collection as its link,
        // and the description is shortened to 80 characters.
        return app.Kaydet("tahsilat", new Kayit
        {
            ["tarih"] = h.Metin("tarih"), ["ortak_id"] = h.Tam("onerilen_ortak_id"), ["tutar"] = h.Ondalik("tutar"),
            ["odeme_sekli"] = "havale_eft", ["banka_hesabi"] = h.Metin("banka_hesabi"), ["dekont_no"] = h.Metin("dekont_no"),
            ["banka_hareket_id"] = h.Id, ["aciklama"] = "Banka: " + Tr.Kisalt(h.Metin("aciklama"), 80)
        });
    }

    /// <summary>Teftiş tutanağından otomatik ceza hesabı: tespit dekarı (veya süre) ×
    /// ürün ücreti × ceza katsayısı. Parselin bu sezon beyanı varsa beyanı aşan dekar × ücret × (katsayı − 1).</summary>
    public static decimal CezaOner(Uygulama app, Kayit t)
    {
        // Report types outside CezaliTutanaklar get no suggested fine.
        if (!CezaliTutanaklar.Contains(t.Metin("tur")))
            return 0;
        // The season's penalty coefficient, with 2m passed as the fallback value.
        decimal katsayi = SezonOndalik(app.Bul("sezon", t.Tam("sezon_id")), "kacak_ceza_katsayisi", 2m);
        // Ürün kaydedilmiş tutanağın değeri; boşsa parselin mevcut beyanındaki kalemden türetilir.
        long urunId = t.Tam("urun_id");
        decimal beyan = 0;
        bool beyanVar = false;
        if (!t.Bos("parsel_id"))
        {
            // One aggregate row: n counts the parcel's declaration lines this season, d sums their
            // planted decares leaving out second crops (they stand on the same land), u is the
            // lowest product id, used only when the report names no product.
            Kayit? ozet = app.Db.Satir(
                "SELECT COUNT(*) AS n, COALESCE(SUM(CASE WHEN ut.`ikinci_urun_mu` = 1 THEN 0 ELSE bk.`ekili_dekar` END),0) AS d, MIN(bk.`urun_id`) AS u FROM `urun_beyan_kalem` bk JOIN `urun_beyan` b ON b.`id` = bk.`urun_beyan_id` " +
                "LEFT JOIN `urun_tarife` ut ON ut.`id` = bk.`urun_id` " +
                "WHERE bk.`parsel_id` = ? AND b.`sezon_id` = ?", t.Tam("parsel_id"), t.Tam("sezon_id"));
            beyanVar = ozet is not null && ozet.Tam("n") > 0;
            // A parcel whose lines are all second crops has beyanVar true with a declared area of
            // 0, so the whole inspected area counts as illegal.
            beyan = ozet == null ? 0m : Cevir.Ondalik(ozet["d"]);
            if (urunId == 0 && ozet is not null) urunId = Cevir.Tam(ozet["u"]);
        }
        Kayit? urun = urunId > 0 ? app.Bul("urun_tarife", urunId) : null;
        // Without a resolvable product there is no unit price, so no fine is suggested.
        if (urun is null)
            return 0;
        decimal tespit = t.Ondalik("tespit_dekar");
        // Example: 15 inspected, 10 declared, unit 40, coefficient 2 gives (15 − 10) × 40 × 1 =
        // 200. With no declaration it gives 15 × 40 × 2 = 1200. Inspected area not above the
        // declared area gives 0.
        if (tespit > 0)
        {
            // Parselin bu sezon beyanı varsa: (katsayı−1) × kaçak dekar × ücret —
            // kaçak dekar = tespit − aynı parselin beyan edilmiş alanı.
            return beyanVar
                ? Yuvarla(Math.Max(0m, tespit - beyan) * urun.Ondalik("dekar_ucreti") * (katsayi - 1), 2)
                : Yuvarla(tespit * urun.Ondalik("dekar_ucreti") * katsayi, 2);
        }
        // The duration basis is used only when no inspected decares are given. It applies hours ×
        // hourly rate × coefficient, with no deduction for declared area.
        return t.Ondalik("tespit_sure_saat") > 0
            ? Yuvarla(t.Ondalik("tespit_sure_saat") * urun.Ondalik("saat_ucreti") * katsayi, 2)
            : 0;
    }

    public static Kayit TutanakOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // A watchman may only create open drafts, and only at water sources assigned to them.
        if (Bekci(app))
        {
            if (k.Metin("durum") != "acik")
                throw new Hata("Su bekçisi yalnızca açık tutanak taslağı oluşturabilir; karar ve ceza yönetim kurulundadır.");
            if (!k.Bos("su_kaynagi_id") && !BekciKaynaklari(app).Contains(k.Tam("su_kaynagi_id")))
                throw new Hata("Yalnızca sorumlu olduğunuz kaynaklarda tutanak açabilirsiniz.");
        }
        // The water source is taken from the parcel when left empty.
        if (k.Bos("su_kaynagi_id") && !k.Bos("parsel_id"))
            k["su_kaynagi_id"] = app.Db.DegerTam("SELECT `su_kaynagi_id` FROM `parsel` WHERE `id` = ?", k.Tam("parsel_id"));
        // The decision deadline is recomputed on every save as the report's date plus 15 days.
        k["karar_son_tarihi"] = Tr.TarihEkle(Gun(k.Metin("tarih_saat")), 15, "day");
        // The suggestion is refreshed on every save. The fine amount is filled from it only when
        // empty, so a fine entered by hand is kept.
        decimal onerilen = CezaOner(app, k);
        k["onerilen_ceza"] = onerilen;
        if (Cevir.NullVeyaBos(k["ceza_tutari"]) && onerilen > 0)
            k["ceza_tutari"] = onerilen;
        if (k.Metin("durum") == "tahakkuka_aktarildi")
        {
            // Tahakkuka ilk kez aktarılırken yönetim kurulu karar numarası ve pozitif ceza tutarı gerekir.
            if (eski?.Metin("durum") != "tahakkuka_aktarildi")
            {
                if (k.Bos("yk_karar_no"))
                    throw new Hata("Ceza ancak yönetim kurulu karar numarası girildikten sonra tahakkuka aktarılır.");
                if (k.Ondalik("ceza_tutari") <= 0)
                    throw new Hata("Tahakkuka aktarılacak ceza tutarı yok.");
            }
        }
        // Aktarılmış (iptal edilmemiş) ceza tahakkukunun tutarı değiştirilirse tutanak ile
        // tahakkuk tutarsız kalır; önce ceza tahakkukunu iptal etmek gerekir.
        if (eski is not null && !eski.Bos("tahakkuk_id")
            && k.Ondalik("ceza_tutari") != eski.Ondalik("ceza_tutari")
            && app.Db.DegerMetin("SELECT `durum` FROM `tahakkuk` WHERE `id` = ?", eski.Tam("tahakkuk_id")) != "iptal")
            throw new Hata("Tahakkuka aktarılmış cezanın tutarı değiştirilemez; önce ceza tahakkukunu iptal edin.");
        return k;
    }

    public static void TutanakSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        // The empty tahakkuk_id check, together with the write-back below, creates the accrual
        // only once per report.
        if (k.Metin("durum") == "tahakkuka_aktarildi" && k.Bos("tahakkuk_id"))
        {
            // Ceza tahakkuku: yönetici kaydederse doğrudan `kesinlesti`, değilse "taslak" kalır
            // ve yönetici kesinleştirir.
            bool yk = Yonetici(app);
            // Quantity 1 × unit price = fine × coefficient 1, so the single accrual line equals
            // the fine amount.
            long id = app.Kaydet("tahakkuk", new Kayit
            {
                ["sezon_id"] = k.Tam("sezon_id"), ["ortak_id"] = k.Tam("ortak_id"), ["tur"] = "kacak_ceza",
                ["tarih"] = Tr.Bugun(), ["durum"] = yk ? "kesinlesti" : "taslak", ["kaynak_tutanak_id"] = k.Id,
                ["aciklama"] = app.Goster("tutanak", "tur", k["tur"]) + " · YK karar " + k.Metin("yk_karar_no"), ["taksit_sayisi"] = 1
            }, null, [new Kayit
            {
                ["aciklama"] = Tr.Kisalt(app.Goster("tutanak", "tur", k["tur"]) + " cezası – " + k.Metin("tutanak_no") + " (YK " + k.Metin("yk_karar_no") + ")", 120),
                ["parsel_id"] = k.Bos("parsel_id") ? null : k.Tam("parsel_id"), ["urun_id"] = k.Bos("urun_id") ? null : k.Tam("urun_id"),
                ["miktar"] = 1, ["birim"] = "tutar", ["birim_fiyat"] = k.Ondalik("ceza_tutari"), ["katsayi"] = 1
            }]);
            // Stores the accrual id on the report; this is what stops a second accrual on later
            // saves.
            app.Db.Guncelle("tutanak", new Kayit { ["tahakkuk_id"] = id }, k.Id);
            app.Motor.OnbellekTemizle();
            app.Bildir("basari", "Ceza tahakkuku oluşturuldu" + (yk ? "." : " (taslak; yönetici kesinleştirir)."));
        }
    }
}
