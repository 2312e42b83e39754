/*
 * Applies graded sanctions to partners and builds season-wide charges. A partner's
 * `su_kesme_durumu` moves between yok, uyari, plandan_cikarildi and istisna_onayli. The move
 * depends on overdue debt compared with season thresholds. YaptirimTara picks candidates,
 * YaptirimGuncelle recomputes each one through EsikAsildi, and PlandanCikar sets the removal stage
 * manually. TopluKesinlestir first runs TopluKontrolEt for blockers, then TopluOnizle for the
 * rows, then writes everything in one transaction. GiderDagitimOnizle splits an expense in
 * proportion to a chosen measure. Every write to partner state is followed by clearing the engine
 * cache.
 */
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Veri;

namespace SuNobetiPro;

/// <summary>
/// Kademeli yaptırım: borç eşiği + vade günü aşılınca uyarı, su nöbetinden çıkarma; toplu tahakkuk üretimi
/// ve gider paylaştırma.
/// </summary>
public static partial class Snp
{
    /// <summary>Ortağın (ve isteğe bağlı olarak belli su kaynağındaki) işletilen sulanabilir alan dekarı.</summary>
    public static decimal IsletilenDekar(Uygulama app, long ortakId, long kaynakId = 0L)
    {
        // COALESCE turns "no active parcel operated by this partner" into 0 rather than a null
        // sum.
        var sql = "SELECT COALESCE(SUM(`sulanabilir_alan_dekar`),0) FROM `parsel` WHERE `isleten_id` = ? AND `aktif` = 1";
        // A kaynakId of zero or below means all water sources. For example, GiderDagitimOnizle
        // passes the expense's source id, which is 0 when the expense has none.
        return kaynakId <= 0 ? app.Db.DegerOndalik(sql, ortakId) : app.Db.DegerOndalik(sql + " AND `su_kaynagi_id` = ?", ortakId, kaynakId);
    }

    /// <summary>
    /// Returns the latest non-cancelled collection date as text, or an empty string when the query
    /// yields null.
    /// </summary>
    public static string SonTahsilat(Uygulama app, long ortakId) =>
        app.Db.DegerMetin("SELECT MAX(`tarih`) FROM `tahsilat` WHERE `ortak_id` = ? AND `iptal` = 0", ortakId) ?? "";

    /// <summary>Ortakta açık, sonuçlanmamış bir tutanak var mı? Su kesme borçsuzluk belgesi yalnızca bunun yokluğunda verilebilir.</summary>
    public static bool AcikTutanakVar(Uygulama app, long ortakId) =>
        app.Db.DegerTam("SELECT COUNT(*) FROM `tutanak` WHERE `ortak_id` = ? AND `durum` IN ('acik','yk_gundeminde')", ortakId) > 0;

    /// <summary>Borçsuzluk kaydı yalnızca toplam borç sıfır olduğunda ve açık tutanak yokken verilebilir.</summary>
    public static bool BorcsuzlukVerilebilir(Uygulama app, long ortakId) => Bakiye(app, ortakId) <= 0 && !AcikTutanakVar(app, ortakId);

    /// <summary>Ortak, sezon ayarındaki borç eşiğini (parasal VE gün sayısı birlikte) aşıyor mu?</summary>
    public static bool EsikAsildi(Uygulama app, long ortakId, Kayit? sezon = null)
    {
        // With no season passed in, the active season's threshold settings are used.
        sezon ??= AktifSezon(app);
        // The amount threshold defaults to 0 and the day threshold to 30. With defaults, any
        // overdue debt older than 30 days triggers the sanction.
        var esikTutar = SezonOndalik(sezon, "su_kesme_esik_tutar", 0m);
        var esikGun = (int)SezonOndalik(sezon, "su_kesme_esik_gun", 30m);
        var gecmis = VadesiGecmis(app, ortakId);
        // All three conditions must hold and both comparisons are strict. Example: threshold 500
        // and 30 days, overdue 600 with a largest delay of 45 gives true. The same debt with a
        // delay of exactly 30 gives false. `gecmis > 0` keeps a zero or negative threshold from
        // firing without any overdue debt.
        return gecmis > esikTutar && gecmis > 0 && EnBuyukGecikme(app, ortakId) > esikGun;
    }

