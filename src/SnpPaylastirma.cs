/*
 * Splits a water source's electricity invoice among cooperative members according to their
 * irrigation records, and keeps the invoice's distribution state in step with that split.
 * PaylastirmaHesapla only computes a result, from the invoice, its season, the period's records
 * and crop declarations. PaylastirmaKesinlestir reruns that computation and, in one transaction,
 * writes a finalized accrual for each member with a positive share, binds the records to the
 * invoice and books any loss share as a cooperative expense. PaylastirmaGeriAl undoes those
 * writes, but only while no collection has been offset against the accruals. FaturaOnce and
 * FaturaSilOnce guard invoice saves and deletes, and the remaining helpers turn irrigation plans
 * into minutes, volumes and night hours.
 */
using CY.Belge;
using CY.Veri;
using CY.Arayuz;
using System;
using System.Linq;

namespace SuNobetiPro;

public static partial class Snp
{
    // ===================== Elektrik paylaştırması =====================

    public static PaylastirmaSonucu PaylastirmaHesapla(Uygulama app, long faturaId, string? anahtar = null)
    {
        var fatura = app.Bul("elektrik_fatura", faturaId) ?? throw new Hata("Elektrik faturası bulunamadı.");
        var sezon = SezonBul(app, fatura.Metin("donem_bitis"));
        var s = new PaylastirmaSonucu { Fatura = fatura };
        // The key is chosen in this order: the explicit argument, then the key stored on the
        // invoice (only while it is in the "paylastirildi" state), then the season setting, then
        // "dilimli_saat". IstenenAnahtar keeps that choice, while Anahtar may still be replaced by
        // the sufficiency fallbacks further down.
        s.IstenenAnahtar = anahtar
            ?? (fatura.Metin("paylastirma_anahtari") is { Length: > 0 } pa && fatura.Metin("paylastirma_durumu") == "paylastirildi"
                ? pa
                : sezon?.Metin("elektrik_paylasim_anahtari") ?? "dilimli_saat");
        if (s.IstenenAnahtar.Length == 0) s.IstenenAnahtar = "dilimli_saat";
        s.Anahtar = s.IstenenAnahtar;
        s.KayipDagitimi = sezon?.Metin("kayip_dagitimi") is { Length: > 0 } kd ? kd : "oransal";
        s.YonetimOrani = SezonOndalik(sezon, "yonetim_gider_orani", 0m);
        s.ToplamTutar = fatura.Ondalik("toplam_tutar");
        s.DilimKwh[0] = fatura.Ondalik("kwh_t1_gunduz");
        s.DilimKwh[1] = fatura.Ondalik("kwh_t2_puant");
        s.DilimKwh[2] = fatura.Ondalik("kwh_t3_gece");
        var tekZamanli = fatura.Metin("tarife_turu") == "tek_zamanli";
        // Each band cost is rounded to cents before summing, so EnerjiBedeli is a sum of rounded
        // band costs.
        s.DilimBedeli[0] = Yuvarla(s.DilimKwh[0] * fatura.Ondalik("birim_t1"), 2);
        s.DilimBedeli[1] = Yuvarla(s.DilimKwh[1] * fatura.Ondalik("birim_t2"), 2);
        s.DilimBedeli[2] = Yuvarla(s.DilimKwh[2] * fatura.Ondalik("birim_t3"), 2);
        s.EnerjiBedeli = s.DilimBedeli.Sum();
        // EkBedelOrani is the amount beyond energy cost as a fraction of energy cost: a total of
        // 1200 with an energy cost of 1000 gives 0.2. It is 0 when there is no band cost, which
        // avoids dividing by zero.
        s.EkBedelOrani = s.EnerjiBedeli > 0 ? Yuvarla((s.ToplamTutar - s.EnerjiBedeli) / s.EnerjiBedeli, 6) : 0m;

        // Dönem içinde başlayan, başka faturaya bağlanmamış sulama kayıtları.
        var bas = Gun(fatura.Metin("donem_baslangic"));
        // The upper bound is the day after the period end, used with a strict "<". Records
        // starting at any time on the last day are therefore included, and records are matched by
        // start time only.
        var son = Tr.TarihEkle(Gun(fatura.Metin("donem_bitis")), 1, "day");
        // Records already bound to this invoice are read again, so a recomputation after
        // finalizing sees the same set. Records bound to any other invoice are skipped.
        var kayitlar = app.Db.Satirlar(
            "SELECT * FROM `sulama_kaydi` WHERE `su_kaynagi_id` = ? AND `baslangic` >= ? AND `baslangic` < ? " +
            "AND (`elektrik_fatura_id` IS NULL OR `elektrik_fatura_id` = ?) ORDER BY `baslangic`",
            [fatura.Tam("su_kaynagi_id"), bas, son, fatura.Id]);
        var paylar = new Dictionary<long, OrtakPayi>();
        // Looks each member up once and caches the share object in paylar. Record totals and
        // declared acreage factors for the same member therefore land on one object. A missing
        // member row still yields a share, with an empty village.
        OrtakPayi Pay(long oid)
        {
            if (!paylar.TryGetValue(oid, out var pay))
            {
                var o = app.Db.Satir("SELECT `ad_soyad_unvan`, `ortak_no`, `koy_mahalle` FROM `ortak` WHERE `id` = ?", [oid]);
                pay = new OrtakPayi { OrtakId = oid, Ad = ((o?.Metin("ortak_no") ?? "") + " " + (o?.Metin("ad_soyad_unvan") ?? "")).Trim(), Koy = o?.Metin("koy_mahalle") ?? "" };
                paylar[oid] = pay;
            }
            return pay;
        }
        foreach (var k in kayitlar)
        {
            s.KayitIdleri.Add(k.Id);
            var pay = Pay(k.Tam("ortak_id"));
            pay.Gunduz += k.Ondalik("gunduz_saat");
            pay.Puant += k.Ondalik("puant_saat");
            pay.Gece += k.Ondalik("gece_saat");
            pay.M3 += k.Ondalik("m3");
            pay.Kwh += k.Ondalik("kwh");
            pay.KayitSayisi++;
        }
        // These counts only produce warnings. The end time is compared as text against the
        // exclusive bound, so any record ending after the period's last day is counted.
        var supheli = kayitlar.Count(k => k.Bool("sayac_supheli"));
        var disari = kayitlar.Count(k => string.CompareOrdinal(k.Metin("bitis"), son) > 0);
        var m3Yok = kayitlar.Count(k => k.Ondalik("m3") <= 0);
        s.ToplamM3 = paylar.Values.Sum(p => p.M3);

        // Dekar × su katsayısı — sezonun ürün beyanı kalemlerinden.
        if (sezon is not null)
        {
            // Sums planted decares times the crop's water factor for each member, over the
            // season's parcels on this source. A crop with no factor counts as 1, so 10 decares at
            // 1.2 plus 5 decares with no factor gives 17.
            var satirlar = app.Db.Satirlar(
                "SELECT b.`ortak_id`, SUM(bk.`ekili_dekar` * COALESCE(u.`su_katsayisi`,1)) AS dk " +
                "FROM `urun_beyan_kalem` bk JOIN `urun_beyan` b ON b.`id` = bk.`urun_beyan_id` " +
                "JOIN `parsel` p ON p.`id` = bk.`parsel_id` JOIN `urun_tarife` u ON u.`id` = bk.`urun_id` " +
                "WHERE b.`sezon_id` = ? AND p.`su_kaynagi_id` = ? GROUP BY b.`ortak_id`",
                [sezon.Id, fatura.Tam("su_kaynagi_id")]);
            // For other keys, factors are attached only to members who already have records. The
            // acreage key, and the kWh key that falls back to it below when no kWh was measured,
            // also bring in declared members who have no irrigation records.
            var dekaraDuser = s.Anahtar == "kwh" && paylar.Values.Sum(p => p.Kwh) <= 0;
            foreach (var k in satirlar)
                if (s.Anahtar == "dekar_katsayi" || dekaraDuser || paylar.ContainsKey(k.Tam("ortak_id")))
                    Pay(k.Tam("ortak_id")).DekarKatsayi = Yuvarla(k.Ondalik("dk"), 2);
        }

        // Anahtar yeterliliği — zorla paylaştırmak yerine uyarıyla başka anahtara düş.
        if (s.Anahtar == "dilimli_saat" && (tekZamanli || s.EnerjiBedeli <= 0))
        {
            // A single-rate tariff has no usable band split, and a zero energy cost would make
            // every band cost and the multiplier zero. In both cases plain total hours are used
            // instead.
            s.Anahtar = "saat";
            s.Uyarilar.Add(tekZamanli
                ? "Tek zamanlı tarife: dilimli saat yerine toplam sulama saati anahtarı kullanıldı."
                : "Faturada dilim kWh / birim fiyat yok: sulama saati anahtarı kullanıldı.");
        }
        // This repeats the dekaraDuser test made earlier, so all declared members were already
        // added before the key switches to acreage here.
        if (s.Anahtar == "kwh" && paylar.Values.Sum(p => p.Kwh) <= 0)
        {
            s.Anahtar = "dekar_katsayi";
            s.Uyarilar.Add("Sulama kayıtlarında ölçülen kWh yok: dekar × su katsayısı anahtarı kullanıldı.");
        }
        if (s.Anahtar == "m3" && m3Yok > 0)
            s.Uyarilar.Add(m3Yok + " kayıtta sayaç m³ değeri yok; bu kayıtlar m³ anahtarında pay almaz.");

        // Loss example: a main meter of 5000 m³ against records totalling 4000 m³ gives 0.2. If
        // the records exceed the main meter the ratio is clamped to 0, and with no main meter
        // reading it is 0.
        var anaSayac = fatura.Ondalik("ana_sayac_m3");
        s.KayipOrani = anaSayac > 0
            ? Yuvarla(Math.Max(0m, 1m - s.ToplamM3 / anaSayac), 4) : 0m;
        // Under "kooperatif_gideri" members pay only for the metered part: a total of 10000 with a
        // loss of 0.2 gives a target of 8000, and 2000 stays as a cooperative expense. Any other
        // mode, the default "oransal" included, spreads the whole invoice over members and leaves
        // KooperatifGideri at 0.
        s.HedefTutar = s.KayipDagitimi == "kooperatif_gideri"
            ? Yuvarla(s.ToplamTutar * (1 - s.KayipOrani), 2)
            : s.ToplamTutar;
        s.KooperatifGideri = Yuvarla(s.ToplamTutar - s.HedefTutar, 2);

        // The setting is a percentage, 15 by default, and is divided by 100 so it can be compared
        // with the loss fraction.
        var uyariOrani = app.SektorAyarOndalik("kayip_uyari_orani", 15m) / 100m;
        if (s.KayipOrani > uyariOrani)
            s.Uyarilar.Add("Kayıp oranı " + Yuzde(s.KayipOrani * 100, 1) + ": %" + Tr.SayiKisa(uyariOrani * 100, 0) + " eşiğini aşıyor (kaçak ya da boru kaybı olabilir).");
        if (supheli > 0) s.Uyarilar.Add(supheli + " şüpheli sayaç kaydı paylaştırmaya giriyor.");
        if (disari > 0) s.Uyarilar.Add(disari + " kayıt fatura dönemi sonunu aşıyor (dönem içinde başlayan kayıt bu faturaya yazılır).");
        // Under the acreage key, members come from declarations, so an empty record set is not
        // warned about.
        if (kayitlar.Count == 0 && s.Anahtar != "dekar_katsayi")
            s.Uyarilar.Add("Fatura döneminde bu kaynağa ait sulama kaydı yok.");

        // Name order in the current culture sets the display order. Because OrderByDescending is
        // stable, it also decides which of several equal largest shares absorbs the cent
        // difference.
        var listele = paylar.Values.OrderBy(p => p.Ad, StringComparer.CurrentCulture).ToList();
        s.Paylar.AddRange(listele);
        if (s.Anahtar == "dilimli_saat")
        {
            s.DilimSaat[0] = listele.Sum(p => p.Gunduz);
            s.DilimSaat[1] = listele.Sum(p => p.Puant);
            s.DilimSaat[2] = listele.Sum(p => p.Gece);
            // Checks the total across all three bands. If hours exist in only some bands, the
            // empty bands are handled by the loop below.
            if (s.DilimSaat.Sum() <= 0) throw new Hata("Fatura döneminde paylaştırılacak sulama saati yok.");
            // Hiç sulama kaydı olmayan dilimin bedeli saat oranında diğerlerine;
            // toplam = enerji bedeli olduğu için dilim kuralı korunur.
            var dt = (decimal[])s.DilimBedeli.Clone();
            decimal bosBedel = 0;
            // Example: band costs of 600, 300 and 100 with band hours of 10, 0 and 30 move the
            // empty peak band's 300 to the others by hours, 75 to daytime and 225 to night. That
            // gives 675, 0 and 325, still 1000 in total.
            for (var d = 0; d < 3; d++)
                if (s.DilimSaat[d] <= 0 && dt[d] > 0)
                {
                    s.Uyarilar.Add(DilimAdlari[d] + " diliminde sulama kaydı yok; " + Tr.ParaBicim(dt[d]) + " bedeli diğer dilimlere saat oranında aktarıldı.");
                    bosBedel += dt[d];
                    dt[d] = 0;
                }
            var doluDilimSaati = s.DilimSaat.Where(h => h > 0).Sum();
            for (var d = 0; d < 3; d++)
                if (s.DilimSaat[d] > 0) dt[d] += bosBedel * s.DilimSaat[d] / doluDilimSaati;
            // carpan scales band costs, which add up to the energy cost, up to the target. With
            // energy 1000 and target 1200, each member pays 1.2 times its hour-weighted slice of
            // every band it used, so the shares add up to the target before rounding.
            var carpan = s.EnerjiBedeli > 0 ? s.HedefTutar / s.EnerjiBedeli : 0m;
            foreach (var p in listele)
            {
                decimal t = 0;
                var ds = new[] { p.Gunduz, p.Puant, p.Gece };
                for (var d = 0; d < 3; d++)
                    if (s.DilimSaat[d] > 0) t += dt[d] * carpan * ds[d] / s.DilimSaat[d];
                // Olcu holds total hours for display and for the removal test below, while the
                // share itself comes from per-band hours.
                p.Olcu = p.Saat;
                p.Pay = Yuvarla(t, 2);
            }
        }
        else
        {
            // Any key other than saat, m3 and kwh, including dekar_katsayi, measures by the
            // acreage factor. Members with no value for the chosen measure get 0.
            foreach (var p in listele)
                p.Olcu = s.Anahtar == "saat" ? p.Saat : s.Anahtar == "m3" ? p.M3 : s.Anahtar == "kwh" ? p.Kwh : p.DekarKatsayi;
            var olcuToplami = listele.Sum(p => p.Olcu);
            if (olcuToplami <= 0) throw new Hata("Seçilen anahtara göre paylaştırılacak ölçü yok (" + Etiket(AnahtarAdlari, s.Anahtar) + ").");
            // Each share is target × measure / total measure, rounded to cents: a target of 8000
            // with measures of 30 and 70 gives 2400 and 5600.
            foreach (var p in listele) p.Pay = Yuvarla(s.HedefTutar * p.Olcu / olcuToplami, 2);
        }
        // Drops members with neither a measure nor a share, such as members who only appear in
        // declarations. A member with a measure but a share rounded to zero stays in the list.
        s.Paylar.RemoveAll(p => p.Pay == 0 && p.Olcu == 0);
        // Kuruş farkı: en büyük paya yedirilir.
        s.KurusFarki = Yuvarla(s.HedefTutar - s.PayToplami, 2);
        // The rounding remainder goes to the largest share. For example, a target of 100 split
        // three ways gives 33.33 each, and the leftover 0.01 is added to the first of them in name
        // order.
        if (s.KurusFarki != 0 && s.Paylar.Count > 0)
            s.Paylar.OrderByDescending(p => p.Pay).First().Pay += s.KurusFarki;
        // Yönetim gideri ayrı kalem (payın yüzdesi).
        foreach (var p in s.Paylar) p.YonetimPayi = Yuvarla(p.Pay * s.YonetimOrani / 100, 2);
        return s;
    }

