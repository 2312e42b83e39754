// Stand-in for the framework's Turkish formats and checks (CY.Veri.Tr) and form field helpers (CY.Veri.Alan).
using System.Globalization;
using System.Text.RegularExpressions;

namespace CY.Veri;

/// <summary>Turkish formats and checks. Stored dates are ISO text: <c>yyyy-MM-dd</c>, <c>yyyy-MM-dd HH:mm:ss</c>.</summary>
public static class Tr
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo Kultur = CultureInfo.GetCultureInfo("tr-TR");
    private const string GunBicimi = "yyyy-MM-dd";
    private const string AnBicimi = "yyyy-MM-dd HH:mm:ss";

    public static string Bugun() => Saat.Bugun.ToString(GunBicimi, Inv);
    public static string Simdi() => Saat.Simdi.ToString(AnBicimi, Inv);

    public static string AyBasi(string? tarih = null)
    {
        var t = string.IsNullOrWhiteSpace(tarih) ? Saat.Bugun : Coz(tarih);
        return new DateTime(t.Year, t.Month, 1).ToString(GunBicimi, Inv);
    }

    /// <summary>Adds days or years; a date-time stays a date-time.</summary>
    public static string TarihEkle(string tarih, int miktar, string birim = "day")
    {
        var t = Coz(tarih);
        t = birim switch
        {
            "day" => t.AddDays(miktar),
            "year" => t.AddYears(miktar),
            _ => throw new ArgumentException("Bilinmeyen tarih birimi: " + birim, nameof(birim)),
        };
        return t.ToString(SaatliMi(tarih) ? AnBicimi : GunBicimi, Inv);
    }

    /// <summary><paramref name="bit"/> − <paramref name="bas"/> in days, on the date parts.</summary>
    public static int GunFarki(string bas, string bit) => (Coz(bit).Date - Coz(bas).Date).Days;

    public static string TarihBicim(string tarih) =>
        Cevir.Tarih(tarih) is DateTime t ? t.ToString("dd.MM.yyyy", Inv) : "";

    public static string TarihSaatBicim(string tarihSaat) =>
        Cevir.Tarih(tarihSaat) is DateTime t ? t.ToString(SaatliMi(tarihSaat) ? "dd.MM.yyyy HH:mm" : "dd.MM.yyyy", Inv) : "";

    /// <summary>"5 Mart 2026", with the weekday "5 Mart 2026 Perşembe". Callers pass false where the date is followed by "tarihinde"/"itibarıyla".</summary>
    public static string TarihUzun(string tarih, bool gunAdi = true) =>
        Cevir.Tarih(tarih) is DateTime t ? t.ToString(gunAdi ? "d MMMM yyyy dddd" : "d MMMM yyyy", Kultur) : "";

    public static string ParaBicim(decimal tutar, string? sembol = null) =>
        tutar.ToString("N2", Kultur) + " " + (sembol ?? "₺");

    public static string SayiBicim(decimal sayi, int basamak = 0) => sayi.ToString("N" + basamak, Kultur);

    /// <summary>At most <paramref name="enFazlaBasamak"/> decimals, trailing zeros dropped: 12,50 → "12,5".</summary>
    public static string SayiKisa(decimal sayi, int enFazlaBasamak)
    {
        var yuvarli = Math.Round(sayi, enFazlaBasamak, MidpointRounding.AwayFromZero);
        if (yuvarli == 0) yuvarli = 0m;
        return yuvarli.ToString(enFazlaBasamak > 0 ? "#,##0." + new string('#', enFazlaBasamak) : "#,##0", Kultur);
    }

    /// <summary>
    /// A typed number: Turkish "1.234,5", "1234,5", or plain "1234.5"; null when it is not one. A
    /// lone dot before exactly three digits ("1.500") is read as a Turkish thousands separator.
    /// </summary>
    public static decimal? SayiCoz(string metin)
    {
        var s = new string((metin ?? "").Where(c => !char.IsWhiteSpace(c) && c != '₺').ToArray());
        if (s.Length == 0) return null;
        int virgul = s.LastIndexOf(','), nokta = s.LastIndexOf('.');
        bool turkce = virgul >= 0 ? virgul > nokta : Regex.IsMatch(s, @"^[-+]?[1-9]\d{0,2}(\.\d{3})+$");
        return decimal.TryParse(s, NumberStyles.Number, turkce ? Kultur : Inv, out var d) ? d : null;
    }

    private static readonly string[] Birler = ["", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz"];
    private static readonly string[] Onlar = ["", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan"];
    private static readonly string[] Basamaklar = ["", "bin", "milyon", "milyar", "trilyon", "katrilyon"];

    /// <summary>An amount in words as on a receipt: "yalnız bin iki yüz otuz dört Türk lirası elli altı kuruş".</summary>
    public static string Yaziyla(decimal tutar)
    {
        var mutlak = Math.Round(Math.Abs(tutar), 2, MidpointRounding.AwayFromZero);
        long lira = (long)Math.Floor(mutlak);
        int kurus = (int)((mutlak - lira) * 100);
        var parcalar = new List<string> { "yalnız" };
        if (tutar < 0) parcalar.Add("eksi");
        if (lira > 0 || kurus == 0) parcalar.Add(Sozle(lira) + " Türk lirası");
        if (kurus > 0) parcalar.Add(Sozle(kurus) + " kuruş");
        return string.Join(" ", parcalar);
    }

    private static string Sozle(long sayi)
    {
        if (sayi == 0) return "sıfır";
        var gruplar = new List<string>();
        for (int i = 0; sayi > 0; i++, sayi /= 1000)
        {
            int u = (int)(sayi % 1000);
            if (u == 0) continue;
            var s = new List<string>();
            if (u >= 100) s.Add(u >= 200 ? Birler[u / 100] + " yüz" : "yüz");
            if (u / 10 % 10 > 0) s.Add(Onlar[u / 10 % 10]);
            // "bin", not "bir bin"
            if (u % 10 > 0 && !(i == 1 && u == 1)) s.Add(Birler[u % 10]);
            if (i > 0) s.Add(Basamaklar[i]);
            gruplar.Insert(0, string.Join(" ", s));
        }
        return string.Join(" ", gruplar);
    }

    public static string Kisalt(string metin, int uzunluk)
    {
        metin ??= "";
        if (metin.Length <= uzunluk) return metin;
        return uzunluk <= 1 ? metin[..Math.Max(uzunluk, 0)] : metin[..(uzunluk - 1)].TrimEnd() + "…";
    }

    public static string TrKucuk(string metin) => (metin ?? "").ToLower(Kultur);
    public static string TrBuyuk(string metin) => (metin ?? "").ToUpper(Kultur);

    /// <summary>"05321234567", "5321234567" or "+90 532 123 45 67" → "0532 123 45 67"; other text is returned as given.</summary>
    public static string TelefonBicim(string telefon)
    {
        var r = new string((telefon ?? "").Where(char.IsAsciiDigit).ToArray());
        if (r.Length == 12 && r.StartsWith("90", StringComparison.Ordinal)) r = r[2..];
        if (r.Length == 10 && r[0] != '0') r = "0" + r;
        return r.Length == 11 && r[0] == '0' ? $"{r[..4]} {r[4..7]} {r[7..9]} {r[9..]}" : (telefon ?? "").Trim();
    }

    /// <summary>Official T.C. identity number rules; <paramref name="bosGecerli"/> says whether an empty value passes.</summary>
    public static bool TcknGecerli(string tckn, bool bosGecerli)
    {
        var s = (tckn ?? "").Trim();
        if (s.Length == 0) return bosGecerli;
        if (s.Length != 11 || !s.All(char.IsAsciiDigit) || s[0] == '0') return false;
        var d = s.Select(c => c - '0').ToArray();
        int tek = d[0] + d[2] + d[4] + d[6] + d[8], cift = d[1] + d[3] + d[5] + d[7];
        return ((tek * 7 - cift) % 10 + 10) % 10 == d[9] && d.Take(10).Sum() % 10 == d[10];
    }

    /// <summary>ISO 13616 mod-97 check; a TR IBAN must also be 26 characters.</summary>
    public static bool IbanGecerli(string iban)
    {
        var s = (iban ?? "").Replace(" ", "").ToUpperInvariant();
        if (s.Length < 15 || s.Length > 34 || !s.All(char.IsAsciiLetterOrDigit)
            || !char.IsAsciiLetter(s[0]) || !char.IsAsciiLetter(s[1]) || !char.IsAsciiDigit(s[2]) || !char.IsAsciiDigit(s[3]))
            return false;
        if (s.StartsWith("TR", StringComparison.Ordinal) && s.Length != 26) return false;
        return Mod97(s[4..] + s[..4]) == 1;
    }

    /// <summary>The remainder mod 97 of the text with letters read as 10..35.</summary>
    internal static int Mod97(string s)
    {
        int kalan = 0;
        foreach (var c in s)
            kalan = char.IsAsciiDigit(c) ? (kalan * 10 + (c - '0')) % 97 : (kalan * 100 + (c - 'A' + 10)) % 97;
        return kalan;
    }

    private static bool SaatliMi(string tarih) => (tarih ?? "").Trim().Length > 10;

    private static DateTime Coz(string tarih) =>
        Cevir.Tarih(tarih) ?? throw new Hata("Geçersiz tarih: '" + tarih + "'");
}

/// <summary>Field helpers of the forms.</summary>
public static class Alan
{
    /// <summary>Groups an IBAN in fours: "TR32 0010 0099 …".</summary>
    public static string IbanBicim(string iban)
    {
        var s = (iban ?? "").Replace(" ", "").ToUpperInvariant();
        return string.Join(" ", s.Chunk(4).Select(p => new string(p)));
    }

    /// <summary>Typed "05.03.2026 14:30" (or with seconds, or ISO) → "2026-03-05 14:30:00"; null when it is not a date and time.</summary>
    public static string? TarihSaatCoz(string metin) =>
        Cevir.TarihCoz(metin ?? "", out var t, out var saatli) && saatli ? t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : null;
}
