/*
 * Renders the printable documents for a general assembly meeting record: the meeting notice, the
 * attendance sheet, the proxy forms, the member list and the decision excerpt. Each public method
 * takes a writer, the meeting record and the application. It reads fields from the record by key
 * and appends paragraphs, tables, notes and signature blocks to the writer in a fixed order. The
 * attendance sheet and the member list both take their members from Snp.ToplantiOrtaklari for the
 * meeting date, so they list the same people. No state is kept between calls.
 */
namespace SuNobetiPro;

using CY.Arayuz;
using CY.Belge;
using CY.Veri;

public static class SnpGenelKurulBelgeleri
{
    /// <summary>
    /// Turns null into an empty string before passing the text to BelgeBicim.Kacis, so callers can
    /// pass missing fields without checking them first.
    /// </summary>
    private static string K(string s) => BelgeBicim.Kacis(s ?? "");

    /// <summary>
    /// Splits the gundem text into lines, dropping blank lines and trimming whitespace, then strips
    /// leading dashes, bullets and spaces. For example, "- Açılış\n\n• Seçim" yields "Açılış" and
    /// then "Seçim". Items are produced lazily, one per line, as the caller enumerates.
    /// </summary>
    private static IEnumerable<string> GundemMaddeleri(Kayit t)
    {
        foreach (var m in t.Metin("gundem").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            yield return m.TrimStart('-', '•', ' ');
    }

    public static void Cagri(BelgeYazici b, Kayit t, Uygulama app)
    {
        b.Paragraf("GENEL KURUL TOPLANTI İLANI", Hiza.Ortala, false, 16);
        // Only the exact value "olaganustu_genel_kurul" gives the extraordinary wording. Any other
        // value, including an empty one, reads as an ordinary meeting.
        var tur = t.Metin("tur") == "olaganustu_genel_kurul" ? "olağanüstü" : "olağan";
        // If ikinci_toplanti_tarihi is empty, the notice refers to the date set in the articles of
        // association instead of printing a date and time.
        b.Paragraf($"{K(app.Firma.Ad)} {tur} genel kurul toplantısı **{Tr.TarihUzun(t.Metin("toplanti_tarihi"))} saat {Snp.SaatKismi(t.Metin("toplanti_tarihi"))}**'da {K(t.Metin("yer"))} adresinde aşağıdaki gündemle yapılacaktır. Toplantıda yeter sayı sağlanamazsa ikinci toplantı {(t.Bos("ikinci_toplanti_tarihi") ? "ana sözleşmede belirtilen tarihte" : $"**{Tr.TarihUzun(t.Metin("ikinci_toplanti_tarihi"))} saat {Snp.SaatKismi(t.Metin("ikinci_toplanti_tarihi"))}**'da")} aynı yerde ve aynı gündemle yapılacaktır. Ortaklarımızın katılmaları, katılamayacak ortakların vekâletname ile temsil edilmeleri rica olunur.", Hiza.IkiYana);

        b.Bolum("Gündem");
        // Counts items while numbering them from 1. A count of zero after the loop means the
        // agenda produced no lines, which adds a note instead.
        var say = 0;
        foreach (var m in GundemMaddeleri(t))
            b.Paragraf($"{++say}. {K(m)}", Hiza.Sola);
        if (say == 0) b.Not("Gündem maddeleri girilmemiş.");

        b.TanimTablosu(new[]
        {
            ("İlan tarihi", Tr.TarihBicim(t.Metin("ilan_tarihi"))),
            ("Bakanlık temsilcisi başvurusu", Tr.TarihBicim(t.Metin("bakanlik_temsilci_basvuru"))),
            ("Toplantı tarihindeki ortak sayısı", t.Tam("aktif_ortak_sayisi").ToString(Snp.Inv)),
            ("Yeter sayı", t.Tam("yeter_sayi").ToString(Snp.Inv)),
        });
        b.Imzalar(new Imza("Yönetim Kurulu adına", app.Firma.Yetkili, "Başkan"));
    }

    public static void Hazirun(BelgeYazici b, Kayit t, Uygulama app)
    {
        // Members are taken as of the meeting date, so this table matches the list built by
        // OrtakListesi.
        var ort = Snp.ToplantiOrtaklari(app, t.Metin("toplanti_tarihi"));
        b.TanimTablosu(new[]
        {
            ("Toplantı", app.Goster("toplanti", "tur", t["tur"])),
            ("Tarih", Tr.TarihSaatBicim(t.Metin("toplanti_tarihi"))),
            ("Yer", K(t.Metin("yer"))),
            ("Ortak sayısı", ort.Count.ToString(Snp.Inv)),
            ("Yeter sayı", t.Tam("yeter_sayi").ToString(Snp.Inv)),
            ("Bakanlık temsilcisi", K(t.Metin("bakanlik_temsilcisi"))),
        });
        var gorur = Snp.KimlikGorur(app);
        // Rows are numbered from 1 using the index. Each identity number is shown in full only
        // when KimlikGorur allows it and is masked otherwise. The attendance column prints an
        // empty box, and the proxy and signature cells are left blank to be filled in by hand.
        BelgeServisi.TabloYaz(b,
            new[] { "Sıra", "Ortak no", "Ad soyad / unvan", "TCKN", "Asaleten", "Vekâleten (vekil)", "İmza" },
            ort.Select((o, i) => new[]
            {
                (i + 1).ToString(Snp.Inv), o.Metin("ortak_no"), K(o.Metin("ad_soyad_unvan")),
                gorur ? o.Metin("tckn") : Snp.Maske(o.Metin("tckn")), "□", "", "",
            }).ToList(), new[] { 0 }, null, 24f);
        // These totals come from the counts stored on the record, not from the rows above. The
        // overall total is the in-person count plus the proxy count.
        b.Toplamlar(new[]
        {
            ("Asaleten katılan", t.Tam("asaleten_katilan").ToString(Snp.Inv)),
            ("Vekâleten katılan", t.Tam("vekaleten_katilan").ToString(Snp.Inv)),
            ("Toplam katılan", (t.Tam("asaleten_katilan") + t.Tam("vekaleten_katilan")).ToString(Snp.Inv)),
        });
        b.Imzalar("Divan Başkanı", "Bakanlık Temsilcisi", "Yönetim Kurulu Başkanı");
    }

    public static void Vekaletname(BelgeYazici b, Kayit t, Uygulama app)
    {
        // Prints two identical forms, with a dividing line before the second one.
        for (var i = 0; i < 2; i++)
        {
            if (i > 0) b.Cizgi();
            b.Paragraf("VEKÂLETNAME", Hiza.Ortala, false, 14);
            b.Paragraf($"{K(app.Firma.Ad)}'nin {Tr.TarihUzun(t.Metin("toplanti_tarihi"), false)} tarihinde yapılacak {app.Goster("toplanti", "tur", t["tur"]).ToLowerInvariant()} toplantısında (yeter sayı sağlanamazsa ikinci toplantısında) beni temsile, gündem maddeleri hakkında oy kullanmaya ve gerekli belgeleri imzalamaya, kooperatif ortağı ........................................................ 'yı vekil tayin ettim.", Hiza.IkiYana);
            // All values are left empty so the form can be completed by hand.
            b.TanimTablosu(new[]
            {
                ("Vekâlet veren ortak", ""), ("Ortak no", ""), ("TC kimlik no", ""), ("Vekil ortak no", ""),
            });
            b.Not("Bir ortak, ana sözleşmede belirtilen sayıdan fazla ortağı temsil edemez. Vekâletname toplantıdan önce divan başkanlığına verilir.");
            b.Imzalar(new Imza("Vekâlet veren", null, "Tarih ve imza"), new Imza("Vekil", null, "Kabul"));
        }
    }

    public static void OrtakListesi(BelgeYazici b, Kayit t, Uygulama app)
    {
        var ort = Snp.ToplantiOrtaklari(app, t.Metin("toplanti_tarihi"));
        var gorur = Snp.KimlikGorur(app);
        // Legal entities (kisi_turu "tuzel") show their VKN, and all others show their TCKN.
        // Masking applies to whichever number is chosen. The footer row gives the member count and
        // the sums of committed and paid capital over the whole list.
        BelgeServisi.TabloYaz(b,
            new[] { "Ortak no", "Ad soyad / unvan", "TCKN / VKN", "Köy", "Giriş tarihi", "Taahhüt sermaye", "Ödenen sermaye" },
            ort.Select(o => new[]
            {
                o.Metin("ortak_no"), K(o.Metin("ad_soyad_unvan")),
                gorur ? (o.Metin("kisi_turu") == "tuzel" ? o.Metin("vkn") : o.Metin("tckn")) : Snp.Maske(o.Metin("kisi_turu") == "tuzel" ? o.Metin("vkn") : o.Metin("tckn")),
                K(o.Metin("koy_mahalle")), Tr.TarihBicim(o.Metin("giris_tarihi")),
                Tr.ParaBicim(o.Ondalik("taahhut_sermaye"), "₺"), Tr.ParaBicim(o.Ondalik("odenen_sermaye"), "₺"),
            }).ToList(), new[] { 5, 6 },
            new[] { "", $"Toplam {ort.Count} ortak", "", "", "", Tr.ParaBicim(ort.Sum(o => o.Ondalik("taahhut_sermaye")), "₺"), Tr.ParaBicim(ort.Sum(o => o.Ondalik("odenen_sermaye")), "₺") });
        // The note states whether identity numbers were masked and the date on which the
        // membership list is based.
        b.Not((gorur ? "Kimlik numaraları tam gösterilmiştir." : "Kimlik numaraları KVKK gereği maskelenmiştir.") + $" Liste {Tr.TarihBicim(t.Metin("toplanti_tarihi"))} tarihindeki ortaklık durumuna göredir.");
        b.Imzalar("Yönetim Kurulu Başkanı", "Yönetim Kurulu Üyesi");
    }

    public static void KararOrnegi(BelgeYazici b, Kayit t, Uygulama app)
    {
        // The attendance figure is the same sum used in the attendance sheet: in-person plus
        // proxy.
        b.TanimTablosu(new[]
        {
            ("Toplantı", $"{app.Goster("toplanti", "tur", t["tur"])} · {t.Metin("toplanti_no")}"),
            ("Tarih", Tr.TarihSaatBicim(t.Metin("toplanti_tarihi"))),
            ("Yer", K(t.Metin("yer"))),
            ("Katılan", (t.Tam("asaleten_katilan") + t.Tam("vekaleten_katilan")).ToString(Snp.Inv)),
        });
        // Adds one section per decision item attached to this meeting. The decision text paragraph
        // is skipped when it is empty.
        foreach (var k in app.Kalemler("toplanti", t.Id))
        {
            b.Bolum("Karar " + K(k.Metin("karar_no")) + " · " + K(k.Metin("konu")));
            if (!k.Bos("karar_metni")) b.Paragraf(K(k.Metin("karar_metni")), Hiza.IkiYana);
            // The related season is appended only when sezon_id is filled.
            b.Not($"Kabul {k.Tam("kabul")} · Ret {k.Tam("ret")} · Çekimser {k.Tam("cekimser")} · Sonuç: {app.Goster("toplanti_karar", "sonuc", k["sonuc"])}" + (k.Bos("sezon_id") ? "" : " · İlgili sezon: " + app.GorunumAdi("sezon", k.Tam("sezon_id"))));
        }
        b.Paragraf("İşbu karar örneği karar defterindeki aslının aynıdır.", Hiza.Sola, true);
        b.Imzalar("Başkan", "Üye", "Üye");
    }
}
