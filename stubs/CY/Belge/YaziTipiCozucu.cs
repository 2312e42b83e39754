// Stands in for the framework's font set-up (CY.Belge): gives PdfSharpCore a TrueType family with Turkish letters.
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using PdfSharpCore.Fonts;
using PdfSharpCore.Utils;
using SixLabors.ImageSharp.PixelFormats;

namespace CY.Belge;

/// <summary>
/// Resolves every family the documents ask for to one installed font: Arial or Segoe UI from the
/// Windows fonts folder, else DejaVu Sans (Debian's fonts-dejavu-core). A missing bold or italic face
/// is asked to be simulated from the regular one (PdfSharpCore draws no slant: italic text then prints
/// upright unless fonts-dejavu-extra brings the oblique faces).
/// </summary>
internal sealed class YaziTipiCozucu : IFontResolver
{
    internal const string Aile = "Belge";
    private static readonly object Kilit = new();
    private static bool _kuruldu;

    // Regular, bold, italic, bold italic.
    private readonly string?[] _dosyalar;

    private YaziTipiCozucu(string?[] dosyalar) => _dosyalar = dosyalar;

    /// <summary>Sets the font resolver and the image loader once per process.</summary>
    internal static void Kur()
    {
        lock (Kilit)
        {
            if (_kuruldu) return;
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            string[][] adaylar =
            [
                Yollar(windows, "arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf"),
                Yollar(windows, "segoeui.ttf", "segoeuib.ttf", "segoeuii.ttf", "segoeuiz.ttf"),
                Yollar("/usr/share/fonts/truetype/dejavu", "DejaVuSans.ttf", "DejaVuSans-Bold.ttf", "DejaVuSans-Oblique.ttf", "DejaVuSans-BoldOblique.ttf"),
            ];
            var dosyalar = adaylar.FirstOrDefault(a => Path.IsPathRooted(a[0]) && File.Exists(a[0]))
                ?? throw new InvalidOperationException("Belgeler için TrueType yazı tipi yok: Arial ya da DejaVu Sans (fonts-dejavu-core) kurun.");
            GlobalFontSettings.FontResolver = new YaziTipiCozucu(dosyalar.Select(d => File.Exists(d) ? d : null).ToArray());
            ImageSource.ImageSourceImpl ??= new ImageSharpImageSource<Rgba32>();
            _kuruldu = true;
        }
    }

    private static string[] Yollar(string klasor, params string[] dosyalar) => dosyalar.Select(d => Path.Combine(klasor, d)).ToArray();

    public string DefaultFontName => Aile;

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        var stil = (isBold ? 1 : 0) | (isItalic ? 2 : 0);
        if (_dosyalar[stil] is { } yol) return new FontResolverInfo(yol);
        var kalin = isBold ? _dosyalar[1] : null;
        return new FontResolverInfo(kalin ?? _dosyalar[0]!, isBold && kalin is null, isItalic);
    }

    public byte[] GetFont(string faceName) => File.ReadAllBytes(faceName);
}
