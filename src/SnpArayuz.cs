/*
 * Builds the WPF summary sections shown on record pages and the dashboard blocks of a
 * water-rotation and irrigation-billing program. Each page method (OrtakOzeti through
 * ToplantiOzeti) takes a Kayit and the Uygulama. It reads related rows through app.Db, app.Listele
 * or app.Kalemler and collects elements in a local list. The list is then wrapped with Ui.Dikey
 * inside Ui.Bolum. The Pano methods take only the Uygulama, return object, and return a Ui.Bos
 * message instead when their query finds nothing. Money figures appear only when
 * Snp.ParaGorur(app) is true, and most action buttons only when app.Kimlik.Izin grants the named
 * right. The class has no fields, so every call queries the data again and no call order is
 * required.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SuNobetiPro
{
    public static class SnpArayuz
    {
        /// <summary>
        /// Every money amount in this class goes through this helper, so changing it changes the
        /// money text in all blocks at once.
        /// </summary>
        public static string P(decimal x) => Tr.ParaBicim(x);

        /// <summary>
        /// Any number of elements can be passed, and null entries are skipped, so callers can pass
        /// an element conditionally as `cond ? element : null` without filtering first.
        /// </summary>
        public static WrapPanel Satir(params UIElement[] ogeler)
        {
            var wp = new WrapPanel();
            foreach (var o in ogeler) if (o != null)
                {
                    // Margin and vertical centring are set only on FrameworkElement items. A plain
                    // UIElement is added as it is, and any margin the caller set is overwritten
                    // here.
                    if (o is FrameworkElement fe) { fe.Margin = new Thickness(0, 4, 10, 4); fe.VerticalAlignment = VerticalAlignment.Center; }
                    wp.Children.Add(o);
                }
            return wp;
        }

        /// <summary>
        /// Gives all page blocks one shared layout for their stat tiles: the array goes to
        /// Ui.Izgara with 2 and 10 as its other arguments.
        /// </summary>
        public static UIElement Kutular(params UIElement[] kutular) => Ui.Izgara(kutular, 2, 10);

        // =============================================================
        //  SAYFA ÖZET BLOKLARI
        // =============================================================

        public static UIElement OrtakOzeti(Kayit k, Uygulama app)
        {
            // Counts active parcels that this partner operates. The second query counts active
            // parcels the partner owns but someone else operates, which is why k.Id is bound to
            // both placeholders.
            long isletilen = app.Db.DegerTam("SELECT COUNT(*) FROM `parsel` WHERE `isleten_id` = ? AND `aktif` = 1", k.Id);
            long malik = app.Db.DegerTam("SELECT COUNT(*) FROM `parsel` WHERE `malik_id` = ? AND `isleten_id` <> ? AND `aktif` = 1", k.Id, k.Id);

            var icerik = new List<UIElement>();
            // Only three su_kesme_durumu values produce a notice here. Any other value, including
            // empty, adds nothing and falls through to the figures below.
            string durum = k.Metin("su_kesme_durumu");
            if (durum == "plandan_cikarildi") icerik.Add(Ui.Uyari("Borç nedeniyle su nöbetinden çıkarıldı: planlayıcı bu ortağı sıraya almaz.", uyariTuru: "hata"));
            else if (durum == "uyari") icerik.Add(Ui.Uyari("Borç eşiği aşıldı: su nöbetinden çıkarma önerisi yönetici onayında.", uyariTuru: "uyari"));
            else if (durum == "istisna_onayli") icerik.Add(Ui.Uyari("Su kesme istisnası: " + k.Metin("istisna_gerekcesi") + " (karar " + k.Metin("istisna_karar_no") + ")"));

            // This branch shows balances and open installments. The else branch shows only area
            // and whether the partner is queued, so users without money rights still see the water
            // status.
            if (Snp.ParaGorur(app))
            {
                // These four helpers each run their own query for the same partner. The tile
                // colours follow simple rules: a positive balance is orange, and zero or a credit
                // is green with the "Avans / alacak" note.
                decimal bakiye = Snp.Bakiye(app, k.Id);
                decimal vadesiGecmis = Snp.VadesiGecmis(app, k.Id);
                string son = Snp.SonTahsilat(app, k.Id);

                icerik.Add(Kutular(
                    Ui.Istatistik("Bakiye", P(bakiye), "cuzdan", bakiye > 0 ? "turuncu" : "yesil", bakiye < 0 ? "Avans / alacak" : null),
                    Ui.Istatistik("Vadesi geçmiş", P(vadesiGecmis), "saat", vadesiGecmis > 0 ? "kirmizi" : "gri", vadesiGecmis > 0 ? Snp.EnBuyukGecikme(app, k.Id) + " gün gecikme" : null),
                    Ui.Istatistik("İşlettiği alan", Snp.Da(Snp.IsletilenDekar(app, k.Id)), "harita", "mavi", isletilen + " parsel"),
                    Ui.Istatistik("Son tahsilat", son.Length > 0 ? Tr.TarihBicim(son) : "—", "fis", "gri")
                ));

                // Takes at most 6 installments whose durum equals Snp.AcikTaksit, soonest due
                // first. The table rows then index back into this same list through i when a row
                // is opened.
                var taksitler = app.Listele("taksit", new Kosul { ["ortak_id"] = k.Id, ["durum"] = Snp.AcikTaksit }, "vade_tarihi ASC", 6);
                if (taksitler.Count > 0)
                {
                    // Snp.GecikmeGun is evaluated twice per row: once for the test and once for
                    // the text. A zero or negative delay shows "—".
                    icerik.Add(Ui.Tablo(["Vade", "Tür", "Kalan:sag", "Gecikme:sag"],
                        taksitler.Select(t => new object[] { Tr.TarihBicim(t.Metin("vade_tarihi")), Snp.TurAdi(t["tur"]), P(t.Ondalik("kalan")), Snp.GecikmeGun(t) > 0 ? Snp.GecikmeGun(t) + " gün" : "—" }),
                        acEylem: i => Gezgin.Ac("taksit", taksitler[i].Id)));
                }
            }
            else
            {
                icerik.Add(Kutular(
                    Ui.Istatistik("İşlettiği alan", Snp.Da(Snp.IsletilenDekar(app, k.Id)), "harita", "mavi", isletilen + " parsel"),
                    Ui.Istatistik("Su sırası", durum == "plandan_cikarildi" ? "Sıraya alınmaz" : "Sıraya alınır", "takvim", durum == "plandan_cikarildi" ? "kirmizi" : "yesil")
                ));
            }

            // This hint uses the second count from above. It appears only when the partner owns at
            // least one active parcel that another partner operates.
            if (malik > 0) icerik.Add(Ui.Ipucu("Malik olduğu, başka ortağın işlettiği " + malik + " parsel var (borç işletene tahakkuk eder)."));

            var eylemler = new List<UIElement>();
            if (Snp.ParaGorur(app))
            {
                eylemler.Add(Ui.Buton("Ekstre", "ikincil", "yazdir", () => Gezgin.Yazdir("ortak", k.Id, "hesap-ekstresi")));
                // The collection button needs both the money check and write permission on
                // tahsilat. The statement button needs only the money check.
                if (app.Kimlik.Izin("tahsilat", "yaz")) eylemler.Add(Ui.Buton("Tahsilat al", "ana", "cuzdan", () => Gezgin.Sayfa("tahsilat-masasi", new { ortak = k.Id })));
            }
            // The messaging button appears only when Snp.CepTelefonu accepts the stored phone
            // number. The pre-filled text starts with "Sayın", the partner's name and a comma.
            if (Snp.CepTelefonu(k.Metin("telefon"))) eylemler.Add(Ui.Buton("WhatsApp", "hayalet", "whatsapp", () => Ileti.Baglanti(Snp.WhatsAppAdresi(k.Metin("telefon"), "Sayın " + k.Metin("ad_soyad_unvan") + ", "))));
            icerik.Add(Ui.Yatay(8, eylemler.ToArray()));

            return Ui.Bolum("Hesap ve su durumu", Ui.Dikey(10, icerik.ToArray()));
        }

        public static UIElement ParselOzeti(Kayit k, Uygulama app)
        {
            // Without an active season the declaration lookup is skipped and beyan stays null.
            // That null drives the "Beyan yok" text, the missing-declaration warning and the
            // absent "Beyanı aç" button.
            var sezon = Snp.AktifSezon(app);
            // LIMIT 1 with no ORDER BY returns one matching declaration line. If a parcel appears
            // on several lines in the same season, the query itself does not fix which one is
            // returned.
            var beyan = sezon == null ? null : app.Db.Satir(
                "SELECT b.`beyan_no`, b.`id`, u.`urun_adi`, bk.`ekili_dekar`, bk.`tespit_dekar` FROM `urun_beyan_kalem` bk JOIN `urun_beyan` b ON b.`id` = bk.`urun_beyan_id` JOIN `urun_tarife` u ON u.`id` = bk.`urun_id` WHERE bk.`parsel_id` = ? AND b.`sezon_id` = ? LIMIT 1",
                k.Id, sezon.Id);

            // Both sums cover irrigation records from the start of the current year. The lower
            // bound is built as the year text plus "-01-01", with the year formatted through
            // Snp.Inv. COALESCE makes a parcel with no records show 0 rather than null.
            decimal toplamM3 = app.Db.DegerOndalik("SELECT COALESCE(SUM(`m3`),0) FROM `sulama_kaydi` WHERE `parsel_id` = ? AND `baslangic` >= ?", k.Id, Saat.Bugun.Year.ToString(Snp.Inv) + "-01-01");
            decimal toplamSaat = app.Db.DegerOndalik("SELECT COALESCE(SUM(`sure_saat`),0) FROM `sulama_kaydi` WHERE `parsel_id` = ? AND `baslangic` >= ?", k.Id, Saat.Bugun.Year.ToString(Snp.Inv) + "-01-01");
            // Converts the deed area in m² to dekar (1000 m² each) and applies the share
            // percentage, treating an empty hisse_orani as 100. Example: 5000 m² with hisse_orani
            // 50 gives 5000 / 1000 × 50 / 100 = 2.5 dekar, rounded to one decimal.
            decimal tapuDekar = Snp.Yuvarla(k.Ondalik("tapu_alani_m2") / 1000m * (Cevir.NullVeyaBos(k["hisse_orani"]) ? 100m : k.Ondalik("hisse_orani")) / 100m, 1);

            var icerik = new List<UIElement>();
            icerik.Add(Kutular(Ui.Istatistik("Sulanabilir / tapu sınırı", Snp.Da(k.Ondalik("sulanabilir_alan_dekar")) + " / " + Snp.Da(tapuDekar), "harita", "mavi"),
                               Ui.Istatistik("Bu yıl sulama", Snp.Saatlik(toplamSaat), "saat", "turkuaz", Snp.M3(toplamM3))));

            icerik.Add(Ui.TanimListesi(
                ("Bu sezon beyan", beyan == null ? "Beyan yok" : beyan.Metin("urun_adi") + " · " + Snp.Da(Cevir.Ondalik(beyan["ekili_dekar"]))),
                ("Son sulama", k.Bos("son_sulama_tarihi") ? "—" : Tr.TarihBicim(k.Metin("son_sulama_tarihi"))),
                ("Malik", app.GorunumAdi("ortak", k.Tam("malik_id"))),
                ("İşleten", app.GorunumAdi("ortak", k.Tam("isleten_id")))));

            // Compares owner and operator ids. Whenever they differ, the hint explains that
            // charges go to the operator.
            if (k.Tam("malik_id") != k.Tam("isleten_id")) icerik.Add(Ui.Ipucu("Ücret işletene tahakkuk eder; malik ekstresinde bilgi olarak görünür."));
            // The missing-declaration warning appears only for active parcels, so inactive parcels
            // without a declaration show just "Beyan yok" in the list above.
            if (beyan == null && k.Bool("aktif")) icerik.Add(Ui.Uyari("Bu sezon için ürün beyanı yok.", uyariTuru: "uyari"));

            // The second button is null when there is no declaration this season and is left to
            // Ui.Yatay. The first button only opens a fixed web address through Ileti.Baglanti.
            icerik.Add(Ui.Yatay(8,
                Ui.Buton("TKGM parsel sorgu", "hayalet", "dis_baglanti", () => Ileti.Baglanti("https://parselsorgu.tkgm.gov.tr/")),
                beyan != null ? Ui.Buton("Beyanı aç", "ikincil", "belge", () => Gezgin.Ac("urun_beyan", beyan.Tam("id"))) : null));
            icerik.Add(Ui.Ipucu("TKGM sorgusu tarayıcıda açılır; program otomatik sorgu yapmaz."));

            return Ui.Bolum("Parsel özeti", Ui.Dikey(10, icerik.ToArray()));
        }

        public static UIElement KaynakOzeti(Kayit k, Uygulama app)
        {
            // tahsis_kullanim_orani is read as a percentage (it is divided by 100 for the bar). It
            // is used only when the source has an annual allocation above zero.
            decimal oran = k.Ondalik("tahsis_kullanim_orani");
            var verim = Snp.Verim(app, k);
            var icerik = new List<UIElement>();

            if (k.Ondalik("tahsis_m3_yil") > 0)
            {
                // Snp.TahsisDurumu maps the percentage to a state, and only "kirmizi" and "sari"
                // are treated specially. Any other result draws a green bar and adds no warning.
                string durum = Snp.TahsisDurumu(oran);
                icerik.Add(Ui.Yazi("DSİ tahsisi: " + Snp.M3(k.Ondalik("yil_kullanim_m3")) + " / " + Snp.M3(k.Ondalik("tahsis_m3_yil")) + " (" + Snp.Yuzde(oran) + ")", false, 13, true, true));
                // The bar fraction is capped at 1, so 130 % use draws a full bar while the text
                // above still reads the real percentage.
                icerik.Add(Ui.IlerlemeCubugu((double)Math.Min(1m, oran / 100m), durum == "kirmizi" ? "kirmizi" : durum == "sari" ? "sari" : "yesil"));
                if (durum == "kirmizi") icerik.Add(Ui.Uyari("Tahsis doldu: su nöbeti planı yalnızca yönetici onayıyla yayınlanabilir.", uyariTuru: "hata"));
                else if (durum == "sari") icerik.Add(Ui.Uyari("Tahsisin %80'i kullanıldı.", uyariTuru: "uyari"));
            }

            // A real kWh/m³ of zero or less shows "—". Its tile turns red only when verim.Uyari is
            // set, and the bill number from the same result is passed as the subtitle.
            icerik.Add(Kutular(
                Ui.Istatistik("Teorik kWh/m³", Tr.SayiBicim(verim.Teorik, 3), "nabiz", "mavi", "Verim " + Snp.Yuzde(k.Ondalik("pompa_verimi"), 0)),
                Ui.Istatistik("Gerçek kWh/m³", verim.Gercek > 0 ? Tr.SayiBicim(verim.Gercek, 3) : "—", "simsek", verim.Uyari ? "kirmizi" : "yesil", verim.FaturaNo)));

            if (verim.Uyari) icerik.Add(Ui.Uyari(verim.Mesaj, uyariTuru: "uyari"));

            var hidrantlar = app.Listele("hidrant", new Kosul { ["su_kaynagi_id"] = k.Id }, "hidrant_no ASC");
            if (hidrantlar.Count > 0)
            {
                icerik.Add(Ui.Tablo(["Hidrant", "Debi:sag", "Durum"],
                    hidrantlar.Select(h => new object[] { h.Metin("hidrant_no"), Tr.SayiKisa(h.Ondalik("debi_lt_sn"), 1) + " lt/sn", Ui.SecimRozeti(app, "hidrant", "durum", h["durum"]) }),
                    acEylem: i => Gezgin.Ac("hidrant", hidrantlar[i].Id)));

                // Only hydrants whose durum is exactly "aktif" count toward the total flow. The
                // hint then sets that sum beside the source's own flow so the two can be compared.
                decimal aktifDebi = hidrantlar.Where(h => h.Metin("durum") == "aktif").Sum(h => h.Ondalik("debi_lt_sn"));
                icerik.Add(Ui.Ipucu("Aktif hidrantların toplam debisi " + Tr.SayiKisa(aktifDebi, 1) + " lt/sn; kaynak debisi " + Tr.SayiKisa(k.Ondalik("debi_lt_sn"), 1) + " lt/sn. Planlayıcı eşzamanlı açık hidrantları kaynak debisiyle sınırlar."));
            }

            if (app.Kimlik.Izin("sulama_plani", "yaz")) icerik.Add(Ui.Buton("Su nöbeti planla", "ana", "takvim", () => Gezgin.Sayfa("su-nobeti", new { kaynak = k.Id })));

            return Ui.Bolum("Tahsis, verim ve hidrantlar", Ui.Dikey(10, icerik.ToArray()));
        }

        public static UIElement SezonOzeti(Kayit k, Uygulama app)
        {
            // beyanli and dekar count and sum every declaration in this season, whatever its
            // state.
            long beyanli = app.Db.DegerTam("SELECT COUNT(*) FROM `urun_beyan` WHERE `sezon_id` = ?", k.Id);
            decimal dekar = app.Db.DegerOndalik("SELECT COALESCE(SUM(`toplam_dekar`),0) FROM `urun_beyan` WHERE `sezon_id` = ?", k.Id);
            // Aktif ortaklar içinde bu sezon beyanı olmayanlar
            long beyansiz = app.Db.DegerTam(
                "SELECT COUNT(*) FROM `ortak` o WHERE o.`durum` = 'aktif' AND EXISTS (SELECT 1 FROM `parsel` p WHERE p.`isleten_id` = o.`id` AND p.`aktif` = 1) " +
                "AND NOT EXISTS (SELECT 1 FROM `urun_beyan` b WHERE b.`ortak_id` = o.`id` AND b.`sezon_id` = ?)", k.Id);

            var icerik = new List<UIElement>();
            icerik.Add(Kutular(Ui.Istatistik("Beyan", beyanli.ToString(Snp.Inv), "belge", "mavi", Snp.Da(dekar)),
                               Ui.Istatistik("Beyan vermeyen ortak", beyansiz.ToString(Snp.Inv), "uyari", beyansiz > 0 ? "turuncu" : "yesil")));

            if (Snp.ParaGorur(app))
            {
                // The accrued total takes only accruals in state 'kesinlesti'. The paid total sums
                // odenen over every installment of the season.
                decimal tahakkuk = app.Db.DegerOndalik("SELECT COALESCE(SUM(`toplam`),0) FROM `tahakkuk` WHERE `sezon_id` = ? AND `durum` = 'kesinlesti'", k.Id);
                decimal odenen = app.Db.DegerOndalik("SELECT COALESCE(SUM(`odenen`),0) FROM `taksit` WHERE `sezon_id` = ?", k.Id);
                icerik.Add(Kutular(Ui.Istatistik("Tahakkuk", P(tahakkuk), "hesap", "mor"),
                                   Ui.Istatistik("Tahsilat oranı", tahakkuk > 0 ? Snp.Yuzde(odenen / tahakkuk * 100) : "—", "yuzde", "yesil", P(odenen))));
            }

            var dilim = Snp.SezonDilimleri(k);
            // In TimeSpan custom formats a literal colon must be escaped, hence "hh\\:mm". Without
            // the backslash the formatting call throws FormatException.
            icerik.Add(Ui.Ipucu("Tarife dilimleri: gündüz " + dilim.Gunduz.ToString("hh\\:mm", Snp.Inv) + ", puant " + dilim.Puant.ToString("hh\\:mm", Snp.Inv) + ", gece " + dilim.Gece.ToString("hh\\:mm", Snp.Inv) + " · Su kesme eşiği " + P(k.Ondalik("su_kesme_esik_tutar")) + " ve " + k.Tam("su_kesme_esik_gun") + " gün."));

            if (app.Kimlik.Izin("tahakkuk", "yaz")) icerik.Add(Ui.Buton("Toplu tahakkuk sihirbazı", "ana", "hesap", () => Gezgin.Sayfa("toplu-tahakkuk", new { sezon = k.Id })));

            return Ui.Bolum("Sezon özeti", Ui.Dikey(10, icerik.ToArray()));
        }

        public static UIElement BeyanOzeti(Kayit k, Uygulama app)
        {
            var satirlar = app.Kalemler("urun_beyan", k.Id);
            var icerik = new List<UIElement>();

            if (k.Bool("gec_beyan")) icerik.Add(Ui.Uyari("Geç beyan: satır ücretlerine sezonun geç beyan artışı uygulandı.", uyariTuru: "uyari"));

            // A line is mismatched when the field-measured area exceeds the declared planted area,
            // or when a field product is recorded and differs from the declared product. The
            // second check is skipped when tespit_urun_id is empty.
            var uyumsuz = satirlar.Where(s => s.Ondalik("tespit_dekar") > s.Ondalik("ekili_dekar") || (!s.Bos("tespit_urun_id") && s.Tam("tespit_urun_id") != s.Tam("urun_id"))).ToList();
            if (uyumsuz.Count > 0)
            {
                icerik.Add(Ui.Uyari(uyumsuz.Count + " satırda saha tespiti beyandan farklı; büyük alan ücretlenir. Gerekirse tutanak açın.", uyariTuru: "hata"));
                if (app.Kimlik.Izin("tutanak", "yaz"))
                    icerik.Add(Ui.Buton("Fazla alan tutanağı aç", "tehlike", "kalkan",
                        () => { if (Gezgin.YeniKayit("tutanak", new { tur = "fazla_alan", sezon_id = k.Tam("sezon_id"), ortak_id = k.Tam("ortak_id"), parsel_id = uyumsuz[0].Tam("parsel_id"), urun_id = uyumsuz[0].Tam("urun_id"), tespit_dekar = uyumsuz[0].Ondalik("tespit_dekar"), aciklama = "Saha kontrolünde beyandan fazla alan tespit edildi (" + k.Metin("beyan_no") + ")." }) != null) KayitIslemleri.Duyur("tutanak", 0); }));
            }

            if (Snp.ParaGorur(app))
            {
                // The footer recomputes the charged area and amount by summing the lines shown, so
                // it always matches the rows above it.
                icerik.Add(Ui.Tablo(["Parsel", "Ürün", "Ücretlenen:sag", "Tutar:sag"],
                    satirlar.Select(s => new object[] { app.GorunumAdi("parsel", s.Tam("parsel_id")), app.GorunumAdi("urun_tarife", s.Tam("urun_id")), Snp.Da(s.Ondalik("ucretlenen_dekar")), P(s.Ondalik("satir_tutar")) }),
                    new object[] { "Toplam", "", Snp.Da(satirlar.Sum(s => s.Ondalik("ucretlenen_dekar"))), P(satirlar.Sum(s => s.Ondalik("satir_tutar"))) }));
            }

            icerik.Add(Ui.Buton("Beyan formunu yazdır", "ikincil", "yazdir", () => Gezgin.Yazdir("urun_beyan", k.Id, "beyan-formu")));
            return Ui.Bolum("Beyan kontrolü", Ui.Dikey(10, icerik.ToArray()));
        }

        public static UIElement PlanOzeti(Kayit k, Uygulama app)
        {
            var kalemler = app.Kalemler("sulama_plani", k.Id);
            // Realised counts only "sulandi". Planned counts "planlandi", "sulaniyor" and
            // "sulandi", so any other line status is left out of both. Example: 4 sulandi, 3
            // planlandi, 1 sulaniyor and 2 others shows "4 / 8".
            int gerceklesen = kalemler.Count(s => s.Metin("durum") == "sulandi");
            int planlanan = kalemler.Count(s => s.Metin("durum") == "planlandi" || s.Metin("durum") == "sulaniyor" || s.Metin("durum") == "sulandi");

            var icerik = new List<UIElement>();
            icerik.Add(Kutular(Ui.Istatistik("Gerçekleşen", gerceklesen + " / " + planlanan, "onay", "yesil"),
                               Ui.Istatistik("Gece oranı", Snp.Yuzde(k.Ondalik("gece_orani")), "ay", "mor", Snp.Saatlik(k.Ondalik("planlanan_toplam_saat")))));

            // bekletilen_ortak_sayisi is read from the plan record itself, not recounted from its
            // lines.
            if (k.Tam("bekletilen_ortak_sayisi") > 0) icerik.Add(Ui.Uyari(k.Tam("bekletilen_ortak_sayisi") + " ortak borç nedeniyle sıraya alınmadı.", uyariTuru: "uyari"));

            // Keeps lines whose start day equals today. A turn that began the previous evening and
            // runs past midnight is not listed here, unlike in PanoBugunNobet.
            var bugun = kalemler.Where(s => Snp.Gun(s.Metin("plan_baslangic")) == Tr.Bugun()).ToList();
            if (bugun.Count > 0)
            {
                icerik.Add(Ui.UstBaslik("Bugün"));
                icerik.Add(Ui.Tablo(["Saat", "Ortak", "Hidrant", "Durum"],
                    bugun.Select(s => new object[] { Snp.SaatKismi(s.Metin("plan_baslangic")) + "–" + Snp.SaatKismi(s.Metin("plan_bitis")), app.GorunumAdi("ortak", s.Tam("ortak_id")), app.GorunumAdi("hidrant", s.Tam("hidrant_id")), Ui.SecimRozeti(app, "sulama_plani_kalem", "durum", s["durum"]) })));
            }

            icerik.Add(Ui.Yatay(8,
                Ui.Buton("Çizelgeyi yazdır", "ikincil", "yazdir", () => Gezgin.Yazdir("sulama_plani", k.Id, "su-nobeti-cizelgesi")),
                app.Kimlik.Izin("sulama_plani", "yaz") ? Ui.Buton("Planlayıcıda aç", "ana", "takvim", () => Gezgin.Sayfa("su-nobeti", new { plan = k.Id })) : null));

            return Ui.Bolum("Plan özeti", Ui.Dikey(10, icerik.ToArray()));
        }

        public static UIElement FaturaOzeti(Kayit k, Uygulama app)
        {
            var icerik = new List<UIElement>();

            icerik.Add(Ui.Tablo(["Dilim", "kWh:sag", "Bedel:sag"],
                new[] {
                    new object[] { "Gündüz (T1)", Tr.SayiBicim(k.Ondalik("kwh_t1_gunduz"), 0), P(Snp.Yuvarla(k.Ondalik("kwh_t1_gunduz") * k.Ondalik("birim_t1"), 2)) },
                    new object[] { "Puant (T2)", Tr.SayiBicim(k.Ondalik("kwh_t2_puant"), 0), P(Snp.Yuvarla(k.Ondalik("kwh_t2_puant") * k.Ondalik("birim_t2"), 2)) },
                    new object[] { "Gece (T3)", Tr.SayiBicim(k.Ondalik("kwh_t3_gece"), 0), P(Snp.Yuvarla(k.Ondalik("kwh_t3_gece") * k.Ondalik("birim_t3"), 2)) } },
                new object[] { "Enerji bedeli", Tr.SayiBicim(k.Ondalik("kwh_toplam"), 0), P(k.Ondalik("enerji_bedeli")) }));

            icerik.Add(Ui.TanimListesi(
                ("Ek bedel oranı", Snp.Yuzde(k.Ondalik("ek_bedel_orani"), 2)),
                ("Kayıp oranı", Snp.Yuzde(k.Ondalik("kayip_orani"), 1)),
                ("Gerçek kWh/m³", Tr.SayiBicim(k.Ondalik("gercek_kwh_m3"), 3)),
                ("Fatura toplamı", P(k.Ondalik("toplam_tutar")))));

            if (k.Metin("paylastirma_durumu") == "paylastirildi")
            {
                // The distribution count excludes accruals in state 'iptal'. It is queried only
                // when the bill's paylastirma_durumu is "paylastirildi".
                long adet = app.Db.DegerTam("SELECT COUNT(*) FROM `tahakkuk` WHERE `kaynak_fatura_id` = ? AND `durum` <> 'iptal'", k.Id);
                icerik.Add(Ui.Uyari(adet + " ortağa paylaştırıldı (" + Snp.Etiket(Snp.AnahtarAdlari, k["paylastirma_anahtari"]) + ").", uyariTuru: "basari"));
            }

            icerik.Add(Ui.Yatay(8,
                Ui.Buton("Paylaştırma ekranı", "ana", "simsek", () => Gezgin.Sayfa("elektrik-paylastirma", new { fatura = k.Id })),
                Ui.Buton("Cetvel", "ikincil", "yazdir", () => Gezgin.Yazdir("elektrik_fatura", k.Id, "paylastirma-cetveli"))));

            return Ui.Bolum("Dilimler ve paylaştırma", Ui.Dikey(10, icerik.ToArray()));
        }

        public static UIElement TahakkukOzeti(Kayit k, Uygulama app)
        {
            var icerik = new List<UIElement>();
            if (!k.Bos("malik_bilgisi")) icerik.Add(Ui.Ipucu(k.Metin("malik_bilgisi")));

            var taksitler = app.Listele("taksit", new Kosul { ["tahakkuk_id"] = k.Id }, "taksit_no ASC");
            // The draft warning is added even when installments exist, and the printable letter
            // appears only in state "kesinlesti". A bill in any other state gets neither.
            if (k.Metin("durum") == "taslak") icerik.Add(Ui.Uyari("Taslak: yönetici kesinleştirince taksitler üretilir.", uyariTuru: "uyari"));

            if (taksitler.Count > 0)
            {
                icerik.Add(Ui.Tablo(["No", "Vade", "Tutar:sag", "Kalan:sag"],
                    taksitler.Select(t => new object[] { t.Tam("taksit_no").ToString(Snp.Inv), Tr.TarihBicim(t.Metin("vade_tarihi")), P(t.Ondalik("tutar")), P(t.Ondalik("kalan")) }),
                    new object[] { "", "Toplam", P(taksitler.Sum(t => t.Ondalik("tutar"))), P(taksitler.Sum(t => t.Ondalik("kalan"))) },
                    i => Gezgin.Ac("taksit", taksitler[i].Id)));
            }

            if (k.Metin("durum") == "kesinlesti")
                icerik.Add(Ui.Buton("Borç bildirim mektubu", "ikincil", "yazdir", () => Gezgin.Yazdir("tahakkuk", k.Id, "borc-bildirim")));

            // When nothing was added (no owner note, not a draft, no installments and not final),
            // null is returned instead of an empty section.
            return icerik.Count == 0 ? null : Ui.Bolum("Taksitler", Ui.Dikey(10, icerik.ToArray()));
        }

        public static UIElement TahsilatOzeti(Kayit k, Uygulama app)
        {
            // The balance is read when the block is built, so the sent message reports the
            // partner's current balance, not the balance at the time of this receipt.
            decimal bakiye = Snp.Bakiye(app, k.Tam("ortak_id"));
            var icerik = new List<UIElement>();
            if (k.Bool("iptal")) icerik.Add(Ui.Uyari("İptal edildi: " + k.Metin("iptal_nedeni"), uyariTuru: "hata"));

            icerik.Add(Kutular(
                Ui.Istatistik("Mahsup", P(k.Ondalik("mahsup_edilen")), "onay", "yesil"),
                Ui.Istatistik("Ortak bakiyesi", P(bakiye), "cuzdan", bakiye > 0 ? "turuncu" : "yesil", k.Ondalik("avans_kalan") > 0 ? "Avans " + P(k.Ondalik("avans_kalan")) : null)));

            // A cancelled receipt gets neither the receipt button nor the messaging button. Its
            // list then holds a null first entry instead.
            var eylemler = new List<UIElement> { k.Bool("iptal") ? null : Ui.Buton("Makbuz", "ikincil", "yazdir", () => Gezgin.Yazdir("tahsilat", k.Id, "makbuz")) };
            // The phone number comes from the partner row named by ortak_id, not from the receipt.
            // The button is offered only if Snp.CepTelefonu accepts it.
            string tel = app.Db.DegerMetin("SELECT `telefon` FROM `ortak` WHERE `id` = ?", k.Tam("ortak_id"));
            if (!k.Bool("iptal") && Snp.CepTelefonu(tel))
                eylemler.Add(Ui.Buton("WhatsApp ile gönder", "hayalet", "whatsapp",
                    () => Ileti.Baglanti(Snp.WhatsAppAdresi(tel, k.Metin("makbuz_no") + " numaralı makbuzla " + P(k.Ondalik("tutar")) + " tahsil edilmiştir. Kalan bakiyeniz: " + P(bakiye) + ". " + app.Firma.Ad))));
            icerik.Add(Ui.Yatay(8, eylemler.ToArray()));
            return Ui.Bolum("Makbuz", Ui.Dikey(10, icerik.ToArray()));
        }

        public static UIElement ToplantiOzeti(Kayit k, Uygulama app)
        {
            var icerik = new List<UIElement>();
            if (Snp.GenelKurulMu(k))
            {
                // Attendance is in-person plus proxy. The quorum counts as met only when
                // yeter_sayi is positive. Example: 40 + 12 = 52 against yeter_sayi 50 is green. If
                // it is not met, the tile is red once durum is "yapildi" and gray before that.
                long toplam = k.Tam("asaleten_katilan") + k.Tam("vekaleten_katilan");
                bool yeterli = k.Tam("yeter_sayi") > 0 && toplam >= k.Tam("yeter_sayi");
                icerik.Add(Kutular(
                    Ui.Istatistik("Aktif ortak", k.Tam("aktif_ortak_sayisi").ToString(Snp.Inv), "kullanicilar", "mavi", "Toplantı tarihinde"),
                    Ui.Istatistik("Yeter sayı", toplam + " / " + k.Tam("yeter_sayi"), "onay", yeterli ? "yesil" : k.Metin("durum") == "yapildi" ? "kirmizi" : "gri")));

                // The notice period comes from a sector setting read as a decimal and truncated to
                // int, with 15 passed as the second argument.
                int gun = (int)app.SektorAyarOndalik("ilan_gun_once", 15);
                // Compares the announcement date text with the meeting day minus gun days using
                // ordinal order. Example: a meeting on day 30 with gun 15 gives a limit of day 15,
                // so an announcement on day 18 sorts later and raises the warning. No check runs
                // when the announcement date is empty.
                if (!k.Bos("ilan_tarihi") && string.CompareOrdinal(k.Metin("ilan_tarihi"), Tr.TarihEkle(Snp.Gun(k.Metin("toplanti_tarihi")), -gun)) > 0)
                    icerik.Add(Ui.Uyari("İlan tarihi toplantıdan en az " + gun + " gün önce olmalı.", uyariTuru: "uyari"));

                icerik.Add(Ui.Yatay(8,
                    Ui.Buton("Hazirun cetveli", "ikincil", "yazdir", () => Gezgin.Yazdir("toplanti", k.Id, "hazirun-cetveli")),
                    Ui.Buton("Çağrı ve ilan", "hayalet", "belge", () => Gezgin.Yazdir("toplanti", k.Id, "genel-kurul-cagri"))));
            }

            // Decision lines are listed for every meeting type. Only the quorum tiles, the
            // announcement check and the two print buttons depend on Snp.GenelKurulMu.
            var satirlar = app.Kalemler("toplanti", k.Id);
            if (satirlar.Count > 0)
                icerik.Add(Ui.Tablo(["Karar", "Konu", "Sonuç"],
                    satirlar.Select(s => new object[] { s.Metin("karar_no"), s.Metin("konu"), Ui.SecimRozeti(app, "toplanti_karar", "sonuc", s["sonuc"]) })));

            // As in TahakkukOzeti, null is returned when the meeting is not a general assembly and
            // has no decision lines.
            return icerik.Count == 0 ? null : Ui.Bolum("Yeter sayı ve kararlar", Ui.Dikey(10, icerik.ToArray()));
        }

        // =============================================================
        //  PANO BLOKLARI: bugünkü su nöbeti, alacak, tahsis, beyan, arıza
        // =============================================================

        public static object PanoBugunNobet(Uygulama app)
        {
            string bugun = Tr.Bugun();
            string sonraki = Tr.TarihEkle(bugun, 1);
            // For the user type that Snp.Bekci detects, the query is narrowed to the sources from
            // Snp.BekciKaynaklari. Their ids are joined by Snp.Idler straight into an IN list, not
            // bound as parameters.
            bool bekci = Snp.Bekci(app);
            string ek = bekci ? " AND p.`su_kaynagi_id` IN (" + Snp.Idler(Snp.BekciKaynaklari(app)) + ")" : "";

            // Tarife gece çizgisi 06:00: geceden sabaha uzanan nöbet önceki gecenin planındadır.
            var satirlar = app.Db.Satirlar(
                "SELECT k.*, p.`su_kaynagi_id` FROM `sulama_plani_kalem` k JOIN `sulama_plani` p ON p.`id` = k.`sulama_plani_id` " +
                "WHERE p.`durum` IN ('onayli','yayinlandi') AND k.`plan_baslangic` < ? AND k.`plan_bitis` >= ? " +
                "AND k.`durum` <> 'borc_nedeniyle_bekletildi'" + ek + " ORDER BY k.`plan_baslangic` ASC LIMIT 12",
                sonraki + " 06:00:00", bugun);

            // When nothing matches, the message is shown and a planner button is added only for
            // users with write rights on sulama_plani.
            if (satirlar.Count == 0) return Ui.Bos("Bugün için yayınlanmış su nöbeti yok.", "takvim", app.Kimlik.Izin("sulama_plani", "yaz") ? Ui.Buton("Planlayıcıyı aç", "ana", "takvim", () => Gezgin.Sayfa("su-nobeti")) : null);

            DateTime simdi = Saat.Simdi;
            return Ui.Tablo(["Saat", "Kaynak", "Ortak", "Hidrant", "Durum"],
                satirlar.Select(s=>
                {
                    // A missing start falls back to now and a missing end to the start. Such a row
                    // then fails the bit > simdi test and keeps its stored status.
                    DateTime bas = Cevir.Tarih(s["plan_baslangic"]) ?? simdi;
                    DateTime bit = Cevir.Tarih(s["plan_bitis"]) ?? bas;
                    // A line still stored as "planlandi" whose window contains the current time is
                    // shown as "sulaniyor". The stored record is not changed.
                    string d = s.Metin("durum") == "planlandi" && bas <= simdi && bit > simdi ? "sulaniyor" : s.Metin("durum");
                    return new object[] {Snp.KisaZaman(s.Metin("plan_baslangic")) + "–" + Snp.SaatKismi(s.Metin("plan_bitis")),
                                         app.GorunumAdi("su_kaynagi", s.Tam("su_kaynagi_id")),
                                         app.GorunumAdi("ortak", s.Tam("ortak_id")), app.GorunumAdi("hidrant", s.Tam("hidrant_id")),
                                         Ui.SecimRozeti(app, "sulama_plani_kalem", "durum", d) };
                 }),
                acEylem: i => Gezgin.Ac("sulama_plani", satirlar[i].Tam("sulama_plani_id")));
        }

        public static object PanoAlacak(Uygulama app)
        {
            // Returns null rather than a message when the user may not see money.
            if (!Snp.ParaGorur(app)) return null;
            // Open debt is the remaining amount of installments in state 'acik' or 'kismi'. The
            // overdue figures add a due date before today, and count each partner once through
            // DISTINCT.
            decimal toplam = app.Db.DegerOndalik("SELECT COALESCE(SUM(`kalan`),0) FROM `taksit` WHERE `durum` IN ('acik','kismi')");
            decimal vadesiGecmis = app.Db.DegerOndalik("SELECT COALESCE(SUM(`kalan`),0) FROM `taksit` WHERE `durum` IN ('acik','kismi') AND `vade_tarihi` < ?", Tr.Bugun());
            long vadesiGecmisOrtak = app.Db.DegerTam("SELECT COUNT(DISTINCT `ortak_id`) FROM `taksit` WHERE `durum` IN ('acik','kismi') AND `vade_tarihi` < ?", Tr.Bugun());
            // This month's collections exclude cancelled receipts and start from the value
            // Tr.AyBasi(null) returns.
            decimal makbuz = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `iptal` = 0 AND `tarih` >= ?", Tr.AyBasi(null));
            long adet = app.Db.DegerTam("SELECT COUNT(*) FROM `tahsilat` WHERE `iptal` = 0 AND `tarih` >= ?", Tr.AyBasi(null));
            // These two counts read only the partner's su_kesme_durumu field, so they need no
            // money data.
            long cikarilan = app.Db.DegerTam("SELECT COUNT(*) FROM `ortak` WHERE `su_kesme_durumu` = 'plandan_cikarildi'");
            long onerilen = app.Db.DegerTam("SELECT COUNT(*) FROM `ortak` WHERE `su_kesme_durumu` = 'uyari'");

            return Ui.DengeliIzgara(new UIElement[] {
                Ui.Istatistik("Toplam alacak", P(toplam), "cuzdan", "mavi", "Açık taksitler", () => Gezgin.Liste("taksit", new { durum = "acik" })),
                Ui.Istatistik("Vadesi geçmiş", P(vadesiGecmis), "saat", vadesiGecmis > 0 ? "kirmizi" : "yesil", vadesiGecmisOrtak + " ortak", () => Gezgin.Rapor("borc-yaslandirma")),
                Ui.Istatistik("Bu ay tahsilat", P(makbuz), "fis", "yesil", adet + " makbuz", () => Gezgin.Liste("tahsilat")),
                Ui.Istatistik("Su nöbetinden çıkarılan", cikarilan.ToString(Snp.Inv), "uyari", cikarilan > 0 ? "turuncu" : "gri", onerilen > 0 ? onerilen + " öneri onay bekliyor" : "Borç eşiğine göre", () => Gezgin.Sayfa("tahsilat-masasi", new { sekme = "borclar" })) },
                4, 16, 220);
        }

        public static object PanoTahsilatOrani(Uygulama app)
        {
            var sezon = Snp.AktifSezon(app);
            if (sezon == null) return Ui.Bos("Sezon tanımlanmadı.", "gunes");

            var satirlar = app.Db.Satirlar(
                "SELECT `tur`, SUM(`tutar`) AS t, SUM(`odenen`) AS o FROM `taksit` WHERE `sezon_id` = ? GROUP BY `tur` ORDER BY t DESC", sezon.Id);
            if (satirlar.Count == 0) return Ui.Bos(sezon.Metin("sezon_kodu") + " sezonunda kesinleşmiş tahakkuk yok.", "hesap");

            var icerik = new List<UIElement> { Ui.Ipucu(sezon.Metin("sezon_kodu") + " sezonu") };
            foreach (var s in satirlar)
            {
                // Both sums come from the GROUP BY query per installment type, ordered by the
                // largest billed amount.
                decimal tutar = Cevir.Ondalik(s["t"]), odenen = Cevir.Ondalik(s["o"]);
                // The paid fraction is 0 when the billed total is zero. At 0.8 or more it is
                // green, at 0.4 or more yellow, and below that red. Example: 1000 billed and 500
                // paid gives 0.5, which is yellow and shows 50 %.
                decimal oran = tutar > 0 ? odenen / tutar : 0;
                string durum = oran >= 0.8m ? "yesil" : oran >= 0.4m ? "sari" : "kirmizi";
                icerik.Add(Ui.ListeOgesi(Snp.TurAdi(s["tur"]), P(odenen) + " / " + P(tutar), durum, Snp.Yuzde(oran * 100, 0)));
                icerik.Add(Ui.IlerlemeCubugu((double)oran, durum, 6));
            }
            return Ui.Dikey(6, icerik.ToArray());
        }

        public static object PanoFaturalar(Uygulama app)
        {
            // Lists up to 8 unpaid bills, ordered by the nearest payment deadline.
            var faturalar = app.Listele("elektrik_fatura", new Kosul { ["odeme_durumu"] = "odenmedi" }, "son_odeme_tarihi ASC", 8);
            if (faturalar.Count == 0) return Ui.Bos("Ödenmemiş elektrik faturası yok.", "simsek");

            return Ui.Tablo(["Fatura", "Kaynak", "Tutar:sag", "Kalan gün:sag"],
                faturalar.Select(f =>
                {
                    // kalan is days from today to the deadline, and null when there is no
                    // deadline. A negative value shows as "N gün geçti". Example: -2 shows "2 gün
                    // geçti" in red, because any value of 3 or less, overdue ones included, is
                    // red, and up to 7 is yellow.
                    int? kalan = f.Bos("son_odeme_tarihi") ? null : Tr.GunFarki(Tr.Bugun(), f.Metin("son_odeme_tarihi"));
                    var etiket = kalan == null ? Ui.Yazi("—", false, 13, false, true)
                        : Ui.Rozet(kalan < 0 ? -kalan + " gün geçti" : kalan + " gün", kalan <= 3 ? "kirmizi" : kalan <= 7 ? "sari" : "gri");
                    return new object[] { f.Metin("fatura_no"), app.GorunumAdi("su_kaynagi", f.Tam("su_kaynagi_id")), P(f.Ondalik("toplam_tutar")), etiket };
                }),
                acEylem: i => Gezgin.Ac("elektrik_fatura", faturalar[i].Id));
        }

        public static object PanoKaynakEnerji(Uygulama app)
        {
            string bas = Tr.AyBasi();
            // Every source whose durum is not "kapali" gets a row. Each row runs two aggregate
            // queries for the current month.
            var kaynaklar = app.Listele("su_kaynagi", new Kosul { ["durum !="] = "kapali" }, "kaynak_kodu ASC");
            if (kaynaklar.Count == 0) return Ui.Bos("Su kaynağı tanımlanmadı.", "damla");

            var satirlar = new List<object[]>();
            foreach (var k in kaynaklar)
            {
                var sulama = app.Db.Satir("SELECT COALESCE(SUM(`sure_saat`),0) AS s, COALESCE(SUM(`gece_saat`),0) AS g, COALESCE(SUM(`m3`),0) AS m FROM `sulama_kaydi` WHERE `su_kaynagi_id` = ? AND `baslangic` >= ?", k.Id, bas);
                // Bills count toward the month when their period ends on or after the month's
                // first day, and their kWh is the sum of the three tariff slices.
                var fatura = app.Db.Satir("SELECT COALESCE(SUM(`kwh_t1_gunduz` + `kwh_t2_puant` + `kwh_t3_gece`),0) AS kwh, COALESCE(SUM(`toplam_tutar`),0) AS tl FROM `elektrik_fatura` WHERE `su_kaynagi_id` = ? AND `donem_bitis` >= ?", k.Id, bas);

                decimal saat = sulama.Ondalik("s"), m3 = sulama.Ondalik("m");
                decimal kwh = fatura.Ondalik("kwh"), tl = fatura.Ondalik("tl");

                // Faturası henüz gelmemiş ayda önceki faturanın kWh/m³ ve birim maliyetiyle tahmin: Tahmini önekle belirtilir.
                bool tahmin = false;
                // An estimate is made only when the month has water volume but no billed kWh, and
                // only from the source's latest bill by period end. With no bill, or a kWh/m³
                // ratio of zero or less, the zeros stay.
                if (kwh <= 0 && m3 > 0)
                {
                    var son = app.Listele("elektrik_fatura", new Kosul { ["su_kaynagi_id"] = k.Id }, "donem_bitis DESC", 1).FirstOrDefault();
                    if (son != null)
                    {
                        decimal oran = Snp.FaturaKwhM3(app, son);
                        if (oran > 0)
                        {
                            // The estimate scales the last bill's kWh/m³ by this month's volume
                            // and prices it at that bill's cost per kWh. Example: 2000 m³ × 0.5 =
                            // 1000 kWh, and a last bill of 12 000 for 4000 kWh gives 1000 × 12 000
                            // / 4000 = 3000.
                            kwh = Snp.Yuvarla(m3 * oran);
                            decimal toplamKwh = son.Ondalik("kwh_t1_gunduz") + son.Ondalik("kwh_t2_puant") + son.Ondalik("kwh_t3_gece");
                            tl = toplamKwh > 0 ? Snp.Yuvarla(kwh * son.Ondalik("toplam_tutar") / toplamKwh, 2) : 0;
                            tahmin = true;
                        }
                    }
                }

                // Estimated kWh and amount cells get the "≈ " prefix. The night share is night
                // hours ÷ total hours × 100, and "—" when there were no irrigation hours.
                satirlar.Add(new object[] { k.Metin("kaynak_kodu"), Snp.Saatlik(saat), Snp.M3(m3), (tahmin ? "≈ " : "") + Tr.SayiBicim(kwh), (tahmin ? "≈ " : "") + P(tl), saat > 0 ? Snp.Yuzde(sulama.Ondalik("g") / saat * 100, 0) : "—" });
            }
            var tablo = Ui.Tablo(["Kaynak", "Sulama:sag", "m³:sag", "kWh:sag", "Tutar:sag", "Gece:sag"], satirlar,
                acEylem: i => Gezgin.Ac("su_kaynagi", kaynaklar[i].Id));
            // The footnote is added only if some cell is a string beginning with "≈", which here
            // only the estimate prefix produces.
            return satirlar.Any(s => s.Any(h => h is string z && z.StartsWith('≈'))) ? Ui.Dikey(6, tablo, Ui.Ipucu("≈ Bu ayın faturası gelmedi; son faturanın kWh/m³ ve birim maliyetiyle tahmin edildi.")) : tablo;
        }

        public static object PanoTahsis(Uygulama app)
        {
            // Only sources with a positive annual allocation are listed, so the usage percentage
            // always has an allocation behind it.
            var kaynaklar = app.Listele("su_kaynagi", new Kosul { ["tahsis_m3_yil >"] = 0 }, "kaynak_kodu ASC");
            if (kaynaklar.Count == 0) return Ui.Bos("Tahsisi girilmiş kaynak yok.", "damla");

            var icerik = new List<UIElement>();
            foreach (var k in kaynaklar)
            {
                decimal oran = k.Ondalik("tahsis_kullanim_orani");
                string durum = Snp.TahsisDurumu(oran);
                // Same colour rule as KaynakOzeti: only "kirmizi" and "sari" pass through, and
                // anything else is green. The bar is capped at a full fraction.
                string renk = durum == "kirmizi" ? "kirmizi" : durum == "sari" ? "sari" : "yesil";
                icerik.Add(Ui.ListeOgesi(k.Metin("kaynak_kodu") + " · " + k.Metin("ad"), Snp.M3(k.Ondalik("yil_kullanim_m3")) + " / " + Snp.M3(k.Ondalik("tahsis_m3_yil")), renk, Snp.Yuzde(oran, 0), () => Gezgin.Ac("su_kaynagi", k.Id)));
                icerik.Add(Ui.IlerlemeCubugu((double)Math.Min(1, oran / 100), renk, 8));
            }
            return Ui.Dikey(6, icerik.ToArray());
        }

        public static object PanoBeyan(Uygulama app)
        {
            var sezon = Snp.AktifSezon(app);
            if (sezon == null) return Ui.Bos("Sezon tanımlanmadı.", "gunes");
            // This uses the same undeclared-partner rule as SezonOzeti: active, with an active
            // operated parcel, and no declaration this season.
            long beyansiz = app.Db.DegerTam(
                "SELECT COUNT(*) FROM `ortak` o WHERE o.`durum` = 'aktif' AND EXISTS (SELECT 1 FROM `parsel` p WHERE p.`isleten_id` = o.`id` AND p.`aktif` = 1) " +
                "AND NOT EXISTS (SELECT 1 FROM `urun_beyan` b WHERE b.`ortak_id` = o.`id` AND b.`sezon_id` = ?)", sezon.Id);
            // Undeclared area sums the irrigable dekar of active parcels that appear on no
            // declaration line of this season.
            decimal beyansizDekar = app.Db.DegerOndalik("SELECT COALESCE(SUM(p.`sulanabilir_alan_dekar`),0) FROM `parsel` p WHERE p.`aktif` = 1 AND p.`id` NOT IN (SELECT bk.`parsel_id` FROM `urun_beyan_kalem` bk JOIN `urun_beyan` b ON b.`id` = bk.`urun_beyan_id` WHERE b.`sezon_id` = ?)", sezon.Id);
            decimal beyanliDekar = app.Db.DegerOndalik("SELECT COALESCE(SUM(`toplam_dekar`),0) FROM `urun_beyan` WHERE `sezon_id` = ?", sezon.Id);
            long uyumsuz = app.Db.DegerTam("SELECT COUNT(*) FROM `urun_beyan` WHERE `sezon_id` = ? AND `kontrol_durumu` = 'uyumsuz'", sezon.Id);
            string son = sezon.Metin("beyan_son_tarihi");

            return Ui.Dikey(10,
                Ui.Izgara(new UIElement[] {
                    Ui.Istatistik("Beyan vermeyen ortak", beyansiz.ToString(Snp.Inv), "kullanicilar", beyansiz > 0 ? "turuncu" : "yesil", sezon.Metin("sezon_kodu")),
                    Ui.Istatistik("Beyansız alan", Snp.Da(beyansizDekar), "harita", beyansizDekar > 0 ? "sari" : "yesil", "Beyanlı " + Snp.Da(beyanliDekar)) },
                    2, 12, 160),
                son.Length > 0 ? Ui.Ipucu("Beyan son tarihi " + Tr.TarihBicim(son) + (uyumsuz > 0 ? " · " + uyumsuz + " uyumsuz beyan" : "")) : null,
                Ui.Buton("Beyanlar", "baglanti", "belge", () => Gezgin.Liste("urun_beyan", new { sezon_id = sezon.Id })));
        }

        public static object PanoBorclular(Uygulama app)
        {
            // Takes up to 8 partners who are either removed from the rotation or awaiting
            // approval, ordered by name.
            var liste = app.Listele("ortak", new Kosul { ["su_kesme_durumu"] = new[] { "plandan_cikarildi", "uyari" } }, "ad_soyad_unvan ASC", 8);
            if (liste.Count == 0) return Ui.Bos("Su nöbetinden çıkarılan ortak yok.", "onay");
            // Vadesi geçmiş sütunu yalnız para yetkisi varken eklenir; sütun yoksa sorgu da yapılmaz.
            bool para = Snp.ParaGorur(app);
            // The column headers are given as strings, which convert implicitly to TabloSutunu.
            // The optional third column is built with true as its second argument.
            var sutunlar = new List<TabloSutunu> { "Ortak", "Durum" };
            if (para) sutunlar.Add(new TabloSutunu("Vadesi geçmiş", true));
            return Ui.Tablo(sutunlar,
                liste.Select(o =>
                {
                    var hucreler = new List<object> { o.Metin("ortak_no") + " " + o.Metin("ad_soyad_unvan"), Ui.SecimRozeti(app, "ortak", "su_kesme_durumu", o["su_kesme_durumu"]) };
                    // Each row gets its overdue amount only when the column exists, so the cell
                    // count always matches the column count.
                    if (para) hucreler.Add(P(Snp.VadesiGecmis(app, o.Id)));
                    return hucreler;
                }),
                acEylem: i => Gezgin.Ac("ortak", liste[i].Id));
        }

        public static object PanoAriza(Uygulama app)
        {
            var icerik = new List<UIElement>();
            // Faulty sources are listed in red and sources under maintenance in yellow, with the
            // status text from app.Goster.
            foreach (var k in app.Listele("su_kaynagi", new Kosul { ["durum"] = new[] { "arizali", "bakimda" } }, "kaynak_kodu ASC"))
                icerik.Add(Ui.ListeOgesi(k.Metin("kaynak_kodu") + " " + k.Metin("ad"), app.Goster("su_kaynagi", "durum", k["durum"]), k.Metin("durum") == "arizali" ? "kirmizi" : "sari", acEylem: () => Gezgin.Ac("su_kaynagi", k.Id)));
            // Only active sources go through Snp.Verim, and a row is added only when that result
            // sets Uyari.
            foreach (var k in app.Listele("su_kaynagi", new Kosul { ["durum"] = "aktif" }, "kaynak_kodu ASC"))
            {
                var verim = Snp.Verim(app, k);
                if (verim.Uyari) icerik.Add(Ui.ListeOgesi(k.Metin("kaynak_kodu") + " pompa verimi", verim.Mesaj, "turuncu", Tr.SayiBicim(verim.Gercek, 3) + " kWh/m³", () => Gezgin.Ac("su_kaynagi", k.Id)));
            }
            // Suspicious meter records count only while they are not yet accrued. Bills count when
            // awaiting distribution or in preview, but the link filters its list on "bekliyor"
            // only.
            long supheli = app.Say("sulama_kaydi", new Kosul { ["sayac_supheli"] = 1, ["tahakkuk_edildi"] = 0 });
            if (supheli > 0) icerik.Add(Ui.ListeOgesi("Şüpheli sayaç kaydı", supheli + " kayıt incelenmeli", "kirmizi", acEylem: () => Gezgin.Liste("sulama_kaydi", new { sayac_supheli = 1 })));
            long fatura = app.Say("elektrik_fatura", new Kosul { ["paylastirma_durumu"] = new[] { "bekliyor", "onizleme" } });
            if (fatura > 0) icerik.Add(Ui.ListeOgesi("Paylaştırılmamış fatura", fatura + " fatura bekliyor", "sari", acEylem: () => Gezgin.Liste("elektrik_fatura", new { paylastirma_durumu = "bekliyor" })));
            return icerik.Count == 0 ? Ui.Bos("Arıza, şüpheli sayaç ya da bekleyen fatura yok.", "onay") : Ui.Dikey(2, icerik.ToArray());
        }

        public static object PanoYasalTarihler(Uygulama app)
        {
            // Takes at most 3 upcoming meetings in state "planlandi" or "ilan_edildi", earliest
            // first.
            var toplantilar = app.Listele("toplanti", new Kosul { ["durum"] = new[] { "planlandi", "ilan_edildi" }, ["toplanti_tarihi >="] = ":bugun" }, "toplanti_tarihi ASC", 3);
            if (toplantilar.Count == 0) return Ui.Bos("Planlanmış toplantı yok.", "kitap");

            var icerik = new List<UIElement>();
            foreach (var t in toplantilar)
            {
                icerik.Add(Ui.UstBaslik(app.Goster("toplanti", "tur", t["tur"]) + " · " + Tr.TarihSaatBicim(t.Metin("toplanti_tarihi"))));
                // Each meeting can show up to three dated steps. Empty dates are skipped, and the
                // announcement and ministry-representative steps appear only for a general
                // assembly.
                foreach (var (ad, alan) in new[] { ("İlan", "ilan_tarihi"), ("Bakanlık temsilcisi başvurusu", "bakanlik_temsilci_basvuru"), ("Toplantı", "toplanti_tarihi") })
                {
                    string tarih = Snp.Gun(t.Metin(alan));
                    if (tarih.Length == 0 || (alan != "toplanti_tarihi" && !Snp.GenelKurulMu(t))) continue;
                    // The day difference picks both colour and label: past dates are gray "Geçti",
                    // 0 is "Bugün", up to 7 is red, up to 15 yellow, and later blue. Example: 10
                    // days ahead shows yellow "10 gün".
                    int gunFarki = Tr.GunFarki(Tr.Bugun(), tarih);
                    icerik.Add(Ui.ListeOgesi(ad, Tr.TarihUzun(tarih, false), gunFarki < 0 ? "gri" : gunFarki <= 7 ? "kirmizi" : gunFarki <= 15 ? "sari" : "mavi", gunFarki < 0 ? "Geçti" : gunFarki == 0 ? "Bugün" : gunFarki + " gün", () => Gezgin.Ac("toplanti", t.Id)));
                }
            }
            return Ui.Dikey(2, icerik.ToArray());
        }
    }
}
