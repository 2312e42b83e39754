/*
 * Tracks collection receipts against member installments, computes simple late-payment interest,
 * and allocates receipt amounts over open installments. An allocation is planned from the open
 * installments, written as tahsilat_mahsup rows, and then each touched installment and the
 * receipt's totals are recomputed from those rows, in that order, because both recomputations read
 * the rows. The receipt hooks lock saved receipts against edits. After a new receipt is saved they
 * allocate it; after a cancellation they remove its allocations. The late-fee batch previews each
 * overdue installment and creates one finalized accrual for each member and season. After writes
 * the engine cache is cleared.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SuNobetiPro
{
    public static partial class Snp
    {
        #region Gecikme

        /// <summary>Vadesi geçmiş açık taksitlerin gün sayısı (hesaplama — kayıt üretmez).</summary>
        public static int GecikmeGun(Kayit t)
            => t.Ondalik("kalan") > 0 && t.Metin("durum") != "iptal" ? Math.Max(0, Tr.GunFarki(t.Metin("vade_tarihi"), Tr.Bugun())) : 0;

        /// <summary>
        /// O güne kadar işlemiş tutar = kalan × aylık oran × gün/30. Tahakkuk bu tarihe kadar
        /// işlemişse bir sonrakinde borca yalnız aradaki fark eklenir (çakışmayla kalem kesilmez).
        /// </summary>
        public static decimal GecikmeTutari(Uygulama app, Kayit t, out int gun)
        {
            // The out value is set first so that every early return still yields a day count of 0.
            gun = 0;
            // Fully paid or cancelled installments return 0, and so do late-fee installments, so
            // interest is never charged on interest.
            if (t.Ondalik("kalan") <= 0 || t.Metin("durum") == "iptal" || t.Metin("tur") == "gecikme") return 0;
            var acikVade = t.Metin("vade_tarihi");
            var tahakkuk = t.Metin("gecikme_tahakkuk_tarihi");
            // Interest runs from the later of the due date and the last accrual date, so each
            // period is charged once. The ordinal comparison matches date order only if dates are
            // stored as fixed-width, year-first text.
            if (tahakkuk.Length > 0 && string.CompareOrdinal(tahakkuk, acikVade) > 0) acikVade = tahakkuk;
            // A negative difference, meaning the start date has not passed, is clamped to 0 and
            // returns no amount.
            gun = Math.Max(0, Tr.GunFarki(acikVade, Tr.Bugun()));
            if (gun == 0) return 0;
            // An installment with no season passes null and gets the default rate of 0, which
            // makes the result 0.
            var oran = SezonOndalik(t.Bos("sezon_id") ? null : app.Bul("sezon", t.Tam("sezon_id")), "gecikme_aylik_oran", 0m);
            return GecikmeHesapla(t.Ondalik("kalan"), oran, gun);
        }
        /// <summary>
        /// Simple interest on a 30-day month, rounded to 2 places. For example, kalan 1000, rate 2
        /// and 45 days gives 1000 × 2 / 100 × 45 / 30 = 30.00.
        /// </summary>
        public static decimal GecikmeHesapla(decimal kalan, decimal aylikOranYuzde, int gun)
            => Yuvarla(kalan * aylikOranYuzde / 100m * gun / 30m, 2);

        #endregion

        #region Taksit yeniden hesabı

        /// <summary>
        /// Bir taksitin <b>odenen</b> ve <b>kalan</b> alanlarını, ona mahsup edilmiş
        /// (iptal edilmemiş makbuzlardaki) tutarlardan yeniden hesaplar.
        /// </summary>
        public static void TaksitleriYenidenHesapla(Uygulama app, IEnumerable<long> taksitIdleri)
        {
            // Distinct ensures an installment listed more than once is recomputed only once.
            foreach (var tid in taksitIdleri.Distinct())
            {
                var t = app.Db.Satir("SELECT `tutar`, `durum` FROM `taksit` WHERE `id` = ?", tid);
                if (t is null) continue;
                // Only allocations on receipts that are not cancelled count. A cancelled receipt
                // therefore stops reducing the debt, even if its rows were still present.
                var odenen = app.Db.DegerOndalik(
                    "SELECT COALESCE(SUM(m.`tutar`),0) FROM `tahsilat_mahsup` m " +
                    "JOIN `tahsilat` s ON s.`id` = m.`tahsilat_id` WHERE m.`taksit_id` = ? AND s.`iptal` = 0", tid);
                var kalan = Yuvarla(t.Ondalik("tutar") - odenen, 2);
                // A cancelled status is kept whatever the amounts are. Otherwise, with tutar 500
                // and odenen 200, kalan is 300 and the status is kismi; odenen 500 gives odendi;
                // odenen 0 gives acik.
                var durum = t.Metin("durum") == "iptal" ? "iptal"
                    : kalan <= 0 ? "odendi" : odenen > 0 ? "kismi" : "acik";
                app.Db.Guncelle("taksit", new Kayit { ["odenen"] = Yuvarla(odenen, 2), ["kalan"] = kalan, ["durum"] = durum }, tid);
            }
            // The cache is cleared once, after all updates.
            app.Motor.OnbellekTemizle();
        }

        #endregion

        #region Mahsup — FIFO (gecikme önce, eskiden yeniye)

        /// <summary>
        /// Returns only open or partly paid installments with a balance, from finalized accruals.
        /// The in-memory sort puts late-fee installments first when onceGecikme is true and last
        /// when it is false, then orders by due date and id. The SQL ORDER BY is therefore
        /// overridden.
        /// </summary>
        public static List<Kayit> AcikTaksitler(Uygulama app, long ortakId, bool onceGecikme)
            => app.Db.Satirlar(
                    "SELECT t.* FROM `taksit` t JOIN `tahakkuk` h ON h.`id` = t.`tahakkuk_id` " +
                    "WHERE t.`ortak_id` = ? AND t.`durum` IN ('acik','kismi') AND t.`kalan` > 0 AND h.`durum` = 'kesinlesti' " +
                    "ORDER BY t.`vade_tarihi` ASC, t.`id` ASC", ortakId)
                .OrderBy(t => onceGecikme ? (t.Metin("tur") != "gecikme" ? 1 : 0) : (t.Metin("tur") == "gecikme" ? 1 : 0))
                .ThenBy(t => t.Metin("vade_tarihi"), StringComparer.Ordinal).ThenBy(t => t.Id).ToList();

        /// <summary>
        /// Late fees come first unless the active season explicitly sets once_anapara. With no
        /// active season, the default is once_gecikme.
        /// </summary>
        public static bool OnceGecikme(Uygulama app) => (AktifSezon(app)?.Metin("mahsup_onceligi") ?? "once_gecikme") != "once_anapara";

        /// <summary>Mahsup planı — kayıt yazmadan. döner: (dilimler, artan avans).</summary>
        public static (List<(Kayit Taksit, string MahsupTuru, decimal Tutar)> Dilimler, decimal Artan) MahsupOnizle(Uygulama app, long ortakId, decimal tutar)
        {
            var liste = new List<(Kayit, string, decimal)>();
            var kalanTutar = tutar;
            // Walks installments in priority order and takes as much of each balance as the
            // remaining money covers. For example, 1000 over balances of 300 and 500 gives slices
            // of 300 and 500 and leaves an advance of 200.
            foreach (var t in AcikTaksitler(app, ortakId, OnceGecikme(app)))
            {
                if (kalanTutar <= 0) break;
                var dus = Math.Min(kalanTutar, t.Ondalik("kalan"));
                // Installments with a zero or negative balance are skipped and produce no slice.
                if (dus <= 0) continue;
                liste.Add((t, t.Metin("tur") == "gecikme" ? "gecikme" : "anapara", Yuvarla(dus, 2)));
                // The unrounded amount is subtracted, so rounding of the slices does not
                // accumulate into the leftover.
                kalanTutar -= dus;
            }
            return (liste, Yuvarla(Math.Max(0, kalanTutar), 2));
        }

        /// <summary>
        /// Returns the total actually allocated. A result of 0 means the member had nothing open to
        /// pay off.
        /// </summary>
        public static decimal FifoMahsup(Uygulama app, long tahsilatId, long ortakId, decimal tutar)
        {
            var liste = MahsupOnizle(app, ortakId, tutar).Dilimler;
            // All rows of one allocation share the same timestamp.
            var zaman = Tr.Simdi();
            foreach (var (t, turu, dus) in liste)
                app.Db.Ekle("tahsilat_mahsup", new Kayit
                {
                    ["tahsilat_id"] = tahsilatId, ["taksit_id"] = t.Id, ["mahsup_turu"] = turu,
                    ["tutar"] = dus, ["olusturma"] = zaman, ["guncelleme"] = zaman, ["olusturan_id"] = app.Kimlik.KullaniciId,
                });
            // This runs after the inserts because the recomputation sums tahsilat_mahsup rows.
            TaksitleriYenidenHesapla(app, liste.Select(s => s.Taksit.Id));
            TahsilatToplamlari(app, tahsilatId);
            return liste.Sum(s => s.Tutar);
        }

        public static void TahsilatToplamlari(Uygulama app, long tahsilatId)
        {
            var t = app.Db.Satir("SELECT `tutar`, `iptal` FROM `tahsilat` WHERE `id` = ?", tahsilatId); if (t is null) return;
            // The advance is the receipt amount minus everything allocated, floored at 0.
            var edilen = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat_mahsup` WHERE `tahsilat_id` = ?", tahsilatId);
            // A cancelled receipt keeps no advance: its allocation rows are already deleted, so
            // otherwise its whole amount would count as advance.
            app.Db.Guncelle("tahsilat", new Kayit { ["mahsup_edilen"] = Yuvarla(edilen, 2), ["avans_kalan"] = t.Bool("iptal") ? 0 : Yuvarla(Math.Max(0, t.Ondalik("tutar") - edilen), 2) }, tahsilatId);
            app.Motor.OnbellekTemizle();
        }

        /// <summary>Yeni taksit geldiğinde, ortağın artan avansı otomatik mahsup edilsin — FIFO.</summary>
        public static void AvansMahsup(Uygulama app, long ortakId)
        {
            // Receipts with leftover advance are used oldest first, each offering its whole
            // remaining advance. The loop stops at the first receipt that allocates nothing, since
            // later ones would find no open balance either.
            foreach (var a in app.Db.Satirlar("SELECT `id`, `avans_kalan` FROM `tahsilat` WHERE `ortak_id` = ? AND `iptal` = 0 AND `avans_kalan` > 0 ORDER BY `tarih` ASC, `id` ASC", ortakId))
                if (FifoMahsup(app, a.Id, ortakId, a.Ondalik("avans_kalan")) <= 0) break;
        }

        #endregion

        #region Kanca — tahsilat

        /// <summary>
        /// For a saved receipt, it refuses edits to a cancelled receipt, to the amount and to the
        /// member. It also rejects changed allocation lines, compared by count, total and sorted
        /// installment ids. For a new receipt with manual lines, their total must fit the receipt
        /// and each line must belong to the same member and not exceed the installment's balance.
        /// </summary>
        public static Kayit TahsilatOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
        {
            if (eski is not null)
            {
                if (eski.Bool("iptal")) throw new Hata("İptal edilmiş makbuz değiştirilemez.");
                if (k.Ondalik("tutar") != eski.Ondalik("tutar") || k.Tam("ortak_id") != eski.Tam("ortak_id"))
                    throw new Hata("Kaydedilmiş makbuzda tutar ve ortak değiştirilemez; makbuzu iptal edip yeniden kesin.");
                // The line check is skipped when the edit is a cancellation, so cancelling is
                // still possible.
                if (kalemler is not null && !k.Bool("iptal"))
                {
                    var mevcut = app.Kalemler("tahsilat", eski.Id);
                    var ayni = mevcut.Count == kalemler.Count && mevcut.Sum(m => m.Ondalik("tutar")) == kalemler.Sum(m => m.Ondalik("tutar"))
                        && mevcut.Select(m => m.Tam("taksit_id")).OrderBy(x => x).SequenceEqual(kalemler.Select(m => m.Tam("taksit_id")).OrderBy(x => x));
                    if (!ayni) throw new Hata("Mahsup kalemleri değiştirilemez; makbuzu iptal edip yeniden kesin.");
                }
            }
            else if (kalemler is not null && kalemler.Count > 0)
            {
                if (kalemler.Sum(m => m.Ondalik("tutar")) > k.Ondalik("tutar"))
                    throw new Hata("Mahsup toplamı makbuz tutarını aşamaz.");
                foreach (var m in kalemler)
                {
                    var t = app.Bul("taksit", m.Tam("taksit_id")) ?? throw new Hata("Taksit bulunamadı.");
                    if (t.Tam("ortak_id") != k.Tam("ortak_id")) throw new Hata("Mahsup edilen taksit bu ortağa ait değil.");
                    if (m.Ondalik("tutar") > t.Ondalik("kalan"))
                        throw new Hata(app.GorunumAdi("taksit", t) + " için mahsup tutarı kalan borcu (" + Tr.ParaBicim(t.Ondalik("kalan"), "₺") + ") aşıyor.");
                }
            }
            // New receipts default the collector to the current user when one is signed in.
            if (eski is null && k.Bos("tahsil_eden") && app.Kimlik.KullaniciId is { } uid)
                k["tahsil_eden"] = uid;
            // Cancelling requires a reason and the admin or muhasip role. This check runs on both
            // new and saved records.
            if (k.Bool("iptal"))
            {
                if (k.Bos("iptal_nedeni")) throw new DogrulamaHatasi("iptal_nedeni", "Tahsilat iptalinde gerekçe zorunludur.");
                if (!Yonetici(app) && app.Kimlik.Rol != "muhasip") throw new Hata("Tahsilatı yalnızca muhasip ya da yönetici iptal edebilir.");
            }
            return k;
        }

        public static void TahsilatSonra(Kayit k, Kayit? eski, Uygulama app)
        {
            // A new receipt without manual lines is allocated FIFO. A receipt with lines already
            // has its allocation rows, so only the recomputation runs, followed by linking any
            // bank movement to the receipt.
            if (eski is null && !k.Bool("iptal"))
            {
                var kalemler = app.Kalemler("tahsilat", k.Id);
                if (kalemler.Count == 0) FifoMahsup(app, k.Id, k.Tam("ortak_id"), k.Ondalik("tutar"));
                else { TaksitleriYenidenHesapla(app, kalemler.Select(m => m.Tam("taksit_id"))); TahsilatToplamlari(app, k.Id); }
                if (!k.Bos("banka_hareket_id"))
                    app.Db.Guncelle("banka_hareket", new Kayit { ["durum"] = "tahsilata_donustu", ["tahsilat_id"] = k.Id }, k.Tam("banka_hareket_id"));
            }
            else if (k.Bool("iptal") && eski?.Bool("iptal") != true)
            {
                // The affected installment ids are read before the delete, because afterwards
                // there is nothing left to find them by.
                var etkilenenler = app.Db.KolonTam("SELECT `taksit_id` FROM `tahsilat_mahsup` WHERE `tahsilat_id` = ?", k.Id);
                app.Db.Sorgu("DELETE FROM `tahsilat_mahsup` WHERE `tahsilat_id` = ?", k.Id);
                TaksitleriYenidenHesapla(app, etkilenenler);
                TahsilatToplamlari(app, k.Id);
                if (!k.Bos("banka_hareket_id"))
                    app.Db.Guncelle("banka_hareket", new Kayit { ["durum"] = "bekliyor", ["tahsilat_id"] = null }, k.Tam("banka_hareket_id"));
                app.KayitEkle("tahsilat_iptal", "tahsilat", k.Id, k.Metin("makbuz_no") + " iptal edildi (" + Tr.ParaBicim(k.Ondalik("tutar"), "₺") + "): " + k.Metin("iptal_nedeni"));
            }
            // Sanctions for the member are refreshed after every save, whichever branch ran.
            YaptirimGuncelle(app, k.Tam("ortak_id"), null);
            app.Motor.OnbellekTemizle();
        }

        /// <summary>
        /// Deletion is always refused; cancellation with a reason is the only way to void a
        /// receipt.
        /// </summary>
        public static void TahsilatSilOnce(Kayit k, Uygulama app)
        { throw new Hata("Tahsilat makbuzu silinemez; gerekçe yazarak iptal edin."); }

        #endregion

        #region Toplu gecikme tahakkuku (dönem sonu)

        /// <summary>
        /// One preview line: installment, member, days, interest amount, and the date interest
        /// counts from.
        /// </summary>
        public sealed record GecikmeSatiri(Kayit Taksit, long OrtakId, string OrtakAdi, int Gun, decimal Tutar, string Baslangic);

        public static List<GecikmeSatiri> GecikmeOnizle(Uygulama app)
        {
            var sonuc = new List<GecikmeSatiri>();
            foreach (var t in app.Listele("taksit", new Kosul { ["durum"] = AcikTaksit, ["vade_tarihi <"] = ":bugun", ["tur !="] = "gecikme", ["kalan >"] = 0 }, "vade_tarihi ASC", kullanimiSayar: false))
            {
                var tutar = GecikmeTutari(app, t, out var gun);
                // Installments whose interest comes to 0, for example because of a zero rate, are
                // left out.
                if (tutar <= 0) continue;
                var tahakkuk = t.Metin("gecikme_tahakkuk_tarihi");
                // Same start-date rule as GecikmeTutari, kept for the accrual line's
                // donem_baslangic.
                var baslangic = tahakkuk != null && tahakkuk.Length > 0 && string.CompareOrdinal(tahakkuk, t.Metin("vade_tarihi")) > 0 ? tahakkuk : t.Metin("vade_tarihi");
                sonuc.Add(new GecikmeSatiri(t, t.Tam("ortak_id"), app.GorunumAdi("ortak", t.Tam("ortak_id")), gun, tutar, baslangic));
            }
            return sonuc;
        }

        public static int GecikmeTahakkukEt(Uygulama app, IEnumerable<GecikmeSatiri> satirlar)
        {
            // Only an admin can finalize the batch.
            if (!Yonetici(app)) throw new Hata("Gecikme tahakkukunu yalnızca yönetici kesinleştirebilir.");
            var adet = 0;
            app.Db.Islem(() =>
            {
                // Groups by member and the installment's season id, so each group becomes a single
                // accrual. Each of that group's installments becomes a line priced at its computed
                // interest.
                foreach (var ortak in satirlar.GroupBy(s => (s.OrtakId, s.Taksit.Tam("sezon_id"))))
                {
                    var kalemler = ortak.Select(s => new Kayit
                    {
                        ["aciklama"] = "Gecikme – " + app.GorunumAdi("taksit", s.Taksit) + " (" + s.Gun + " gün, kalan " + Tr.ParaBicim(s.Taksit.Ondalik("kalan"), "₺") + ")",
                        ["miktar"] = 1, ["birim"] = "tutar", ["birim_fiyat"] = s.Tutar, ["katsayi"] = 1,
                        ["taksit_id"] = s.Taksit.Id, ["donem_baslangic"] = s.Baslangic,
                    }).ToList();
                    // The accrual is saved already finalized. Its late-fee installments are
                    // therefore immediately eligible for allocation.
                    app.Kaydet("tahakkuk", new Kayit
                    {
                        ["sezon_id"] = ortak.Key.Item2, ["ortak_id"] = ortak.Key.OrtakId, ["tur"] = "gecikme",
                        ["tarih"] = Tr.Bugun(), ["taksit_sayisi"] = 1, ["durum"] = "kesinlesti",
                        ["aciklama"] = "Dönem sonu gecikme tahakkuku (basit faiz, aylık oran × gün / 30).",
                    }, kalemler: kalemler);
                    adet++;
                }
            });
            // The count is the number of accruals created, not the number of lines.
            return adet;
        }

        #endregion
    }
}
