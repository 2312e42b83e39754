/*
 * Builds the finance, irrigation and compliance report pages. Each public method takes the
 * application and the page context, reads the database and returns a vertical panel of stat cards,
 * charts and table cards. Report settings such as the season, date range or invoice are stored as
 * page parameters, and the page is refreshed to apply them, so each call rebuilds the whole page
 * from current data and keeps no state between calls. The private helpers are shared by the
 * reports: SezonSecici places a season picker at the top of the panel, TabloKarti wraps a table
 * with an Excel export button, SezonAraligi converts a season into a date range and P formats
 * money.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CY.Arayuz;
using static CY.Arayuz.Ui;
using CY.Veri;

namespace SuNobetiPro
{
    /// <summary>Raporlar modülü.</summary>
    public static class SnpRaporlar
    {
        /// <summary>Borç yaşlandırma (vadesi gelmemiş, 0–30, 31–90, 91–180 ve 180+ gün).</summary>
        public static object BorcYaslandirma(Uygulama app, SayfaBaglami b)
        {
            // Without the money permission only a warning element is returned, and nothing is
            // queried.
            if (!Snp.ParaGorur(app)) return Yetkisiz();
            // Today is read once, so every installment is aged against the same date and the table
            // caption shows that same date.
            var bugun = Tr.Bugun();
            var govde = Dikey(16);
            // Açık taksiti olan ortaklar
            var satirlar = new List<(string koy, object[] satir, decimal[] deger)>();
            // The subquery keeps partners that have at least one open or partly paid installment
            // with a remaining balance. Ordering by village and then partner number sets the order
            // of the village groups below, because GroupBy yields groups in order of first
            // appearance.
            foreach (var o in app.Db.Satirlar("SELECT * FROM `ortak` WHERE `id` IN (SELECT `ortak_id` FROM `taksit` WHERE `durum` IN ('acik','kismi') AND `kalan` > 0) ORDER BY `koy_mahalle`, `ortak_no`"))
            {
                // Index 0 is the total open balance. Each remaining amount falls into exactly one
                // of indexes 1 to 5, so those five always add up to index 0. Index 6 holds the
                // late fee, which is not part of index 0.
                var cols = new decimal[7]; /* acik, vadeGelmemis, 0-30, 31-90, 91-180, 180+, gecikme */
                decimal gecikme = 0m;
                // The partner's installments are fetched again, with their own open-status filter
                // and a positive remaining balance.
                foreach (var t in app.Listele("taksit", new Kosul { ["ortak_id"] = o.Id, ["durum"] = Snp.AcikTaksit, ["kalan >"] = 0 }))
                {
                    decimal kalan = t.Ondalik("kalan");
                    cols[0] += kalan;
                    // A positive gun means the due date has passed, and zero or less means the
                    // installment is not yet due. For example, an installment due 45 days ago has
                    // gun = 45 and goes into the 31–90 bucket, cols[3].
                    int gun = Tr.GunFarki(t.Metin("vade_tarihi"), bugun);
                    // Each upper bound is inclusive. Day 30 falls into 0–30, day 90 into 31–90,
                    // day 180 into 91–180, and day 181 or later into 180+.
                    if (gun <= 0) cols[1] += kalan;          /* vadesi gelmemiş */
                    else if (gun <= 30) cols[2] += kalan;
                    else if (gun <= 90) cols[3] += kalan;
                    else if (gun <= 180) cols[4] += kalan;
                    else cols[5] += kalan;
                    // The late fee is summed for each installment. The second result of
                    // GecikmeTutari is discarded.
                    gecikme += Snp.GecikmeTutari(app, t, out _);
                }
                cols[6] = gecikme;
                // An empty string means no collection was found, and the row then shows a dash
                // instead of a date.
                string son = Snp.SonTahsilat(app, o.Id);
                // The row has 12 cells in the same order as the table headers below. The cols
                // array is kept with the row as its raw values.
                satirlar.Add((o.Metin("koy_mahalle"), new object[] { o.Metin("ortak_no") + " " + o.Metin("ad_soyad_unvan"), o.Metin("koy_mahalle"),
                    P(cols[0]), P(cols[1]), P(cols[2]), P(cols[3]), P(cols[4]), P(cols[5]), P(cols[6]),
                    son.Length > 0 ? Tr.TarihBicim(son) : "—", app.Goster("ortak", "su_kesme_durumu", o["su_kesme_durumu"]), Tr.TelefonBicim(o.Metin("telefon")) }, cols));
            }
            // The overdue card adds buckets 2 to 5 and leaves out bucket 1, which is not yet due.
            // The late-fee card is labelled as not yet accrued, which is why it is kept apart from
            // the open balance.
            govde.Children.Add(DengeliIzgara(new UIElement[] { Istatistik("Toplam açık borç", P(satirlar.Sum(s => s.deger[0])), "cuzdan", "mavi", $"{satirlar.Count} ortak"),
                Istatistik("Vadesi gelmemiş", P(satirlar.Sum(s => s.deger[1])), "takvim", "gri"),
                Istatistik("Vadesi geçmiş", P(satirlar.Sum(s => s.deger[2] + s.deger[3] + s.deger[4] + s.deger[5])), "saat", "kirmizi", $"180+ gün: {P(satirlar.Sum(s => s.deger[5]))}"),
                Istatistik("Birikmiş gecikme", P(satirlar.Sum(s => s.deger[6])), "yuzde", "sari", "Henüz tahakkuk edilmemiş") }, 4, 16, 220));
            // Köy toplamları + tüm ortaklar tablosu
            var tabloSatirlari = new List<object[]>();
            // Blank villages are grouped under a placeholder key, so all partners without a
            // village share one subtotal.
            foreach (var g in satirlar.GroupBy(s => s.koy.Length > 0 ? s.koy : "(Köy belirtilmemiş)"))
            {
                // The group's partner rows come first, followed by a bold subtotal row. All 7
                // columns are summed from the raw decimals.
                tabloSatirlari.AddRange(g.Select(s => s.satir));
                var top = new decimal[7];
                foreach (var x in g) for (int i = 0; i < 7; i++) top[i] += x.deger[i];
                tabloSatirlari.Add(new object[] { Kalin(g.Key + " toplamı"), "", Kalin(P(top[0])), P(top[1]), P(top[2]), P(top[3]), P(top[4]), P(top[5]), P(top[6]), "", "", "" });
            }
            // The footer grand total is computed from satirlar and not from tabloSatirlari. This
            // keeps the subtotal rows from being counted twice. A ":sag" suffix on a header marks
            // a right-aligned column.
            govde.Children.Add(TabloKarti(app, "Ortak borç yaşlandırma", "borc-yaslandirma",
                new[] { "Ortak", "Köy", "Açık borç:sag", "Vadesi gelmemiş:sag", "0–30 gün:sag", "31–90 gün:sag", "91–180 gün:sag", "180+ gün:sag", "Gecikme:sag", "Son tahsilat", "Su kesme", "Telefon" }, tabloSatirlari,
                new object[] { "Genel toplam", "", P(satirlar.Sum(s => s.deger[0])), P(satirlar.Sum(s => s.deger[1])), P(satirlar.Sum(s => s.deger[2])),
                    P(satirlar.Sum(s => s.deger[3])), P(satirlar.Sum(s => s.deger[4])), P(satirlar.Sum(s => s.deger[5])), P(satirlar.Sum(s => s.deger[6])), "", "", "" },
                Tr.TarihUzun(bugun, false) + " itibarıyla"));
            return govde;
        }

        /// <summary>Tahakkuk ve tahsilat (türe, köye ve kaynağa göre; önceki sezonla kıyaslı).</summary>
        public static object TahakkukTahsilat(Uygulama app, SayfaBaglami b)
        {
            // Money permission is checked before the season picker is drawn, so users without it
            // get only the warning.
            if (!Snp.ParaGorur(app)) return Yetkisiz();
            var govde = Dikey(16);
            // SezonSecici has already added either the picker or an empty-state message to govde.
            // A null season therefore returns that panel as it is.
            var s = SezonSecici(app, b, govde);
            if (s is null) return govde;
            // The previous season can be null, and then every comparison cell below shows a dash.
            var once = Snp.OncekiSezon(app, s);
            // Installment amounts and paid amounts are summed per accrual type, counting only
            // finalized accruals of the given season. GROUP BY makes each type appear once, so
            // ToDictionary gets unique keys.
            Dictionary<string, (decimal tahakkuk, decimal tahsilat)> Liste(long sezonId) => app.Db.Satirlar(
                "SELECT h.`tur`, SUM(t.`tutar`) AS tt, SUM(t.`odenen`) AS oo FROM `taksit` t JOIN `tahakkuk` h ON h.`id` = t.`tahakkuk_id` WHERE h.`sezon_id` = ? AND h.`durum` = 'kesinlesti' GROUP BY h.`tur`", sezonId)
                .ToDictionary(r => r.Metin("tur"), r => (r.Ondalik("tt"), r.Ondalik("oo")));
            var turler = Liste(s.Id);
            // When there is no previous season, an empty dictionary is used, so the lookups below
            // simply miss and the cells show a dash.
            var oncekiler = once is null ? new() : Liste(once.Id);
            // Rows are sorted by accrual, largest first. A rate is shown only when the accrual is
            // positive, to avoid dividing by zero. For example, an accrual of 1000 with 750
            // collected gives 75.
            var satirlar = turler.OrderByDescending(x => x.Value.tahakkuk).Select(x => new object[] { Snp.TurAdi(x.Key), P(x.Value.tahakkuk), P(x.Value.tahsilat), P(x.Value.tahakkuk - x.Value.tahsilat),
                x.Value.tahakkuk > 0 ? Snp.Yuzde(x.Value.tahsilat / x.Value.tahakkuk * 100m) : "—",
                oncekiler.TryGetValue(x.Key, out var o) ? P(o.tahakkuk) : "—", oncekiler.TryGetValue(x.Key, out var o2) && o2.tahakkuk > 0 ? Snp.Yuzde(o2.tahsilat / o2.tahakkuk * 100m) : "—" }).ToList();
            // The totals cover every type of the selected season. They feed both the stat cards
            // and the table footer.
            decimal toplam = turler.Values.Sum(v => v.tahakkuk), tahsil = turler.Values.Sum(v => v.tahsilat);
            // The previous-season subtitle divides the summed collections by the summed accruals,
            // not the average of the per-type rates. It is hidden when the previous total accrual
            // is zero or less.
            govde.Children.Add(DengeliIzgara(new UIElement[] { Istatistik("Tahakkuk", P(toplam), "hesap", "mor", s.Metin("sezon_kodu")),
                Istatistik("Tahsilat", P(tahsil), "cuzdan", "yesil"), Istatistik("Kalan", P(toplam - tahsil), "saat", "turuncu"),
                Istatistik("Tahsilat oranı", toplam > 0 ? Snp.Yuzde(tahsil / toplam * 100m) : "—", "yuzde", "mavi",
                    once is null || oncekiler.Values.Sum(v => v.tahakkuk) <= 0 ? null : $"{once.Metin("sezon_kodu")}: {Snp.Yuzde(oncekiler.Values.Sum(v => v.tahsilat) / oncekiler.Values.Sum(v => v.tahakkuk) * 100m)}") }, 4, 16, 220));
            // The chart uses the same descending order as the table, so the bars line up with the
            // table rows.
            govde.Children.Add(Kart(CubukGrafik(turler.OrderByDescending(x => x.Value.tahakkuk).Select(x => (Snp.TurAdi(x.Key), (double)x.Value.tahsilat)), "para", 160, "yesil"), "Türe göre tahsilat"));
            govde.Children.Add(TabloKarti(app, "Tür bazında", "tahakkuk-tahsilat",
                new[] { "Tür", "Tahakkuk:sag", "Tahsilat:sag", "Kalan:sag", "Oran:sag", $"{once?.Metin("sezon_kodu") ?? "Önceki"} tahakkuk:sag", "Önceki oran:sag" }, satirlar,
                new object[] { "Toplam", P(toplam), P(tahsil), P(toplam - tahsil), toplam > 0 ? Snp.Yuzde(tahsil / toplam * 100m) : "—", "", "" }));
            // Köy ve kaynak kırılımı (kesinleşmiş tahakkuk kalemleri üzerinden)
            var koyKirilim = app.Db.Satirlar("SELECT COALESCE(o.`koy_mahalle`,'') AS koy, SUM(t.`tutar`) AS tt, SUM(t.`odenen`) AS oo FROM `taksit` t JOIN `tahakkuk` h ON h.`id` = t.`tahakkuk_id` JOIN `ortak` o ON o.`id` = h.`ortak_id` WHERE h.`sezon_id` = ? AND h.`durum` = 'kesinlesti' GROUP BY koy ORDER BY tt DESC", s.Id)
                .Select(r => new object[] { r.Metin("koy").Length > 0 ? r.Metin("koy") : "(Belirtilmemiş)", P(r.Ondalik("tt")), P(r.Ondalik("oo")), r.Ondalik("tt") > 0 ? Snp.Yuzde(r.Ondalik("oo") / r.Ondalik("tt") * 100m) : "—" }).ToList();
            // Inner joins to parcel and source leave out accrual items without a parcel or a
            // matching source. This total can therefore be lower than the overall accrual, which
            // the card title points out.
            var kaynakKirilim = app.Db.Satirlar("SELECT k.`kaynak_kodu` AS kod, SUM(tk.`tutar`) AS tt FROM `tahakkuk_kalem` tk JOIN `tahakkuk` h ON h.`id` = tk.`tahakkuk_id` JOIN `parsel` p ON p.`id` = tk.`parsel_id` JOIN `su_kaynagi` k ON k.`id` = p.`su_kaynagi_id` WHERE h.`sezon_id` = ? AND h.`durum` = 'kesinlesti' GROUP BY kod ORDER BY tt DESC", s.Id)
                .Select(r => new object[] { r.Metin("kod"), P(r.Ondalik("tt")) }).ToList();
            // Izgara lays out the village and source tables side by side in two columns.
            govde.Children.Add(Izgara(new UIElement[] { TabloKarti(app, "Köy kırılımı", "tahakkuk-koy", new[] { "Köy", "Tahakkuk:sag", "Tahsilat:sag", "Oran:sag" }, koyKirilim),
                TabloKarti(app, "Kaynak kırılımı (parselli kalemler)", "tahakkuk-kaynak", new[] { "Kaynak", "Tahakkuk:sag" }, kaynakKirilim) }, 2, 16, 360));
            return govde;
        }

        /// <summary>Gelir-gider (sezon ve sezon karşılaştırmalı).</summary>
        public static object GelirGider(Uygulama app, SayfaBaglami b)
        {
            if (!Snp.ParaGorur(app)) return Yetkisiz();
            var govde = Dikey(16);
            // The hint explains that expenses and collections are filtered by the season's dates,
            // while accruals are filtered by season id.
            var s = SezonSecici(app, b, govde, "Giderler ve tahsilatlar sezon tarih aralığına göre; tahakkuklar sezona göre.");
            if (s is null) return govde;
            (decimal gider, decimal tahakkuk, decimal tahsilat) Hesap(Kayit sezon)
            {
                // Expenses include VAT, with a null VAT counted as zero. Collections skip
                // cancelled rows. Both use the half-open date range >= bas and < bit, while
                // accruals count only the finalized accruals of the season.
                var (bas, bit) = SezonAraligi(sezon);
                return (app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar` + COALESCE(`kdv`,0)),0) FROM `gider` WHERE `tarih` >= ? AND `tarih` < ?", bas, bit),
                    app.Db.DegerOndalik("SELECT COALESCE(SUM(`toplam`),0) FROM `tahakkuk` WHERE `sezon_id` = ? AND `durum` = 'kesinlesti'", sezon.Id),
                    app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `iptal` = 0 AND `tarih` >= ? AND `tarih` < ?", bas, bit));
            }
            var cari = Hesap(s);
            var once = Snp.OncekiSezon(app, s);
            // When there is no previous season, the tuple stays null and Hesap is not run a second
            // time.
            var onceki = once is null ? ((decimal gider, decimal tahakkuk, decimal tahsilat)?)null : Hesap(once);
            // The net card subtracts expenses from accruals and turns red when the result is
            // negative. Its subtitle shows the cash view, which is collections minus expenses.
            govde.Children.Add(DengeliIzgara(new UIElement[] { Istatistik("Tahakkuk geliri", P(cari.tahakkuk), "hesap", "mor", onceki is null ? null : $"{once!.Metin("sezon_kodu")}: {P(onceki.Value.tahakkuk)}"),
                Istatistik("Tahsilat", P(cari.tahsilat), "cuzdan", "yesil", onceki is null ? null : $"{once!.Metin("sezon_kodu")}: {P(onceki.Value.tahsilat)}"),
                Istatistik("Gider", P(cari.gider), "alet", "turuncu", onceki is null ? null : $"{once!.Metin("sezon_kodu")}: {P(onceki.Value.gider)}"),
                Istatistik("Net (tahakkuk − gider)", P(cari.tahakkuk - cari.gider), "para", cari.tahakkuk - cari.gider >= 0 ? "yesil" : "kirmizi", $"Nakit: {P(cari.tahsilat - cari.gider)}") }, 4, 16, 220));
            // The same date range as Hesap is used, so the expense tables below add up to the same
            // period.
            var (dBas, dBit) = SezonAraligi(s);
            // Amount and VAT are summed separately per category. The largest categories come
            // first.
            var giderSatirlari = app.Db.Satirlar("SELECT `kategori`, COUNT(*) AS n, SUM(`tutar`) AS t, SUM(COALESCE(`kdv`,0)) AS k FROM `gider` WHERE `tarih` >= ? AND `tarih` < ? GROUP BY `kategori` ORDER BY t DESC", dBas, dBit);
            govde.Children.Add(Izgara(new UIElement[] { TabloKarti(app, "Giderler (kategori)", "gider-kategori", new[] { "Kategori", "Adet:sag", "Tutar:sag", "KDV:sag" },
                    giderSatirlari.Select(r => new object[] { app.Goster("gider", "kategori", r["kategori"]), r.Tam("n").ToString(Snp.Inv), P(r.Ondalik("t")), P(r.Ondalik("k")) }).ToList(),
                    new object[] { "Toplam", giderSatirlari.Sum(r => r.Tam("n")).ToString(Snp.Inv), P(giderSatirlari.Sum(r => r.Ondalik("t"))), P(giderSatirlari.Sum(r => r.Ondalik("k"))) }),
                TabloKarti(app, "Giderler (kaynak)", "gider-kaynak", new[] { "Kaynak", "Tutar:sag" },
                    app.Db.Satirlar("SELECT COALESCE(k.`kaynak_kodu`, '(Genel)') AS kod, SUM(g.`tutar` + COALESCE(g.`kdv`,0)) AS t FROM `gider` g LEFT JOIN `su_kaynagi` k ON k.`id` = g.`su_kaynagi_id` WHERE g.`tarih` >= ? AND g.`tarih` < ? GROUP BY kod ORDER BY t DESC", dBas, dBit)
                        .Select(r => new object[] { r.Metin("kod"), P(r.Ondalik("t")) }).ToList()) }, 2, 16, 360));
            // The filter is the same as in Hesap's accrual query. The per-type rows therefore add
            // up to cari.tahakkuk, which the footer uses.
            var turGelir = app.Db.Satirlar("SELECT `tur`, SUM(`toplam`) AS t FROM `tahakkuk` WHERE `sezon_id` = ? AND `durum` = 'kesinlesti' GROUP BY `tur` ORDER BY t DESC", s.Id);
            govde.Children.Add(TabloKarti(app, "Gelirler (tahakkuk türü)", "gelir-tur", new[] { "Tür", "Tahakkuk:sag" },
                turGelir.Select(r => new object[] { Snp.TurAdi(r["tur"]), P(r.Ondalik("t")) }).ToList(),
                new object[] { "Toplam", P(cari.tahakkuk) }, "Genel kurula sunulacak özet tablo"));
            return govde;
        }

        /// <summary>Tahsilat günlüğü (tahsil eden ve ödeme şekli kırılımlı).</summary>
        public static object TahsilatGunlugu(Uygulama app, SayfaBaglami b)
        {
            if (!Snp.ParaGorur(app)) return Yetkisiz();
            var govde = Dikey(16);
            // The default start is the first day of the current month. On day 17, for example,
            // AddDays(1 - 17) moves back 16 days to day 1. The default end is today.
            var bas = Cevir.Tarih(b.Al("bas")) ?? Saat.Bugun.AddDays(1 - Saat.Bugun.Day);
            var bit = Cevir.Tarih(b.Al("bit")) ?? Saat.Bugun;
            var basG = Tarih(null, bas); basG.Width = 150;
            var bitG = Tarih(null, bit); bitG.Width = 150;
            // The button writes both dates as invariant yyyy-MM-dd page parameters and refreshes
            // the page. If a picker is empty, it falls back to the date currently shown.
            govde.Children.Add(Kart(SnpArayuz.Satir(new UIElement[] { Yazi("Dönem"), basG, bitG, Buton("Göster", "ikincil", "filtre", () =>
                ArayuzUzantilari.Parametre(ArayuzUzantilari.Parametre(b, "bas", basG.Deger.GetValueOrDefault(bas).ToString("yyyy-MM-dd", Snp.Inv)), "bit", bitG.Deger.GetValueOrDefault(bit).ToString("yyyy-MM-dd", Snp.Inv)).Yenile()) })));
            // Both ends are inclusive here, unlike the half-open season ranges. Results are
            // ordered by date, and this order carries over to the daily table.
            var tahsilatlar = app.Listele("tahsilat", new Kosul { ["tarih >="] = Snp.TarihMetni(bas), ["tarih <="] = Snp.TarihMetni(bit) }, "tarih ASC");
            // Cancelled receipts are left out of every sum but stay in tahsilatlar, where they are
            // counted and listed separately.
            var gecerli = tahsilatlar.Where(t => !t.Bool("iptal")).ToList();
            // The stat cards call Sekil before its declaration. This works because it is a local
            // function and gecerli is already assigned.
            govde.Children.Add(DengeliIzgara(new UIElement[] { Istatistik("Toplam tahsilat", P(gecerli.Sum(t => t.Ondalik("tutar"))), "cuzdan", "yesil", $"{gecerli.Count} makbuz"),
                Istatistik("Nakit", P(Sekil(["nakit"])), "para", "mavi"), Istatistik("Banka (havale, POS)", P(Sekil(["havale_eft", "pos"])), "gelen", "mor"),
                Istatistik("Kontör yükleme", P(Sekil(["kart_kontor_yukleme"])), "kart", "turkuaz", $"{tahsilatlar.Count(t => t.Bool("iptal"))} iptal") }, 4, 16, 220));
            // This sums valid receipts whose payment method is in the given set. The bank card
            // passes two methods, so it adds transfers and POS together.
            decimal Sekil(string[] sekil) => gecerli.Where(t => sekil.Contains(t.Metin("odeme_sekli"))).Sum(t => t.Ondalik("tutar"));
            var gunluk = new List<object[]>();
            // Rows are grouped first by date string and then by collector and payment method. Date
            // groups appear in ascending order because GroupBy keeps the order of the sorted list.
            foreach (var g in gecerli.GroupBy(t => t.Metin("tarih")))
                foreach (var kisi in g.GroupBy(t => (t.Tam("tahsil_eden"), t.Metin("odeme_sekli"))))
                    gunluk.Add(new object[] { Tr.TarihBicim(g.Key), app.KullaniciAdi(kisi.Key.Item1), app.Goster("tahsilat", "odeme_sekli", kisi.Key.Item2), kisi.Count().ToString(Snp.Inv), P(kisi.Sum(t => t.Ondalik("tutar"))) });
            // The footer counts and sums all valid receipts. This matches the sum of the grouped
            // rows.
            govde.Children.Add(TabloKarti(app, "Gün, tahsil eden ve ödeme şekli", "tahsilat-gunlugu", new[] { "Gün", "Tahsil eden", "Şekil", "Makbuz:sag", "Tutar:sag" }, gunluk,
                new object[] { "Toplam", "", "", gecerli.Count.ToString(Snp.Inv), P(gecerli.Sum(t => t.Ondalik("tutar"))) }));
            // Each cancelled receipt is listed with its reason. The card is added only when at
            // least one exists.
            var iptaller = tahsilatlar.Where(t => t.Bool("iptal")).Select(t => new object[] {
                t.Metin("makbuz_no"), Tr.TarihBicim(t.Metin("tarih")), app.GorunumAdi("ortak", t.Tam("ortak_id")), P(t.Ondalik("tutar")), t.Metin("iptal_nedeni") }).ToList();
            if (iptaller.Count > 0)
                govde.Children.Add(TabloKarti(app, "İptal edilen makbuzlar", "tahsilat-iptal", new[] { "Makbuz", "Tarih", "Ortak", "Tutar:sag", "Gerekçe" }, iptaller));
            // Top-up loads are taken from valid receipts only. The quantity is shown with its unit
            // label.
            var kontorlar = gecerli.Where(t => t.Metin("odeme_sekli") == "kart_kontor_yukleme").Select(t => new object[] {
                t.Metin("makbuz_no"), Tr.TarihBicim(t.Metin("tarih")), app.GorunumAdi("ortak", t.Tam("ortak_id")), Tr.SayiKisa(t.Ondalik("kontor_miktari"), 1) + " " + app.Goster("tahsilat", "kontor_birimi", t["kontor_birimi"]), P(t.Ondalik("tutar")) }).ToList();
            if (kontorlar.Count > 0)
                govde.Children.Add(TabloKarti(app, "Kontör yüklemeleri", "kontor", new[] { "Makbuz", "Tarih", "Ortak", "Kontör", "Tutar:sag" }, kontorlar));
            return govde;
        }

        /// <summary>Tutanak ve yaptırım (tutanak türü, ceza tutarları, plandan çıkarılan ortaklar).</summary>
        public static object TutanakYaptirim(Uygulama app, SayfaBaglami b)
        {
            // There is no permission check here. Money cells are replaced with a dash when the
            // user lacks the money permission.
            var govde = Dikey(16);
            // Only the 200 most recent records are loaded. The counts and sums below cover only
            // these rows, while the partner counts from app.Say cover all partners.
            var tutanaklar = app.Listele("tutanak", null, "tarih_saat DESC", 200);
            var para = Snp.ParaGorur(app);
            // "Karar bekliyor" counts open records and records on the board agenda. The fine total
            // leaves out cancelled records.
            govde.Children.Add(DengeliIzgara(new UIElement[] { Istatistik("Tutanak", tutanaklar.Count.ToString(Snp.Inv), "kalkan", "mavi", tutanaklar.Count(t => t.Metin("durum") is "acik" or "yk_gundeminde").ToString() + " karar bekliyor"),
                Istatistik("Ceza tutarı", para ? P(tutanaklar.Where(t => t.Metin("durum") != "iptal").Sum(t => t.Ondalik("ceza_tutari"))) : "—", "para", "kirmizi"),
                Istatistik("Tahakkuka aktarılan", tutanaklar.Count(t => t.Metin("durum") == "tahakkuka_aktarildi").ToString(Snp.Inv), "onay", "yesil"),
                Istatistik("Su nöbetinden çıkarılan", app.Say("ortak", new Kosul { ["su_kesme_durumu"] = "plandan_cikarildi" }).ToString(Snp.Inv), "uyari", "turuncu", app.Say("ortak", new Kosul { ["su_kesme_durumu"] = "istisna_onayli" }) + " istisna") }, 4, 16, 220));
            // Records are grouped by type. Each group gets a count, a fine total without cancelled
            // records, and the number of records transferred to accrual.
            var turler = tutanaklar.GroupBy(t => t.Metin("tur")).Select(g => new object[] { app.Goster("tutanak", "tur", g.Key), g.Count().ToString(Snp.Inv),
                para ? P(g.Where(t => t.Metin("durum") != "iptal").Sum(t => t.Ondalik("ceza_tutari"))) : "—", g.Count(t => t.Metin("durum") == "tahakkuka_aktarildi").ToString(Snp.Inv) }).ToList();
            govde.Children.Add(TabloKarti(app, "Tür bazında", "tutanak-tur", new[] { "Tür", "Adet:sag", "Ceza:sag", "Tahakkuka aktarılan:sag" }, turler));
            // The table rows are built from tutanaklar in the same order, so the clicked index
            // picks the matching record to open.
            govde.Children.Add(TabloKarti(app, "Tutanaklar", "tutanaklar",
                new[] { "No", "Tarih", "Tür", "Ortak", "Kaynak", "Ceza:sag", "YK karar", "Durum" },
                tutanaklar.Select(t => new object[] { t.Metin("tutanak_no"), Tr.TarihBicim(t.Metin("tarih_saat")), app.Goster("tutanak", "tur", t["tur"]),
                    app.GorunumAdi("ortak", t.Tam("ortak_id")), t.Bos("su_kaynagi_id") ? "" : app.GorunumAdi("su_kaynagi", t.Tam("su_kaynagi_id")),
                    para ? P(t.Ondalik("ceza_tutari")) : "—", t.Metin("yk_karar_no"), app.Goster("tutanak", "durum", t["durum"]) }).ToList(),
                tikla: i => Gezgin.Ac("tutanak", tutanaklar[i].Id)));
            // Partners in any of the three listed water-cut statuses are loaded, sorted by name.
            var yaptirim = app.Listele("ortak", new Kosul { ["su_kesme_durumu"] = new[] { "plandan_cikarildi", "istisna_onayli", "uyari" } }, "ad_soyad_unvan ASC");
            // The overdue amount is fetched for each partner. The reason and decision number are
            // filled in only for approved exceptions.
            govde.Children.Add(TabloKarti(app, "Plandan çıkarılan ve istisna verilen ortaklar", "yaptirim", new[] { "Ortak", "Durum", "Vadesi geçmiş:sag", "Gerekçe / karar" },
                yaptirim.Select(o => new object[] { o.Metin("ortak_no") + " " + o.Metin("ad_soyad_unvan"), app.Goster("ortak", "su_kesme_durumu", o["su_kesme_durumu"]),
                    para ? P(Snp.VadesiGecmis(app, o.Id)) : "—", o.Metin("su_kesme_durumu") == "istisna_onayli" ? $"{o.Metin("istisna_gerekcesi")} · {o.Metin("istisna_karar_no")}" : "" }).ToList()));
            return govde;
        }

        /// <summary>Ürün deseni (ürün × köy × kaynak; DSİ ürün deseni bildirimi).</summary>
        public static object UrunDeseni(Uygulama app, SayfaBaglami b)
        {
            // There is no money permission check, because this report shows areas rather than
            // amounts.
            var govde = Dikey(16);
            var s = SezonSecici(app, b, govde, "Sulama oranı = sulanan (beyan) alan / sulanabilir alan × 100");
            if (s is null) return govde;
            // Declared, recorded and charged areas are summed per product, village and source for
            // the season. Inner joins leave out items whose parcel has no matching source.
            // Partners are counted distinctly within each group, so a partner appearing in several
            // groups is counted in each of them.
            var veri = app.Db.Satirlar("SELECT u.`urun_adi`, u.`urun_grubu`, u.`ikinci_urun_mu`, COALESCE(p.`mahalle_koy`,'') AS koy, k.`kaynak_kodu`, SUM(bk.`ekili_dekar`) AS ekili, SUM(COALESCE(bk.`tespit_dekar`,0)) AS tespit, SUM(bk.`ucretlenen_dekar`) AS ucret, COUNT(DISTINCT b.`ortak_id`) AS ortak FROM `urun_beyan_kalem` bk JOIN `urun_beyan` b ON b.`id` = bk.`urun_beyan_id` JOIN `urun_tarife` u ON u.`id` = bk.`urun_id` JOIN `parsel` p ON p.`id` = bk.`parsel_id` JOIN `su_kaynagi` k ON k.`id` = p.`su_kaynagi_id` WHERE b.`sezon_id` = ? GROUP BY u.`urun_adi`, koy, k.`kaynak_kodu` ORDER BY u.`urun_adi`, koy", s.Id);
            // The irrigable area covers all active parcels and is not filtered by season or by
            // declaration.
            decimal sulanabilir = app.Db.DegerOndalik("SELECT COALESCE(SUM(`sulanabilir_alan_dekar`),0) FROM `parsel` WHERE `aktif` = 1");
            // Charged area is split into main crop and second crop. The irrigation ratio uses only
            // the main-crop area. For example, 1500 da of main crop over 2000 da of irrigable area
            // gives 75.0.
            decimal toplamAlan = veri.Where(r => r.Tam("ikinci_urun_mu") == 0).Sum(r => r.Ondalik("ucret")), ikinci = veri.Where(r => r.Tam("ikinci_urun_mu") == 1).Sum(r => r.Ondalik("ucret"));
            govde.Children.Add(DengeliIzgara(new UIElement[] { Istatistik("Sulanabilir alan", Snp.Da(sulanabilir), "harita", "mavi"),
                Istatistik("Sulanan (ana ürün)", Snp.Da(toplamAlan), "bugday", "yesil"), Istatistik("İkinci ürün", Snp.Da(ikinci), "yaprak", "turkuaz"),
                Istatistik("Sulama oranı", sulanabilir > 0 ? Snp.Yuzde(toplamAlan / sulanabilir * 100m, 1) : "—", "yuzde", "mor") }, 4, 16, 220));
            // The chart adds each product's charged area across all villages and sources, largest
            // first.
            var grafik = veri.GroupBy(r => r.Metin("urun_adi")).Select(g => (g.Key, (double)g.Sum(r => r.Ondalik("ucret")))).OrderByDescending(x => x.Item2).ToList();
            govde.Children.Add(Kart(CubukGrafik(grafik, "sayi", 170, "yesil"), "Ürün deseni (ücretlenen dekar)"));
            // Each row's ratio is that row's charged area over the total irrigable area, with two
            // decimals. The footer area adds main and second crop, but its ratio uses the main
            // crop only. The partner column has no total, because distinct counts per group cannot
            // be added.
            govde.Children.Add(TabloKarti(app, "Ürün × köy × kaynak", "urun-deseni-" + s.Metin("sezon_kodu"), new[] { "Ürün", "Grup", "İkinci ürün", "Köy", "Kaynak", "Ortak:sag", "Beyan (da):sag", "Tespit (da):sag", "Ücretlenen (da):sag", "Sulama oranı:sag" },
                veri.Select(r => new object[] { r.Metin("urun_adi"), app.Goster("urun_tarife", "urun_grubu", r["urun_grubu"]), r.Tam("ikinci_urun_mu") == 1 ? "Evet" : "", r.Metin("koy"), r.Metin("kaynak_kodu"), r.Tam("ortak").ToString(Snp.Inv), Tr.SayiBicim(r.Ondalik("ekili"), 1), Tr.SayiBicim(r.Ondalik("tespit"), 1), Tr.SayiBicim(r.Ondalik("ucret"), 1),
                    sulanabilir > 0 ? Snp.Yuzde(r.Ondalik("ucret") / sulanabilir * 100m, 2) : "" }).ToList(),
                new object[] { "Toplam", "", "", "", "", "", Tr.SayiBicim(veri.Sum(r => r.Ondalik("ekili")), 1), Tr.SayiBicim(veri.Sum(r => r.Ondalik("tespit")), 1), Tr.SayiBicim(toplamAlan + ikinci, 1), sulanabilir > 0 ? Snp.Yuzde(toplamAlan / sulanabilir * 100m) : "" }, "DSİ ürün deseni bildirimi için Excel'e aktarın (biçim DSİ bölge müdürlüğüyle doğrulanmalı)."));
            return govde;
        }

        /// <summary>Elektrik faturaları ve paylaştırma dökümü.</summary>
        public static object ElektrikDokumu(Uygulama app, SayfaBaglami b)
        {
            if (!Snp.ParaGorur(app)) return Yetkisiz();
            var govde = Dikey(16);
            // Up to 40 non-cancelled invoices are loaded, those with the latest period end first.
            var faturalar = app.Listele("elektrik_fatura", new Kosul { ["paylastirma_durumu !="] = "iptal" }, "donem_bitis DESC", 40);
            // With no invoices, only an empty-state element is returned and no picker is shown.
            if (faturalar.Count == 0)
                return Bos("Elektrik faturası yok.", "simsek");
            // A missing or non-numeric "fatura" parameter becomes 0, which matches no invoice and
            // so triggers the fallbacks.
            long fid = Cevir.SayisalMi(b.Al("fatura") ?? "") ? Cevir.Tam(b.Al("fatura")) : 0;
            // The requested invoice is used first. Otherwise the newest distributed invoice is
            // used, and failing that the newest invoice of any status.
            var secili = faturalar.FirstOrDefault(f => f.Id == fid) ?? faturalar.FirstOrDefault(f => f.Metin("paylastirma_durumu") == "paylastirildi") ?? faturalar[0];
            var secim = Secim(null, faturalar.Select(f => new SecimOgesi(f.Id.ToString(Snp.Inv), f.Metin("fatura_no") + " · " + app.GorunumAdi("su_kaynagi", f.Tam("su_kaynagi_id")) + " · " + Tr.TarihBicim(f.Metin("donem_bitis")))), secili.Id.ToString(Snp.Inv));
            secim.Width = 380;
            // Changing the picker stores the invoice id as a page parameter and rebuilds the page.
            secim.Degisti += (_, _) => ArayuzUzantilari.Parametre(b, "fatura", secim.SeciliDeger).Yenile();
            govde.Children.Add(Kart(SnpArayuz.Satir(new UIElement[] { Yazi("Fatura"), secim })));
            // Clicking a table row selects that invoice through the same parameter as the picker.
            govde.Children.Add(TabloKarti(app, "Faturalar", "elektrik-faturalari",
                new[] { "Fatura", "Kaynak", "Dönem", "kWh:sag", "Tutar:sag", "Ek bedel:sag", "Kayıp:sag", "kWh/m³:sag", "Paylaştırma" },
                faturalar.Select(f => new object[] { f.Metin("fatura_no"), app.GorunumAdi("su_kaynagi", f.Tam("su_kaynagi_id")), Tr.TarihBicim(f.Metin("donem_baslangic")) + "–" + Tr.TarihBicim(f.Metin("donem_bitis")),
                    Tr.SayiBicim(f.Ondalik("kwh_toplam"), 0), P(f.Ondalik("toplam_tutar")), Snp.Yuzde(f.Ondalik("ek_bedel_orani"), 2), Snp.Yuzde(f.Ondalik("kayip_orani"), 1), Tr.SayiBicim(f.Ondalik("gercek_kwh_m3"), 3), app.Goster("elektrik_fatura", "paylastirma_durumu", f["paylastirma_durumu"]) }).ToList(), tikla: i => ArayuzUzantilari.Parametre(b, "fatura", faturalar[i].Id).Yenile()));
            // Only the breakdown is inside the try, so the invoice picker and list still appear
            // when the distribution cannot be computed. Only Hata exceptions are caught.
            try
            {
                // Snp.PaylastirmaHesapla returns the per-partner shares of the selected invoice,
                // together with the totals and ratios used in the caption.
                var pay = Snp.PaylastirmaHesapla(app, secili.Id);
                govde.Children.Add(TabloKarti(app, "Ortak bazında döküm · " + secili.Metin("fatura_no"), "paylastirma-" + secili.Metin("fatura_no"),
                    new[] { "Ortak", "Köy", "Gündüz:sag", "Puant:sag", "Gece:sag", "m³:sag", "Pay:sag", "Yönetim:sag", "Toplam:sag" },
                    pay.Paylar.Select(p => new object[] { p.Ad, p.Koy, Snp.Saatlik(p.Gunduz), Snp.Saatlik(p.Puant), Snp.Saatlik(p.Gece), Snp.M3(p.M3), P(p.Pay), P(p.YonetimPayi), P(p.Toplam) }).ToList(),
                    new object[] { "Toplam", "", Snp.Saatlik(pay.Paylar.Sum(p => p.Gunduz)), Snp.Saatlik(pay.Paylar.Sum(p => p.Puant)), Snp.Saatlik(pay.Paylar.Sum(p => p.Gece)),
                        Snp.M3(pay.ToplamM3), P(pay.PayToplami), P(pay.Paylar.Sum(p => p.YonetimPayi)), P(pay.Paylar.Sum(p => p.Toplam)) },
                    "Anahtar: " + Snp.Etiket(Snp.AnahtarAdlari, pay.Anahtar) + " · ek bedel " + Snp.Yuzde(pay.EkBedelOrani * 100, 2) + " · kayıp " + Snp.Yuzde(pay.KayipOrani * 100, 1)));
            }
            catch (Hata h)
            {
                govde.Children.Add(Uyari(h.Message));
            }
            return govde;
        }

        /// <summary>Kaynak enerji (kWh/m³, T.L/m³, T.L/da, gerçek kWh/m³ − verim izleme).</summary>
        public static object KaynakEnerji(Uygulama app, SayfaBaglami b)
        {
            var govde = Dikey(16);
            // Only months of the current calendar year are reported.
            var yil = Saat.Bugun.Year;
            var kaynaklar = app.Listele("su_kaynagi", null, "kaynak_kodu ASC");
            var uyarilar = new List<UIElement>();
            var satirlar = new List<object[]>();
            foreach (var k in kaynaklar)
            {
                // Each source's efficiency warning is collected and added above the table after
                // the loop.
                var v = Snp.Verim(app, k);
                if (v.Uyari) uyarilar.Add(Uyari(k.Metin("kaynak_kodu") + " " + k.Metin("ad") + ": " + v.Mesaj));
                // The per-decare cost divides by the active irrigable area of this source only.
                decimal sulanabilir = app.Db.DegerOndalik("SELECT COALESCE(SUM(`sulanabilir_alan_dekar`),0) FROM `parsel` WHERE `su_kaynagi_id` = ? AND `aktif` = 1", k.Id);
                // Each source runs three queries per month: irrigation records by start time,
                // invoices by period end, and outage hours from expenses.
                for (int ay = 1; ay <= 12; ay++)
                {
                    // The month is half-open, from its first day up to the first day of the next
                    // month. For December, AddMonths moves into the next year.
                    var bas = new DateTime(yil, ay, 1); var bit = bas.AddMonths(1);
                    var sulama = app.Db.Satir("SELECT COUNT(*) AS n, COALESCE(SUM(`sure_saat`),0) AS s, COALESCE(SUM(`gece_saat`),0) AS g, COALESCE(SUM(`m3`),0) AS m FROM `sulama_kaydi` WHERE `su_kaynagi_id` = ? AND `baslangic` >= ? AND `baslangic` < ?", k.Id, Snp.TarihMetni(bas), Snp.TarihMetni(bit));
                    var fatura = app.Db.Satir("SELECT COALESCE(SUM(`kwh_t1_gunduz` + `kwh_t2_puant` + `kwh_t3_gece`),0) AS kwh, COALESCE(SUM(`toplam_tutar`),0) AS tl FROM `elektrik_fatura` WHERE `su_kaynagi_id` = ? AND `donem_bitis` >= ? AND `donem_bitis` < ?", k.Id, Snp.TarihMetni(bas), Snp.TarihMetni(bit));
                    decimal kesinti = app.Db.DegerOndalik("SELECT COALESCE(SUM(`kesinti_saat`),0) FROM `gider` WHERE `su_kaynagi_id` = ? AND `tarih` >= ? AND `tarih` < ?", k.Id, Snp.TarihMetni(bas), Snp.TarihMetni(bit));
                    // Satir may return null, in which case the values fall back to zero.
                    decimal sure = sulama?.Ondalik("s") ?? 0, m3 = sulama?.Ondalik("m") ?? 0, kwh = fatura?.Ondalik("kwh") ?? 0, tl = fatura?.Ondalik("tl") ?? 0;
                    // A month is kept only when it has irrigation hours, invoice kWh or outage
                    // hours. Cubic metres or cost alone do not keep a row.
                    if (sure == 0 && kwh == 0 && kesinti == 0) continue;
                    // Every ratio is guarded against a zero divisor. For example, 12000 kWh over
                    // 4000 m³ gives 3.000 kWh/m³. The night share is night hours over total hours
                    // times 100. sulama is non-null whenever sure > 0.
                    satirlar.Add(new object[] { k.Metin("kaynak_kodu"), Snp.Aylar[ay - 1], Tr.SayiBicim(kwh, 0), Snp.M3(m3), Snp.Saatlik(sure),
                        m3 > 0 && tl > 0 ? Tr.SayiBicim(tl / m3, 2) : "—", sulanabilir > 0 && tl > 0 ? Tr.SayiBicim(tl / sulanabilir, 2) : "—",
                        m3 > 0 && kwh > 0 ? Tr.SayiBicim(kwh / m3, 3) : "—", Tr.SayiBicim(v.Teorik, 3), sure > 0 ? Snp.Yuzde(sulama!.Ondalik("g") / sure * 100, 0) : "—", kesinti > 0 ? Snp.Saatlik(kesinti) : "" });
                }
            }
            foreach (var u in uyarilar) govde.Children.Add(u);
            // The footer shows the warning threshold read from the sector setting, with 25 as the
            // default.
            govde.Children.Add(TabloKarti(app, "Kaynak × ay (" + yil + ")", "kaynak-enerji",
                new[] { "Kaynak", "Ay", "kWh:sag", "m³:sag", "Sulama:sag", "TL/m³:sag", "TL/da:sag", "Gerçek kWh/m³:sag", "Teorik kWh/m³:sag", "Gece:sag", "Arıza kesintisi:sag" }, satirlar,
                alt: "Teorik kWh/m³ = 0,002725 × (dinamik seviye + ek basma yüksekliği) / verim. Gerçek değer %" + Tr.SayiKisa(app.SektorAyarOndalik("verim_uyari_orani", 25), 0) + " üstündeyse pompa bakımı önerilir."));
            return govde;
        }

        /// <summary>Nöbet gerçekleşme (plan → fiili sulama).</summary>
        public static object NobetGerceklesme(Uygulama app, SayfaBaglami b)
        {
            var govde = Dikey(16);
            // Only the 30 plans with the latest start dates are reported. The overall planned and
            // actual totals are summed over these plans.
            var planlar = app.Listele("sulama_plani", null, "donem_baslangic DESC", 30);
            var satirlar = new List<object[]>();
            decimal planlanan = 0, gerceklesen = 0;
            foreach (var p in planlar)
            {
                var kalemler = app.Kalemler("sulama_plani", p.Id);
                // Planned hours count items that are planned, in progress or irrigated. Skipped,
                // postponed and held items are counted separately below.
                var plan = kalemler.Where(s => s.Metin("durum") is "planlandi" or "sulaniyor" or "sulandi").ToList();
                // Only irrigated items linked to an irrigation record contribute actual values.
                var sulandi = kalemler.Where(s => s.Metin("durum") == "sulandi" && !s.Bos("sulama_kaydi_id")).ToList();
                // One query runs per irrigated item. A missing record yields null, and null sums
                // count as zero.
                var fiili = sulandi.Select(s => app.Db.Satir("SELECT `sure_saat`, `m3`, `baslangic` FROM `sulama_kaydi` WHERE `id` = ?", s.Tam("sulama_kaydi_id"))).ToList();
                // fiili is built from sulandi in the same order, so Zip pairs each item with its
                // own record. The delay is actual start minus planned start, in minutes; for
                // example, 08:00 planned and 08:45 actual gives 45, and early starts are negative.
                // Gaps of two days (2880 minutes) or more are dropped. This also removes cases
                // where only one date failed to parse and fell back to MinValue.
                var gecikme = sulandi.Zip(fiili, (s, g) => g is not null ? ((Cevir.Tarih(g["baslangic"]) ?? DateTime.MinValue) - (Cevir.Tarih(s["plan_baslangic"]) ?? DateTime.MinValue)).TotalMinutes : (double?)null).Where(x => x.HasValue && Math.Abs(x.Value) < 2880).Select(x => x!.Value).ToList();
                // Actual hours come from the linked records, not from the plan items.
                decimal planSaat = plan.Sum(s => s.Ondalik("sure_saat")), fiiliSaat = fiili.Sum(g => g?.Ondalik("sure_saat") ?? 0);
                planlanan += planSaat; gerceklesen += fiiliSaat;
                var (bas, bit) = (p.Metin("donem_baslangic"), p.Metin("donem_bitis"));
                // Off-plan and unauthorized records are counted for the plan's source, using the
                // plan period's stored dates as a half-open range.
                var planDisi = app.Db.DegerTam("SELECT COUNT(*) FROM `sulama_kaydi` WHERE `su_kaynagi_id` = ? AND `baslangic` >= ? AND `baslangic` < ? AND `tur` = 'plan_disi'", p.Tam("su_kaynagi_id"), bas, bit);
                var kacak = app.Db.DegerTam("SELECT COUNT(*) FROM `sulama_kaydi` WHERE `su_kaynagi_id` = ? AND `baslangic` >= ? AND `baslangic` < ? AND `tur` = 'kacak'", p.Tam("su_kaynagi_id"), bas, bit);
                // The average delay is rounded to whole minutes, and a dash is shown when no delay
                // value is left.
                satirlar.Add(new object[] { p.Metin("plan_no"), app.GorunumAdi("su_kaynagi", p.Tam("su_kaynagi_id")), Tr.TarihBicim(bas) + "–" + Tr.TarihBicim(bit),
                    Snp.Saatlik(planSaat), Snp.Saatlik(fiiliSaat), Snp.M3(plan.Sum(s => s.Ondalik("hacim_m3"))), Snp.M3(fiili.Sum(g => g?.Ondalik("m3") ?? 0)),
                    kalemler.Count(s => s.Metin("durum") == "atlandi").ToString(Snp.Inv), kalemler.Count(s => s.Metin("durum") == "ertelendi").ToString(Snp.Inv), kalemler.Count(s => s.Metin("durum") == "borc_nedeniyle_bekletildi").ToString(Snp.Inv),
                    planDisi.ToString(Snp.Inv), kacak.ToString(Snp.Inv), gecikme.Count > 0 ? Math.Round(gecikme.Average()).ToString(Snp.Inv) + " dk" : "—" });
            }
            // The actual-hours card shows the percentage of planned hours. The unauthorized-record
            // card counts every such record, not only those in the 30 plans.
            govde.Children.Add(DengeliIzgara(new UIElement[] { Istatistik("Plan", planlar.Count.ToString(Snp.Inv), "takvim", "mavi"), Istatistik("Planlanan", Snp.Saatlik(planlanan), "saat", "mor"),
                Istatistik("Gerçekleşen", Snp.Saatlik(gerceklesen), "onay", "yesil", planlanan > 0 ? Snp.Yuzde(gerceklesen / planlanan * 100m, 0) : null),
                Istatistik("Kaçak kayıt", app.Say("sulama_kaydi", new Kosul { ["tur"] = "kacak" }).ToString(Snp.Inv), "kalkan", "kirmizi") }, 4, 16, 220));
            // The rows follow the planlar order, so a click opens the matching plan.
            govde.Children.Add(TabloKarti(app, "Plan bazında", "nobet-gerceklesme",
                new[] { "Plan", "Kaynak", "Dönem", "Planlanan:sag", "Gerçekleşen:sag", "Plan m³:sag", "Gerçek m³:sag", "Atlanan:sag", "Ertelenen:sag", "Bekletilen:sag", "Plan dışı:sag", "Kaçak:sag", "Ort. gecikme:sag" }, satirlar,
                tikla: i => Gezgin.Ac("sulama_plani", planlar[i].Id)));
            return govde;
        }

        /// <summary>DSİ tahsis tüketimi (aylık birikimli %80/%100, kaynak başına).</summary>
        public static object DsiTahsis(Uygulama app, SayfaBaglami b)
        {
            var govde = Dikey(16);
            int yil = Saat.Bugun.Year;
            var kaynaklar = app.Listele("su_kaynagi", null, "kaynak_kodu ASC");
            var satirlar = new List<object[]>();
            foreach (var k in kaynaklar)
            {
                // The usage ratio is read from the source record as stored. Thresholds: 100 or
                // more is red, 80 or more is yellow, anything lower is normal.
                decimal oran = k.Ondalik("tahsis_kullanim_orani");
                satirlar.Add(new object[] { k.Metin("kaynak_kodu") + " " + k.Metin("ad"), app.Goster("su_kaynagi", "dsi_belge_turu", k["dsi_belge_turu"]), k.Metin("dsi_belge_no"),
                    Snp.M3(k.Ondalik("tahsis_m3_yil")), Snp.M3(k.Ondalik("yil_kullanim_m3")), Snp.Yuzde(oran, 1),
                    Rozet(oran >= 100 ? "%100 aşıldı" : oran >= 80 ? "%80 üstü" : "Normal", oran >= 100 ? "kirmizi" : oran >= 80 ? "sari" : "yesil") });
                // A chart is drawn only for sources with a positive yearly allocation, since the
                // ratio divides by it.
                if (k.Ondalik("tahsis_m3_yil") > 0)
                {
                    var seri = new List<(string, double)>();
                    decimal toplam = 0;
                    // The cumulative volume grows month by month up to the current month. Each
                    // point is the ratio of the running total to the allocation. For example,
                    // monthly volumes of 1000 and 1500 against 10000 give points computed from
                    // 1000 and 2500.
                    for (int ay = 1; ay <= Math.Max(1, Saat.Bugun.Month); ay++)
                    {
                        var ayBas = new DateTime(yil, ay, 1);
                        toplam += app.Db.DegerOndalik("SELECT COALESCE(SUM(`m3`),0) FROM `sulama_kaydi` WHERE `su_kaynagi_id` = ? AND `baslangic` >= ? AND `baslangic` < ?", k.Id, Snp.TarihMetni(ayBas), Snp.TarihMetni(ayBas.AddMonths(1)));
                        // The axis label uses the first three characters of the month name.
                        seri.Add((Snp.Aylar[ay - 1][..3], (double)Snp.TahsisOrani(toplam, k.Ondalik("tahsis_m3_yil"))));
                    }
                    govde.Children.Add(Kart(AlanGrafik(seri, "sayi", 150, oran >= 100 ? "kirmizi" : oran >= 80 ? "turuncu" : "ana"), $"{k.Metin("kaynak_kodu")} · aylık birikimli kullanım (%)", null, $"Tahsis {Snp.M3(k.Ondalik("tahsis_m3_yil"))} · uyarı eşikleri %80 ve %100"));
                }
            }
            // The table is inserted at index 0 so it appears above the charts added in the loop.
            // Its rows follow kaynaklar, so a click opens the matching source.
            govde.Children.Insert(0, TabloKarti(app, "Kaynak bazında tahsis (" + yil + ")", "dsi-tahsis",
                new[] { "Kaynak", "Belge türü", "Belge no", "Tahsis:sag", "Kullanılan:sag", "Oran:sag", "Durum" }, satirlar,
                tikla: i => Gezgin.Ac("su_kaynagi", kaynaklar[i].Id)));
            return govde;
        }

        /// <summary>ÇKS ile beyan karşılaştırması.</summary>
        public static object CksKarsilastirma(Uygulama app, SayfaBaglami b)
        {
            var govde = Dikey(16);
            var s = SezonSecici(app, b, govde, "ÇKS listesi Excel'den Aktar › ÇKS kayıtları ile alınır.");
            if (s is null) return govde;
            // All ÇKS rows of the season are loaded, sorted by name.
            var cks = app.Listele("cks_kayit", new Kosul { ["sezon_id"] = s.Id }, "ad_soyad ASC");
            // All declaration items of the season are loaded once and matched in memory to each
            // ÇKS row by parcel id.
            var beyanlar = app.Db.Satirlar("SELECT bk.`parsel_id`, b.`ortak_id`, u.`urun_adi`, bk.`ekili_dekar` FROM `urun_beyan_kalem` bk JOIN `urun_beyan` b ON b.`id` = bk.`urun_beyan_id` JOIN `urun_tarife` u ON u.`id` = bk.`urun_id` WHERE b.`sezon_id` = ?", s.Id);
            var farklar = new List<object[]>();
            foreach (var c in cks)
            {
                // A ÇKS row without a matched parcel is reported as unmatched and not compared
                // further.
                if (c.Bos("parsel_id"))
                {
                    farklar.Add(new object[] { "Parsel eşleşmedi", c.Metin("ad_soyad"), c.Metin("ada") + "/" + c.Metin("parsel_no"), c.Metin("urun_adi"), "—", Snp.Da(c.Ondalik("alan_dekar")), "—", "" });
                    continue;
                }
                var ilgili = beyanlar.Where(x => x.Tam("parsel_id") == c.Tam("parsel_id")).ToList();
                string parsel = app.GorunumAdi("parsel", c.Tam("parsel_id"));
                // A matched parcel with no declaration items is reported as an undeclared parcel.
                if (ilgili.Count == 0)
                    farklar.Add(new object[] { "Beyansız parsel", c.Metin("ad_soyad"), parsel, c.Metin("urun_adi"), "—", Snp.Da(c.Ondalik("alan_dekar")), "—", "" });
                else
                {
                    // The declared area adds up every item on the parcel. The product names are
                    // shown without duplicates.
                    decimal beyan = ilgili.Sum(x => x.Ondalik("ekili_dekar"));
                    var urunler = string.Join(", ", ilgili.Select(x => x.Metin("urun_adi")).Distinct());
                    // Products count as matching when either lower-cased name contains the other.
                    // For example, "mısır" matches "mısır silaj". Only the ÇKS name is trimmed in
                    // the first check.
                    bool urunAyni = ilgili.Any(x => Tr.TrKucuk(x.Metin("urun_adi")).Contains(Tr.TrKucuk(c.Metin("urun_adi").Trim()), StringComparison.Ordinal)
                        || Tr.TrKucuk(c.Metin("urun_adi")).Contains(Tr.TrKucuk(x.Metin("urun_adi")), StringComparison.Ordinal));
                    // The percentage is taken relative to the ÇKS area and is 0 when that area is
                    // 0. For example, 10 da in ÇKS and 11.2 declared give a difference of 1.2 and
                    // 12 percent.
                    decimal alanFark = beyan - c.Ondalik("alan_dekar"), oran = c.Ondalik("alan_dekar") > 0 ? alanFark / c.Ondalik("alan_dekar") * 100m : 0;
                    // A row is added when the products differ or the area gap is at least 0.5 da.
                    // A product mismatch takes the label even if the areas also differ. The gap
                    // text is left empty below 0.05 da.
                    if (!urunAyni || Math.Abs(alanFark) >= 0.5m)
                        farklar.Add(new object[] { urunAyni ? "Alan farkı" : "Ürün farkı", c.Metin("ad_soyad"), parsel, c.Metin("urun_adi"), urunler, Snp.Da(c.Ondalik("alan_dekar")), Snp.Da(beyan),
                            Math.Abs(alanFark) >= 0.05m ? (alanFark > 0 ? "+" : "") + Tr.SayiKisa(alanFark, 1) + " da (" + Snp.Yuzde(oran, 0) + ")" : "" });
                }
            }
            // Declarations on parcels absent from ÇKS are grouped per parcel. The partner name
            // comes from the group's first item.
            var cksParseller = cks.Where(c => !c.Bos("parsel_id")).Select(c => c.Tam("parsel_id")).ToHashSet();
            foreach (var grup in beyanlar.Where(x => !cksParseller.Contains(x.Tam("parsel_id"))).GroupBy(x => x.Tam("parsel_id")))
                farklar.Add(new object[] { "ÇKS'de yok", app.GorunumAdi("ortak", grup.First().Tam("ortak_id")), app.GorunumAdi("parsel", grup.Key), "—", string.Join(", ", grup.Select(x => x.Metin("urun_adi"))), "—", Snp.Da(grup.Sum(x => x.Ondalik("ekili_dekar"))), "" });
            // The stat cards count the difference rows by matching the label in their first cell.
            // The labels here must stay the same as the ones used above.
            govde.Children.Add(DengeliIzgara(new UIElement[] { Istatistik("ÇKS satırı", cks.Count.ToString(Snp.Inv), "veri", "mavi", Snp.Da(cks.Sum(c => c.Ondalik("alan_dekar")))),
                Istatistik("Beyansız parsel", farklar.Count(f => Equals(f[0], "Beyansız parsel")).ToString(Snp.Inv), "uyari", "turuncu"),
                Istatistik("Ürün / alan farkı", farklar.Count(f => Equals(f[0], "Ürün farkı") || Equals(f[0], "Alan farkı")).ToString(Snp.Inv), "terazi", "kirmizi"),
                Istatistik("ÇKS'de olmayan beyan", farklar.Count(f => Equals(f[0], "ÇKS'de yok")).ToString(Snp.Inv), "belge", "mor") }, 4, 16, 220));
            // With no ÇKS rows, every declaration is listed as missing from ÇKS, and the note
            // explains why.
            govde.Children.Add(TabloKarti(app, "Farklar", "cks-karsilastirma", new[] { "Fark", "Ad soyad", "Parsel", "ÇKS ürünü", "Beyan ürünü", "ÇKS alanı:sag", "Beyan alanı:sag", "Alan farkı:sag" }, farklar,
                alt: cks.Count == 0 ? "Bu sezon için ÇKS kaydı yok." : null));
            return govde;
        }

        // ---- yardımcılar ----

        private static UIElement Yetkisiz() => Uyari("Bu rapor için yetkiniz yok.");

        /// <summary>
        /// Each header may end in ":sag", which marks a right-aligned column. That suffix is
        /// removed for display and, for export, only the text before the first colon is kept. The
        /// optional footer row is shown under the table and exported as the last row.
        /// </summary>
        private static UIElement TabloKarti(Uygulama app, string baslik, string dosya, string[] basliklar, List<object[]> satirlar,
            object[]? toplam = null, string? alt = null, Func<int, string?>? satirRengi = null, Action<int>? tikla = null)
        {
            // Export header names are computed once, when the card is built.
            var duz = basliklar.Select(x => x.Split(':')[0]).ToArray();
            // The export reads satirlar when clicked. Any UIElement cell, such as a bold subtotal
            // label or a badge, is exported as an empty cell. The file name adds today's date to
            // the given base, and the sheet name is the title shortened to 30 characters.
            var disari = Buton("Excel", "hayalet", "excel", () =>
            {
                static IReadOnlyList<object?> Duz(object[] s) => s.Select(h => h is UIElement ? (object?)null : h).ToArray();
                DisaAktar.Tablo(app, dosya + "-" + Tr.Bugun(), Tr.Kisalt(baslik, 30), duz,
                    satirlar.Select(Duz).Concat(toplam is null ? Array.Empty<IReadOnlyList<object?>>() : new IReadOnlyList<object?>[] { toplam }));
            });
            // Right-aligned columns are sized automatically. The first left-aligned column takes
            // the remaining width. Other columns size automatically.
            return Kart(Tablo(basliklar.Select((x, i) => x.EndsWith(":sag", StringComparison.Ordinal) ? new TabloSutunu(x[..^4], true, "Auto") : new TabloSutunu(x, false, i == 0 ? "*" : "Auto")),
                satirlar, toplam, tikla, "Bu dönemde kayıt yok.", true, satirRengi, true), baslik, disari, alt);
        }

        /// <summary>Sezon seçici kutusu.</summary>
        private static Kayit? SezonSecici(Uygulama app, SayfaBaglami b, Yigin govde, string? ekBilgi = null)
        {
            // Seasons are listed newest first, so index 0 is the fallback.
            var sezonlar = app.Listele("sezon", null, "baslangic DESC");
            // With no seasons, an empty-state message is added and null is returned. Callers stop
            // and return the panel as it stands.
            if (sezonlar.Count == 0)
            {
                govde.Children.Add(Bos("Sezon tanımlanmadı.", "gunes"));
                return null;
            }
            // The season comes from a numeric "sezon" parameter. Without one, the active season is
            // used, and failing that the newest season.
            var secili = Cevir.SayisalMi(b.Al("sezon") ?? "") ? Cevir.Tam(b.Al("sezon")) : (Snp.AktifSezon(app)?.Id ?? sezonlar[0].Id);
            // An id that matches no listed season falls back to the newest one.
            var s = sezonlar.FirstOrDefault(s => s.Id == secili) ?? sezonlar[0];
            var secim = Secim(null, sezonlar.Select(s => new SecimOgesi(s.Id.ToString(Snp.Inv), s.Metin("sezon_kodu") + " sezonu")), s.Id.ToString(Snp.Inv));
            secim.Width = 180;
            // Changing the picker stores the season id as a page parameter and rebuilds the page.
            secim.Degisti += (_, _) => ArayuzUzantilari.Parametre(b, "sezon", secim.SeciliDeger).Yenile();
            // The hint is added only when the caller passes ekBilgi. Otherwise a null element is
            // passed in its place.
            govde.Children.Add(Kart(SnpArayuz.Satir(new UIElement[] { Yazi("Sezon"), secim, ekBilgi is null ? null : Ipucu(ekBilgi) })));
            return s;
        }

        /// <summary>
        /// The end is the season end passed through Tr.TarihEkle with 1. Callers compare with &lt;
        /// bit, so the range is half-open at that value.
        /// </summary>
        private static (string bas, string bit) SezonAraligi(Kayit s) => (s.Metin("baslangic"), Tr.TarihEkle(s.Metin("bitis"), 1));

        /// <summary>
        /// P formats amounts as money through Tr.ParaBicim and is used for every money cell and
        /// card.
        /// </summary>
        private static string P(decimal x) => Tr.ParaBicim(x);
    }
}
