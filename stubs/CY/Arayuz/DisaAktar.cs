// Stands in for the framework's exports (CY.Arayuz.DisaAktar): a document to PDF, a table to an Excel sheet (MiniExcel).
using CY.Belge;
using CY.Veri;
using MiniExcelLibs;

namespace CY.Arayuz;

public static class DisaAktar
{
    /// <summary>Folder the exports are written to.</summary>
    public static string Klasor { get; set; } = VarsayilanKlasor();

    /// <summary>Opens a written file; the window sets it, tests leave it null.</summary>
    public static Action<string>? Ac { get; set; }

    public static void Pdf(Uygulama app, BelgeYazici belge, string dosyaAdi) => PdfYaz(belge, dosyaAdi);

    /// <summary>Writes a sheet: the header row, then the rows as given (numbers stay numbers).</summary>
    public static void Tablo(Uygulama app, string dosyaAdi, string sayfaAdi, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        var govde = satirlar.ToList();
        var sutun = Math.Max(basliklar.Count, govde.Select(r => r.Count).DefaultIfEmpty(0).Max());
        Dictionary<string, object?> Satir(IReadOnlyList<object?> r) =>
            Enumerable.Range(0, sutun).ToDictionary(i => "S" + i, i => i < r.Count ? r[i] : null);
        var yol = Yol(dosyaAdi, ".xlsx");
        MiniExcel.SaveAs(yol, govde.Select(Satir).Prepend(Satir(basliklar.ToArray<object?>())), printHeader: false,
            sheetName: SayfaAdi(sayfaAdi), overwriteFile: true);
        Ac?.Invoke(yol);
    }

    /// <summary>Renders the document to <c>Klasor/dosyaAdi.pdf</c>, opens it and returns the path.</summary>
    internal static string PdfYaz(BelgeYazici belge, string dosyaAdi)
    {
        var yol = Yol(dosyaAdi, ".pdf");
        belge.PdfYaz(yol);
        Ac?.Invoke(yol);
        return yol;
    }

    private static string Yol(string dosyaAdi, string uzanti)
    {
        var gecersiz = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToHashSet();
        var ad = new string(dosyaAdi.Select(c => gecersiz.Contains(c) || char.IsControl(c) ? '-' : c).ToArray()).Trim(' ', '.');
        Directory.CreateDirectory(Klasor);
        return Path.Combine(Klasor, (ad.Length == 0 ? "belge" : ad) + uzanti);
    }

    /// <summary>Excel refuses sheet names over 31 characters or with <c>[]:*?/\</c>.</summary>
    private static string SayfaAdi(string ad)
    {
        var temiz = new string(ad.Where(c => !"[]:*?/\\".Contains(c)).ToArray()).Trim('\'', ' ');
        return temiz.Length == 0 ? "Sayfa1" : temiz[..Math.Min(31, temiz.Length)].TrimEnd();
    }

    private static string VarsayilanKlasor()
    {
        var belgelerim = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return Path.Combine(belgelerim.Length > 0 ? belgelerim : Path.GetTempPath(), "Belgeler");
    }
}