    /// <summary>Ortak satırındaki su kesme aşamasını eşiğe göre yeniden hesaplar.</summary>
    public static string YaptirimGuncelle(Uygulama app, long ortakId, Kayit? sezon = null)
    {
        // A missing partner yields "yok" and nothing is written.
        var o = app.Db.Satir("SELECT `id`, `su_kesme_durumu`, `ad_soyad_unvan` FROM `ortak` WHERE `id` = ?", ortakId);
        if (o is null) return "yok";
        var mevcut = o.Metin("su_kesme_durumu");
        // An empty stored state is treated the same as "yok".
        if (mevcut.Length == 0) mevcut = "yok";
        var asildi = EsikAsildi(app, ortakId, sezon);
        string yeni;
        // Automatic escalation only goes from yok to uyari. plandan_cikarildi is reached only
        // through PlandanCikar. A partner already in uyari who still exceeds the threshold stays
        // there.
        if (asildi && mevcut == "yok") yeni = "uyari";
        else if (!asildi && (mevcut == "uyari" || mevcut == "plandan_cikarildi")) yeni = "yok"; // borç silinince otomatik düşürülür
        else if (mevcut == "istisna_onayli" && VadesiGecmis(app, ortakId) <= 0) yeni = "yok";
        else yeni = mevcut;
        // The row is written and logged only on an actual transition, so the log holds changes
        // rather than repeats.
        if (yeni != mevcut)
        {
            app.Db.Guncelle("ortak", new Kayit { ["su_kesme_durumu"] = yeni }, ortakId);
            app.Motor.OnbellekTemizle();
            // Only a move to uyari is logged as su_kesme_onerisi. Every other transition, which in
            // these branches ends in "yok", is logged as su_kesme_kalkti.
            app.KayitEkle(yeni == "uyari" ? "su_kesme_onerisi" : "su_kesme_kalkti", "ortak", ortakId,
                o.Metin("ad_soyad_unvan") + ": " + SuKesmeAdi(mevcut) + " → " + SuKesmeAdi(yeni));
        }
        return yeni;
    }

    /// <summary>Yaptırım taraması: yaptırım aşamasındaki ya da vadesi geçmiş taksiti olan ortakların durumu yeniden
    /// hesaplanır; durumu değişen ortak sayısı döner.</summary>
    public static int YaptirimTara(Uygulama app)
    {
        var sezon = AktifSezon(app);
        // Today's date is compared against `vade_tarihi` to find past-due installments.
        var d = Tr.Bugun();
        var n = 0;
        // Candidates are partners already in a sanction stage, so they can be lowered, plus any
        // partner with an open or partly paid installment past its due date. Partners in "yok"
        // with nothing overdue are skipped entirely.
        var aday = app.Db.KolonTam(
            "SELECT `id` FROM `ortak` WHERE `su_kesme_durumu` IN ('uyari','plandan_cikarildi','istisna_onayli') OR `id` IN (SELECT `ortak_id` FROM `taksit` WHERE `durum` IN ('acik','kismi') AND `vade_tarihi` < ?)", d);
        foreach (var id in aday)
        {
            // The state is read before the update and normalised to "yok" in the same way as
            // inside YaptirimGuncelle. The counter therefore reflects real transitions only.
            var mevcut = app.Db.DegerMetin("SELECT `su_kesme_durumu` FROM `ortak` WHERE `id` = ?", id);
            if (YaptirimGuncelle(app, id, sezon) != (string.IsNullOrEmpty(mevcut) ? "yok" : mevcut)) n++;
        }
        return n;
    }

    /// <summary>Su nöbetinden çıkarma (YÖNETİCİ). Ortak eşiği aşıyor olmalı.</summary>
    public static void PlandanCikar(Uygulama app, long ortakId)
    {
        // The manager check comes before any lookup or write.
        if (!Yonetici(app)) throw new Hata("Su nöbetinden çıkarmayı yalnızca yönetici onaylayabilir.");
        var o = app.Bul("ortak", ortakId) ?? throw new Hata("Ortak bulunamadı.");
        // The threshold is re-evaluated against the active season at call time, not taken from the
        // stored stage.
        if (!EsikAsildi(app, ortakId)) throw new Hata(o.Metin("ad_soyad_unvan") + " borç eşiğini aşmıyor; su nöbetinden çıkarılamaz.");
        // The stage is set directly from whatever the current stage is, including yok or
        // istisna_onayli.
        app.Db.Guncelle("ortak", new Kayit { ["su_kesme_durumu"] = "plandan_cikarildi" }, ortakId);
        app.Motor.OnbellekTemizle();
        // The log entry records the overdue amount at the moment of removal.
        app.KayitEkle("su_kesme_onay", "ortak", ortakId, o.Metin("ad_soyad_unvan") + " su nöbetinden çıkarıldı (vadesi geçmiş " + Tr.ParaBicim(VadesiGecmis(app, ortakId), "₺") + ").");
    }

