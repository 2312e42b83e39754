// Stand-in for the framework's value conversions (CY.Veri.Cevir).
using System.Globalization;
using System.Text.RegularExpressions;

namespace CY.Veri;

/// <summary>Turns stored or typed values into the value a caller wants.</summary>
public static class Cevir
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static decimal Ondalik(object? v) => v switch
    {
        null => 0m,
        decimal d => d,
        long l => l,
        int i => i,
        double d => (decimal)d,
        float f => (decimal)f,
        bool b => b ? 1m : 0m,
        string s => Sayi(s) ?? Tr.SayiCoz(s) ?? 0m,
        _ => Convert.ToDecimal(v, Inv),
    };

    public static long Tam(object? v) => v switch
    {
        null => 0,
        long l => l,
        int i => i,
        bool b => b ? 1 : 0,
        string s => long.TryParse(s.Trim(), NumberStyles.Integer, Inv, out var l) ? l : (long)Math.Round(Ondalik(s)),
        _ => (long)Math.Round(Ondalik(v)),
    };

    public static string Metin(object? v) => v switch
    {
        null => "",
        string s => s,
        decimal d => d.ToString(Inv),
        double d => ((decimal)d).ToString(Inv),
        bool b => b ? "1" : "0",
        IFormattable f => f.ToString(null, Inv),
        _ => v.ToString() ?? "",
    };

    private static readonly string[] GunBicimleri = ["yyyy-MM-dd", "d.M.yyyy", "d/M/yyyy"];
    private static readonly string[] AnBicimleri =
        ["yyyy-MM-dd H:mm:ss", "yyyy-MM-dd H:mm", "yyyy-MM-ddTH:mm:ss", "yyyy-MM-ddTH:mm", "d.M.yyyy H:mm:ss", "d.M.yyyy H:mm", "d/M/yyyy H:mm:ss", "d/M/yyyy H:mm"];

    /// <summary>A stored date (<c>yyyy-MM-dd</c>), date-time (<c>yyyy-MM-dd HH:mm[:ss]</c>) or typed date; null when none.</summary>
    public static DateTime? Tarih(object? v) => v is DateTime t ? t : TarihCoz(Metin(v), out var d, out _) ? d : null;

    /// <summary>
    /// The one reader of typed and stored dates: ISO, or <c>d.M.yyyy</c> / <c>d/M/yyyy</c>, each with an optional
    /// <c>H:mm[:ss]</c>; <paramref name="saatli"/> tells whether a time was given.
    /// </summary>
    internal static bool TarihCoz(string metin, out DateTime tarih, out bool saatli)
    {
        var s = Regex.Replace(metin.Trim(), @"\s+", " ");
        saatli = false;
        if (DateTime.TryParseExact(s, GunBicimleri, Inv, DateTimeStyles.None, out tarih)) return true;
        saatli = true;
        return DateTime.TryParseExact(s, AnBicimleri, Inv, DateTimeStyles.None, out tarih);
    }

    /// <summary>A typed date as the stored text (<c>yyyy-MM-dd</c>, with a time <c>yyyy-MM-dd HH:mm:ss</c>); null when it is not one.</summary>
    internal static string? TarihMetni(string metin) =>
        TarihCoz(metin, out var t, out var saatli) ? t.ToString(saatli ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd", Inv) : null;

    /// <summary>A date value as stored: <c>yyyy-MM-dd</c> at midnight, else <c>yyyy-MM-dd HH:mm:ss</c>.</summary>
    internal static string TarihMetni(DateTime t) => t.ToString(t.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", Inv);

    /// <summary>True only for null or blank text; zero is a value.</summary>
    public static bool NullVeyaBos(object? v) => v is null or DBNull || (v is string s && s.Trim().Length == 0);

    /// <summary>Digits only (at least one).</summary>
    public static bool SayisalMi(string s) => s.Length > 0 && s.All(char.IsAsciiDigit);

    /// <summary>Value equality across stored and typed forms: 5, 5m, "5" and 5.0 are the same.</summary>
    public static bool AyniMi(object? a, object? b)
    {
        if (NullVeyaBos(a) || NullVeyaBos(b)) return NullVeyaBos(a) && NullVeyaBos(b);
        if (a is string x && b is string y) return x == y;
        if (a is string || b is string)
            return Sayi(Metin(a)) is { } dx && Sayi(Metin(b)) is { } dy ? dx == dy : Metin(a) == Metin(b);
        return Ondalik(a) == Ondalik(b);
    }

    /// <summary>A number written invariantly ("12.5"); null when the text is not one.</summary>
    private static decimal? Sayi(string s) =>
        decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out var d) ? d : null;
}
