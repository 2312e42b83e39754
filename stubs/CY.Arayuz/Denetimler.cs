// Stand-in for the framework's input controls and layout panels, written from their callers.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

public enum AlanGenisligi { Tam, Yarim, Ucte1 }

/// <summary>A choice: stored value and shown label.</summary>
public sealed record SecimOgesi(string Deger, string Ad)
{
    public override string ToString() => Ad;
}

/// <summary>A table column; <c>"Tutar:sag"</c> converts to a right-aligned column titled "Tutar".</summary>
public sealed class TabloSutunu
{
    public TabloSutunu(string baslik, bool sag = false, string genislik = "Auto", int enAz = 0, bool kaydir = false)
    {
        Baslik = baslik;
        Sag = sag;
        Genislik = genislik;
        EnAz = enAz;
        Kaydir = kaydir;
    }

    public string Baslik { get; }
    public bool Sag { get; }
    /// <summary>Grid length text: "Auto", "*", "2*" or pixels.</summary>
    public string Genislik { get; }
    public int EnAz { get; }
    /// <summary>Cell text wraps instead of being cut.</summary>
    public bool Kaydir { get; }

    public static implicit operator TabloSutunu(string baslik) =>
        baslik.EndsWith(":sag", StringComparison.Ordinal) ? new TabloSutunu(baslik[..^4], true) : new TabloSutunu(baslik);
}

/// <summary>A vertical stack that keeps the same gap between children added later.</summary>
public class Yigin : Panel
{
    public double Bosluk { get; set; }

    protected override Size MeasureOverride(Size alan)
    {
        double w = 0, h = 0;
        int n = 0;
        foreach (UIElement c in InternalChildren)
        {
            c.Measure(new Size(alan.Width, double.PositiveInfinity));
            if (c.Visibility == Visibility.Collapsed) continue;
            w = Math.Max(w, c.DesiredSize.Width);
            h += c.DesiredSize.Height;
            n++;
        }
        return new Size(w, h + Bosluk * Math.Max(0, n - 1));
    }

    protected override Size ArrangeOverride(Size boyut)
    {
        double y = 0;
        foreach (UIElement c in InternalChildren)
        {
            if (c.Visibility == Visibility.Collapsed) continue;
            c.Arrange(new Rect(0, y, boyut.Width, c.DesiredSize.Height));
            y += c.DesiredSize.Height + Bosluk;
        }
        return boyut;
    }
}

/// <summary>Equal columns, fewer when the width cannot hold <see cref="MinGenislik"/> per column; each row as tall as its tallest cell.</summary>
internal sealed class IzgaraPaneli : Panel
{
    public int Sutun { get; init; } = 2;
    public double Bosluk { get; init; }
    public double MinGenislik { get; init; }

    private int SutunSayisi(double w) => double.IsInfinity(w) ? Sutun
        : Math.Max(1, Math.Min(Sutun, (int)((w + Bosluk) / (MinGenislik + Bosluk))));

    private double SutunGenisligi(double w, int n) => double.IsInfinity(w) ? Math.Max(MinGenislik, 200) : (w - Bosluk * (n - 1)) / n;

    protected override Size MeasureOverride(Size alan)
    {
        int n = SutunSayisi(alan.Width);
        double sutunGenisligi = SutunGenisligi(alan.Width, n), h = 0, satir = 0;
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            InternalChildren[i].Measure(new Size(sutunGenisligi, double.PositiveInfinity));
            satir = Math.Max(satir, InternalChildren[i].DesiredSize.Height);
            if (i % n == n - 1 || i == InternalChildren.Count - 1) { h += satir + (h > 0 ? Bosluk : 0); satir = 0; }
        }
        return new Size(double.IsInfinity(alan.Width) ? sutunGenisligi * n + Bosluk * (n - 1) : alan.Width, h);
    }

    protected override Size ArrangeOverride(Size boyut)
    {
        int n = SutunSayisi(boyut.Width);
        double sutunGenisligi = SutunGenisligi(boyut.Width, n), y = 0;
        for (int bas = 0; bas < InternalChildren.Count; bas += n)
        {
            double satir = 0;
            for (int i = bas; i < Math.Min(bas + n, InternalChildren.Count); i++) satir = Math.Max(satir, InternalChildren[i].DesiredSize.Height);
            for (int i = bas; i < Math.Min(bas + n, InternalChildren.Count); i++)
                InternalChildren[i].Arrange(new Rect((i - bas) * (sutunGenisligi + Bosluk), y, sutunGenisligi, satir));
            y += satir + Bosluk;
        }
        return boyut;
    }
}

/// <summary>A labelled input; the label sits above the control.</summary>
public abstract class EtiketliAlan : StackPanel
{
    protected EtiketliAlan(string? etiket)
    {
        if (etiket != null) Children.Add(new TextBlock { Text = etiket, FontSize = 12, Foreground = Renk.Soluk, Margin = new Thickness(0, 0, 0, 3) });
    }

    /// <summary>Puts a hint over an empty text box.</summary>
    protected static UIElement Ipuculu(TextBox kutu, string? ipucu)
    {
        if (string.IsNullOrEmpty(ipucu)) return kutu;
        var yazi = new TextBlock { Text = ipucu, Foreground = Renk.Soluk, IsHitTestVisible = false, Margin = new Thickness(6, 4, 0, 0) };
        void Guncelle() => yazi.Visibility = kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        kutu.TextChanged += (_, _) => Guncelle();
        Guncelle();
        var g = new Grid();
        g.Children.Add(kutu);
        g.Children.Add(yazi);
        return g;
    }
}

