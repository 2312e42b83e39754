/*
 * Builds the cooperative's printed documents for one member, plan or invoice: account statements,
 * overdue and water-cut notices, debt-free letters, membership certificates, receipts, season debt
 * notices, declaration forms, irrigation schedules, electricity allocation sheets and inspection
 * reports. Each public method takes a Kayit plus the Uygulama and loads related rows through
 * app.Bul, app.Listele, app.Kalemler or raw SQL on app.Db. It then writes boxes, tables, totals,
 * notes and signatures into the builder in reading order. Most free text is passed through K
 * before entering the markup, where ** marks bold. The two Govde methods take BelgeIcerigi and ids
 * so bulk output can reuse them as a second page. IhtarnameGovdesi is the only method here that
 * writes to the database.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SuNobetiPro;

/// <summary>Resmi çıktılar: ortak hesap ekstresi, ihtarname, makbuz, ortaklık belgesi,
/// borç bildirimi, beyan formu, nöbet çizelgesi, tespit tutanağı, paylaştırma çetveli.</summary>
public static class SnpBelgeler
{
    /// <summary>
    /// Money formatting for every amount cell, footer and total in this class, delegated to
    /// Tr.ParaBicim.
    /// </summary>
    static string P(decimal x) => Tr.ParaBicim(x);
    /// <summary>
    /// Null becomes an empty string before escaping, so callers can pass optional record fields
    /// directly.
    /// </summary>
    static string K(string? s) => BelgeBicim.Kacis(s ?? "");

    /// <summary>
    /// Null and empty lines are filtered out, so callers pass `condition ? null : text` for
    /// optional lines. For example, KI("Ortak", "a", null, "") yields a box with the single line
    /// "a".
    /// </summary>
    static KutuIcerigi KI(string baslik, params string?[] satirlar)
        => new(baslik, satirlar.Where(x => !string.IsNullOrEmpty(x)).Select(x => x!).ToArray());

    /// <summary>Ortağın kimlik satırı (TC/VKN) — yetkisiz kullanıcıda maskeli.</summary>
    static string Kimlik(Uygulama app, Kayit o)
    {
        // Legal entities (kisi_turu "tuzel") use the tax number field vkn; every other member uses
        // tckn.
        var no = o.Metin("kisi_turu") == "tuzel" ? o.Metin("vkn") : o.Metin("tckn");
        // The full number is returned only when Snp.KimlikGorur allows it for the current user;
        // otherwise it goes through Snp.Maske. Callers test the returned length to decide whether
        // to print an identity line at all.
        return Snp.KimlikGorur(app) ? no : Snp.Maske(no);
    }

    /// <summary>Ortak kutusu — kimlik "Kimlik görüntüleme" yetkisine göre gösterilir, maskelenir ya da boşsa hiç gösterilmez.</summary>
    static KutuIcerigi OrtakKutusu(Uygulama app, Kayit o, string baslik = "Ortak")
        => KI(baslik,
            $"**{K(o.Metin("ad_soyad_unvan"))}**",
            $"Ortak no: {o.Metin("ortak_no")}" + (Kimlik(app, o).Length == 0 ? "" : $" · {(o.Metin("kisi_turu") == "tuzel" ? "VKN" : "TCKN")} {Kimlik(app, o)}"),
            o.Bos("koy_mahalle") ? null : K(o.Metin("koy_mahalle")) + (o.Bos("adres") ? "" : " · " + K(Tr.Kisalt(o.Metin("adres"), 80))),
            o.Bos("telefon") ? null : $"Tel: {Tr.TelefonBicim(o.Metin("telefon"))}");

    /// <summary>
    /// Writes the IBAN payment box only when the firm has a non-blank IBAN. Otherwise nothing is
    /// added. The notice and debt-notice bodies write their own variants with different wording, so
    /// changing this text does not affect them.
    /// </summary>
    static void OdemeBilgisi(BelgeYazici b, Uygulama app)
    {
        if (!string.IsNullOrWhiteSpace(app.Firma.Iban))
            b.BilgiKutusu($"Ödeme için IBAN: **{K(Alan.IbanBicim(app.Firma.Iban))}** · {K(app.Firma.Ad)} · açıklamaya ortak numaranızı yazın.");
    }

    /// <summary>Cari hesap ekstresi: tarihsel hareketler tek akışta (dönem borçlandırması + tahsilat).</summary>
    public static void HesapEkstresi(BelgeYazici b, Kayit o, Uygulama app)
    {
        // The statement period starts at the member's earliest accrual date. When the member has
        // no accruals the query yields null and today is used, so the period starts and ends on
        // the same day.
        var baslangic = Snp.Gun(app.Db.DegerMetin("SELECT MIN(`tarih`) FROM `tahakkuk` WHERE `ortak_id` = ?", o.Id)
                                ?? Tr.Bugun());
        // The second box shows the period, the water-cut status as its display label, and the area
        // the member operates from Snp.IsletilenDekar.
        b.Kutular(OrtakKutusu(app, o), KI("Ekstre",
            $"Dönem: {Tr.TarihBicim(baslangic)} – {Tr.TarihBicim(Tr.Bugun())}",
            $"Su kesme durumu: {app.Goster("ortak", "su_kesme_durumu", o["su_kesme_durumu"])}",
            $"İşletilen alan: {Snp.Da(Snp.IsletilenDekar(app, o.Id, 0))}"));

        // Accruals and collections are merged into one list. In each tuple exactly one of Borc and
        // Alacak is set; the other is zero.
        var hareketler = new List<(string Tarih, string Belge, string Aciklama, decimal Borc, decimal Alacak)>();
        // Only finalised ("kesinlesti") accruals become debits. Drafts and other states never
        // appear on the statement.
        foreach (var h in app.Listele("tahakkuk", new Kosul { ["ortak_id"] = o.Id, ["durum"] = "kesinlesti" }, "tarih ASC"))
            hareketler.Add((h.Metin("tarih"), h.Metin("tahakkuk_no"), Snp.TurAdi(h["tur"]) + " · " + app.GorunumAdi("sezon", h.Tam("sezon_id")), h.Ondalik("toplam"), 0));
        // Collections flagged iptal are excluded; each remaining collection is a credit labelled
        // with its payment method.
        foreach (var t in app.Listele("tahsilat", new Kosul { ["ortak_id"] = o.Id, ["iptal"] = 0 }, "tarih ASC"))
            hareketler.Add((t.Metin("tarih"), t.Metin("makbuz_no"), "Tahsilat · " + app.Goster("tahsilat", "odeme_sekli", t["odeme_sekli"]), 0, t.Ondalik("tutar")));
        // The running balance is mutated inside the Select lambda below. The ToList call forces it
        // to run in row order, so after that line bakiye holds the final balance. The footer and
        // totals both rely on that final value.
        decimal bakiye = 0;
        // Rows are sorted by the raw date string, compared ordinally. On the same date,
        // ThenBy(Alacak) puts accruals (Alacak 0) before payments. For example, a 1000 accrual and
        // a 400 payment on one day show balances 1000 then 600; a positive balance means the
        // member owes.
        var rows = hareketler.OrderBy(h => h.Tarih, StringComparer.Ordinal).ThenBy(h => h.Alacak)
            .Select(h => { bakiye += h.Borc - h.Alacak;
                return new List<string> { Tr.TarihBicim(h.Tarih), h.Belge, K(h.Aciklama), h.Borc > 0 ? P(h.Borc) : "", h.Alacak > 0 ? P(h.Alacak) : "", P(bakiye) }; }).ToList();
        b.Bolum("Hesap hareketleri");
        // The index list marks the Borç, Alacak and Bakiye columns. The footer repeats the debit
        // and credit sums and the final running balance.
        b.Tablo(["Tarih", "Belge", "Açıklama", "Borç", "Alacak", "Bakiye"], rows, [3, 4, 5],
            ["", "", "Toplam", P(hareketler.Sum(h => h.Borc)), P(hareketler.Sum(h => h.Alacak)), P(bakiye)]);

        // Açık taksitler
        var acik = app.Listele("taksit", new Kosul { ["ortak_id"] = o.Id, ["durum"] = Snp.AcikTaksit, ["kalan >"] = 0 },
                               "vade_tarihi ASC");
        // The section appears only when there is an open installment (status Snp.AcikTaksit,
        // remaining above zero). Rows are ordered by due date.
        if (acik.Count > 0)
        {
            b.Bolum("Açık taksitler");
            // The delay cell shows days and the amount from Snp.GecikmeTutari only when
            // Snp.GecikmeGun is positive; otherwise it shows a dash. The out value from
            // GecikmeTutari is discarded here.
            b.Tablo(["Vade", "Tahakkuk", "Tür", "Tutar", "Kalan", "Gecikme"],
                acik.Select(t => new List<string>
                {
                    Tr.TarihBicim(t.Metin("vade_tarihi")), app.GorunumAdi("tahakkuk", t.Tam("tahakkuk_id")),
                    Snp.TurAdi(t["tur"]), P(t.Ondalik("tutar")), P(t.Ondalik("kalan")),
                    Snp.GecikmeGun(t) is > 0 and var g ? $"{g} gün · {P(Snp.GecikmeTutari(app, t, out _))}" : "—"
                }), [3, 4], ["", "", "Toplam", P(acik.Sum(t => t.Ondalik("tutar"))), P(acik.Sum(t => t.Ondalik("kalan"))), ""]);
        }

        // Malik olunan, başka ortağın işlettiği parseller (ücret işletene tahakkuk eder — bilgi)
        var baskasi = app.Db.Satirlar("SELECT `id`, `isleten_id` FROM `parsel` WHERE `malik_id` = ? AND `isleten_id` <> ? AND `aktif` = 1", o.Id, o.Id);
        // Lists active parcels owned by this member but operated by another member. This is
        // informational only: the fee accrues to the operator, so these parcels add nothing to the
        // balance above.
        if (baskasi.Count > 0)
            b.Not("Malik olduğunuz, başka ortağın işlettiği parseller (bilgi; ücret işletene tahakkuk eder): "
                  + string.Join("; ", baskasi.Select(p => K(app.GorunumAdi("parsel", p.Id)) + " → " + K(app.GorunumAdi("ortak", p.Tam("isleten_id"))))));

        // Overdue comes from Snp.VadesiGecmis rather than from the table above. The balance label
        // follows the sign and the amount is shown as an absolute value. For example, bakiye −250
        // prints "Bakiye (alacak)" 250.
        b.Toplamlar(("Toplam borçlandırma", P(hareketler.Sum(h => h.Borc))), ("Toplam ödeme", P(hareketler.Sum(h => h.Alacak))),
                    ("Vadesi geçmiş", P(Snp.VadesiGecmis(app, o.Id))), (bakiye >= 0 ? "Bakiye (borç)" : "Bakiye (alacak)", P(Math.Abs(bakiye))));
        OdemeBilgisi(b, app);
    }

    /// <summary>Tek ortağa ihtarname.</summary>
    public static void Ihtarname(BelgeYazici b, Kayit o, Uygulama app) => IhtarnameGovdesi(b, app, o);

    /// <summary>İhtarname gövdesi (toplu üretimde ikinci sayfa olarak da kullanılır).</summary>
    public static void IhtarnameGovdesi(BelgeIcerigi b, Uygulama app, Kayit o)
    {
        // Only open installments with remaining amount above zero and a due date before the
        // ":bugun" token are collected. The same list drives the table, the totals and the date
        // stamping below.
        var taksitler = app.Listele("taksit", new Kosul { ["ortak_id"] = o.Id, ["durum"] = Snp.AcikTaksit,
                                                          ["kalan >"] = 0, ["vade_tarihi <"] = ":bugun" },
                                    "vade_tarihi ASC");
        // The payment period in days comes from sector settings, defaulting to 15. Any fraction is
        // dropped by the int cast.
        var odemeSuresi = (int)app.SektorAyarOndalik("ihtar_odeme_suresi", 15);
        // Sets the agreement article text quoted in the paragraph; when the setting is missing the
        // default text is used.
        var ana = app.SektorAyarMetin("ana_sozlesme_maddesi", "Ana sözleşme");
        // The village and address lines are passed as null when the fields are empty.
        b.Kutu($"Sayın {K(o.Metin("ad_soyad_unvan"))}",
            $"Ortak no: {o.Metin("ortak_no")}", o.Bos("koy_mahalle") ? null : K(o.Metin("koy_mahalle")),
            o.Bos("adres") ? null : K(o.Metin("adres")));
        b.Paragraf($"Kooperatifimize aşağıda dökümü verilen vadesi geçmiş borcunuz bulunmaktadır. {K(ana)} ve genel kurul kararları uyarınca borcunuzu bu ihtarnamenin tebliğinden itibaren **{odemeSuresi} gün** içinde ödemenizi, aksi hâlde sulama suyunun verilmeyeceğini (su nöbetinden çıkarılacağınızı), gecikme bedelinin işlemeye devam edeceğini ve yasal yollara başvurulacağını ihtaren bildiririz.");
        // The delay total is computed once and reused in the totals, so the table and totals use
        // the same estimate.
        var gecikmeToplam = taksitler.Sum(t => Snp.GecikmeTutari(app, t, out _));
        // The "Borç" column shows the accrual's display name and installment type, not an amount.
        // Day counts are formatted with Snp.Inv.
        b.Tablo(["Vade", "Borç", "Kalan", "Gecikme gün"],
            taksitler.Select(t => new List<string> { Tr.TarihBicim(t.Metin("vade_tarihi")),
                app.GorunumAdi("tahakkuk", t.Tam("tahakkuk_id")) + " · " + Snp.TurAdi(t["tur"]),
                P(t.Ondalik("kalan")), Snp.GecikmeGun(t).ToString(Snp.Inv) }), [2, 3], ["", "Toplam", P(taksitler.Sum(t => t.Ondalik("kalan"))), ""]);
        // Principal is the sum of remaining amounts and the grand total adds the delay estimate.
        // For example, remaining 300 and 200 with delays 12 and 8 give 500, 20 and 520.
        b.Toplamlar(("Vadesi geçmiş anapara", P(taksitler.Sum(t => t.Ondalik("kalan")))), ("Birikmiş gecikme (tahmini)", P(gecikmeToplam)),
                    ("Toplam", P(taksitler.Sum(t => t.Ondalik("kalan")) + gecikmeToplam)));
        // This IBAN box variant leaves out the firm name, unlike OdemeBilgisi.
        if (!string.IsNullOrWhiteSpace(app.Firma.Iban))
            b.BilgiKutusu($"Ödeme için IBAN: **{K(Alan.IbanBicim(app.Firma.Iban))}** · açıklamaya ortak numaranızı yazın.");
        // The recipient signature carries the member's name so the notice can be countersigned on
        // delivery.
        b.Imzalar(new Imza("Yönetim Kurulu Başkanı", app.Firma.Yetkili, null), new Imza("Tebliğ alan", o.Metin("ad_soyad_unvan")));
        // Every printed installment gets today's date in ihtar_tarihi. This happens on each
        // generation, including reprints. It must run after the query so the stamped rows are
        // exactly the ones shown.
        foreach (var t in taksitler)
            app.Db.Guncelle("taksit", new Kayit { ["ihtar_tarihi"] = Tr.Bugun() }, t.Id);
        // Adds an "ihtar" log record tied to the member, quoting the name and overdue principal.
        app.KayitEkle("ihtar", "ortak", o.Id, $"İhtarname düzenlendi: {o.Metin("ad_soyad_unvan")} ({P(taksitler.Sum(t => t.Ondalik("kalan")))})");
        // The engine cache is cleared after the writes above so values cached before the stamping
        // are not reused.
        app.Motor.OnbellekTemizle();
    }

    /// <summary>Su kesme bildirimi (su nöbetinden çıkarma tebliği).</summary>
    public static void SuKesmeBildirimi(BelgeYazici b, Kayit o, Uygulama app)
    {
        // The overdue total from Snp.VadesiGecmis is printed in the notice text; no threshold
        // comparison happens in this method.
        var toplam = Snp.VadesiGecmis(app, o.Id);
        b.Kutu($"Sayın {K(o.Metin("ad_soyad_unvan"))}",
            $"Ortak no: {o.Metin("ortak_no")}", o.Bos("koy_mahalle") ? null : K(o.Metin("koy_mahalle")));
        b.Paragraf($"Vadesi geçmiş **{P(toplam)}** borcunuz, sezon kararıyla belirlenen su kesme eşiğini aştığından {K(app.SektorAyarMetin("ana_sozlesme_maddesi", "ana sözleşme"))} uyarınca yönetim kurulu kararıyla **su nöbetinden çıkarıldınız**. Borcunuz eşiğin altına indiğinde su nöbetine yeniden alınırsınız.");
        // Lists only active parcels operated by the member, ordered by parcel code. The hydrant
        // cell stays empty when the parcel has none.
        var parseller = app.Listele("parsel", new Kosul { ["isleten_id"] = o.Id, ["aktif"] = 1 }, "parsel_kodu ASC");
        b.Tablo(["Parsel", "Kaynak", "Hidrant", "Sulanabilir alan"],
            parseller.Select(p => new List<string> { K(app.GorunumAdi("parsel", p)), K(app.GorunumAdi("su_kaynagi", p.Tam("su_kaynagi_id"))),
                p.Bos("hidrant_id") ? "" : app.GorunumAdi("hidrant", p.Tam("hidrant_id")), Snp.Da(p.Ondalik("sulanabilir_alan_dekar")) }), [3]);
        OdemeBilgisi(b, app);
        b.Imzalar(new Imza("Yönetim Kurulu", app.Firma.Yetkili), new Imza("Tebliğ alan", o.Metin("ad_soyad_unvan")));
    }

    /// <summary>Borçsuzluk yazısı: tarla satışı / devri işlemlerinde kullanılmak üzere.</summary>
    public static void BorcsuzlukYazisi(BelgeYazici b, Kayit o, Uygulama app)
    {
        // Addressed to "the relevant authority", with the firm name as the second line.
        b.Kutu("İlgili makama", K(app.Firma.Ad));
        // The identity number is appended only when Kimlik returns text, masked for users without
        // view permission. The paragraph wording is fixed and does not depend on the balance.
        b.Paragraf($"Kooperatifimiz ortağı **{K(o.Metin("ad_soyad_unvan"))}** (ortak no {o.Metin("ortak_no")}" +
                   (Kimlik(app, o).Length == 0 ? "" : ", " + Kimlik(app, o)) + $"), {Tr.TarihUzun(Tr.Bugun(), false)} tarihi itibarıyla kooperatifimize su ücreti, elektrik payı, aidat ve diğer tahakkuklardan **borcu bulunmadığı** ve adına açık tutanak olmadığı tespit edilmiştir. Bu yazı ilgilinin talebi üzerine, tarla satışı / devri işlemlerinde kullanılmak üzere verilmiştir.");
        // Unlike the water-cut notice, this query has no aktif filter, so inactive parcels
        // operated by the member are also listed.
        var parseller = app.Listele("parsel", new Kosul { ["isleten_id"] = o.Id }, "parsel_kodu ASC");
        if (parseller.Count > 0)
        {
            b.Bolum("Ortağın işlettiği parseller");
            b.Tablo(["Parsel", "Ada / parsel", "Mevkii", "Sulanabilir alan"],
                parseller.Select(p => new List<string> { p.Metin("parsel_kodu"), K(p.Metin("mahalle_koy")) + " " + p.Metin("ada") + "/" + p.Metin("parsel_no"),
                    K(p.Metin("mevkii")), Snp.Da(p.Ondalik("sulanabilir_alan_dekar")) }), [3]);
        }
        // The balance is clamped at zero, so a credit balance prints as 0. For example, Bakiye
        // −150 prints 0 and 200 prints 200.
        b.Toplamlar(("Bakiye", P(Math.Max(0, Snp.Bakiye(app, o.Id)))));
        b.Imzalar(new Imza("Muhasip"), new Imza("Yönetim Kurulu Başkanı", app.Firma.Yetkili));
    }

    /// <summary>Ortaklık belgesi: ortak defterindeki kayda dayanan ortaklık bilgileri.</summary>
    public static void OrtaklikBelgesi(BelgeYazici b, Kayit o, Uygulama app)
    {
        // Centred title at size 18.
        b.Paragraf("ORTAKLIK BELGESİ", Hiza.Ortala, false, 18);
        // The "since <date>" phrase is left out when giris_tarihi is empty.
        b.Paragraf($"**{K(o.Metin("ad_soyad_unvan"))}**, " + (o.Bos("giris_tarihi") ? "" : $"{Tr.TarihUzun(o.Metin("giris_tarihi"), false)} tarihinden ") +
                   $"bu yana {K(app.Firma.Ad)} ortağıdır. Ortaklık kaydı 1163 sayılı Kooperatifler Kanunu ve ana sözleşme hükümlerine göre tutulan ortak defterine dayanır.");
        // The identity row label follows the person type and its value is masked according to
        // permission, as in Kimlik.
        b.TanimTablosu(("Ortak no", o.Metin("ortak_no")), (o.Metin("kisi_turu") == "tuzel" ? "Vergi no" : "TC kimlik no", Kimlik(app, o)), ("Baba adı", K(o.Metin("baba_adi"))),
            ("Köy / mahalle", K(o.Metin("koy_mahalle"))), ("Giriş tarihi", Tr.TarihBicim(o.Metin("giris_tarihi"))),
            ("Giriş karar no", K(o.Metin("giris_karar_no"))), ("Taahhüt edilen sermaye", P(o.Ondalik("taahhut_sermaye"))),
            ("Ödenen sermaye", P(o.Ondalik("odenen_sermaye"))), ("İşletilen sulanabilir alan", Snp.Da(Snp.IsletilenDekar(app, o.Id, 0))), iki: 2);
        b.Imzalar(new Imza("Yönetim Kurulu Üyesi"), new Imza("Yönetim Kurulu Başkanı", app.Firma.Yetkili));
    }

    /// <summary>Tahsilat makbuzu: ödeme türü, mahsup edilen taksitler ve borç bakiyesi dahil.</summary>
    public static void Makbuz(BelgeYazici b, Kayit t, Uygulama app)
    {
        // A missing member falls back to an empty Kayit instead of null, so the box and signature
        // calls below need no null checks.
        var o = app.Bul("ortak", t.Tam("ortak_id")) ?? new Kayit();
        b.Kutular(OrtakKutusu(app, o, "Ödeyen"), KI("Makbuz",
            $"Makbuz no: **{t.Metin("makbuz_no")}**", $"Tarih: {Tr.TarihBicim(t.Metin("tarih"))}",
            $"Ödeme şekli: {app.Goster("tahsilat", "odeme_sekli", t["odeme_sekli"])}" + (t.Bos("dekont_no") ? "" : $" · dekont {K(t.Metin("dekont_no"))}")));
        // The collected amount is shown both in figures and in words via Tr.Yaziyla.
        b.Paragraf($"Yukarıda bilgileri yazılı ortaktan **{P(t.Ondalik("tutar"))}** ({Tr.Yaziyla(t.Ondalik("tutar"))}) tahsil edilmiştir.");
        // The collection's line items record which installments it was offset against.
        var mahsuplar = app.Kalemler("tahsilat", t.Id);
        if (mahsuplar.Count > 0)
        {
            b.Bolum("Mahsup edilen taksitler");
            b.Tablo(["Taksit", "Vade", "Mahsup türü", "Tutar", "Taksit kalanı"],
                mahsuplar.Select(m => { var tk = app.Bul("taksit", m.Tam("taksit_id"));
                    return new List<string> { app.GorunumAdi("taksit", m.Tam("taksit_id")), tk == null ? "" : Tr.TarihBicim(tk.Metin("vade_tarihi")),
                        app.Goster("tahsilat_mahsup", "mahsup_turu", m["mahsup_turu"]), P(m.Ondalik("tutar")), tk == null ? "" : P(tk.Ondalik("kalan")) }; }),
                [3, 4], ["", "", "Toplam", P(mahsuplar.Sum(m => m.Ondalik("tutar"))), ""]);
        }
        // The balance is the member's overall balance when the receipt is printed, not at the time
        // of the collection.
        var bakiye = Snp.Bakiye(app, o.Id);
        // The offset and advance figures come from the collection record's own fields, not from
        // summing the table rows.
        b.Toplamlar(("Tahsil edilen", P(t.Ondalik("tutar"))), ("Mahsup edilen", P(t.Ondalik("mahsup_edilen"))),
                    ("Avans (alacak)", P(t.Ondalik("avans_kalan"))), (bakiye >= 0 ? "Kalan borç bakiyesi" : "Alacak bakiyesi", P(Math.Abs(bakiye))));
        // A note is written only when the collection has a description.
        if (!t.Bos("aciklama")) b.Not(K(t.Metin("aciklama")));
        // The collector's name is resolved from the user id stored in tahsil_eden.
        b.Imzalar(new Imza("Ödeyen", o.Metin("ad_soyad_unvan")), new Imza("Tahsil eden", app.KullaniciAdi(t.Tam("tahsil_eden"))));
    }

    /// <summary>Sezon borç bildirimi (tek ortak için).</summary>
    public static void BorcBildirim(BelgeYazici b, Kayit t, Uygulama app)
        => BorcBildirimGovdesi(b, app, t.Tam("ortak_id"), t.Tam("sezon_id"));

    /// <summary>Borç bildirimi gövdesi (toplu baskıda ikinci sayfa olarak da kullanılır).</summary>
    public static void BorcBildirimGovdesi(BelgeIcerigi b, Uygulama app, long ortakId, long sezonId)
    {
        // The member falls back to an empty record. The season may be null, so later season reads
        // use null checks.
        var o = app.Bul("ortak", ortakId) ?? new Kayit();
        var sezon = app.Bul("sezon", sezonId);
        // The board-decision line appears only when the season exists and has a decision number;
        // the decision date is appended when present.
        b.Kutular(OrtakKutusu(app, o, "Sayın"), KI("Sezon", sezon?.Metin("sezon_kodu") + " sulama sezonu",
            sezon != null && !sezon.Bos("genel_kurul_karar_no") ? $"Genel kurul kararı: {K(sezon.Metin("genel_kurul_karar_no"))}" + (sezon.Bos("karar_tarihi") ? "" : $" ({Tr.TarihBicim(sezon.Metin("karar_tarihi"))})") : null,
            $"Düzenleme: {Tr.TarihBicim(Tr.Bugun())}"));
        // Only finalised accruals for this member and season are included.
        var tahakkuklar = app.Listele("tahakkuk", new Kosul { ["ortak_id"] = ortakId, ["sezon_id"] = sezonId,
                                                              ["durum"] = "kesinlesti" }, "tarih ASC");
        b.Paragraf("Sezon tahakkukunuz aşağıda dökümüyle bildirilmiştir. Ödemelerinizi taksit vadelerinde yapmanızı, vadesi geçen tutarlara genel kurul kararıyla belirlenen gecikme bedeli uygulanacağını hatırlatırız.");
        var kalemSatirlari = new List<IReadOnlyList<string>>();
        List<string> uyari = [];
        // One table row is written per accrual line item, prefixed with its accrual number. An
        // empty coefficient is shown as 1, with up to four decimals.
        foreach (var th in tahakkuklar)
            foreach (var k in app.Kalemler("tahakkuk", th.Id))
                kalemSatirlari.Add(new[] { th.Metin("tahakkuk_no"), K(k.Metin("aciklama")),
                    Tr.SayiKisa(k.Ondalik("miktar"), 2) + " " + app.Goster("tahakkuk_kalem", "birim", k["birim"]),
                    P(k.Ondalik("birim_fiyat")), Tr.SayiKisa(Cevir.NullVeyaBos(k["katsayi"]) ? 1m : k.Ondalik("katsayi"), 4), P(k.Ondalik("tutar")) });
        b.Bolum("Tahakkuk dökümü");
        // The footer total sums the accrual headers' "toplam" values, not the line "tutar" cells
        // above it.
        BelgeServisi.TabloYaz(b, ["Tahakkuk", "Açıklama", "Miktar", "Birim fiyat", "Katsayı", "Tutar"], kalemSatirlari,
            [2, 3, 4, 5], ["", "Toplam", "", "", "", P(tahakkuklar.Sum(t => t.Ondalik("toplam")))]);
        // Owner notes from all accruals are deduplicated and joined into a single informational
        // note.
        var malikler = tahakkuklar.Where(t => !t.Bos("malik_bilgisi")).Select(t => t.Metin("malik_bilgisi")).Distinct().ToList();
        if (malikler.Count > 0) uyari.Add($"Bilgi: {K(string.Join("; ", malikler))}. Ücret parseli işleten ortağa tahakkuk eder.");
        foreach (var u in uyari) b.Not(u);
        // Installments are joined to finalised accruals of this member and season. They come back
        // as raw rows, which is why amounts are read through Cevir.Ondalik.
        var taksitler = app.Db.Satirlar(
            "SELECT t.* FROM `taksit` t JOIN `tahakkuk` h ON h.`id` = t.`tahakkuk_id` WHERE h.`ortak_id` = ? AND h.`sezon_id` = ? AND h.`durum` = 'kesinlesti' ORDER BY t.`vade_tarihi`",
            ortakId, sezonId);
        if (taksitler.Count > 0)
        {
            // Installments sharing a due date collapse into one row with their distinct type
            // names. For example, types A (100) and B (50) due on one day become one row "A, B"
            // with 150.
            b.Bolum("Taksit planı");
            // Vade tarihi başına tek satır; kapsam o vadedeki türleri listeler
            var satirlar = taksitler.GroupBy(t => t.Metin("vade_tarihi")).Select(g => new[] {
                Tr.TarihBicim(g.Key), string.Join(", ", g.Select(t => Snp.TurAdi(t["tur"])).Distinct()),
                P(g.Sum(t => Cevir.Ondalik(t["tutar"]))), P(g.Sum(t => Cevir.Ondalik(t["kalan"]))) }).ToList();
            // The footer sums all installments, so it equals the sum of the grouped rows.
            b.Tablo(["Vade", "Kapsam", "Tutar", "Kalan"], satirlar, [2, 3],
                ["", "Toplam", P(taksitler.Sum(t => Cevir.Ondalik(t["tutar"]))), P(taksitler.Sum(t => Cevir.Ondalik(t["kalan"])))]);
        }
        // The season total covers only this season's accruals, while the overall balance covers
        // the member across all seasons.
        b.Toplamlar(("Sezon tahakkuku", P(tahakkuklar.Sum(t => t.Ondalik("toplam")))), ("Genel bakiye", P(Snp.Bakiye(app, ortakId))));
        if (!string.IsNullOrWhiteSpace(app.Firma.Iban))
            b.BilgiKutusu($"Ödeme için IBAN: **{K(Alan.IbanBicim(app.Firma.Iban))}** · açıklamaya ortak numaranızı ({o.Metin("ortak_no")}) yazın.");
    }

    /// <summary>Ürün/ekim beyan formu (ortakça imzalanan taahhütname).</summary>
    public static void BeyanFormu(BelgeYazici b, Kayit k, Uygulama app)
    {
        // A missing member falls back to an empty record so the box and signature still work.
        var o = app.Bul("ortak", k.Tam("ortak_id")) ?? new Kayit();
        // The late-declaration line is added only when gec_beyan is set.
        b.Kutular(OrtakKutusu(app, o, "Beyan sahibi"), KI("Beyan",
            $"Beyan no: **{k.Metin("beyan_no")}**", $"Sezon: {app.GorunumAdi("sezon", k.Tam("sezon_id"))}",
            $"Tarih: {Tr.TarihBicim(k.Metin("beyan_tarihi"))} · {app.Goster("urun_beyan", "beyan_sekli", k["beyan_sekli"])}",
            k.Bool("gec_beyan") ? "**Geç beyan**" : null));
        var kalemler = app.Kalemler("urun_beyan", k.Id);
        // A failed parcel lookup leaves the parcel code, location and irrigable area blank. An
        // empty field-inspection area prints as blank rather than zero.
        var rows = kalemler.Select(s => { var p = app.Bul("parsel", s.Tam("parsel_id"));
            return new List<string> { p?.Metin("parsel_kodu") ?? "", p == null ? "" : K(p.Metin("mahalle_koy")) + " " + p.Metin("ada") + "/" + p.Metin("parsel_no"),
                K(app.GorunumAdi("urun_tarife", s.Tam("urun_id"))), Snp.Da(s.Ondalik("ekili_dekar")),
                app.Goster("urun_beyan_kalem", "sulama_yontemi", s["sulama_yontemi"]), Cevir.NullVeyaBos(s["tespit_dekar"]) ? "" : Snp.Da(s.Ondalik("tespit_dekar")),
                p == null ? "" : Snp.Da(p.Ondalik("sulanabilir_alan_dekar")) }; }).ToList();
        b.Bolum("Ekili parseller");
        // The ekili alan footer uses the declaration's stored toplam_dekar, not the sum of the
        // rows.
        BelgeServisi.TabloYaz(b, ["Parsel", "Köy ada/parsel", "Ürün", "Ekili alan", "Yöntem", "Saha tespiti", "Sulanabilir"], rows, [3, 5, 6],
            ["", "", "Toplam", Snp.Da(k.Ondalik("toplam_dekar")), "", "", ""]);
        b.Paragraf("Yukarıdaki bilgilerin doğru olduğunu, sulanabilir alanı aşan ya da beyan dışı ekim tespit edilmesi hâlinde büyük alan üzerinden ücretlendirileceğimi ve kaçak sulama için ana sözleşmedeki cezanın uygulanacağını kabul ederim.", Hiza.IkiYana, true);
        // The field-control signature has no name until kontrol_eden is set.
        b.Imzalar(new Imza("Beyan sahibi", o.Metin("ad_soyad_unvan")), new Imza("Beyanı alan", app.KullaniciAdi(k.Tam("olusturan_id"))),
                  new Imza("Saha kontrolü", k.Bos("kontrol_eden") ? null : app.KullaniciAdi(k.Tam("kontrol_eden"))));
    }

    /// <summary>Nöbet çizelgesi: tarih bazlı gruplu tablo, yatay sayfa.</summary>
    public static void NobetCizelgesi(BelgeYazici b, Kayit plan, Uygulama app)
    {
        // The schedule is printed on a landscape page.
        b.Yatay = true;
        b.TanimTablosu(("Kaynak", K(app.GorunumAdi("su_kaynagi", plan.Tam("su_kaynagi_id")))),
            ("Dönem", $"{Tr.TarihSaatBicim(plan.Metin("donem_baslangic"))} – {Tr.TarihSaatBicim(plan.Metin("donem_bitis"))}"),
            ("Durum", app.Goster("sulama_plani", "durum", plan["durum"])),
            ("Gece oranı", Snp.Yuzde(plan.Ondalik("gece_orani"), 0)), iki: 2);
        // Items held back for debt are excluded. The rest are sorted by start time string,
        // compared ordinally.
        var kalemler = app.Kalemler("sulama_plani", plan.Id).Where(s => s.Metin("durum") != "borc_nedeniyle_bekletildi")
            .OrderBy(s => s.Metin("plan_baslangic"), StringComparer.Ordinal).ToList();
        // GroupBy keeps first-appearance order, so after the sort the days come out in order and
        // each day's rows stay in start-time order. Each day gets its own section titled with the
        // long date.
        foreach (var grup in kalemler.GroupBy(s => Snp.Gun(s.Metin("plan_baslangic"))))
        {
            b.Bolum(Tr.TarihUzun(grup.Key, true));
            b.Tablo(["Saat", "Hidrant", "Ortak", "Parsel", "Süre", "Durum"], grup.Select(s => new List<string>
            {
                Snp.SaatKismi(s.Metin("plan_baslangic")) + " – " + Snp.SaatKismi(s.Metin("plan_bitis")),
                app.GorunumAdi("hidrant", s.Tam("hidrant_id")), K(app.GorunumAdi("ortak", s.Tam("ortak_id"))),
                K(app.GorunumAdi("parsel", s.Tam("parsel_id"))), Snp.Saatlik(s.Ondalik("sure_saat")), app.Goster("sulama_plani_kalem", "durum", s["durum"])
            }), [4]);
        }
        // Held-back items are counted separately by SQL, since they were filtered out of the
        // table.
        var bekletilen = app.Db.DegerTam("SELECT COUNT(*) FROM `sulama_plani_kalem` WHERE `sulama_plani_id` = ? AND `durum` = 'borc_nedeniyle_bekletildi'", plan.Id);
        if (bekletilen > 0) b.Not($"{bekletilen} ortak borç nedeniyle sıraya alınmamıştır (yönetim kurulu kararı).");
        b.Not("Sıra saatinde hidranta gelmeyen ortağın sırası atlanır. Sorular için su bekçisine başvurun.");
    }

    /// <summary>Elektrik faturası paylaştırma çetveli: dilim bedelleri ve ortak payları.</summary>
    public static void PaylastirmaCetveli(BelgeYazici b, Kayit f, Uygulama app)
    {
        // The allocation sheet is printed on a landscape page.
        b.Yatay = true;
        Snp.PaylastirmaSonucu s;
        // If the allocation calculation throws Hata, its message becomes the only note and nothing
        // else is written.
        try { s = Snp.PaylastirmaHesapla(app, f.Id); }
        catch (Hata x) { b.Not(K(x.Message)); return; }
        // The surcharge and loss ratios are stored as fractions and multiplied by 100 for display.
        // For example, 0.185 is passed to Snp.Yuzde as 18.5.
        b.TanimTablosu(("Fatura", f.Metin("fatura_no")), ("Kaynak", K(app.GorunumAdi("su_kaynagi", f.Tam("su_kaynagi_id")))),
            ("Dönem", $"{Tr.TarihBicim(f.Metin("donem_baslangic"))} – {Tr.TarihBicim(f.Metin("donem_bitis"))}"),
            ("Anahtar", Snp.Etiket(Snp.AnahtarAdlari, s.Anahtar)), ("Fatura toplamı", P(s.ToplamTutar)),
            ("Ek bedel oranı", Snp.Yuzde(s.EkBedelOrani * 100, 2)), ("Kayıp oranı", Snp.Yuzde(s.KayipOrani * 100, 1)),
            ("Ortaklara dağıtılan", P(s.HedefTutar)), ("Durum", app.Goster("elektrik_fatura", "paylastirma_durumu", f["paylastirma_durumu"])),
            ("Kooperatife kalan", P(s.KooperatifGideri)), iki: 2);
        b.Bolum("Dilim bedelleri");
        // The three tariff bands map by index: 0 to birim_t1 and daytime hours, 1 to birim_t2 and
        // peak (Puant) hours, 2 to birim_t3 and night hours.
        b.Tablo(["Dilim", "kWh", "Birim fiyat", "Enerji bedeli", "Sulama saati"],
            Enumerable.Range(0, 3).Select(i => new List<string> { Snp.DilimAdlari[i], Tr.SayiBicim(s.DilimKwh[i], 0),
                Tr.SayiBicim(f.Ondalik(i == 1 ? "birim_t2" : i == 0 ? "birim_t1" : "birim_t3"), 4), P(s.DilimBedeli[i]),
                Snp.Saatlik(i == 1 ? s.Paylar.Sum(p => p.Puant) : i == 0 ? s.Paylar.Sum(p => p.Gunduz) : s.Paylar.Sum(p => p.Gece)) }),
            [1, 2, 3, 4], ["Toplam", Tr.SayiBicim(s.DilimKwh.Sum(), 0), "", P(s.EnerjiBedeli), Snp.Saatlik(s.Paylar.Sum(p => p.Saat))]);
        b.Bolum("Ortak payları");
        // Member shares are sorted by name using the current culture's rules; the footer repeats
        // the calculation's totals.
        BelgeServisi.TabloYaz(b, ["Ortak", "Köy", "Gündüz", "Puant", "Gece", "m³", "Pay", "Yönetim gideri", "Toplam"],
            s.Paylar.OrderBy(p => p.Ad, StringComparer.CurrentCulture).Select(p => new List<string> { K(p.Ad), K(p.Koy),
                Snp.Saatlik(p.Gunduz), Snp.Saatlik(p.Puant), Snp.Saatlik(p.Gece), Snp.M3(p.M3), P(p.Pay), P(p.YonetimPayi), P(p.Toplam) }).ToList(),
            [2, 3, 4, 5, 6, 7, 8], ["Toplam", "", "", "", "", Snp.M3(s.ToplamM3), P(s.PayToplami), P(s.Paylar.Sum(p => p.YonetimPayi)), P(s.Paylar.Sum(p => p.Toplam))]);
        // Warnings produced by the calculation are printed as escaped notes.
        foreach (var u in s.Uyarilar) b.Not(K(u));
        b.Not("Dilim bedelleri o dilimde sulayan ortaklara saatleri oranında, dağıtım, vergi, reaktif ve KDV ek bedel oranıyla oransal yüklenmiştir; kuruş farkı en büyük paya eklenmiştir.");
        b.Imzalar("Muhasip", "Yönetim Kurulu Başkanı", "Denetim Kurulu");
    }

    /// <summary>Tespit tutanağı.</summary>
    public static void TespitTutanagi(BelgeYazici b, Kayit t, Uygulama app)
    {
        var o = app.Bul("ortak", t.Tam("ortak_id")) ?? new Kayit();
        // Optional references (parcel, source, product, area, duration) print as empty cells when
        // they are not set.
        b.TanimTablosu(("Tutanak no", t.Metin("tutanak_no")), ("Tür", app.Goster("tutanak", "tur", t["tur"])),
            ("Tespit zamanı", Tr.TarihSaatBicim(t.Metin("tarih_saat"))), ("Sezon", app.GorunumAdi("sezon", t.Tam("sezon_id"))),
            ("Ortak", K(o.Metin("ortak_no") + " " + o.Metin("ad_soyad_unvan"))), ("Parsel", t.Bos("parsel_id") ? "" : K(app.GorunumAdi("parsel", t.Tam("parsel_id")))),
            ("Kaynak", t.Bos("su_kaynagi_id") ? "" : K(app.GorunumAdi("su_kaynagi", t.Tam("su_kaynagi_id")))),
            ("Ürün", t.Bos("urun_id") ? "" : K(app.GorunumAdi("urun_tarife", t.Tam("urun_id")))),
            ("Tespit edilen alan", Cevir.NullVeyaBos(t["tespit_dekar"]) ? "" : Snp.Da(t.Ondalik("tespit_dekar"))),
            ("Tespit edilen süre", Cevir.NullVeyaBos(t["tespit_sure_saat"]) ? "" : Snp.Saatlik(t.Ondalik("tespit_sure_saat"))), iki: 2);
        b.UzunMetin("Tespit", K(t.Metin("aciklama")));
        if (!t.Bos("fotograf"))
        {
            // The photo is added only when the stored path resolves to an existing file, at width
            // 170.
            var yol = app.DosyaYolu(t.Metin("fotograf"));
            if (File.Exists(yol)) b.Gorsel(yol, 170);
        }
        // The penalty block appears only for report types listed in Snp.CezaliTutanaklar.
        if (Snp.CezaliTutanaklar.Contains(t.Metin("tur")))
        {
            b.Toplamlar(("Önerilen ceza", P(t.Ondalik("onerilen_ceza"))), ("Ceza tutarı", P(t.Ondalik("ceza_tutari"))));
            b.Not("Ceza, yönetim kurulu kararıyla kesinleşir ve tahakkuka aktarılır. Beyansız alanda dekar × ücret × kaçak katsayısı, beyanlı parselde fazla alan için fark × ücret × (katsayı − 1) uygulanır.");
        }
        // The decision details appear only once a board decision number is recorded.
        if (!t.Bos("yk_karar_no"))
            b.TanimTablosu(("YK karar no", K(t.Metin("yk_karar_no"))), ("Karar tarihi", Tr.TarihBicim(t.Metin("karar_tarihi"))),
                ("Tebliğ", Tr.TarihBicim(t.Metin("tebellug_tarihi"))), iki: 2);
        // The witness signature uses the free-text tanik field rather than a user lookup.
        b.Imzalar(new Imza("Tespit eden", app.KullaniciAdi(t.Tam("tespit_eden"))), new Imza("Tanık", t.Metin("tanik")),
                  new Imza("Ortak", o.Metin("ad_soyad_unvan")));
    }
}
