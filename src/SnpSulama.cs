/*
 * Implements the before/after save and delete steps for irrigation records, water sources and
 * parcels, along with calculations, formatting helpers and role checks used elsewhere. SulamaOnce
 * fills missing links in a set order (member from card number, hydrant from meter number, then
 * hydrant and member from the parcel, then source from the hydrant). It then validates the times,
 * splits the hours into tariff bands, derives m³ from the meter readings and checks for overlaps
 * and suspect readings before the record is stored. SulamaSonra and SulamaSilSonra then refresh
 * the plan item, the parcel's last irrigation date and the source's yearly usage. Verim compares
 * the latest invoice's kWh/m³ with a theoretical value and with the previous season's average.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SuNobetiPro;

/// <summary>Kayıt kuralları, hesaplar, biçim yardımcıları ve bekçi erişim filtreleri.</summary>
public static partial class Snp
{
    // ============================================================
    //  ÖLÇÜM HESAPLARI (manuel değil hesaplı)
    // ============================================================

    /// <summary>Gross hacim = dekar × net su / randıman. Randıman sıfır ya da eksiyse 0.</summary>
    public static decimal GerekliHacim(decimal dekar, decimal netSuMm, decimal randiman)
        => randiman > 0 ? Yuvarla(dekar * netSuMm / randiman, 2) : 0;

    /// <summary>Sulama süresi (saat) = hacim / (lt/sn × 3.6).</summary>
    public static decimal SulamaSuresi(decimal hacimM3, decimal debiLtSn)
        => debiLtSn > 0 ? Yuvarla(hacimM3 / (debiLtSn * 3.6m), 2) : 0;

    // ------------------------------------------------------------
    //  SULAMA KAYDI — kaydet öncesi: saat/hacim hesabı, çakışma, ortak bağlama, yetki
    // ------------------------------------------------------------
    public static Kayit SulamaOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // A new record gets id 0. The overlap queries below use this id so that, when editing, the
        // record's own row is not counted as a clash.
        long id = eski?.Id ?? 0;
        if (eski != null)
        {
            // A record that has been accrued or included in an electricity split is frozen, so
            // editing it is refused before anything else runs.
            if (eski.Bool("tahakkuk_edildi") || !eski.Bos("elektrik_fatura_id"))
                throw new Hata("Tahakkuk edilmiş ya da elektrik paylaştırmasına girmiş sulama kaydı değiştirilemez.");
        }

        // Kart numarasından ortak tamamla; hidrant sayaç numarasından hidrant tamamla (mobil toplu girişte ortak/hidrant gönderilmeyebilir)
        if (k.Bos("ortak_id") && !k.Bos("kart_no"))
        {
            // Only a positive id is taken, so an unknown card number leaves ortak_id empty and the
            // check further down raises the error.
            long oid = app.Db.DegerTam("SELECT `id` FROM `ortak` WHERE `kart_no` = ? LIMIT 1", k.Metin("kart_no").Trim());
            if (oid > 0) k["ortak_id"] = oid;
        }
        if (k.Bos("hidrant_id") && !k.Bos("hidrant_sayac_no"))
        {
            // Runs before the parcel fill-in, so a hydrant found by meter number takes precedence
            // over the parcel's own hydrant.
            long hid = app.Db.DegerTam("SELECT `id` FROM `hidrant` WHERE `sayac_no` = ? LIMIT 1", k.Metin("hidrant_sayac_no").Trim());
            if (hid > 0) k["hidrant_id"] = hid;
        }

        // Parselden hidrant, su kaynağı ve ortak; hidrantdan su kaynağı tamamlanır
        var parsel = k.Bos("parsel_id") ? null : app.Bul("parsel", k.Tam("parsel_id"));
        // A parcel only fills fields that are still empty. Values the user entered, or that were
        // found by card or meter number, are kept.
        if (parsel != null)
        {
            if (k.Bos("hidrant_id") && !parsel.Bos("hidrant_id")) k["hidrant_id"] = parsel.Tam("hidrant_id");
            // The operator (isleten) is preferred as the member. The owner (malik) is used only
            // when no operator is set.
            if (k.Bos("ortak_id")) k["ortak_id"] = parsel.Bos("isleten_id") ? parsel.Tam("malik_id") : parsel.Tam("isleten_id");
        }
        // Loaded after the parcel step, so a hydrant taken from the parcel also supplies the
        // source and is used in the checks below.
        var hidrant = k.Bos("hidrant_id") ? null : app.Bul("hidrant", k.Tam("hidrant_id"));
        if (hidrant != null && k.Bos("su_kaynagi_id")) k["su_kaynagi_id"] = hidrant.Tam("su_kaynagi_id");
        // The source is required only after every fill-in has had a chance to supply it.
        if (k.Bos("su_kaynagi_id")) throw new Hata("Hidrant ya da su kaynağı seçin.");
        if (hidrant != null && hidrant.Tam("su_kaynagi_id") != k.Tam("su_kaynagi_id"))
            throw new Hata("Seçilen hidrant bu su kaynağına bağlı değil.");
        if (k.Bos("ortak_id")) throw new Hata("Ortak bulunamadı: ortak seçin ya da sayaç kart numarasını kontrol edin.");

        // The source record is needed for the guard check, the meter multiplier and the source
        // flow limit.
        var kaynak = app.Bul("su_kaynagi", k.Tam("su_kaynagi_id")) ?? throw new Hata("Su kaynağı bulunamadı.");
        // A water guard may only enter records for sources assigned to their own user id, and may
        // only edit a record on the day it was created. Admins skip both rules.
        if (Bekci(app))
        {
            if (kaynak.Tam("sorumlu_bekci") != (app.Kimlik.KullaniciId ?? 0)) throw new Hata("Yalnızca sorumlu olduğunuz kaynaklara sulama kaydı girebilirsiniz.");
            if (eski != null && Gun(eski.Metin("olusturma")) != Tr.Bugun()) throw new Hata("Su bekçisi kayıtlarını yalnızca girildiği gün düzeltebilir.");
        }

        // Cevir.Tarih yields null for a missing value, which turns into the error message here.
        DateTime bas = Cevir.Tarih(k["baslangic"]) ?? throw new Hata("Başlangıç zamanı girin.");
        DateTime bit = Cevir.Tarih(k["bitis"]) ?? throw new Hata("Bitiş zamanı girin.");
        if (bit <= bas) throw new Hata("Bitiş zamanı başlangıçtan sonra olmalı.");
        // For example, 22:00 to 04:30 the next day gives 6.5 hours. The 48-hour cap applies to
        // this span.
        decimal toplamSaat = (decimal)(bit - bas).TotalHours;
        if (toplamSaat > 48) throw new Hata("Bir sulama kaydı 48 saati aşamaz; uzun sulamayı günlere bölerek girin.");

        // Saatler tarife dilimlerine ayrıştırılır
        var dilim = DilimAyristir(bas, bit, DilimleriBul(app, Gun(k.Metin("baslangic"))));
        k["sure_saat"] = Yuvarla(toplamSaat, 2);
        // The band hours come from DilimAyristir, using the bands chosen for the start day only,
        // even when the span crosses midnight.
        k["gunduz_saat"] = dilim.Gunduz; k["puant_saat"] = dilim.Puant; k["gece_saat"] = dilim.Gece;

        // Sayaç farkından hacim
        bool sayacVar = !Cevir.NullVeyaBos(k["sayac_ilk"]) && !Cevir.NullVeyaBos(k["sayac_son"]);
        // m³ is derived only when both readings are present. Otherwise the m3 value already on the
        // record is kept.
        if (sayacVar)
        {
            if (k.Ondalik("sayac_son") < k.Ondalik("sayac_ilk"))
                throw new Hata("Sayaç son değeri ilk değerden küçük olamaz. Sayaç değiştiyse nota yazıp eski ve yeni sayaç için iki ayrı kayıt girin.");
            // An empty multiplier counts as 1. For example, readings 1200 → 1250 with multiplier
            // 10 give 500.0 m³, rounded to one decimal.
            decimal carpan = Cevir.NullVeyaBos(kaynak["sayac_carpani"]) ? 1 : kaynak.Ondalik("sayac_carpani");
            k["m3"] = Yuvarla((k.Ondalik("sayac_son") - k.Ondalik("sayac_ilk")) * carpan, 1);
        }

        // Aynı hidrantta saatleri çakışan başka kayıt olamaz
        if (!k.Bos("hidrant_id"))
        {
            // Two records clash when the existing one starts before the new end and ends after the
            // new start. Back-to-back records, such as one ending at 10:00 and the next starting
            // at 10:00, are allowed.
            string? cakisan = app.Db.DegerMetin(
                "SELECT `kayit_no` FROM `sulama_kaydi` WHERE `hidrant_id` = ? AND `id` <> ? AND `baslangic` < ? AND `bitis` > ? LIMIT 1",
                k.Tam("hidrant_id"), id, TarihSaatMetni(bit), TarihSaatMetni(bas));
            if (cakisan != null) throw new Hata("Bu hidrantta aynı saatlerde başka bir sulama kaydı var (" + cakisan + ").");
        }
        // Şüpheli sayaç: beklenen = sa × lt/sn × 3.6; ölçülen beklenenin %50–%110 aralığı dışındaysa
        bool supheli = false;
        // The check runs only with a hydrant flow above zero and both meter readings. Otherwise
        // the flag is stored as 0, so re-saving clears an earlier flag.
        if (hidrant != null && hidrant.Ondalik("debi_lt_sn") > 0 && sayacVar)
        {
            // l/s × 3.6 = m³/h. For example, 3 h at 20 l/s gives 216 m³ expected. The reading
            // is suspect outside 108–237.6 m³.
            decimal beklenen = toplamSaat * hidrant.Ondalik("debi_lt_sn") * 3.6m;
            decimal m = k.Ondalik("m3");
            supheli = (m > beklenen * 1.10m) || (m < beklenen * 0.50m);
        }
        // Stored as 1/0. SulamaSonra compares it with the old record to decide whether to notify.
        k["sayac_supheli"] = supheli ? 1L : 0L;

        // Plan kalemi seçildiyse tür otomatik planlı
        if (!k.Bos("plan_kalem_id") && k.Bos("tur")) k["tur"] = "planli";

        // Aynı anda açık hidrantların toplam debisi, kaynak debisini aşarsa uyarı
        if (hidrant != null && kaynak.Ondalik("debi_lt_sn") > 0)
        {
            // Sums the flow of other hydrants on the same source whose records overlap this one,
            // each hydrant once. The current hydrant's own rows are left out, and its flow is added
            // once below. This only warns and still saves.
            decimal acikToplam = app.Db.DegerOndalik(
                "SELECT COALESCE(SUM(h.`debi_lt_sn`),0) FROM `hidrant` h WHERE h.`id` IN (SELECT s.`hidrant_id` FROM `sulama_kaydi` s " +
                "WHERE s.`su_kaynagi_id` = ? AND s.`id` <> ? AND s.`hidrant_id` <> ? AND s.`baslangic` < ? AND s.`bitis` > ?)",
                k.Tam("su_kaynagi_id"), id, hidrant.Id, TarihSaatMetni(bit), TarihSaatMetni(bas));
            // For example, other open hydrants at 30 l/s plus this one at 20 l/s give 50, which is
            // above a source flow of 45, so a warning is raised. The record is still returned and
            // saved.
            if (acikToplam + hidrant.Ondalik("debi_lt_sn") > kaynak.Ondalik("debi_lt_sn"))
                app.Bildir("uyari", "Aynı anda açık hidrantların toplam debisi (" + Tr.SayiKisa(acikToplam + hidrant.Ondalik("debi_lt_sn"), 1) + " lt/sn) kaynak debisini (" + Tr.SayiKisa(kaynak.Ondalik("debi_lt_sn"), 1) + " lt/sn) aşıyor.");
        }

        // Returns the same record, with the derived fields filled in.
        return k;
    }

    /// <summary>Kayıt sonrası: plan kalemi, parsel son sulama, kaynak kullanımı, şüpheli sayaç bildirimi.</summary>
    public static void SulamaSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        // If the record is moved to another plan item, or unlinked from one, the old item goes
        // back to planlandi and loses its link.
        long eskiKalem = eski?.Tam("plan_kalem_id") ?? 0;
        if (eskiKalem > 0 && eskiKalem != k.Tam("plan_kalem_id"))
            app.Db.Guncelle("sulama_plani_kalem", new Kayit { ["durum"] = "planlandi", ["sulama_kaydi_id"] = null }, eskiKalem);
        // Marks the current plan item as sulandi and links it to the saved record's id, which is
        // known only after the save.
        if (!k.Bos("plan_kalem_id"))
            app.Db.Guncelle("sulama_plani_kalem", new Kayit { ["durum"] = "sulandi", ["sulama_kaydi_id"] = k.Id }, k.Tam("plan_kalem_id"));
        ParselSonSulama(app, k.Tam("parsel_id"));
        // When the parcel or the source changed, both the old and the new one are recalculated so
        // that neither keeps stale totals.
        if (eski != null && eski.Tam("parsel_id") != k.Tam("parsel_id")) ParselSonSulama(app, eski.Tam("parsel_id"));
        KaynakKullanimGuncelle(app, k.Tam("su_kaynagi_id"));
        if (eski != null && eski.Tam("su_kaynagi_id") != k.Tam("su_kaynagi_id")) KaynakKullanimGuncelle(app, eski.Tam("su_kaynagi_id"));
        if (k.Bool("sayac_supheli"))
        {
            // Notifies only when the flag is newly set: a new record, or an old record that was
            // not suspect. Saving again while still suspect does not repeat the alert.
            if (eski?.Bool("sayac_supheli") != true)
            {
                app.Bildir("uyari", "Şüpheli sayaç: " + k.Metin("kayit_no") + " — ölçülen " + M3(k.Ondalik("m3")) + ", süre ve hidrant debisine göre beklenen değerden çok farklı. Teknik sorumluya bildirildi.");
                app.KayitEkle("supheli_sayac", "sulama_kaydi", k.Id, k.Metin("kayit_no") + " şüpheli sayaç okuması");
            }
        }
        // Cleared last, after every table update above.
        app.Motor.OnbellekTemizle();
    }

    public static void SulamaSilOnce(Kayit k, Uygulama app)
    {
        // The same accrual and electricity-split locks as in editing. A guard may also delete only
        // on the creation day.
        if (k.Bool("tahakkuk_edildi")) throw new Hata("Tahakkuk edilmiş sulama kaydı silinemez.");
        if (!k.Bos("elektrik_fatura_id")) throw new Hata("Elektrik paylaştırmasına girmiş sulama kaydı silinemez; önce paylaştırmayı geri alın.");
        if (Bekci(app) && Gun(k.Metin("olusturma")) != Tr.Bugun()) throw new Hata("Su bekçisi kayıtlarını yalnızca girildiği gün silebilir.");
    }

    public static void SulamaSilSonra(Kayit k, Uygulama app)
    {
        // A deleted record frees its plan item so it can be irrigated again.
        if (!k.Bos("plan_kalem_id"))
            app.Db.Guncelle("sulama_plani_kalem", new Kayit { ["durum"] = "planlandi", ["sulama_kaydi_id"] = null }, k.Tam("plan_kalem_id"));
        // Recalculated after the row is gone, so the parcel date and the source usage no longer
        // count it.
        ParselSonSulama(app, k.Tam("parsel_id"));
        KaynakKullanimGuncelle(app, k.Tam("su_kaynagi_id"));
    }

    /// <summary>Parselin "son sulama" alanı en son sulama kaydının bitiş tarihinden türetilir.</summary>
    public static void ParselSonSulama(Uygulama app, long parselId)
    {
        // A zero or missing parcel id, from a record without a parcel, does nothing.
        if (parselId <= 0) return;
        // MAX over the end time text. With no records left the result is empty and the date is
        // cleared.
        string? son = app.Db.DegerMetin("SELECT MAX(`bitis`) FROM `sulama_kaydi` WHERE `parsel_id` = ?", parselId);
        // Only the day part of the latest end time is stored.
        app.Db.Guncelle("parsel", new Kayit { ["son_sulama_tarihi"] = string.IsNullOrEmpty(son) ? null : Gun(son) }, parselId);
    }

    /// <summary>Kaynağın yıl içi kullanımı ve tahsis oranı güncellenir; %80 eşiği aşıldığında uyarı tarihi yılda bir kez yazılır.</summary>
    public static void KaynakKullanimGuncelle(Uygulama app, long kaynakId)
    {
        // No id or no matching source means there is nothing to update.
        if (kaynakId <= 0) return;
        var k = app.Db.Satir("SELECT `tahsis_m3_yil`, `tahsis_uyari_tarihi` FROM `su_kaynagi` WHERE `id` = ?", kaynakId);
        if (k == null) return;
        // Usage is counted for the current calendar year by start time, from Jan 1 up to but not
        // including next Jan 1.
        int yil = Saat.Bugun.Year;
        decimal yilUretim = app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(`m3`),0) FROM `sulama_kaydi` WHERE `su_kaynagi_id` = ? AND `baslangic` >= ? AND `baslangic` < ?",
            kaynakId, yil.ToString(Inv) + "-01-01", (yil + 1).ToString(Inv) + "-01-01");
        decimal tahsis = k.Ondalik("tahsis_m3_yil");
        // For example, 8500 m³ used out of a 10000 m³ allocation gives 85.0, which is above the 80
        // threshold.
        decimal oran = TahsisOrani(yilUretim, tahsis);
        string eskiTarih = k.Metin("tahsis_uyari_tarihi");
        // The warning date is written once per year. If a date from an earlier year exists and the
        // rate is at least 80, it becomes today. A date already in this year is kept. Any rate
        // below 80 clears it.
        object? tarih = eskiTarih.Length > 0 ? eskiTarih : null;
        if (oran >= 80 && (eskiTarih.Length == 0 || !eskiTarih.StartsWith(yil.ToString(Inv), StringComparison.Ordinal)))
            tarih = Tr.Bugun();
        if (oran < 80) tarih = null;   // eşiğin altına inilirse uyarı sıfırlanır, yeniden yükselirse yeni tarih

        app.Db.Guncelle("su_kaynagi", new Kayit
        {
            ["yil_kullanim_m3"] = Yuvarla(yilUretim, 0),
            ["tahsis_kullanim_orani"] = oran,
            ["tahsis_uyari_tarihi"] = tarih,
        }, kaynakId);
    }

    /// <summary>Kullanımın tahsise yüzde oranı; tahsis yoksa 0.</summary>
    public static decimal TahsisOrani(decimal kullanim, decimal tahsis)
        => tahsis > 0 ? Yuvarla(kullanim / tahsis * 100m, 1) : 0;

    /// <summary>Gösterge renk eşiği: %80 sarı, %100 kırmızı.</summary>
    public static string TahsisDurumu(decimal oran) => oran >= 100 ? "kirmizi" : oran >= 80 ? "sari" : "normal";

    // ============================================================
    //  ELEKTRİK VERİMİ (kWh/m³ gerçek & teorik)
    // ============================================================

    /// <summary>Teorik kWh/m³ = 0.002725 × (dinamik seviye + ek basınç) / (pompa verimi % / 100).</summary>
    public static decimal TeorikKwhM3(decimal dinamikSeviye, decimal ekBasinc, decimal verimYuzde)
        => verimYuzde > 0 ? Yuvarla(0.002725m * (dinamikSeviye + ekBasinc) / (verimYuzde / 100m), 4) : 0;

    /// <summary>Gerçek kWh/m³ = fatura kWh (gündüz+puant+gece) / ana sayaç m³. Ana sayaç değeri yoksa dönemdeki sulama kayıtlarının m³'ü kullanılır.</summary>
    public static decimal FaturaKwhM3(Uygulama app, Kayit f)
    {
        // The three tariff counters (day, peak, night) are summed. For example, 12000 kWh over
        // 30000 m³ gives 0.4 kWh/m³.
        decimal kwh = f.Ondalik("kwh_t1_gunduz") + f.Ondalik("kwh_t2_puant") + f.Ondalik("kwh_t3_gece");
        decimal pompaM3 = f.Ondalik("ana_sayac_m3");
        // With no main-meter value, m³ comes from the irrigation records in the invoice period. If
        // that is also 0, the result is 0 and not a division by zero.
        if (pompaM3 <= 0) pompaM3 = DonemM3(app, f.Tam("su_kaynagi_id"), f.Metin("donem_baslangic"), f.Metin("donem_bitis"));
        return pompaM3 > 0 ? Yuvarla(kwh / pompaM3, 4) : 0;
    }

    /// <summary>Fatura döneminde kaynaktan üretilen toplam m³ (hidrant sayaçlarının toplamı).</summary>
    public static decimal DonemM3(Uygulama app, long kaynakId, string? bas, string? bit)
        => app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(`m3`),0) FROM `sulama_kaydi` WHERE `su_kaynagi_id` = ? AND `baslangic` >= ? AND `baslangic` < ?",
            kaynakId, Gun(bas), Tr.TarihEkle(Gun(bit), 1, "day"));

    /// <summary>Son faturanın gerçek tüketimi, önceki sezon ortalaması ve teorik değerle karşılaştırılır; sapma bakıma uyarır.</summary>
    public static VerimBilgisi Verim(Uygulama app, Kayit kaynak)
    {
        decimal teorik = TeorikKwhM3(kaynak.Ondalik("dinamik_seviye_m"), kaynak.Ondalik("ek_basinc_m"), kaynak.Ondalik("pompa_verimi"));
        // Takes the single latest non-cancelled invoice by period end.
        var f = app.Listele("elektrik_fatura", new Kosul { ["su_kaynagi_id"] = kaynak.Id, ["paylastirma_durumu !="] = "iptal" },
            "donem_bitis DESC", 1).FirstOrDefault();
        // With no invoice, the real value and the season average are 0, so no deviation is
        // flagged.
        if (f == null) return new VerimBilgisi(0, teorik, 0, false, "Henüz fatura yok.", null);
        decimal gercek = FaturaKwhM3(app, f);
        // The season is the one containing the invoice's period end, found by SezonBul's
        // fallbacks.
        var sezon = SezonBul(app, f.Metin("donem_bitis"));
        decimal sezonOrt = 0;
        if (sezon != null && OncekiSezon(app, sezon) is { } onceki)
        {
            // Invoices count toward the previous season when their period end falls inside it.
            // Zero results are dropped so they do not pull the average down.
            var degerler = app.Listele("elektrik_fatura", new Kosul { ["su_kaynagi_id"] = kaynak.Id, ["paylastirma_durumu !="] = "iptal", ["donem_bitis >="] = onceki.Metin("baslangic"), ["donem_bitis <="] = onceki.Metin("bitis") })
                .Select(fat => FaturaKwhM3(app, fat)).Where(x => x > 0).ToList();
            if (degerler.Count > 0) sezonOrt = Yuvarla(degerler.Average(), 4);
        }
        // The setting is a percentage, 25 by default. For example, a theoretical 0.40 with a
        // threshold of 1.25 warns above 0.50.
        decimal esik = 1m + app.SektorAyarOndalik("verim_uyari_orani", 25) / 100m;
        bool teorikSapma = teorik > 0 && gercek > teorik * esik;
        bool sezonSapma = sezonOrt > 0 && gercek > sezonOrt * 1.15m;   // önceki sezon ortalamasının %15 üstü
        // The theoretical deviation message wins when both apply. The flag is set if either one
        // applies.
        string mesaj = teorikSapma ? "Gerçek tüketim teorik değerin " + Yuzde((gercek / teorik - 1) * 100, 0) + " üstünde: pompa bakımı gerekli."
            : sezonSapma ? "Gerçek tüketim önceki sezon ortalamasından " + Yuzde((gercek / sezonOrt - 1) * 100, 0) + " fazla: pompa bakımı gerekli." : "Verim normal.";
        return new VerimBilgisi(gercek, teorik, sezonOrt, teorikSapma || sezonSapma, mesaj, f.Metin("fatura_no"));
    }

    // ============================================================
    //  SU KAYNAĞI / PARSEL
    // ============================================================

    /// <summary>Kaynak kaydı öncesi: tahsis oranı hesaplanır; son bakım tarihinden 1 yıl sonraki bakım tahmini önerilir (boşsa).</summary>
    public static Kayit KaynakOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // The rate is recalculated from the values being saved, so a manually typed rate is
        // overwritten.
        k["tahsis_kullanim_orani"] = TahsisOrani(k.Ondalik("yil_kullanim_m3"), k.Ondalik("tahsis_m3_yil"));
        // The next maintenance date is proposed only when empty, as the last maintenance date plus
        // one year.
        if (!Cevir.NullVeyaBos(k["son_bakim_tarihi"]) && Cevir.NullVeyaBos(k["sonraki_bakim_tarihi"]))
            k["sonraki_bakim_tarihi"] = Tr.TarihEkle(k.Metin("son_bakim_tarihi"), 1, "year");
        return k;
    }

    public static void KaynakSilOnce(Kayit k, Uygulama app)
    {
        // A source with irrigation records or invoices cannot be deleted, because those rows
        // depend on it.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `sulama_kaydi` WHERE `su_kaynagi_id` = ?", k.Id) > 0
            || app.Db.DegerTam("SELECT COUNT(*) FROM `elektrik_fatura` WHERE `su_kaynagi_id` = ?", k.Id) > 0)
            throw new Hata("Sulama kaydı ya da elektrik faturası olan kaynak silinemez; durumunu \"Kapalı\" yapın.");
    }

    /// <summary>Parsel kaydı öncesi: işleten belirtilmemişse malik kendisi işletir; hisse/alan doğrulaması; isleten değişikliği işaretlenir.</summary>
    public static Kayit ParselOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // An operator left empty becomes the owner, so the comparison at the end finds them equal
        // and keeps malik.
        if (k.Bos("isleten_id")) k["isleten_id"] = k["malik_id"];
        // An empty share counts as 100%, while a stored 0 stays 0.
        decimal hisseOrani = Cevir.NullVeyaBos(k["hisse_orani"]) ? 100 : k.Ondalik("hisse_orani");
        // m² / 1000 gives dekar. For example, 15000 m² at a 50% share gives 7.50 da.
        decimal hisseAlan = Yuvarla(k.Ondalik("tapu_alani_m2") / 1000m * hisseOrani / 100m, 2);
        // The 0.005 margin absorbs the two-decimal rounding of the share area.
        if (k.Ondalik("sulanabilir_alan_dekar") > hisseAlan + 0.005m)
            throw new DogrulamaHatasi("sulanabilir_alan_dekar", "Sulanabilir alan (" + Da(k.Ondalik("sulanabilir_alan_dekar")) + ") tapu alanı × hisse oranını (" + Da(hisseAlan) + ") aşamaz.");
        // Checked only when both a hydrant and a source are set on the parcel.
        if (!k.Bos("hidrant_id") && !k.Bos("su_kaynagi_id")
            && app.Db.DegerTam("SELECT `su_kaynagi_id` FROM `hidrant` WHERE `id` = ?", k.Tam("hidrant_id")) != k.Tam("su_kaynagi_id"))
            throw new Hata("Seçilen hidrant bu su kaynağına bağlı değil.");
        // An operator change records today's date and the previous operator. A new parcel records
        // nothing.
        if (eski != null && eski.Tam("isleten_id") != k.Tam("isleten_id"))
        {
            k["isleten_degisim_tarihi"] = Tr.Bugun();
            k["onceki_isleten_id"] = eski.Tam("isleten_id");
        }
        // An operator other than the owner switches malik to kiraci. Other ownership values are
        // left as they are.
        if (k.Tam("isleten_id") != k.Tam("malik_id") && k.Metin("mulkiyet") == "malik") k["mulkiyet"] = "kiraci";
        return k;
    }

    /// <summary>İstifa, ihraç, devir ya da mirasçısız vefat → ortaklıktan çıkmış sayılır. Mirasçı varsa ortaklık devam eder.</summary>
    public static bool CikmisSayilir(string? durum, string? mirasci)
        => durum == "istifa" || durum == "ihrac" || durum == "devir"
           || (durum == "vefat" && string.IsNullOrWhiteSpace(mirasci));

    // ============================================================
    //  BİÇİM / METİN YARDIMCILARI
    // ============================================================
    public static decimal Yuvarla(decimal x, int basamak = 2) => Math.Round(x, basamak, MidpointRounding.AwayFromZero);
    /// <summary>Tarih-saat metnindeki gün kısmı ("2026-03-05 12:00:00" → "2026-03-05").</summary>
    public static string Gun(string? s) => string.IsNullOrEmpty(s) ? string.Empty : (s.Length >= 10 ? s[..10] : s);

    /// <summary>Sözlükten etiket çevirisi; anahtar yoksa ham değer.</summary>
    public static string Etiket(Dictionary<string, string> sozluk, object? anahtar)
    {
        // The key is turned into text first, so a missing translation returns that text unchanged.
        string a = Cevir.Metin(anahtar);
        return sozluk.TryGetValue(a, out string? v) ? v : a;
    }

    public static string TurAdi(object? tur) => Etiket(TahakkukTurleri, tur);

    /// <summary>
    /// Each value is wrapped in single quotes, with inner quotes doubled, and joined with commas
    /// for an SQL IN list.
    /// </summary>
    public static string In(IEnumerable<string> degerler) => string.Join(",", degerler.Select(d => "'" + d.Replace("'", "''") + "'"));
    /// <summary>
    /// Duplicates are removed. An empty input yields "0", so an IN list built from it is never
    /// empty.
    /// </summary>
    public static string Idler(IEnumerable<long> idler) { var l = idler.Distinct().ToList(); return l.Count == 0 ? "0" : string.Join(",", l.Select(i => i.ToString(Inv))); }

    /// <summary>
    /// Falls back to today when the value is missing or cannot be read as a date.
    /// </summary>
    public static DateTime Tarih(object? t) => Cevir.Tarih(t) ?? Saat.Bugun;
    /// <summary>
    /// Invariant culture, so the dates match the yyyy-MM-dd text used in the queries.
    /// </summary>
    public static string TarihMetni(DateTime t) => t.ToString("yyyy-MM-dd", Inv);
    public static string TarihSaatMetni(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", Inv);
    /// <summary>Saat ve dakika (HH:mm).</summary>
    public static string SaatMetni(DateTime t) => t.ToString("HH:mm", Inv);
    /// <summary>
    /// Returns an empty string when the value is not a date.
    /// </summary>
    public static string KisaZaman(object? t) => Cevir.Tarih(t) is DateTime d ? d.ToString("dd.MM HH:mm", Inv) : "";
    /// <summary>"2026-05-30 18:15:17" → "18:15".</summary>
    public static string SaatKismi(object? t) => Cevir.Tarih(t) is DateTime d ? d.ToString("HH:mm", Inv) : "";

    /// <summary>Saatlik süre biçimi: bir ondalıkla, "sa" ekiyle.</summary>
    public static string Saatlik(decimal saat) => Tr.SayiBicim(Yuvarla(saat, 1), 1) + " sa";
    /// <summary>
    /// Rounded to whole m³ before formatting.
    /// </summary>
    public static string M3(decimal m3) => Tr.SayiBicim(Yuvarla(m3, 0), 0) + " m³";
    public static string Da(decimal da) => Tr.SayiKisa(Yuvarla(da, 1), 1) + " da";
    public static string Yuzde(decimal y, int basamak = 1) => "%" + Tr.SayiBicim(Yuvarla(y, basamak), basamak);

    /// <summary>Numarayı maskeler: ilk 3 ve son 2 karakter görünür; 6 karakterden kısaysa tümü yıldızlanır.</summary>
    public static string Maske(string? no)
    {
        // For example, "1234567890" becomes "123*****90": the first 3 and last 2 characters stay,
        // and the 5 in between become stars.
        string s = (no ?? "").Trim();
        if (s.Length == 0) return "";
        // With 5 characters, keeping 3 + 2 would hide nothing, so all are starred. Six characters
        // give one star.
        if (s.Length < 6) return new string('*', s.Length);
        return s[..3] + new string('*', s.Length - 5) + s[^2..];
    }

    /// <summary>Oturum açık kullanıcı yoksa ya da kullanıcı yöneticiyse tam yetki.</summary>
    public static bool Yonetici(Uygulama app) => app.Kimlik.Kullanici == null || app.Kimlik.Yonetici;

    /// <summary>
    /// An admin is never treated as a guard, even with the su_bekcisi role. With no signed-in user,
    /// Yonetici is true, so Bekci is false.
    /// </summary>
    public static bool Bekci(Uygulama app) => !Yonetici(app) && app.Kimlik.Rol == "su_bekcisi";

    /// <summary>
    /// Only guards are kept from seeing money amounts. Identity details are shown to admins alone.
    /// </summary>
    public static bool ParaGorur(Uygulama app) => !Bekci(app);
    public static bool KimlikGorur(Uygulama app) => Yonetici(app);
    /// <summary>Su bekçisinin sorumlu olduğu kaynak kimlikleri.</summary>
    public static List<long> BekciKaynaklari(Uygulama app) => app.Db.KolonTam(
        "SELECT `id` FROM `su_kaynagi` WHERE `sorumlu_bekci` = ?", app.Kimlik.KullaniciId ?? 0).ToList();

    // ------------------------------------------------------------
    //  SEZON BULMA / ORTAK BAKİYE (rapor/kart ortak kullanım)
    // ------------------------------------------------------------
    /// <summary>Verilen tarihi (yoksa bugünü) içeren; bulunamazsa önceki; hiç yoksa en yeni sezon.</summary>
    public static Kayit? SezonBul(Uygulama app, string? tarih = null)
    {
        // The day part is used so that a date-time text still matches the season boundaries.
        string g = Gun(tarih ?? Tr.Bugun());
        return app.Listele("sezon", new Kosul { ["baslangic <="] = g, ["bitis >="] = g }, "baslangic DESC", 1).FirstOrDefault()
            ?? app.Listele("sezon", new Kosul { ["baslangic <="] = g }, "baslangic DESC", 1).FirstOrDefault()
            ?? app.Listele("sezon", null, "baslangic DESC", 1).FirstOrDefault();
    }

    /// <summary>
    /// The active season is the one containing today, or otherwise SezonBul's fallback.
    /// </summary>
    public static Kayit? AktifSezon(Uygulama app) => SezonBul(app);

    /// <summary>Verilen sezondan önceki sezon (başlangıcı sezonunkinden küçük en yakın).</summary>
    public static Kayit? OncekiSezon(Uygulama app, Kayit sezon)
        => app.Listele("sezon", new Kosul { ["baslangic <"] = sezon.Metin("baslangic") }, "baslangic DESC", 1).FirstOrDefault();

    /// <summary>Sezon üzerinde tanımlı bir tarife alanı; sezon yoksa ya da alan boşsa varsayılan değer.</summary>
    public static decimal SezonOndalik(Kayit? sezon, string alan, decimal varsayilan = 0m)
        => sezon != null && !Cevir.NullVeyaBos(sezon[alan]) ? sezon.Ondalik(alan) : varsayilan;

    /// <summary>Kesinleşmiş tahakkuklar − iptal edilmemiş tahsilatlar; eksi ise fazla ödenmiş.</summary>
    public static decimal Bakiye(Uygulama app, long ortakId)
    {
        // Only finalized accruals and non-cancelled payments count. For example, 5000 accrued
        // minus 5200 paid gives −200, an overpayment.
        if (ortakId <= 0) return 0;
        decimal t = app.Db.DegerOndalik("SELECT COALESCE(SUM(`toplam`),0) FROM `tahakkuk` WHERE `ortak_id` = ? AND `durum` = 'kesinlesti'", ortakId);
        decimal s = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `ortak_id` = ? AND `iptal` = 0", ortakId);
        return Yuvarla(t - s, 2);
    }

    /// <summary>
    /// Counts only the remaining amounts of open or partly paid instalments whose due date is
    /// strictly before today.
    /// </summary>
    public static decimal VadesiGecmis(Uygulama app, long ortakId)
        => ortakId > 0 ? app.Db.DegerOndalik("SELECT COALESCE(SUM(`kalan`),0) FROM `taksit` WHERE `ortak_id` = ? AND `durum` IN ('acik','kismi') AND `vade_tarihi` < ?", ortakId, Tr.Bugun()) : 0;

    public static int EnBuyukGecikme(Uygulama app, long ortakId)
    {
        // The oldest overdue open instalment with a remaining amount sets the delay in days. The
        // result is never below 0.
        string? enEski = app.Db.DegerMetin("SELECT MIN(`vade_tarihi`) FROM `taksit` WHERE `ortak_id` = ? AND `durum` IN ('acik','kismi') AND `kalan` > 0 AND `vade_tarihi` < ?", ortakId, Tr.Bugun());
        return string.IsNullOrEmpty(enEski) ? 0 : Math.Max(0, Tr.GunFarki(enEski, Tr.Bugun()));
    }

    /// <summary>
    /// Unlike VadesiGecmis, this includes instalments not yet due and has no guard for a zero
    /// member id.
    /// </summary>
    public static decimal AcikBorc(Uygulama app, long ortakId)
        => app.Db.DegerOndalik("SELECT COALESCE(SUM(`kalan`),0) FROM `taksit` WHERE `ortak_id` = ? AND `durum` IN ('acik','kismi')", ortakId);
}