    /// <summary>
    /// Maps stage codes to display labels. "yok" and any unknown code both show as "Yok".
    /// </summary>
    public static string SuKesmeAdi(string d) => d switch { "uyari" => "Uyarı", "plandan_cikarildi" => "Su nöbetinden çıkarıldı", "istisna_onayli" => "İstisna onaylı", _ => "Yok" };

    /// <summary>Ortak su nöbetinden çıkarılmış mı?</summary>
    public static bool SiraDisi(Uygulama app, long ortakId) =>
        app.Db.DegerMetin("SELECT `su_kesme_durumu` FROM `ortak` WHERE `id` = ?", ortakId) == "plandan_cikarildi";

    /// <summary>Toplu tahakkuk üretimi için ön kontrol paketi.</summary>
    public static TopluKontrol TopluKontrolEt(Uygulama app, long sezonId, ICollection<string> turler)
    {
        var sz = app.Bul("sezon", sezonId) ?? throw new Hata("Sezon bulunamadı.");
        var k = new TopluKontrol();
        // Lists active parcels of active partners that have no declaration item in this season,
        // ordered by parcel code and shown with their area.
        foreach (var p in app.Db.Satirlar("SELECT p.`id`, p.`sulanabilir_alan_dekar` FROM `parsel` p JOIN `ortak` o ON o.`id` = p.`isleten_id` WHERE p.`aktif` = 1 AND o.`durum` = 'aktif' AND p.`id` NOT IN (SELECT bk.`parsel_id` FROM `urun_beyan_kalem` bk JOIN `urun_beyan` b ON b.`id` = bk.`urun_beyan_id` WHERE b.`sezon_id` = ?) ORDER BY p.`parsel_kodu`", sezonId))
            k.BeyansizParseller.Add(app.GorunumAdi("parsel", p.Id) + " · " + Da(p.Ondalik("sulanabilir_alan_dekar")));
        // Each active tariff of the season is checked only for the price columns needed by the
        // selected charge types.
        foreach (var u in app.Listele("urun_tarife", new Kosul { ["sezon_id"] = sezonId, ["aktif"] = 1 }))
        {
            var eksik = new List<string>();
            if (turler.Contains("su_ucreti") && u.Ondalik("dekar_ucreti") <= 0) eksik.Add("dekar ücreti");
            if (turler.Contains("sure_ucreti") && u.Ondalik("saat_ucreti") <= 0) eksik.Add("saat ücreti");
            if (turler.Contains("hacim_ucreti") && u.Ondalik("m3_ucreti") <= 0) eksik.Add("m³ ücreti");
            if (eksik.Count > 0) k.TarifesiEksik.Add(u.Metin("urun_adi") + ": " + string.Join(", ", eksik) + " girilmemiş");
        }
        // Declared area is summed per parcel, excluding second-crop tariffs. A second crop on the
        // same ground therefore does not count towards the area limit.
        foreach (var a in app.Db.Satirlar(
                     "SELECT bk.`parsel_id`, SUM(bk.`ekili_dekar`) AS d "
                     + "FROM `urun_beyan_kalem` bk JOIN `urun_beyan` b ON b.`id` = bk.`urun_beyan_id` JOIN `urun_tarife` u ON u.`id` = bk.`urun_id` "
                     + "WHERE b.`sezon_id` = ? AND u.`ikinci_urun_mu` = 0 GROUP BY bk.`parsel_id`", sezonId))
        {
            var sulanabilirAlan = app.Db.DegerOndalik("SELECT `sulanabilir_alan_dekar` FROM `parsel` WHERE `id` = ?", a.Tam("parsel_id"));
            // A tolerance of 0.005 absorbs rounding. For an area of 10.00, a declared 10.004
            // passes and 10.006 is listed as an overrun.
            if (Cevir.Ondalik(a["d"]) > sulanabilirAlan + 0.005m) k.AlanAsimi.Add(app.GorunumAdi("parsel", a.Tam("parsel_id")) + ": " + Da(Cevir.Ondalik(a["d"])) + " / " + Da(sulanabilirAlan));
        }
        // Declarations still in "beyan" or "uyumsuz" control state are listed, and uyumsuz ones
        // are marked.
        foreach (var b in app.Listele("urun_beyan", new Kosul { ["sezon_id"] = sezonId, ["kontrol_durumu"] = new[] { "beyan", "uyumsuz" } }, "beyan_no ASC"))
            k.KontrolEdilmemis.Add(b.Metin("beyan_no") + " · " + app.GorunumAdi("ortak", b.Tam("ortak_id")) + (b.Metin("kontrol_durumu") == "uyumsuz" ? " (uyumsuz)" : ""));
        // Unaccrued irrigation records matter only for the time and volume charges.
        if (turler.Contains("sure_ucreti") || turler.Contains("hacim_ucreti"))
        {
            // Adding one day to the season end makes the range half-open, so records starting at
            // any time on the last day are included.
            var sayi = app.Db.DegerTam("SELECT COUNT(*) FROM `sulama_kaydi` WHERE `baslangic` >= ? AND `baslangic` < ? AND `tahakkuk_edildi` = 0", sz.Metin("baslangic"), Tr.TarihEkle(sz.Metin("bitis"), 1, "day"));
            if (sayi > 0) k.TahakkukEdilmemisKayit.Add(sayi + " sulama kaydı süre / hacim ücretiyle tahakkuk edilecek.");
        }
        // Blockers are active parcels whose operator resigned, was expelled or transferred, or
        // died with no heir representative recorded.
        foreach (var h in app.Db.Satirlar("SELECT p.`id`, o.`ad_soyad_unvan`, o.`durum` FROM `parsel` p JOIN `ortak` o ON o.`id` = p.`isleten_id` WHERE p.`aktif` = 1 AND (o.`durum` IN ('istifa','ihrac','devir') OR (o.`durum` = 'vefat' AND COALESCE(o.`mirasci_temsilci`,'') = ''))"))
            k.Engeller.Add(app.GorunumAdi("parsel", h.Id) + " — işleten " + h.Metin("ad_soyad_unvan") + " (" + app.Goster("ortak", "durum", h["durum"]) + "): yeni işletene aktarılmadı.");
        // Of these lists, TopluKesinlestir checks only Engeller. The others are informational
        // here.
        return k;
    }

