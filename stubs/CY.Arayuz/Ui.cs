// Stand-in for the framework's UI builders (cards, tables, stats, inputs), written from their callers with plain WPF controls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Static builders that assemble plain WPF elements for screens: stacks, wrap rows, bordered cards,
/// a six-column form grid, badges, stat tiles, buttons, a Grid-based table and bar or area charts.
/// Composite builders call simpler ones, so cards, alerts and list items get their text from Yazi
/// and their stacking from Dikey, and Segment is a row of Buton calls. Colours are looked up by
/// name through Renk. The only shared state is one GridLengthConverter, which reads each table
/// column's width string. Charts scale every value against the largest one in the series.
/// </summary>
public static class Ui
{
    private static readonly GridLengthConverter UzunlukCevirici = new();

    // ----------------------------------------------------------- yerleşim

    public static Yigin Dikey(double bosluk, params UIElement?[] ogeler)
    {
        var y = new Yigin { Bosluk = bosluk };
        foreach (var o in ogeler) if (o != null) y.Children.Add(o);
        return y;
    }

    public static UIElement Yatay(double bosluk, params UIElement?[] ogeler)
    {
        var p = new WrapPanel();
        foreach (var o in ogeler)
        {
            if (o == null) continue;
            if (o is FrameworkElement fe) { fe.Margin = new Thickness(0, 2, bosluk, 2); fe.VerticalAlignment = VerticalAlignment.Center; }
            p.Children.Add(o);
        }
        return p;
    }

    public static UIElement Izgara(IEnumerable<UIElement> ogeler, int sutun, double bosluk, double minGenislik = 200)
    {
        var p = new IzgaraPaneli { Sutun = sutun, Bosluk = bosluk, MinGenislik = minGenislik };
        foreach (var o in ogeler) p.Children.Add(o);
        return p;
    }

    public static UIElement DengeliIzgara(IEnumerable<UIElement> ogeler, int sutun = 4, double bosluk = 16, double minGenislik = 220) =>
        Izgara(ogeler, sutun, bosluk, minGenislik);

    public static UIElement YatayKaydirici(UIElement icerik) =>
        new ScrollViewer { Content = icerik, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };

    public static UIElement Kart(UIElement icerik, string? baslik = null, UIElement? sagUst = null, string? altBaslik = null)
    {
        var y = Dikey(10);
        if (baslik != null || sagUst != null || altBaslik != null)
        {
            var ust = new DockPanel();
            if (sagUst != null) { DockPanel.SetDock(sagUst, Dock.Right); ust.Children.Add(sagUst); }
            ust.Children.Add(Dikey(2, baslik == null ? null : Yazi(baslik, false, 15, true), altBaslik == null ? null : Yazi(altBaslik, true, 12, false, true)));
            y.Children.Add(ust);
        }
        y.Children.Add(icerik);
        return new Border
        {
            Child = y, Background = Brushes.White, BorderBrush = Renk.Cizgi, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(14),
        };
    }

    public static UIElement Bolum(string baslik, UIElement icerik) => Kart(icerik, baslik);

