// Stand-in for the framework's navigation, dialogs, page result and UI registrations, written from their callers.
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>What a page returns: its body, title, subtitle and toolbar buttons.</summary>
public sealed class SayfaIcerigi
{
    public SayfaIcerigi(UIElement icerik, string? baslik = null)
    {
        Icerik = icerik;
        Baslik = baslik;
    }

    public UIElement Icerik { get; }
    public string? Baslik { get; set; }
    public string? AltBaslik { get; set; }
    public List<UIElement> Aksiyonlar { get; } = new();
}

/// <summary>The window's registrations on <see cref="Davranis"/>, and page parameters.</summary>
public static class ArayuzUzantilari
{
    public static SayfaBaglami Parametre(this SayfaBaglami b, string ad, object? deger)
    {
        b.Parametreler[ad] = deger is null ? null : Convert.ToString(deger, CultureInfo.InvariantCulture);
        return b;
    }

    public static void DetayEk(this Davranis d, string tablo, Func<Kayit, Uygulama, UIElement?> blok) => d.Detaylar[tablo] = blok;
    public static void PanoOzel(this Davranis d, int sira, Func<Uygulama, object?> blok) => d.Panolar[sira] = blok;
    public static void Rapor(this Davranis d, string kod, Func<Uygulama, SayfaBaglami, object?> ciz) => d.Raporlar[kod] = ciz;
    public static void Sayfa(this Davranis d, string kod, Func<Uygulama, SayfaBaglami, object?> ciz) => d.Sayfalar[kod] = ciz;
    public static void BelgeYaz(this Davranis d, string sablon, Action<BelgeYazici, Kayit, Uygulama> yaz) => d.Belgeler[sablon] = yaz;
}

/// <summary>Navigation inside the host window. Without a window (self-tests) it does nothing.</summary>
public static class Gezgin
{
    public static void Ac(string tablo, long id) => Pencere.Etkin?.KayitAc(tablo, id);
    public static void Liste(string tablo, object? filtre = null) => Pencere.Etkin?.ListeAc(tablo, Ozellikler(filtre));
    public static void Rapor(string kod) => Pencere.Etkin?.RaporAc(kod);
    public static void Sayfa(string kod, object? parametreler = null) => Pencere.Etkin?.SayfaAc(kod, SayfaBaglami.Degerler(parametreler));

    /// <summary>Opens a new-record form in a dialog; the new id when it was saved, otherwise null.</summary>
    public static long? YeniKayit(string tablo, object? varsayilanlar = null) => Pencere.Etkin?.YeniKayit(tablo, Ozellikler(varsayilanlar));

    /// <summary>Renders a registered document of a record to PDF and opens it.</summary>
    public static void Yazdir(string tablo, long id, string sablon)
    {
        if (Pencere.Etkin is not { } p) return;
        try { BelgeServisi.Yaz(p.App, tablo, id, sablon); }
        catch (Hata h) { Ileti.Hata(h.Message); }
    }

    /// <summary>A short notice (basari, uyari, bilgi) at the foot of the window.</summary>
    public static void Bildir(string tur, string mesaj)
    {
        if (Pencere.Etkin is { } p) p.Bildir(tur, mesaj);
        else Console.WriteLine(tur + ": " + mesaj);
    }

    /// <summary>The properties of an anonymous object, values kept as they are.</summary>
    internal static Dictionary<string, object?> Ozellikler(object? o) =>
        o?.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(o)) ?? new();
}

/// <summary>The shell and small dialogs.</summary>
public static class Ileti
{
    public static void Baglanti(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    public static bool Sor(string mesaj, string baslik, string evet, string hayir = "Vazgeç")
    {
        bool sonuc = false;
        Window? w = null;
        var icerik = Ui.Dikey(16, Ui.Yazi(mesaj, false, 13, false, true),
            Ui.Yatay(8, Ui.Buton(evet, "ana", "", () => { sonuc = true; w!.Close(); }), Ui.Buton(hayir, "ikincil", "", () => w!.Close())));
        w = Diyalog(baslik, icerik, 420);
        w.ShowDialog();
        return sonuc;
    }

    public static string? DosyaSec(string filtre)
    {
        var d = new Microsoft.Win32.OpenFileDialog { Filter = filtre };
        return d.ShowDialog() == true ? d.FileName : null;
    }

    public static string? DosyaKaydet(string filtre, string varsayilanAd)
    {
        var d = new Microsoft.Win32.SaveFileDialog { Filter = filtre, FileName = varsayilanAd };
        return d.ShowDialog() == true ? d.FileName : null;
    }

    public static void KlasordeGoster(string yol) => Process.Start("explorer.exe", "/select,\"" + yol + "\"");

    internal static void Hata(string mesaj)
    {
        if (Application.Current?.MainWindow is { IsVisible: true } sahip) MessageBox.Show(sahip, mesaj, "Hata", MessageBoxButton.OK, MessageBoxImage.Warning);
        else MessageBox.Show(mesaj, "Hata", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    internal static Window Diyalog(string baslik, UIElement icerik, double genislik)
    {
        var w = new Window
        {
            Title = baslik, Width = genislik, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            Content = new Border { Padding = new Thickness(20), Child = icerik }, ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        if (Application.Current?.MainWindow is { IsVisible: true } sahip && sahip != w) w.Owner = sahip;
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        return w;
    }
}

public static class KayitIslemleri
{
    /// <summary>Runs a data operation; a <see cref="Hata"/> is shown and gives false, and the hooks' notices are shown.</summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        try
        {
            islem();
            return true;
        }
        catch (Hata h)
        {
            Ileti.Hata(h.Message);
            return false;
        }
        finally
        {
            Pencere.Etkin?.Bildirimler();
        }
    }

    /// <summary>Announces a change in a table so an open list or record of it is drawn again.</summary>
    public static void Duyur(string tablo, long id = 0) => Pencere.Etkin?.Duyur(tablo, id);
}