    /// <summary>
    /// Moves only a "bekliyor" invoice to "onizleme" when it is previewed; every other state is
    /// left alone, and the cache is cleared only when a row changed.
    /// </summary>
    public static void PaylastirmaOnizlendi(Uygulama app, long faturaId)
    {
        if (app.Db.DegerMetin("SELECT `paylastirma_durumu` FROM `elektrik_fatura` WHERE `id` = ?", [faturaId]) == "bekliyor")
        {
            app.Db.Guncelle("elektrik_fatura", new Kayit { ["paylastirma_durumu"] = "onizleme" }, faturaId);
            app.Motor.OnbellekTemizle();
        }
    }

    public static int PaylastirmaKesinlestir(Uygulama app, long faturaId, string? anahtar = null)
    {
        // Only administrators may finalize. An already distributed invoice must be rolled back
        // first, and a cancelled one is refused.
        if (!Yonetici(app)) throw new Hata("Elektrik paylaştırmasını yalnızca yönetici kesinleştirebilir.");
        var fatura = app.Bul("elektrik_fatura", faturaId) ?? throw new Hata("Elektrik faturası bulunamadı.");
        if (fatura.Metin("paylastirma_durumu") == "paylastirildi")
            throw new Hata("Bu fatura zaten paylaştırıldı; yeniden paylaştırmak için önce paylaştırmayı geri alın.");
        if (fatura.Metin("paylastirma_durumu") == "iptal")
            throw new Hata("İptal edilmiş fatura paylaştırılamaz.");
        // The computation and its checks run before the transaction, so an inconsistent total or a
        // missing season aborts before anything is written.
        var s = PaylastirmaHesapla(app, faturaId, anahtar);
        if (!s.Tutarli) throw new Hata("Paylar toplamı (" + Tr.ParaBicim(s.PayToplami) + ") hedef tutara (" + Tr.ParaBicim(s.HedefTutar) + ") eşit değil.");
        var sezon = SezonBul(app, fatura.Metin("donem_bitis")) ?? throw new Hata("Fatura dönemine ait sezon bulunamadı.");
        var uretilen = 0;
        // All writes share one transaction, so accruals, record bindings, the loss expense and the
        // invoice state change together. The cache is cleared only after the transaction returns.
        app.Db.Islem(() =>
        {
            var aciklama = Tr.TarihBicim(fatura.Metin("donem_baslangic")) + "–" + Tr.TarihBicim(fatura.Metin("donem_bitis"));
            // Members with a zero share get no accrual. uretilen counts the accruals written and
            // is the method's return value.
            foreach (var pay in s.Paylar.Where(p => p.Pay > 0))
            {
                var kalemAciklamasi = s.Anahtar == "dilimli_saat"
                    ? "Elektrik payı " + fatura.Metin("fatura_no") + " (" + Saatlik(pay.Gunduz) + " gündüz, " + Saatlik(pay.Puant) + " puant, " + Saatlik(pay.Gece) + " gece)"
                    : "Elektrik payı " + fatura.Metin("fatura_no") + " (" + Etiket(AnahtarAdlari, s.Anahtar) + ": " + Tr.SayiKisa(pay.Olcu, 2) + ")";
                var kalemler = new List<Kayit>
                {
                    new() { ["aciklama"] = Tr.Kisalt(kalemAciklamasi, 120), ["miktar"] = 1, ["birim"] = "tutar", ["birim_fiyat"] = pay.Pay, ["katsayi"] = 1 },
                };
                // The management fee becomes a second line item only when it is positive.
                if (pay.YonetimPayi > 0)
                    kalemler.Add(new() { ["aciklama"] = "Yönetim gideri (%" + Tr.SayiKisa(s.YonetimOrani, 2) + ")", ["miktar"] = 1, ["birim"] = "tutar", ["birim_fiyat"] = pay.YonetimPayi, ["katsayi"] = 1 });
                // Paylaştırma ayrı bir süreçtir: tahakkuk doğrudan kesinleştirilir.
                app.Kaydet("tahakkuk", new Kayit
                {
                    ["sezon_id"] = sezon.Id, ["ortak_id"] = pay.OrtakId, ["tur"] = "elektrik_payi",
                    ["tarih"] = Tr.Bugun(), ["kaynak_fatura_id"] = fatura.Id, ["taksit_sayisi"] = 1,
                    ["durum"] = "kesinlesti", ["aciklama"] = "Dönem " + aciklama + " · " + app.GorunumAdi("su_kaynagi", fatura.Tam("su_kaynagi_id")),
                }, null, kalemler);
                uretilen++;
            }
            // Binds every record that was used, including records of members whose share ended at
            // zero, so a computation for another invoice will skip them.
            if (s.KayitIdleri.Count > 0)
                app.Db.Sorgu("UPDATE `sulama_kaydi` SET `elektrik_fatura_id` = ? WHERE `id` IN (" + Idler(s.KayitIdleri) + ")", [fatura.Id]);
            // Kayıp payı kooperatif gideri olarak kaydedilir.
            if (s.KooperatifGideri > 0)
                app.Kaydet("gider", new Kayit
                {
                    ["tarih"] = Tr.Bugun(), ["su_kaynagi_id"] = fatura.Tam("su_kaynagi_id"), ["kategori"] = "elektrik",
                    ["elektrik_fatura_id"] = fatura.Id, ["tedarikci"] = "Kayıp payı (kooperatif gideri)",
                    ["belge_no"] = fatura.Metin("fatura_no"), ["tutar"] = s.KooperatifGideri, ["odeme_sekli"] = "borc",
                    ["aciklama"] = "Elektrik faturasının su kaybına düşen payı (" + Yuzde(s.KayipOrani * 100, 1) + ").",
                }, null, null, KaydetSecenek.SessizSecenek);
            // The stored key is the one actually used after fallbacks. Ratios are stored as
            // percentages: a loss of 0.2 becomes 20.0, and an extra-charge ratio of 0.2 becomes
            // 20.00.
            app.Db.Guncelle("elektrik_fatura", new Kayit
            {
                ["paylastirma_durumu"] = "paylastirildi", ["paylastirma_anahtari"] = s.Anahtar,
                ["paylastirma_tarihi"] = Tr.Simdi(), ["kayip_orani"] = Yuvarla(s.KayipOrani * 100, 1),
                ["ek_bedel_orani"] = Yuvarla(s.EkBedelOrani * 100, 2), ["kooperatif_gideri"] = s.KooperatifGideri,
            }, fatura.Id);
            app.KayitEkle("paylastirma", "elektrik_fatura", fatura.Id, fatura.Metin("fatura_no") + " " + uretilen + " ortağa paylaştırıldı (" + Etiket(AnahtarAdlari, s.Anahtar) + ", " + Tr.ParaBicim(s.HedefTutar) + ").");
        });
        app.Motor.OnbellekTemizle();
        return uretilen;
    }