    public static UIElement Form(params (UIElement Alan, AlanGenisligi Genislik)[] alanlar)
    {
        // Six columns: a full field spans six, a half three, a third two.
        var g = new Grid();
        for (int i = 0; i < 6; i++) g.ColumnDefinitions.Add(new ColumnDefinition());
        int satir = -1, sutun = 6;
        foreach (var (alan, genislik) in alanlar)
        {
            int kac = genislik switch { AlanGenisligi.Yarim => 3, AlanGenisligi.Ucte1 => 2, _ => 6 };
            if (sutun + kac > 6) { satir++; sutun = 0; g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); }
            if (alan is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 12, 10);
            Grid.SetRow(alan, satir);
            Grid.SetColumn(alan, sutun);
            Grid.SetColumnSpan(alan, kac);
            g.Children.Add(alan);
            sutun += kac;
        }
        return g;
    }

    public static UIElement Segment(IEnumerable<(string Etiket, bool Secili, Action Tikla)> ogeler)
    {
        var p = new WrapPanel();
        foreach (var (etiket, secili, tikla) in ogeler)
        {
            var b = Buton(etiket, secili ? "ana" : "ikincil", "", tikla);
            b.Margin = new Thickness(0, 0, 6, 0);
            p.Children.Add(b);
        }
        return p;
    }

    // ----------------------------------------------------------- yazı ve işaretler

    public static TextBlock Yazi(string metin, bool soluk = false, double boyut = 13, bool kalin = false, bool sar = false) => new()
    {
        Text = metin, FontSize = boyut, FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = soluk ? Renk.Soluk : Brushes.Black, TextWrapping = sar ? TextWrapping.Wrap : TextWrapping.NoWrap,
        TextTrimming = sar ? TextTrimming.None : TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
    };

    public static UIElement Kalin(string metin) => Yazi(metin, false, 13, true);

    public static UIElement IkiSatir(string ust, string alt) => Dikey(1, Yazi(ust), Yazi(alt, true, 12));

    public static UIElement UstBaslik(string metin) => Yazi(metin, true, 12, true);

    public static UIElement Ipucu(string metin)
    {
        var y = Yazi(metin, true, 12, false, true);
        y.FontStyle = FontStyles.Italic;
        return y;
    }

    public static UIElement Uyari(string metin, string uyariTuru = "bilgi", string? baslik = null)
    {
        string renk = uyariTuru switch { "hata" => "kirmizi", "uyari" => "turuncu", "basari" => "yesil", _ => "mavi" };
        return new Border
        {
            Background = Renk.Acik(renk), BorderBrush = Renk.Firca(renk), BorderThickness = new Thickness(3, 0, 0, 0),
            Padding = new Thickness(10, 8, 10, 8), CornerRadius = new CornerRadius(4),
            Child = Dikey(3, baslik == null ? null : Yazi(baslik, false, 13, true), Yazi(metin, false, 13, false, true)),
        };
    }

    public static UIElement Bos(string mesaj, string simge, UIElement? eylem = null)
    {
        var y = Dikey(8, Yazi(Renk.Simge(simge), true, 22), Yazi(mesaj, true, 13, false, true), eylem);
        foreach (FrameworkElement c in y.Children) c.HorizontalAlignment = HorizontalAlignment.Center;
        y.Margin = new Thickness(0, 16, 0, 16);
        return y;
    }

    public static UIElement Rozet(string metin, string renk, bool dolu = false) => new Border
    {
        Background = dolu ? Renk.Firca(renk) : Renk.Acik(renk), CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 1, 8, 2),
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = metin, FontSize = 12, Foreground = dolu ? Brushes.White : Renk.Firca(renk) },
    };

    /// <summary>The label of a choice value with the colour the definitions give it (grey when none).</summary>
    public static UIElement SecimRozeti(Uygulama app, string tablo, string alan, object? deger)
    {
        var d = Cevir.Metin(deger);
        if (d.Length == 0) return Yazi("—", true);
        string renk = app.Tanim.Tablo(tablo).Renkler.TryGetValue(alan, out var r) && r.TryGetValue(d, out var x) ? x : "gri";
        return Rozet(app.Goster(tablo, alan, deger), renk);
    }

    public static UIElement TanimListesi(params (string Etiket, string Deger)[] satirlar)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        for (int i = 0; i < satirlar.Length; i++)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var e = Yazi(satirlar[i].Etiket, true);
            e.Margin = new Thickness(0, 2, 16, 2);
            var d = Yazi(satirlar[i].Deger, false, 13, false, true);
            Grid.SetRow(e, i);
            Grid.SetRow(d, i);
            Grid.SetColumn(d, 1);
            g.Children.Add(e);
            g.Children.Add(d);
        }
        return g;
    }

    public static UIElement Istatistik(string baslik, string deger, string simge, string renk, string? alt = null, Action? tikla = null)
    {
        var b = new Border
        {
            Background = Brushes.White, BorderBrush = Renk.Cizgi, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 10, 12, 10),
            Child = new Border
            {
                BorderBrush = Renk.Firca(renk), BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(10, 0, 0, 0),
                Child = Dikey(2, Yazi((Renk.Simge(simge) + " " + baslik).Trim(), true, 12), Yazi(deger, false, 20, true), alt == null ? null : Yazi(alt, true, 12)),
            },
        };
        if (tikla != null) { b.Cursor = Cursors.Hand; b.MouseLeftButtonUp += (_, _) => tikla(); }
        return b;
    }

    public static UIElement IlerlemeCubugu(double oran, string renk, double yukseklik = 8)
    {
        oran = Math.Clamp(oran, 0, 1);
        var g = new Grid { Height = yukseklik, Background = Renk.Zemin };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(oran, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - oran, GridUnitType.Star) });
        g.Children.Add(new Border { Background = Renk.Firca(renk) });
        return g;
    }

    public static UIElement ListeOgesi(string baslik, string aciklama, string renk, string? sag = null, Action? acEylem = null)
    {
        var p = new DockPanel { Margin = new Thickness(0, 3, 0, 3), Background = Brushes.Transparent };
        var nokta = new Ellipse { Width = 9, Height = 9, Fill = Renk.Firca(renk), Margin = new Thickness(0, 5, 10, 0), VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(nokta, Dock.Left);
        p.Children.Add(nokta);
        if (sag != null)
        {
            var s = Yazi(sag, false, 13, true);
            DockPanel.SetDock(s, Dock.Right);
            p.Children.Add(s);
        }
        p.Children.Add(Dikey(1, Yazi(baslik, false, 13, true), Yazi(aciklama, true, 12, false, true)));
        if (acEylem != null) { p.Cursor = Cursors.Hand; p.MouseLeftButtonUp += (_, _) => acEylem(); }
        return p;
    }

    // ----------------------------------------------------------- düğmeler

    public static Button Buton(string metin, string tur, string simge, Action tikla, string? ipucu = null)
    {
        string renk = tur switch { "tehlike" => "kirmizi", "basari" => "yesil", _ => "ana" };
        bool dolu = tur is "ana" or "tehlike" or "basari";
        var b = new Button
        {
            Content = (Renk.Simge(simge) + " " + metin).Trim(), Padding = new Thickness(12, 5, 12, 5), ToolTip = ipucu, Cursor = Cursors.Hand,
            Background = dolu ? Renk.Firca(renk) : tur == "ikincil" ? Brushes.White : Brushes.Transparent,
            Foreground = dolu ? Brushes.White : Renk.Firca(renk),
            BorderBrush = tur == "ikincil" ? Renk.Cizgi : dolu ? Renk.Firca(renk) : Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        if (tur == "baglanti") b.Padding = new Thickness(0);
        b.Click += (_, _) => tikla();
        return b;
    }

    public static UIElement SimgeButon(string simge, string ipucu, Action tikla)
    {
        var b = Buton(Renk.Simge(simge) is { Length: > 0 } s ? s : ipucu, "hayalet", "", tikla, ipucu);
        b.Padding = new Thickness(6, 2, 6, 2);
        return b;
    }

    // ----------------------------------------------------------- tablo ve grafikler

    /// <summary>
    /// A Grid table: header, rows (text or any element per cell), optional footer. <paramref name="acEylem"/> gets the index of
    /// the clicked row; <paramref name="satirRengi"/> tints a row; <paramref name="cizgili"/> shades every other row;
    /// <paramref name="sayac"/> shows the row count under the table.
    /// </summary>
    public static UIElement Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<IEnumerable<object?>> satirlar, IEnumerable<object?>? toplam = null,
        Action<int>? acEylem = null, string? bosMetin = null, bool cizgili = false, Func<int, string?>? satirRengi = null, bool sayac = false)
    {
        var sutunListesi = sutunlar.ToList();
        var satirListesi = satirlar.Select(r => r.ToList()).ToList();
        if (satirListesi.Count == 0) return Yazi(bosMetin ?? "Kayıt yok.", true, 13, false, true);

        var g = new Grid();
        foreach (var c in sutunListesi)
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)UzunlukCevirici.ConvertFromInvariantString(c.Genislik)!, MinWidth = c.EnAz });

        void Satir(int r, IReadOnlyList<object?> hucreler, bool kalin, Brush? zemin)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var arka = new Border { Background = zemin ?? Brushes.Transparent, BorderBrush = Renk.Cizgi, BorderThickness = new Thickness(0, 0, 0, 1) };
            Grid.SetRow(arka, r);
            Grid.SetColumnSpan(arka, Math.Max(1, sutunListesi.Count));
            g.Children.Add(arka);
            for (int i = 0; i < Math.Min(sutunListesi.Count, hucreler.Count); i++)
            {
                var e = hucreler[i] as UIElement ?? Yazi(Cevir.Metin(hucreler[i]), false, 13, kalin, sutunListesi[i].Kaydir);
                if (e is FrameworkElement fe)
                {
                    fe.Margin = new Thickness(6, 5, 6, 5);
                    fe.HorizontalAlignment = sutunListesi[i].Sag ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                    if (sutunListesi[i].Sag && fe is TextBlock t) t.TextAlignment = TextAlignment.Right;
                }
                Grid.SetRow(e, r);
                Grid.SetColumn(e, i);
                g.Children.Add(e);
            }
        }

        Satir(0, sutunListesi.Select(c => (object?)Yazi(c.Baslik, true, 12, true)).ToList(), true, null);
        for (int i = 0; i < satirListesi.Count; i++)
        {
            var renk = satirRengi?.Invoke(i);
            Satir(i + 1, satirListesi[i], false, renk != null ? Renk.Acik(renk) : cizgili && i % 2 == 1 ? Renk.Zemin : null);
        }
        if (toplam != null) Satir(satirListesi.Count + 1, toplam.ToList(), true, Renk.Zemin);
        if (acEylem != null)
        {
            // A click anywhere in a row opens it, except on a control inside a cell (button, check box, combo box, text box).
            g.Cursor = Cursors.Hand;
            g.MouseLeftButtonUp += (_, e) =>
            {
                for (var d = e.OriginalSource as DependencyObject; d != null; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
                {
                    if (d is Control || d == g) return;
                    if (d is UIElement u && VisualTreeHelper.GetParent(u) == g)
                    {
                        if (Grid.GetRow(u) is var r && r >= 1 && r <= satirListesi.Count) acEylem(r - 1);
                        return;
                    }
                }
            };
        }
        return sayac ? Dikey(4, g, Yazi(satirListesi.Count + " satır", true, 11)) : g;
    }

    public static UIElement CubukGrafik(IEnumerable<(string Etiket, double Deger)> seri, string bicim, double yukseklik, string renk) =>
        Grafik(seri.ToList(), bicim, yukseklik, renk, false);

    public static UIElement AlanGrafik(IEnumerable<(string Etiket, double Deger)> seri, string bicim, double yukseklik, string renk) =>
        Grafik(seri.ToList(), bicim, yukseklik, renk, true);

    private static UIElement Grafik(List<(string Etiket, double Deger)> seri, string bicim, double yukseklik, string renk, bool alan)
    {
        if (seri.Count == 0) return Yazi("Veri yok.", true);
        double enBuyuk = Math.Max(seri.Max(x => x.Deger), 1e-9);
        string Bicim(double v) => bicim == "para" ? Tr.ParaBicim((decimal)v) : Tr.SayiKisa((decimal)v, 1);
        var etiketler = new UniformGrid { Rows = 1, Columns = seri.Count };
        foreach (var (e, v) in seri)
        {
            var y = Yazi(e, true, 11);
            y.HorizontalAlignment = HorizontalAlignment.Center;
            y.ToolTip = e + ": " + Bicim(v);
            etiketler.Children.Add(y);
        }
        UIElement govde;
        if (alan)
        {
            // The polygon is drawn in a unit box and stretched to the chart's size.
            var cokgen = new Polygon { Fill = Renk.Acik(renk), Stroke = Renk.Firca(renk), StrokeThickness = 2, Stretch = Stretch.Fill, Height = yukseklik };
            cokgen.Points.Add(new Point(0, 1));
            for (int i = 0; i < seri.Count; i++) cokgen.Points.Add(new Point(seri.Count == 1 ? 0.5 : i / (double)(seri.Count - 1), 1 - Math.Max(0, seri[i].Deger) / enBuyuk));
            cokgen.Points.Add(new Point(1, 1));
            govde = cokgen;
        }
        else
        {
            var cubuklar = new UniformGrid { Rows = 1, Columns = seri.Count, Height = yukseklik };
            foreach (var (e, v) in seri)
                cubuklar.Children.Add(new Border
                {
                    Background = Renk.Firca(renk), Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Bottom,
                    Height = Math.Max(1, yukseklik * Math.Max(0, v) / enBuyuk), ToolTip = e + ": " + Bicim(v), CornerRadius = new CornerRadius(3, 3, 0, 0),
                });
            govde = cubuklar;
        }
        return Dikey(4, Yazi("En yüksek: " + Bicim(enBuyuk), true, 11), govde, etiketler);
    }

    // ----------------------------------------------------------- girdiler

    public static SecimKutusu Secim(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili = null, string? bosMetin = null) =>
        new(etiket, ogeler, secili, bosMetin, false);

    public static SecimKutusu AramaliSecim(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili, string? ipucu) =>
        new(etiket, ogeler, secili, null, true, ipucu);

    public static MetinAlani Metin(string? etiket, string? deger = null, string? ipucu = null) => new(etiket, deger, ipucu);

    public static SayiAlani Sayi(string? etiket, decimal? deger = null, int ondalik = 2, string? birim = null) => new(etiket, deger, ondalik, birim);

    public static SayiAlani Para(string? etiket, decimal? deger) => new(etiket, deger, 2, "₺");

    public static TarihAlani Tarih(string? etiket, DateTime? deger) => new(etiket, deger);
}