    /// <summary>Toplu tahakkuk önizlemesi: ortak başına üretilecek tahakkuklar ve kalemleri.</summary>
    public static List<TopluSatir> TopluOnizle(Uygulama app, long sezonId, ICollection<string> turler)
    {
        var sz = app.Bul("sezon", sezonId) ?? throw new Hata("Sezon bulunamadı.");
        var sonuc = new List<TopluSatir>();
        // The same half-open season range is used as in the control step.
        var ilk = sz.Metin("baslangic"); var son = Tr.TarihEkle(sz.Metin("bitis"), 1, "day");
        // Deceased partners are included alongside active ones.
        foreach (var o in app.Db.Satirlar("SELECT `id`, `ortak_no`, `ad_soyad_unvan`, `koy_mahalle` FROM `ortak` WHERE `durum` IN ('aktif','vefat') ORDER BY `ortak_no`"))
        {
            TopluSatir Yeni(string tur) => new() { OrtakId = o.Id, OrtakAdi = (o.Metin("ortak_no") + " " + o.Metin("ad_soyad_unvan")).Trim(), Koy = o.Metin("koy_mahalle"), Tur = tur };
            // A type is skipped for a partner who already has a non-cancelled accrual of that type
            // in the season. Rerunning therefore fills gaps without creating duplicates.
            bool Var(string tur) => app.Db.DegerTam("SELECT COUNT(*) FROM `tahakkuk` WHERE `sezon_id` = ? AND `ortak_id` = ? AND `tur` = ? AND `durum` <> 'iptal'", sezonId, o.Id, tur) > 0;

            if (turler.Contains("su_ucreti") && !Var("su_ucreti"))
            {
                var t = Yeni("su_ucreti");
                foreach (var kalem in app.Db.Satirlar("SELECT bk.*, b.`id` AS beyan, u.`urun_adi`, p.`su_kaynagi_id` FROM `urun_beyan_kalem` bk JOIN `urun_beyan` b ON b.`id` = bk.`urun_beyan_id` JOIN `urun_tarife` u ON u.`id` = bk.`urun_id` JOIN `parsel` p ON p.`id` = bk.`parsel_id` WHERE b.`sezon_id` = ? AND b.`ortak_id` = ? ORDER BY bk.`id`", sezonId, o.Id))
                {
                    // The first item's declaration is recorded as the source declaration of the
                    // whole water-fee row.
                    if (t.KaynakBeyanId == 0) t.KaynakBeyanId = kalem.Tam("beyan");
                    // The multiplier is the method coefficient times the late multiplier, each
                    // defaulting to 1 when null, rounded to 4 places. Example: 0.8 × 1.25 gives
                    // 1.0000.
                    var katsayi = Yuvarla(Cevir.Ondalik(kalem["yontem_katsayisi"] ?? 1m) * Cevir.Ondalik(kalem["gec_carpan"] ?? 1m), 4);
                    // A zero product is replaced by 1 so the item is never priced at zero through
                    // its multiplier.
                    if (katsayi == 0) katsayi = 1;
                    t.Kalemler.Add(new()
                    {
                        ["aciklama"] = Tr.Kisalt("Su ücreti – " + kalem.Metin("urun_adi") + " – " + app.GorunumAdi("parsel", kalem.Tam("parsel_id")), 120),
                        ["parsel_id"] = kalem.Tam("parsel_id"),
                        ["urun_id"] = kalem.Tam("urun_id"),
                        ["miktar"] = Cevir.Ondalik(kalem["ucretlenen_dekar"]),
                        ["birim"] = "dekar",
                        ["birim_fiyat"] = Cevir.Ondalik(kalem["birim_ucret"]),
                        ["katsayi"] = katsayi,
                    });
                    // One source name is added per item, so the same source can appear more than
                    // once.
                    t.Kaynaklar.Add(app.GorunumAdi("su_kaynagi", kalem.Tam("su_kaynagi_id")));
                }
                // A partner with no declaration items in the season gets no water-fee row.
                if (t.Kalemler.Count > 0) sonuc.Add(t);
            }
            // Operated area is taken over all sources. It gates both the dues and the
            // infrastructure charge.
            var isletilen = IsletilenDekar(app, o.Id, 0);
            // The fixed dues are charged only to partners who operate some irrigable area.
            if (turler.Contains("aidat") && sz.Ondalik("sabit_aidat") > 0 && !Var("aidat") && isletilen > 0)
            {
                var t = Yeni("aidat");
                t.Kalemler.Add(new() { ["aciklama"] = sz.Metin("sezon_kodu") + " sezonu sabit aidat", ["miktar"] = 1, ["birim"] = "adet", ["birim_fiyat"] = sz.Ondalik("sabit_aidat"), ["katsayi"] = 1 });
                sonuc.Add(t);
            }
            if (turler.Contains("altyapi") && sz.Ondalik("dekar_basi_altyapi") > 0 && isletilen > 0 && !Var("altyapi"))
            {
                var t = Yeni("altyapi");
                // Infrastructure is priced per operated dekar. For example, 12.5 dekar at 40 per
                // dekar gives 500.
                t.Kalemler.Add(new() { ["aciklama"] = "Altyapı payı (işletilen sulanabilir alan)", ["miktar"] = isletilen, ["birim"] = "dekar", ["birim_fiyat"] = sz.Ondalik("dekar_basi_altyapi"), ["katsayi"] = 1 });
                sonuc.Add(t);
            }
            // The time and volume charges share one loop. The tuple supplies the measure column,
            // the tariff price column, the unit and the label.
            foreach (var (tur, kolonOlcu, kolonUcret, birim, baslik) in new[]
                         {
                             ("sure_ucreti", "sure_saat", "saat_ucreti", "saat", "Süre ücreti"),
                             ("hacim_ucreti", "m3", "m3_ucreti", "m3", "Hacim ücreti"),
                         })
            {
                if (!turler.Contains(tur)) continue;
                if (Var(tur)) continue;
                var t = Yeni(tur);
                // Only this partner's not-yet-accrued records starting within the season are read.
                // The measure column is aliased as "o".
                var kayitlar = app.Db.Satirlar("SELECT `id`, `urun_id`, `" + kolonOlcu + "` AS o FROM `sulama_kaydi` WHERE `ortak_id` = ? AND `baslangic` >= ? AND `baslangic` < ? AND `tahakkuk_edildi` = 0", o.Id, ilk, son);
                // Records are grouped by product. Key 0 has no tariff, so it always falls into the
                // missing-tariff note.
                foreach (var grup in kayitlar.GroupBy(x => x.Tam("urun_id")))
                {
                    var urun = grup.Key > 0 ? app.Bul("urun_tarife", grup.Key) : null;
                    var ucret = urun?.Ondalik(kolonUcret) ?? 0;
                    // A group total rounded to two places that is zero or below is skipped.
                    var miktar = Yuvarla(grup.Sum(x => Cevir.Ondalik(x["o"])), 2);
                    if (miktar <= 0) continue;
                    // Without a price, only a note is added. The group's record ids are not
                    // collected, so those records stay unaccrued for a later run.
                    if (ucret <= 0) t.Not = (t.Not == null ? "" : t.Not + " ") + (urun?.Metin("urun_adi") ?? "Ürünü girilmemiş kayıtlar") + " için " + baslik.ToLowerInvariant() + " tarifesi yok.";
                    else { t.Kalemler.Add(new() { ["aciklama"] = baslik + " – " + urun?.Metin("urun_adi"), ["urun_id"] = urun?.Id, ["miktar"] = miktar, ["birim"] = birim, ["birim_fiyat"] = ucret, ["katsayi"] = 1 }); t.SulamaKayitlari.AddRange(grup.Select(x => x.Id)); }
                }
                // A row with notes but no items is dropped, and its note with it.
                if (t.Kalemler.Count > 0) sonuc.Add(t);
            }
        }
        return sonuc;
    }