    public static void PaylastirmaGeriAl(Uygulama app, long faturaId)
    {
        // Rollback needs an administrator and a distributed invoice. It is refused before any
        // write if any linked accrual that is not cancelled has a collection offset against it.
        if (!Yonetici(app)) throw new Hata("Paylaştırmayı yalnızca yönetici geri alabilir.");
        var fatura = app.Bul("elektrik_fatura", faturaId) ?? throw new Hata("Elektrik faturası bulunamadı.");
        if (fatura.Metin("paylastirma_durumu") != "paylastirildi") throw new Hata("Fatura paylaştırılmamış.");
        var tahakkuklar = app.Listele("tahakkuk", new Kosul { ["kaynak_fatura_id"] = fatura.Id, ["durum !="] = "iptal" });
        if (tahakkuklar.Any(t => TahakkukMahsupVar(app, t.Id)))
            throw new Hata("Bağlı tahakkuklardan en az birine tahsilat mahsup edilmiş; paylaştırma geri alınamaz.");
        app.Db.Islem(() =>
        {
            // Accruals are cancelled, not deleted, and each cancellation records the reason.
            foreach (var t in tahakkuklar)
                app.Kaydet("tahakkuk", new Kayit { ["durum"] = "iptal", ["iptal_nedeni"] = "Elektrik paylaştırması geri alındı" }, t.Id);
            app.Db.Sorgu("UPDATE `sulama_kaydi` SET `elektrik_fatura_id` = NULL WHERE `elektrik_fatura_id` = ?", [fatura.Id]);
            // The loss expense is found by the exact tedarikci text written when finalizing. If
            // that text changes in only one of the two places, rollback would leave the expense
            // behind.
            foreach (var gid in app.Db.KolonTam("SELECT `id` FROM `gider` WHERE `elektrik_fatura_id` = ? AND `tedarikci` = 'Kayıp payı (kooperatif gideri)'", [fatura.Id]))
                app.Db.SilId("gider", gid);
            // paylastirma_anahtari and the stored ratios are not cleared. Since PaylastirmaHesapla
            // reads the stored key only in the distributed state, a later computation falls back
            // to the season key.
            app.Db.Guncelle("elektrik_fatura", new Kayit { ["paylastirma_durumu"] = "bekliyor", ["paylastirma_tarihi"] = null, ["kooperatif_gideri"] = null }, fatura.Id);
            app.KayitEkle("paylastirma_geri", "elektrik_fatura", fatura.Id, fatura.Metin("fatura_no") + " paylaştırması geri alındı (" + tahakkuklar.Count + " tahakkuk iptal).");
        });
        app.Motor.OnbellekTemizle();
    }