public sealed class MetinAlani : EtiketliAlan
{
    internal MetinAlani(string? etiket, string? deger, string? ipucu) : base(etiket)
    {
        Kutu = new TextBox { Text = deger ?? "", Padding = new Thickness(4, 3, 4, 3) };
        Children.Add(Ipuculu(Kutu, ipucu));
    }

    public TextBox Kutu { get; }
    public string Deger => Kutu.Text;
}

/// <summary>A combo box of choices; with <c>aramali</c> the user can type to find an item.</summary>
public sealed class SecimKutusu : EtiketliAlan
{
    internal SecimKutusu(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili, string? bosMetin, bool aramali, string? ipucu = null) : base(etiket)
    {
        var liste = ogeler.ToList();
        if (bosMetin != null) liste.Insert(0, new SecimOgesi("", bosMetin));
        Kutu = new ComboBox { ItemsSource = liste, DisplayMemberPath = "Ad", IsEditable = aramali, IsTextSearchEnabled = true, ToolTip = ipucu };
        TextSearch.SetTextPath(Kutu, "Ad");
        Kutu.SelectedItem = liste.FirstOrDefault(o => o.Deger == (secili ?? "")) ?? (bosMetin != null ? liste[0] : null);
        Kutu.SelectionChanged += (_, _) => Degisti?.Invoke(this, EventArgs.Empty);
        Children.Add(Kutu);
    }

    public ComboBox Kutu { get; }
    public event EventHandler? Degisti;
    public string? SeciliDeger => (Kutu.SelectedItem as SecimOgesi)?.Deger is { Length: > 0 } d ? d : null;
}

/// <summary>A number box; typed text is read the Turkish way ("1.234,5") or invariantly.</summary>
public sealed class SayiAlani : EtiketliAlan
{
    private static readonly CultureInfo Kultur = CultureInfo.GetCultureInfo("tr-TR");

    internal SayiAlani(string? etiket, decimal? deger, int ondalik, string? birim) : base(etiket)
    {
        Kutu = new TextBox { Text = deger?.ToString("F" + ondalik, Kultur) ?? "", TextAlignment = TextAlignment.Right, Padding = new Thickness(4, 3, 4, 3) };
        var satir = new DockPanel();
        if (birim != null)
        {
            var b = new TextBlock { Text = birim, Foreground = Renk.Soluk, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(b, Dock.Right);
            satir.Children.Add(b);
        }
        satir.Children.Add(Kutu);
        Children.Add(satir);
    }

    public TextBox Kutu { get; }
    public decimal? Deger => Tr.SayiCoz(Kutu.Text);
}

public sealed class TarihAlani : EtiketliAlan
{
    internal TarihAlani(string? etiket, DateTime? deger) : base(etiket)
    {
        Kutu = new DatePicker { SelectedDate = deger, SelectedDateFormat = DatePickerFormat.Short };
        Children.Add(Kutu);
    }

    public DatePicker Kutu { get; }
    public DateTime? Deger => Kutu.SelectedDate;
}

/// <summary>The colour names callers use, and icon names as small glyphs.</summary>
internal static class Renk
{
    private static readonly Dictionary<string, string> Kodlar = new()
    {
        ["yesil"] = "#16a34a", ["kirmizi"] = "#dc2626", ["sari"] = "#ca8a04", ["gri"] = "#6b7280", ["mavi"] = "#2563eb",
        ["mor"] = "#7c3aed", ["turuncu"] = "#ea580c", ["turkuaz"] = "#0d9488", ["ana"] = "#0369a1",
    };

    private static readonly Dictionary<string, string> Simgeler = new()
    {
        ["ekle"] = "+", ["kaydet"] = "✓", ["onay"] = "✓", ["yazdir"] = "⎙", ["belge"] = "▤", ["geri"] = "←",
        ["ara"] = "⌕", ["uyari"] = "⚠", ["takvim"] = "▦", ["saat"] = "◷", ["kapat"] = "✕", ["yukari"] = "▲",
        ["asagi"] = "▼", ["simsek"] = "ϟ", ["damla"] = "●", ["dis_baglanti"] = "↗", ["excel"] = "▦", ["liste"] = "☰",
    };

    public static void AnaRenk(string kod) => Kodlar["ana"] = kod;
    public static string Simge(string? ad) => ad != null && Simgeler.TryGetValue(ad, out var s) ? s : "";

    public static Color Al(string? ad) =>
        (Color)ColorConverter.ConvertFromString(ad != null && Kodlar.TryGetValue(ad, out var k) ? k : ad is ['#', ..] ? ad : Kodlar["gri"]);

    public static SolidColorBrush Firca(string? ad, byte alfa = 255)
    {
        var c = Al(ad);
        return new SolidColorBrush(Color.FromArgb(alfa, c.R, c.G, c.B));
    }

    /// <summary>A light tint of the colour, for backgrounds.</summary>
    public static SolidColorBrush Acik(string? ad) => Firca(ad, 0x22);

    public static readonly SolidColorBrush Soluk = new(Color.FromRgb(0x6b, 0x72, 0x80));
    public static readonly SolidColorBrush Cizgi = new(Color.FromRgb(0xe5, 0xe7, 0xeb));
    public static readonly SolidColorBrush Zemin = new(Color.FromRgb(0xf3, 0xf4, 0xf6));
}