    /// <summary>Toplu tahakkuk üretimi. Yönetici ise hemen kesinleştirilir; değilse taslak olarak kaydedilir.</summary>
    public static int TopluKesinlestir(Uygulama app, long sezonId, ICollection<string> turler, ICollection<long>? haric = null)
    {
        var kontrol = TopluKontrolEt(app, sezonId, turler);
        var kesin = Yonetici(app);
        // Only a manager is stopped by blockers, and the message lists at most three of them. A
        // non-manager's run still produces drafts.
        if (kesin && kontrol.Engeller.Count > 0) throw new Hata("Çıkış yapan ortakların parselleri yeni işletene aktarılmadan sezon tahakkuku kesinleştirilemez: " + string.Join("; ", kontrol.Engeller.Take(3)));
        // Partners listed in haric are removed from the preview before anything is written.
        var satirlar = TopluOnizle(app, sezonId, turler).Where(t => haric is null || !haric.Contains(t.OrtakId)).ToList();
        var sayi = 0;
        // All inserts, the season status update and the log entry share one transaction.
        app.Db.Islem(() =>
        {
            foreach (var t in satirlar)
            {
                app.Kaydet("tahakkuk", new Kayit
                {
                    ["sezon_id"] = sezonId,
                    ["ortak_id"] = t.OrtakId,
                    ["tur"] = t.Tur,
                    ["tarih"] = Tr.Bugun(),
                    ["durum"] = kesin ? "kesinlesti" : "taslak",
                    ["kaynak_beyan_id"] = t.KaynakBeyanId > 0 ? t.KaynakBeyanId : null,
                    ["sulama_kayitlari"] = t.SulamaKayitlari.Count > 0 ? string.Join(",", t.SulamaKayitlari) : null,
                    ["aciklama"] = "Sezon toplu tahakkuku",
                }, kalemler: t.Kalemler, secenek: KaydetSecenek.SessizSecenek);
                sayi++;
            }
            // The season is marked accrued only when final accruals were actually written.
            if (kesin && sayi > 0) app.Db.Guncelle("sezon", new Kayit { ["durum"] = "tahakkuk_edildi" }, sezonId);
            app.KayitEkle("toplu_tahakkuk", "sezon", sezonId, sayi + " tahakkuk " + (kesin ? "kesinleştirildi" : "taslak olarak hazırlandı") + " (" + string.Join(", ", turler.Select(TurAdi)) + ").");
        });
        // The cache is cleared after the transaction closes.
        app.Motor.OnbellekTemizle();
        return sayi;
    }