    // ---------------- Fatura kuralları ----------------

    public static Kayit FaturaOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // Runs on each invoice save and returns the adjusted record. The dates are compared as
        // text in ordinal order, which follows the calendar only for a fixed-width, year-first
        // format.
        if (string.CompareOrdinal(k.Metin("donem_bitis"), k.Metin("donem_baslangic")) < 0)
            throw new DogrulamaHatasi("donem_bitis", "Dönem sonu dönem başından önce olamaz.");
        if (k.Metin("tarife_turu") == "tek_zamanli" && (k.Ondalik("kwh_t2_puant") != 0 || k.Ondalik("kwh_t3_gece") != 0))
            throw new Hata("Tek zamanlı tarifede tüketimin tamamını T1 alanına girin.");
        // An empty or zero total is rebuilt from the component fields, so a total entered by hand
        // always takes precedence.
        if (Cevir.NullVeyaBos(k["toplam_tutar"]) || k.Ondalik("toplam_tutar") == 0)
            k["toplam_tutar"] = Yuvarla(k.Ondalik("enerji_bedeli") + k.Ondalik("dagitim_bedeli") + k.Ondalik("vergi_fon") + k.Ondalik("reaktif_bedel") + k.Ondalik("kdv"), 2);
        // Once an invoice is distributed, any change to these inputs rejects the save until the
        // distribution is rolled back.
        if (eski is not null && eski.Metin("paylastirma_durumu") == "paylastirildi")
            foreach (var a in new[] { "toplam_tutar", "kwh_t1_gunduz", "kwh_t2_puant", "kwh_t3_gece", "birim_t1", "birim_t2", "birim_t3", "ana_sayac_m3", "su_kaynagi_id", "donem_baslangic", "donem_bitis" })
                if (!Cevir.AyniMi(k[a], eski[a]))
                    throw new Hata("Paylaştırılmış faturanın tutar, tüketim ve dönem bilgileri değiştirilemez; önce paylaştırmayı geri alın.");
        // Türetilen alanlar.
        var enerji = k.Ondalik("enerji_bedeli");
        // This ratio uses the entered enerji_bedeli field, whereas PaylastirmaHesapla derives
        // energy cost from band kWh × unit price. It is stored as a percentage: a total of 1200
        // over energy of 1000 gives 20.
        k["ek_bedel_orani"] = enerji > 0 ? Yuvarla((k.Ondalik("toplam_tutar") - enerji) / enerji * 100, 2) : 0m;
        var m3 = DonemM3(app, k.Tam("su_kaynagi_id"), k.Metin("donem_baslangic"), k.Metin("donem_bitis"));
        var ana = k.Ondalik("ana_sayac_m3");
        k["kayip_orani"] = ana > 0 ? Yuvarla(Math.Max(0, 1 - m3 / ana) * 100, 1) : 0m;
        var kwh = k.Ondalik("kwh_t1_gunduz") + k.Ondalik("kwh_t2_puant") + k.Ondalik("kwh_t3_gece");
        // kWh per m³ divides by the main meter volume when there is one, otherwise by the recorded
        // volume: 12000 kWh over 8000 m³ with no main reading gives 1.5.
        var payda = ana > 0 ? ana : m3;
        k["gercek_kwh_m3"] = payda > 0 ? Yuvarla(kwh / payda, 4) : 0m;
        // A paid invoice without a payment date gets today; an existing date is kept.
        if (k.Metin("odeme_durumu") == "odendi" && Cevir.NullVeyaBos(k["odeme_tarihi"]))
            k["odeme_tarihi"] = Tr.Bugun();
        return k;
    }

    /// <summary>
    /// Blocks deleting a distributed invoice, so its accruals and record bindings are never left
    /// without their invoice.
    /// </summary>
    public static void FaturaSilOnce(Kayit k, Uygulama app)
    {
        if (k.Metin("paylastirma_durumu") == "paylastirildi")
            throw new Hata("Paylaştırılmış fatura silinemez; önce paylaştırmayı geri alın.");
    }

    /// <summary>
    /// Example: 1.01 hours is 60.6 minutes and becomes 61.
    /// </summary>
    public static double SureDakika(decimal sureSaat) => (double)Math.Ceiling(sureSaat * 60m); // dakika yukarı yuvarlanır

    // Saniyesi olan zamanı bir sonraki tam dakikaya yuvarlar.
    public static DateTime DakikayaYuvarla(DateTime t) =>
        t.Ticks % TimeSpan.TicksPerMinute == 0 ? t : new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerMinute).AddMinutes(1);

    /// <summary>
    /// Flow is capped by the source: a 40 l/s hydrant on a 30 l/s source gives 30. A source flow of
    /// 0 means no cap, and a row without a hydrant has flow 0.
    /// </summary>
    public static PlanSatiri PlanSatiriOlustur(Uygulama app, Kayit kaynak, Kayit s, Dilimler dilim)
    {
        var h = s.Bos("hidrant_id") ? null : app.Bul("hidrant", s.Tam("hidrant_id"));
        var u = s.Bos("urun_id") ? null : app.Bul("urun_tarife", s.Tam("urun_id"));
        // Sondaj kuyusunda hidrant debisi muhafazakâr tavan; kuyu debisi asla geçilmez.
        var debi = h?.Ondalik("debi_lt_sn") ?? 0m;
        if (kaynak.Ondalik("debi_lt_sn") > 0 && debi > kaynak.Ondalik("debi_lt_sn"))
            debi = kaynak.Ondalik("debi_lt_sn");
        // Only an empty efficiency defaults to 0.85; a stored 0 is used as is.
        var randiman = Cevir.NullVeyaBos(kaynak["randiman"]) ? 0.85m : kaynak.Ondalik("randiman");
        var hacim = s.Ondalik("hacim_m3");
        // A positive stored volume or duration wins. Otherwise volume is derived from decares and
        // the crop's net water (only when a crop is set), and duration from that volume and the
        // flow.
        if (hacim <= 0 && u is not null) hacim = GerekliHacim(s.Ondalik("dekar"), u.Ondalik("net_su_mm"), randiman);
        var sure = s.Ondalik("sure_saat");
        if (sure <= 0) sure = SulamaSuresi(hacim, debi);
        var p = new PlanSatiri
        {
            Id = s.Id, OrtakId = s.Tam("ortak_id"), OrtakAdi = app.GorunumAdi("ortak", s.Tam("ortak_id")),
            ParselId = s.Tam("parsel_id"), ParselAdi = s.Bos("parsel_id") ? "" : app.GorunumAdi("parsel", s.Tam("parsel_id")),
            HidrantId = s.Tam("hidrant_id"), HidrantNo = h?.Metin("hidrant_no") ?? "",
            Debi = debi, UrunId = s.Tam("urun_id"), UrunAdi = u?.Metin("urun_adi") ?? "",
            Dekar = s.Ondalik("dekar"), Hacim = hacim, Sure = sure,
            Baslangic = Cevir.Tarih(s["plan_baslangic"]) ?? Saat.Simdi,
            Durum = s.Metin("durum") is { Length: > 0 } dur ? dur : "planlandi",
        };
        // Night hours come from splitting the row's start-to-end span by the given band
        // definitions.
        p.GeceSaat = DilimAyristir(p.Baslangic, p.Bitis, dilim).Gece;
        return p;
    }
}
