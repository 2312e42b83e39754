/*
 * Builds the collection desk page, which has three tabs picked by the "sekme" parameter: taking
 * payments from a member, a debtor list with bulk notices, and pending bank movements. Ciz picks
 * the tab and draws the tab bar, then passes the shared body stack and page object to Tahsilat,
 * Borclar or Banka, which append cards and toolbar actions. All view state lives in the page
 * context parameters. Each button that changes what is shown writes parameters and calls Yenile,
 * so the page is drawn again from scratch instead of being patched. Click handlers capture records
 * loaded at draw time, and only the reload brings in fresh data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CY.Arayuz;
using CY.Veri;

namespace SuNobetiPro;

/// <summary>Tahsilat masası: ortak bul, borç listesi, banka hareketi onaylama.</summary>
public static class TahsilatMasasiSayfasi
{
    /// <summary>
    /// Entry point for every draw. It resolves the tab and the member, builds the tab bar, and
    /// returns the SayfaIcerigi that the chosen tab method has filled.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Runs on every draw, before any of the counts or lists below are read.
        Snp.YaptirimTara(app);
        // Any value other than "borclar" or "banka", including a missing one, falls back to
        // "tahsilat". For example, sekme=xyz shows the payment tab.
        var sekme = b.Al("sekme") is "borclar" or "banka" ? b.Al("sekme")! : "tahsilat";
        // When the page is opened from a member record and no "ortak" parameter exists, that
        // record's id becomes the member. An explicit "0" is not null, so it overrides this.
        if (b.Varlik == "ortak" && b.Id is { } kendi && b.Al("ortak") is null) b.Parametreler["ortak"] = kendi.ToString(Snp.Inv);

        // The pending bank movement count goes into the third tab label, for example "Banka
        // hareketleri (3)". The suffix is left out at zero.
        var banka = app.Say("banka_hareket", new Kosul { ["durum"] = "bekliyor" });
        // Each tab button clears every parameter before it sets the tab, so a member, search text
        // or age filter from the old tab does not carry over.
        var sekmeler = Ui.Segment(
        [
            ("Tahsilat", sekme == "tahsilat", () => { b.Parametreler.Clear(); ArayuzUzantilari.Parametre(b, "sekme", "tahsilat").Yenile(); }),
            ("Borç listesi ve bildirim", sekme == "borclar", () => { b.Parametreler.Clear(); ArayuzUzantilari.Parametre(b, "sekme", "borclar").Yenile(); }),
            ("Banka hareketleri" + (banka > 0 ? " (" + banka + ")" : ""), sekme == "banka", () => { b.Parametreler.Clear(); ArayuzUzantilari.Parametre(b, "sekme", "banka").Yenile(); })
        ]);
        // govde is the single stack that the tab methods append cards to. sayfa wraps it and also
        // holds the toolbar actions and the subtitle.
        var govde = Ui.Dikey(16, sekmeler);
        var sayfa = new SayfaIcerigi(govde);

        if (sekme == "borclar") Borclar(app, b, govde, sayfa);
        else if (sekme == "banka") Banka(app, b, govde, sayfa);
        else Tahsilat(app, b, govde, sayfa);
        return sayfa;
    }

    /// <summary>
    /// The search bar is always drawn. Without a resolved member the method shows either the search
    /// results or the recent receipts and returns early. With a member it adds the summary, the
    /// open installments and, with write permission, the payment form and actions.
    /// </summary>
    private static void Tahsilat(Uygulama app, SayfaBaglami b, Yigin govde, SayfaIcerigi sayfa)
    {
        // A missing parameter becomes "" and is trimmed, so text that is only whitespace does not
        // reach the two-character search threshold below.
        var q = (b.Al("q") ?? "").Trim();
        var arama = Ui.Metin(null, q, "Ad, ortak no, TCKN ya da telefon");
        arama.Width = 320;
        // Writing "0" instead of leaving "ortak" absent stops Ciz from putting back the id of the
        // record the page was opened from, so the typed text alone decides the member.
        void Ara() { b.Parametreler.Clear(); ArayuzUzantilari.Parametre(b, "ortak", "0").Parametre("q", arama.Deger).Yenile(); }
        // Pressing Enter in the box runs the same search as the button.
        arama.Kutu.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Ara(); };
        govde.Children.Add(Ui.Kart(SnpArayuz.Satir(arama, Ui.Buton("Ara", "ikincil", "ara", Ara))));

        // Only a value that Cevir.SayisalMi accepts is converted. Anything else, including a
        // missing parameter, counts as 0, which means no member is chosen.
        long ortakId = b.Al("ortak") is var ortakParametresi && Cevir.SayisalMi(ortakParametresi ?? "") ? Cevir.Tam(ortakParametresi) : 0;
        // The search runs only when no member is chosen and the query has at least two characters.
        // A single "a" falls through to the recent receipts view.
        if (ortakId == 0 && q.Length >= 2)
        {
            var bulunan = OrtakAra(app, q);
            // A single match opens that member directly. Zero or several matches show the table,
            // which shows its empty text for zero. A row click sets "ortak" while keeping q, so
            // the next draw skips the search.
            if (bulunan.Count == 1) ortakId = bulunan[0].Id;
            else
            {
                govde.Children.Add(Ui.Kart(Ui.Tablo(
                    ["Ortak no", "Ad soyad / unvan", "Köy", "Telefon", "Bakiye:sag"],
                    bulunan.Select(o => (object[])[o.Metin("ortak_no"), o.Metin("ad_soyad_unvan"), o.Metin("koy_mahalle"), Tr.TelefonBicim(o.Metin("telefon")), Tr.ParaBicim(Snp.Bakiye(app, o.Id))]), null,
                    i => ArayuzUzantilari.Parametre(b, "ortak", bulunan[i].Id).Yenile(), "Aramaya uyan ortak yok.", true), "Arama sonuçları"));
                // Returning here keeps the member sections from drawing under the result list.
                return;
            }
        }
        // An id that does not resolve to a record gives null and is treated the same as no member.
        var ortak = ortakId > 0 ? app.Bul("ortak", ortakId) : null;
        if (ortak is null)
        {
            // The landing view shows the last 8 non-cancelled receipts, newest first. A row click
            // opens that receipt.
            var son = app.Listele("tahsilat", new Kosul { ["iptal"] = 0 }, "tarih DESC", 8);
            govde.Children.Add(Ui.Kart(Ui.Tablo(
                ["Makbuz", "Tarih", "Ortak", "Tutar:sag", "Şekil"],
                son.Select(t => (object[])[t.Metin("makbuz_no"), Tr.TarihBicim(t.Metin("tarih")), app.GorunumAdi("ortak", t.Tam("ortak_id")), Tr.ParaBicim(t.Ondalik("tutar")), app.Goster("tahsilat", "odeme_sekli", t["odeme_sekli"])]),
                null, i => Gezgin.Ac("tahsilat", son[i].Id), "Henüz tahsilat yok.", true),
                "Son tahsilatlar", null, "Tahsilat almak için ortak arayın."));
            return;
        }

        // A positive balance is coloured orange. A positive overdue amount is coloured red and
        // gets the largest delay in days as a subtitle.
        decimal bakiye = Snp.Bakiye(app, ortak.Id), gecikme = Snp.VadesiGecmis(app, ortak.Id);
        // The order flag from Snp.OnceGecikme is passed here and also picks the footnote text
        // under the installment table, so the table and the footnote describe the same offset
        // order.
        var taksitler = Snp.AcikTaksitler(app, ortak.Id, Snp.OnceGecikme(app));
        // The per-installment late fee totals are summed and the out value is discarded. The card
        // labels this sum as not yet accrued.
        decimal gecikmeBirikmis = taksitler.Sum(t => Snp.GecikmeTutari(app, t, out _));
        // Remaining advances from non-cancelled receipts are summed. COALESCE turns "no receipts"
        // into 0 instead of null.
        decimal avans = app.Db.DegerOndalik("SELECT COALESCE(SUM(`avans_kalan`),0) FROM `tahsilat` WHERE `ortak_id` = ? AND `iptal` = 0", ortak.Id);

        govde.Children.Add(Ui.Kart(Ui.Dikey(12,
            Ui.Yatay(10, Ui.Yazi(ortak.Metin("ortak_no") + " · " + ortak.Metin("ad_soyad_unvan"), false, 16, true),
                     Ui.SecimRozeti(app, "ortak", "su_kesme_durumu", ortak["su_kesme_durumu"]),
                     Ui.Yazi(ortak.Metin("koy_mahalle") + " · " + Tr.TelefonBicim(ortak.Metin("telefon")), true)),
            Ui.DengeliIzgara(
            [
                Ui.Istatistik("Bakiye", Tr.ParaBicim(bakiye), "cuzdan", bakiye > 0 ? "turuncu" : "yesil"),
                Ui.Istatistik("Vadesi geçmiş", Tr.ParaBicim(gecikme), "saat", gecikme > 0 ? "kirmizi" : "gri", gecikme > 0 ? Snp.EnBuyukGecikme(app, ortak.Id) + " gün" : null),
                Ui.Istatistik("Birikmiş gecikme", Tr.ParaBicim(gecikmeBirikmis), "yuzde", gecikmeBirikmis > 0 ? "sari" : "gri", "Henüz tahakkuk edilmedi"),
                Ui.Istatistik("Avans", Tr.ParaBicim(avans), "artis", avans > 0 ? "mavi" : "gri")
            ]))));
        // Clearing all parameters drops the member and the search and returns to the search view;
        // "ortak" = 0 keeps the record the page was opened from from coming back as the member.
        sayfa.Aksiyonlar.Add(Ui.Buton("Başka ortak", "hayalet", "ara", () => { b.Parametreler.Clear(); ArayuzUzantilari.Parametre(b, "ortak", "0").Yenile(); }));

        // Rows whose installment has a positive GecikmeGun are shown red. The footer totals only
        // the remaining column.
        govde.Children.Add(Ui.Kart(
            Ui.Tablo(["Vade", "Tahakkuk", "Tür", "Tutar:sag", "Ödenen:sag", "Kalan:sag", "Gecikme:sag"],
                taksitler.Select(t => (object[])[Tr.TarihBicim(t.Metin("vade_tarihi")), app.GorunumAdi("tahakkuk", t.Tam("tahakkuk_id")), Snp.TurAdi(t["tur"]), Tr.ParaBicim(t.Ondalik("tutar")), Tr.ParaBicim(t.Ondalik("odenen")), Tr.ParaBicim(t.Ondalik("kalan")), Snp.GecikmeGun(t) > 0 ? Snp.GecikmeGun(t) + " gün" : "—"]),
                ["", "", "Toplam", "", "", Tr.ParaBicim(taksitler.Sum(t => t.Ondalik("kalan"))), ""],
                null, "Açık taksit yok.", true,
                i => Snp.GecikmeGun(taksitler[i]) > 0 ? "kirmizi" : null, true),
            "Açık taksitler (mahsup sırasıyla)", null,
            Snp.OnceGecikme(app) ? "Önce gecikme tahakkukları, sonra anapara; her grupta en eski vade önce." : "Önce anapara, sonra gecikme; her grupta en eski vade önce."));

        // Tahsilat formu
        if (!app.Kimlik.Izin("tahsilat", "yaz")) return;
        // The "tutar" parameter is written only by the preview button. When it parses, it both
        // prefills the amount and triggers the offset preview below. Users without write
        // permission on tahsilat have already returned above, so they get neither this form nor
        // the Ekstre or WhatsApp actions.
        decimal? onizlemeTutari = Tr.SayiCoz(b.Al("tutar") ?? "");
        // The default amount is the preview amount if there is one, otherwise the overdue total if
        // positive, otherwise the first open installment's remaining amount. For example, overdue
        // 0 and first kalan 250 gives 250. With no installments the field is empty.
        var tutar = Ui.Para("Tutar", onizlemeTutari ?? (gecikme > 0 ? gecikme : taksitler.FirstOrDefault()?.Ondalik("kalan")));
        // The options come from the entity's field definition. The selection comes from the
        // "sekil" parameter, or "nakit" when it is missing.
        var sekil = Ui.Secim("Ödeme şekli", app.Varlik("tahsilat").Alanlar["odeme_sekli"].Secenekler.Select(kv => new SecimOgesi(kv.Key, kv.Value)), b.Al("sekil") ?? "nakit");
        var aciklama = Ui.Metin("Açıklama");
        // The preview adds tutar and sekil to the parameters without clearing them, so the member
        // and the query survive the redraw. The description text is not stored and is blank after
        // the redraw.
        var onizleDugmesi = Ui.Buton("Mahsup önizlemesi", "ikincil", "goz", () => ArayuzUzantilari.Parametre(b, "tutar", tutar.Deger?.ToString(Snp.Inv)).Parametre("sekil", sekil.SeciliDeger).Yenile());
        var kaydet = Ui.Buton("Tahsil et ve makbuz yazdır", "ana", "cuzdan", () =>
        {
            // An empty, zero or negative amount is rejected before any save is attempted.
            if (tutar.Deger is not { } n || n <= 0) { Gezgin.Bildir("uyari", "Tutar girin."); return; }
            long id = 0;
            // The receipt is saved with today's date. The id is used only when Dene reports
            // success. After a success "tutar" is removed so the redraw does not show a preview of
            // money already collected.
            if (KayitIslemleri.Dene(app, () => id = app.Kaydet("tahsilat", new Kayit { ["tarih"] = Tr.Bugun(), ["ortak_id"] = ortak.Id, ["tutar"] = tutar.Deger, ["odeme_sekli"] = sekil.SeciliDeger, ["aciklama"] = aciklama.Deger })))
            { KayitIslemleri.Duyur("tahsilat", id); Gezgin.Yazdir("tahsilat", id, "makbuz"); b.Parametreler.Remove("tutar"); b.Yenile(); }
        });
        // The amount, method and description fields each take a third of the form width.
        var form = Ui.Dikey(12, Ui.Form((tutar, AlanGenisligi.Ucte1), (sekil, AlanGenisligi.Ucte1), (aciklama, AlanGenisligi.Ucte1)), Ui.Yatay(8, onizleDugmesi, kaydet));
        // The preview is built only for a positive amount. A value of 0 shows the form without a
        // table.
        if (onizlemeTutari is > 0)
        {
            // MahsupOnizle returns (installment, kind, amount) items plus the part left over.
            // "Kalan sonra" is the installment's kalan minus its offset amount, for example 300 −
            // 200 = 100.
            var (mahsuplar, kalan) = Snp.MahsupOnizle(app, ortak.Id, onizlemeTutari.Value);
            form.Children.Add(Ui.Tablo(["Taksit", "Vade", "Tür", "Mahsup:sag", "Kalan sonra:sag"],
                mahsuplar.Select(s => (object[])[app.GorunumAdi("taksit", s.Item1), Tr.TarihBicim(s.Item1.Metin("vade_tarihi")), s.Item2 == "gecikme" ? "Gecikme" : "Anapara", Tr.ParaBicim(s.Item3), Tr.ParaBicim(s.Item1.Ondalik("kalan") - s.Item3)]), [
                    "Toplam", "", "", Tr.ParaBicim(mahsuplar.Sum(s => s.Item3)), ""], null, "Mahsup edilecek açık taksit yok.", true));
            // A positive leftover, for example 1,000 paid against 800 open, shows the 200 as an
            // advance note.
            if (kalan > 0) form.Children.Add(Ui.Uyari(Tr.ParaBicim(kalan) + " avans olarak ortağın alacağına yazılır; sonraki tahakkuk kesinleşince kendiliğinden mahsup edilir.", "bilgi"));
        }
        govde.Children.Add(Ui.Kart(form, "Tahsilat al"));

        // Son makbuz — yazdır + WhatsApp
        var sonMakbuz = app.Listele("tahsilat", new Kosul { ["ortak_id"] = ortak.Id, ["iptal"] = 0 }, "tarih DESC", 1).FirstOrDefault();
        // Prints the member's account statement. It is added after the installment and form cards,
        // so it appears only for a resolved member with write permission.
        sayfa.Aksiyonlar.Add(Ui.Buton("Ekstre", "ikincil", "yazdir", () => Gezgin.Yazdir("ortak", ortak.Id, "hesap-ekstresi")));
        // This needs a non-cancelled receipt and a phone that passes Snp.CepTelefonu. The message
        // uses the balance computed at draw time, and a save triggers a reload that recomputes it.
        if (sonMakbuz is not null && Snp.CepTelefonu(ortak.Metin("telefon")))
            sayfa.Aksiyonlar.Add(Ui.Buton("Son makbuzu WhatsApp'la", "hayalet", "whatsapp", () => Ileti.Baglanti(Snp.WhatsAppAdresi(ortak.Metin("telefon"), sonMakbuz.Metin("makbuz_no") + " numaralı makbuzla " + Tr.ParaBicim(sonMakbuz.Ondalik("tutar")) + " tahsil edilmiştir. Güncel bakiyeniz: " + Tr.ParaBicim(bakiye) + ". " + app.Firma.Ad))));
        // The member number and name become the page subtitle.
        sayfa.AltBaslik = ortak.Metin("ortak_no") + " " + ortak.Metin("ad_soyad_unvan");
    }

    /// <summary>No, TCKN, telefon ya da ad fragmanıyla arama. Parametreli olduğu için arama terimi enjeksiyon yüzeyi değil.</summary>
    public static List<Kayit> OrtakAra(Uygulama app, string q)
    {
        // Only the digits of the query are kept, for matching national ID and phone numbers.
        var rakam = new string(q.Where(char.IsDigit).ToArray());
        // These are two values, one for each search expression the database helper builds for the
        // name and the member number.
        var args = new List<object?> { app.Db.AraDegeri(q), app.Db.AraDegeri(q) };
        var sql = "SELECT * FROM `ortak` WHERE " + app.Db.AraIfadesi("`ad_soyad_unvan`") + " OR " + app.Db.AraIfadesi("`ortak_no`");
        // With at least four digits the national ID and phone are also matched. The phone pattern
        // drops one leading zero, so "05321234567" matches telefon as "%5321234567%" while tckn
        // gets the full digits.
        if (rakam.Length >= 4) { sql += " OR `tckn` LIKE ? OR `telefon` LIKE ?"; args.Add("%" + rakam + "%"); args.Add("%" + (rakam.StartsWith('0') ? rakam[1..] : rakam) + "%"); }
        // Results are sorted by member number and capped at 30, so a broad query shows only the
        // first 30 matches.
        return app.Db.Satirlar(sql + " ORDER BY `ortak_no` LIMIT 30", args);
    }

    // ---------------------------------------------------------------- borç listesi ve toplu bildirim
    private static readonly (string Deger, string Ad)[] Yaslar =
    [
        ("hepsi", "Tüm borçlular"), ("yaklasan", "Vadesi 7 gün içinde"),
        ("0-30", "0–30 gün"), ("31-90", "31–90 gün"), ("91-180", "91–180 gün"), ("180+", "180 gün üstü")
    ];

    /// <summary>
    /// Collects every member with an open or partial installment that still has an amount left,
    /// filters them by the selected age bucket, and sorts them. It then builds a checkbox table
    /// whose state the SMS and warning-letter actions read when clicked.
    /// </summary>
    private static void Borclar(Uygulama app, SayfaBaglami b, Yigin govde, SayfaIcerigi sayfa)
    {
        // An unknown or missing "yas" value falls back to "hepsi".
        var yas = b.Al("yas") is { } y0 && Yaslar.Any(x => x.Deger == y0) ? y0 : "hepsi";
        // Bucket buttons set "sekme" and "yas" without clearing, so the tab stays on the debtor
        // list.
        govde.Children.Add(Ui.YatayKaydirici(Ui.Segment(Yaslar.Select(x => (x.Ad, x.Deger == yas, (Action)(() => ArayuzUzantilari.Parametre(b, "sekme", "borclar").Parametre("yas", x.Deger).Yenile()))).ToArray())));

        // bugun and vade_tarihi are compared with CompareOrdinal below, which relies on both
        // having the same format, one whose text order matches date order.
        var bugun = Tr.Bugun();
        // Gecikme kaynağı TAKSİT'tir (açık/kısmi); vadesi geçmiş tahakkuk gövdesi değil.
        var liste = new List<(Kayit O, decimal Bakiye, decimal Gecikme, int Gun, Kayit? Tak)>();
        // DISTINCT gives one iteration per member, however many open installments that member has.
        foreach (long oid in app.Db.KolonTam("SELECT DISTINCT `ortak_id` FROM `taksit` WHERE `durum` IN ('acik','kismi') AND `kalan` > 0"))
        {
            // Ids whose member record cannot be found are skipped.
            var o = app.Bul("ortak", oid); if (o is null) continue;
            decimal bakiye = Snp.AcikBorc(app, oid), gecikmeTutar = Snp.VadesiGecmis(app, oid);
            int enGun = Snp.EnBuyukGecikme(app, oid);
            // This is the earliest-due open installment with an amount left. It feeds the
            // "yaklasan" test, the last-notice column and the SMS link.
            var sonrakiTak = app.Listele("taksit", new Kosul { ["ortak_id"] = oid, ["durum"] = Snp.AcikTaksit, ["kalan >"] = 0 }, "vade_tarihi ASC", 1).FirstOrDefault();
            // "yaklasan" checks only the earliest open installment: it must be due today or within
            // 7 days. So a member whose earliest installment is already past due is excluded even
            // if another is due soon. "0-30" also requires a positive overdue amount, because
            // enGun 0 would otherwise match.
            bool uyar = yas switch { "yaklasan" => sonrakiTak is not null && string.CompareOrdinal(sonrakiTak.Metin("vade_tarihi"), bugun) >= 0 && Tr.GunFarki(bugun, sonrakiTak.Metin("vade_tarihi")) <= 7, "0-30" => gecikmeTutar > 0 && enGun <= 30, "31-90" => enGun > 30 && enGun <= 90, "91-180" => enGun > 90 && enGun <= 180, "180+" => enGun > 180, _ => true };
            if (uyar) liste.Add((o, bakiye, gecikmeTutar, enGun, sonrakiTak));
        }
        // The list is sorted by overdue amount first and then by balance, both descending.
        liste = [.. liste.OrderByDescending(x => x.Gecikme).ThenByDescending(x => x.Bakiye)];

        // Filled while the table rows are built. Actions read IsChecked at click time, so
        // unticking a box takes effect without a reload.
        var secimler = new List<(CheckBox Kutu, Kayit O, Kayit? Tak)>();
        var tablo = Ui.Tablo([new TabloSutunu("", false, "34", 0, false), "Ortak", new TabloSutunu("Köy", false, "Auto", 0, false), new TabloSutunu("Telefon", false, "Auto", 0, false), new TabloSutunu("Açık borç", true, "Auto", 0, false), new TabloSutunu("Vadesi geçmiş", true, "Auto", 0, false), new TabloSutunu("Gecikme", true, "Auto", 0, false), new TabloSutunu("Son bildirim", false, "Auto", 0, false), new TabloSutunu("Su", false, "Auto", 0, false)],
            liste.Select(s =>
            {
                // Members with an overdue amount start ticked.
                var kutu = new CheckBox { IsChecked = s.Gecikme > 0, VerticalAlignment = VerticalAlignment.Center };
                secimler.Add((kutu, s.O, s.Tak));
                // The last-notice date comes from the next installment. It shows "—" when there is
                // no installment or the field is empty.
                return (object[])[kutu, s.O.Metin("ortak_no") + " " + s.O.Metin("ad_soyad_unvan"), s.O.Metin("koy_mahalle"), Tr.TelefonBicim(s.O.Metin("telefon")), Tr.ParaBicim(s.Bakiye), Tr.ParaBicim(s.Gecikme), s.Gun > 0 ? s.Gun + " gün" : "—", s.Tak?.Bos("son_bildirim_tarihi") == false ? Tr.TarihBicim(s.Tak.Metin("son_bildirim_tarihi")) : "—", Ui.SecimRozeti(app, "ortak", "su_kesme_durumu", s.O["su_kesme_durumu"])];
            }),
            ["", "Toplam (" + liste.Count + ")", "", "", Tr.ParaBicim(liste.Sum(s => s.Bakiye)), Tr.ParaBicim(liste.Sum(s => s.Gecikme)), "", "", ""],
            null, "Bu süzgece uyan borçlu ortak yok.", true, null, true);
        govde.Children.Add(Ui.Kart(tablo, "Borç listesi", null, "SMS yalnızca SMS iznini veren ve geçerli cep telefonu olan ortaklara; aynı taksit için 7 gün içinde ikinci SMS kaydedilmez."));

        // Members flagged "uyari" for water cut-off are listed whatever the age filter is.
        var kesim = app.Listele("ortak", new Kosul { ["su_kesme_durumu"] = "uyari" }, "ad_soyad_unvan ASC");
        if (kesim.Count > 0)
        {
            // Only managers get the remove-from-plan button in each row. Others see a
            // waiting-for-approval label.
            var yonetici = Snp.Yonetici(app);
            govde.Children.Add(Ui.Kart(Ui.Tablo(["Ortak", "Vadesi geçmiş:sag", "Gecikme:sag", new TabloSutunu("", false, "Auto", 0, false)],
                kesim.Select(o => (object[])[o.Metin("ortak_no") + " " + o.Metin("ad_soyad_unvan"), Tr.ParaBicim(Snp.VadesiGecmis(app, o.Id)), Snp.EnBuyukGecikme(app, o.Id) + " gün",
                    yonetici ? (object)Ui.Buton("Plandan çıkar", "tehlike", "kilit", () => { if (KayitIslemleri.Dene(app, () => Snp.PlandanCikar(app, o.Id))) { KayitIslemleri.Duyur("ortak", o.Id); b.Yenile(); } }) : Ui.Yazi("Yönetici onayında", true)]), null, null, "Kayıt bulunamadı.", true),
                "Su kesme önerileri", null, "Ana sözleşme eşiğini aşan ortaklar; yönetici onaylayınca su nöbetine alınmaz. İstisna ortak kartından gerekçe ve karar no ile verilir."));
        }

        // Toplu SMS — kuyruğa yaz, sonra "SMS gönderim dosyası" ile ilet
        var kuyruk = app.Listele("bildirim_kaydi", new Kosul { ["kanal"] = "sms", ["durum"] = "kuyrukta" }, "tarih ASC");
        // Both SMS buttons need write permission on bildirim_kaydi. The warning-letter button
        // below is added for everyone. The queue count in the second button comes from the list
        // loaded at draw time.
        if (app.Kimlik.Izin("bildirim_kaydi", "yaz"))
        {
            sayfa.Aksiyonlar.Add(Ui.Buton("Seçilenlere SMS (kuyruk)", "ikincil", "mesaj", () =>
            {
                // n counts the queued messages. atlanan collects the messages of Hata exceptions,
                // and only the first one is shown.
                int n = 0; var atlanan = new List<string>();
                foreach (var (_, o, tak) in secimler.Where(x => x.Kutu.IsChecked == true))
                {
                    try
                    {
                        // Each member is saved separately, so a Hata for one member is recorded
                        // and the loop goes on with the rest.
                        app.Kaydet("bildirim_kaydi", new Kayit { ["kanal"] = "sms", ["tur"] = "borc", ["ortak_id"] = o.Id, ["taksit_id"] = tak?.Id, ["mesaj"] = Snp.BorcMesaji(app, o, tak) }, null, null, KaydetSecenek.SessizSecenek);
                        n++;
                    }
                    catch (Hata h) { atlanan.Add(h.Message); }
                }
                // A single change notice is sent after the whole loop instead of one per message.
                KayitIslemleri.Duyur("bildirim_kaydi");
                Gezgin.Bildir(n > 0 ? "basari" : "uyari", n + " mesaj kuyruğa eklendi." + (atlanan.Count > 0 ? " Atlanan " + atlanan.Count + ": " + atlanan[0] : ""));
                b.Yenile();
            }));
            // The handler uses the queue list captured at draw time. The reload after queuing
            // refreshes both that list and the count in the label.
            sayfa.Aksiyonlar.Add(Ui.Buton("SMS gönderim dosyası (" + kuyruk.Count + ")", "hayalet", "excel", () =>
            {
                if (kuyruk.Count == 0) { Gezgin.Bildir("bilgi", "Kuyrukta SMS yok."); return; }
                // Rows are built from the queued ids. The export name joins the provider setting
                // and today's date, and a log entry records how many rows went out.
                var satirlar = Snp.SmsDosyasiHazirla(app, kuyruk.Select(k => k.Id));
                DisaAktar.Tablo(app, "sms-" + app.SektorAyarMetin("sms_saglayici", "netgsm") + "-" + Tr.Bugun(), "SMS", ["Telefon", "Mesaj", "Başlık"], satirlar);
                app.KayitEkle("sms_dosyasi", "bildirim_kaydi", null, satirlar.Count + " SMS gönderim dosyasına aktarıldı.");
                KayitIslemleri.Duyur("bildirim_kaydi");
                b.Yenile();
            }, "Sağlayıcının toplu gönderim ekranına yüklenecek dosya; program SMS'i kendisi göndermez."));
        }
        // Overdue is checked again at click time, so ticked members without an overdue amount are
        // skipped.
        sayfa.Aksiyonlar.Add(Ui.Buton("İhtarname (seçilenler)", "tehlike", "belge", () =>
        {
            var secili = secimler.Where(x => x.Kutu.IsChecked == true && Snp.VadesiGecmis(app, x.O.Id) > 0).ToList();
            if (secili.Count == 0) { Gezgin.Bildir("uyari", "Vadesi geçmiş borcu olan ortak seçin."); return; }
            // One document holds every selected member. A page break comes before every member
            // except the first, so there is no blank first page.
            var yazici = BelgeServisi.Yazici(app, "İhtarname", secili.Count + " ortak", null, DateTime.Today);
            for (int i = 0; i < secili.Count; i++)
            {
                if (i > 0) yazici.SayfaSonu();
                SnpBelgeler.IhtarnameGovdesi(yazici, app, secili[i].O);
            }
            DisaAktar.Pdf(app, yazici, "ihtarname-" + Tr.Bugun());
            // Announces a change to installments after the PDF is written.
            KayitIslemleri.Duyur("taksit");
        }));
    }

    // ---------------------------------------------------------------- banka hareketi eşleştirme
    private static void Banka(Uygulama app, SayfaBaglami b, Yigin govde, SayfaIcerigi sayfa)
    {
        // Pending movements are listed oldest first.
        var liste = app.Listele("banka_hareket", new Kosul { ["durum"] = "bekliyor" }, "tarih ASC");
        // Editing needs write permission on both bank movements and receipts, because converting a
        // movement creates a receipt.
        bool yaz = app.Kimlik.Izin("banka_hareket", "yaz") && app.Kimlik.Izin("tahsilat", "yaz");
        govde.Children.Add(Ui.Uyari("Banka hesap hareketlerini Excel / CSV olarak alın (Tarih, Açıklama, Tutar, Dekont no sütunları). Açıklamadaki ortak no (O-00012), TCKN ya da sayaç kart no yakalanır; eşleşen hareket onayla tahsilata dönüşür ve FIFO mahsup edilir. Program bankaya bağlanmaz.", "bilgi"));

        // All members are loaded once and shared as the dropdown options of every row.
        var ortaklar = app.Db.Satirlar("SELECT `id`, `ortak_no`, `ad_soyad_unvan` FROM `ortak` ORDER BY `ortak_no`")
            .Select(o => new SecimOgesi(o.Id.ToString(Snp.Inv), o.Metin("ortak_no") + " " + o.Metin("ad_soyad_unvan"))).ToList();

        var tablo = Ui.Tablo([new TabloSutunu("Tarih", false, "Auto", 0, false), new TabloSutunu("Açıklama", false, "2*", 0, false), new TabloSutunu("Tutar", true, "Auto", 0, false), new TabloSutunu("Eşleşen ortak", false, "240", 0, false), new TabloSutunu("Yöntem", false, "Auto", 0, false), new TabloSutunu("", false, "Auto", 0, false)],
            liste.Select(h =>
            {
                // The suggested member is preselected. With no suggestion the box shows
                // "Eşleşmedi".
                var secim = Ui.Secim(null, ortaklar, h.Bos("onerilen_ortak_id") ? null : h.Tam("onerilen_ortak_id").ToString(Snp.Inv), "Eşleşmedi");
                secim.Width = 230;
                secim.IsEnabled = yaz;
                // Each change saves the suggestion at once. An empty selection stores null. There
                // is no reload, so the table stays as it is.
                secim.Degisti += (_, _) =>
                {
                    if (KayitIslemleri.Dene(app, () => app.Kaydet("banka_hareket", new Kayit { ["onerilen_ortak_id"] = string.IsNullOrEmpty(secim.SeciliDeger) ? null : secim.SeciliDeger }, h.Id)))
                        KayitIslemleri.Duyur("banka_hareket", h.Id);
                };
                // Conversion reloads after success. "Yok say" sets the status to yok_sayildi, so
                // the row drops out of the pending list on reload.
                UIElement? islem = yaz ? Ui.Yatay(4,
                    Ui.Buton("Tahsilata dönüştür", "basari", "onay", () => { if (KayitIslemleri.Dene(app, () => Snp.BankaTahsilataDonustur(app, h.Id))) { KayitIslemleri.Duyur("tahsilat"); b.Yenile(); } }),
                    Ui.SimgeButon("kapat", "Yok say", () => { if (KayitIslemleri.Dene(app, () => app.Kaydet("banka_hareket", new Kayit { ["durum"] = "yok_sayildi" }, h.Id))) b.Yenile(); })) : null;
                // Without permission islem is null. The null-forgiving operator only quiets the
                // compiler, and the cell gets null.
                return (object[])[Tr.TarihBicim(h.Metin("tarih")), h.Metin("aciklama"), Tr.ParaBicim(h.Ondalik("tutar")), secim, Ui.SecimRozeti(app, "banka_hareket", "eslesme_yontemi", h["eslesme_yontemi"]), islem!];
            }),
            null, null, "Bekleyen banka hareketi yok.", true, null, true);
        // The card footnote gives the number of pending movements and their total amount.
        govde.Children.Add(Ui.Kart(tablo, "Bekleyen hareketler", null, liste.Count + " hareket · " + Tr.ParaBicim(liste.Sum(h => h.Ondalik("tutar")))));

        // The 8 most recent converted movements are shown. A click opens the linked receipt.
        var islenen = app.Listele("banka_hareket", new Kosul { ["durum"] = "tahsilata_donustu" }, "tarih DESC", 8);
        if (islenen.Count > 0)
            govde.Children.Add(Ui.Kart(Ui.Tablo(["Tarih", "Açıklama", "Tutar:sag", "Tahsilat"],
                islenen.Select(h => (object[])[Tr.TarihBicim(h.Metin("tarih")), h.Metin("aciklama"), Tr.ParaBicim(h.Ondalik("tutar")), app.GorunumAdi("tahsilat", h.Tam("tahsilat_id"))]),
                null, i => Gezgin.Ac("tahsilat", islenen[i].Tam("tahsilat_id")), "Kayıt bulunamadı.", true),
                "Son dönüştürülenler"));

        if (yaz)
        {
            // After an import the user sees the number of imported rows, plus the number of failed
            // rows with only the first error text.
            sayfa.Aksiyonlar.Add(Ui.Buton("Hesap hareketi dosyası yükle", "ana", "yukle", () =>
            {
                var dosya = Ileti.DosyaSec("Excel / CSV|*.xlsx;*.csv");
                if (dosya is null) return;
                var s = app.Excel.IceAktar("banka_hareket", dosya);
                KayitIslemleri.Duyur("banka_hareket");
                Gezgin.Bildir(s.HataliSatir > 0 ? "uyari" : "basari", s.Basarili + " hareket alındı" + (s.HataliSatir > 0 ? ", " + s.HataliSatir + " satır aktarılamadı: " + s.Hatalar.FirstOrDefault() : "."));
                b.Yenile();
            }));
            sayfa.Aksiyonlar.Add(Ui.Buton("Örnek şablon", "hayalet", "excel", () =>
            {
                // Cancelling the save dialog does nothing. Otherwise the template is written and
                // its folder is opened.
                var d = Ileti.DosyaKaydet("Excel|*.xlsx", "banka-hareket-sablonu.xlsx");
                if (d is null) return;
                app.Excel.SablonOlustur("banka_hareket", d);
                Ileti.KlasordeGoster(d);
            }));
        }
    }
}