    /// <summary>Sezonun taslak tahakkuklarını kesinleştirir (yalnızca yönetici).</summary>
    public static int TaslaklariKesinlestir(Uygulama app, long sezonId)
    {
        if (!Yonetici(app)) throw new Hata("Tahakkuku yalnızca yönetici kesinleştirebilir.");
        var sayi = 0;
        app.Db.Islem(() =>
        {
            // Each draft is saved through app.Kaydet, one at a time, inside the transaction.
            foreach (var t in app.Listele("tahakkuk", new Kosul { ["sezon_id"] = sezonId, ["durum"] = "taslak" }))
            {
                app.Kaydet("tahakkuk", new Kayit { ["durum"] = "kesinlesti" }, t.Id);
                sayi++;
            }
            // As in TopluKesinlestir, the season is marked only when at least one draft was
            // confirmed.
            if (sayi > 0) app.Db.Guncelle("sezon", new Kayit { ["durum"] = "tahakkuk_edildi" }, sezonId);
        });
        return sayi;
    }

    /// <summary>Gider paylaştırma önizlemesi: ortak başına pay (yalnız dağıtım ölçüsü 0'dan büyük olanlara).</summary>
    public static List<GiderPayi> GiderDagitimOnizle(Uygulama app, long giderId)
    {
        var g = app.Bul("gider", giderId) ?? throw new Hata("Gider bulunamadı.");
        var kaynak = g.Tam("su_kaynagi_id");
        // An empty key falls back to "dekar". Any unrecognised key also reaches the default arm
        // and uses operated area.
        var anahtar = g.Metin("dagitim_anahtari") is { Length: > 0 } a ? a : "dekar";
        // The season is found from the expense date. Without one, the usage-hours key gives 0 for
        // everyone and an empty result.
        var sezon = SezonBul(app, g.Metin("tarih"));
        var olculer = new List<(long OrtakId, string Ad, decimal Olcu)>();
        foreach (var o in app.Db.Satirlar("SELECT `id`, `ortak_no`, `ad_soyad_unvan` FROM `ortak` WHERE `durum` = 'aktif' ORDER BY `ortak_no`"))
        {
            var isletilen = IsletilenDekar(app, o.Id, kaynak);
            var olcu = anahtar switch
            {
                "esit" => (isletilen > 0 || kaynak == 0) ? 1m : 0,
                "kullanim_saati" => sezon is null ? 0 : app.Db.DegerOndalik(
                    "SELECT COALESCE(SUM(`sure_saat`),0) FROM `sulama_kaydi` WHERE `ortak_id` = ? AND `baslangic` >= ? AND `baslangic` < ?" + (kaynak > 0 ? " AND `su_kaynagi_id` = " + kaynak.ToString(Inv) : ""),
                    o.Id, sezon.Metin("baslangic"), Tr.TarihEkle(sezon.Metin("bitis"), 1, "day")),
                _ => isletilen,
            };
            if (olcu > 0) olculer.Add((o.Id, (o.Metin("ortak_no") + " " + o.Metin("ad_soyad_unvan")).Trim(), olcu));
        }
        var toplamOlcu = olculer.Sum(x => x.Olcu);
        // When no partner has a positive measure, the result is empty and nothing is split.
        if (toplamOlcu <= 0) return new();
        // The amount split includes VAT.
        var toplamTutar = g.Ondalik("tutar") + g.Ondalik("kdv");
        // Each share is the total times measure over total measure, rounded to two places.
        // Example: 1000 over three equal measures gives 333.33 each.
        var sonuc = olculer.Select(x => new GiderPayi(x.OrtakId, x.Ad, x.Olcu, Yuvarla(toplamTutar * x.Olcu / toplamOlcu, 2))).ToList();
        // En büyük paya kuruş farkı yansıt.
        var fark = Yuvarla(toplamTutar - sonuc.Sum(p => p.Pay), 2);
        if (fark != 0)
        {
            // Among equal largest shares, the first one in partner-number order receives the
            // difference, because the ordering is stable and IndexOf finds the first match.
            var i = sonuc.IndexOf(sonuc.OrderByDescending(p => p.Pay).First());
            sonuc[i] = sonuc[i] with { Pay = sonuc[i].Pay + fark };
        }
        return sonuc;
    }
}
