// Stand-in for the framework's host (a plain one): opens the company, signs in and shows the window; --test runs the self-tests, --ekran saves the screen scenarios.
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CY.Veri;

namespace CY.Arayuz;

public static class Baslat
{
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int surecId);

    /// <summary>
    /// Runs a sector. The company database is a SQLite file in the user's local application-data
    /// folder; a new one gets the company named at the first start, or the sector's demo company. Arguments: <c>--test</c>, <c>--ekran &lt;klasör&gt;</c>.
    /// </summary>
    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        var d = new Davranis();
        sektor.Davranislar(d);
        Renk.AnaRenk(sektor.Marka.Renk);
        var veri = Path.Combine(AppContext.BaseDirectory, "Veri");
        if (args.Contains("--test")) return Testler(sektor, d, veri);
        int ekran = Array.IndexOf(args, "--ekran");
        if (ekran >= 0) return Ekran(sektor, d, veri, ekran + 1 < args.Length ? args[ekran + 1] : "ekran");

        var klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), sektor.Marka.AsciiAd);
        Directory.CreateDirectory(klasor);
        var yol = Path.Combine(klasor, sektor.Marka.AsciiAd + ".db");
        DisaAktar.Klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), sektor.Marka.AsciiAd);
        DisaAktar.Ac = dosya => Process.Start(new ProcessStartInfo(dosya) { UseShellExecute = true });

        var uygulama = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // A rule the user broke (Hata) is shown; anything else still ends the program.
        uygulama.DispatcherUnhandledException += (_, e) =>
        {
            if (e.Exception is not Hata h) return;
            Ileti.Hata(h.Message);
            e.Handled = true;
        };
        bool yeni = !File.Exists(yol);
        string? firmaAdi = null;
        if (yeni && !FirmaSor(sektor, out firmaAdi)) return 0;
        using var app = new Uygulama(yol, d, veri);
        if (yeni)
        {
            if (firmaAdi is null) DemoKur(app, sektor);
            else FirmaKur(app, firmaAdi);
        }
        if (!Pencere.OturumSec(app, sektor, out var kullanici)) return 0;
        app.Kimlik.OturumAc(kullanici);

        var pencere = new Pencere(sektor, app);
        var w = new Window
        {
            Title = sektor.Marka.Ad + " " + sektor.Marka.Surum + " — " + app.Firma.Ad, Content = pencere.Kok,
            Width = 1360, Height = 860, WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        w.Closed += (_, _) => uygulama.Shutdown();
        uygulama.MainWindow = w;
        w.Show();
        pencere.PanoAc();
        return uygulama.Run();
    }

    /// <summary>
    /// The first start, on a new database: the company's name under the sector's label and hint, or the demo company
    /// (<paramref name="ad"/> null). False when the dialog was closed.
    /// </summary>
    private static bool FirmaSor(ArayuzSektoru sektor, out string? ad)
    {
        var m = sektor.Marka;
        var kutu = Ui.Metin(sektor.FirmaEtiketi, null, sektor.FirmaOrnegi);
        bool tamam = false, demo = false;
        Window? w = null;
        var icerik = Ui.Dikey(12,
            Ui.Yazi(m.Ad + " " + m.Surum, false, 20, true),
            Ui.Ipucu("Yeni bir veritabanı açılıyor: adını yazıp boş başlayın ya da programı örnek verilerle tanımak için demoyu yükleyin."),
            kutu,
            Ui.Yatay(8,
                Ui.Buton("Başla", "ana", "onay", () =>
                {
                    if (kutu.Deger.Trim().Length == 0) { Ileti.Hata(sektor.FirmaEtiketi + " adını yazın."); return; }
                    tamam = true;
                    w!.Close();
                }),
                Ui.Buton("Demo: " + sektor.DemoFirmaAdi, "ikincil", "", () => { tamam = demo = true; w!.Close(); })));
        w = Ileti.Diyalog(m.Ad + " — " + sektor.FirmaEtiketi, icerik, 520);
        w.ShowDialog();
        ad = demo ? null : kutu.Deger.Trim();
        return tamam;
    }

    /// <summary>A new company: its name and its administrator account (the role the definitions mark so).</summary>
    private static void FirmaKur(Uygulama app, string ad)
    {
        app.AyarYaz("firma_adi", ad);
        app.KullaniciOlustur("Yönetici", "yonetici@demo.local", "Demo1234", app.Tanim.Roller.First(r => r.Value.Yonetici).Key);
    }

    /// <summary>A new company with the demo data; the notices its hooks raised while loading are dropped.</summary>
    private static void DemoKur(Uygulama app, ArayuzSektoru sektor)
    {
        FirmaKur(app, sektor.DemoFirmaAdi);
        app.Davranis.DemoYukle?.Invoke(app);
        app.Bildirimler.Clear();
    }

    /// <summary>A fresh demo company in a temporary file, deleted afterwards.</summary>
    private static T GeciciDemo<T>(ArayuzSektoru sektor, Davranis d, string veri, Func<Uygulama, T> calis)
    {
        var yol = Path.Combine(Path.GetTempPath(), sektor.Marka.AsciiAd + "-" + Guid.NewGuid().ToString("N") + ".db");
        DisaAktar.Klasor = Path.Combine(Path.GetTempPath(), sektor.Marka.AsciiAd + "-belgeler");
        T sonuc;
        using (var app = new Uygulama(yol, d, veri))
        {
            DemoKur(app, sektor);
            sonuc = calis(app);
        }
        foreach (var ek in new[] { "", "-wal", "-shm", "-journal" })
        {
            try { File.Delete(yol + ek); }
            catch (IOException) { }
        }
        return sonuc;
    }

    /// <summary>Every registered self-test on one fresh demo company, each begun signed in as the administrator; exit code 1 when one fails.</summary>
    private static int Testler(ArayuzSektoru sektor, Davranis d, string veri)
    {
        if (OperatingSystem.IsWindows()) AttachConsole(-1);
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        var (gecen, kalan) = GeciciDemo(sektor, d, veri, app =>
        {
            int g = 0, k = 0;
            var yonetici = app.Kimlik.Kullanicilar().First(x => app.Tanim.Roller.TryGetValue(x.Rol, out var r) && r.Yonetici);
            foreach (var (ad, govde) in d.Testler)
            {
                app.Kimlik.OturumAc(yonetici);
                try
                {
                    govde(app);
                    g++;
                    Console.WriteLine("PASS  " + ad);
                }
                catch (Exception e)
                {
                    k++;
                    Console.WriteLine("FAIL  " + ad + ": " + (e is Hata ? e.Message : e.GetType().Name + ": " + e.Message));
                }
                app.Bildirimler.Clear();
            }
            return (g, k);
        });
        Console.WriteLine(gecen + " passed, " + kalan + " failed");
        return kalan > 0 ? 1 : 0;
    }

    /// <summary>Renders each screen scenario of the demo company to <c>klasor/ad.png</c>.</summary>
    private static int Ekran(ArayuzSektoru sektor, Davranis d, string veri, string klasor)
    {
        if (OperatingSystem.IsWindows()) AttachConsole(-1);
        Directory.CreateDirectory(klasor);
        var boyut = new Size(1360, 860);
        return GeciciDemo(sektor, d, veri, app =>
        {
            var pencere = new Pencere(sektor, app);
            foreach (var s in sektor.EkranSenaryolari(app).ToList())
            {
                if (s.Hedef.StartsWith("s:", StringComparison.Ordinal)) pencere.SayfaAc(s.Hedef[2..], SayfaBaglami.Degerler(s.Parametre));
                else if (s.Hedef.StartsWith("v:", StringComparison.Ordinal) && Cevir.Tam(s.Parametre) is > 0 and var id) pencere.KayitAc(s.Hedef[2..], id);
                else if (s.Hedef.StartsWith("v:", StringComparison.Ordinal)) pencere.ListeAc(s.Hedef[2..], new());
                else continue;
                pencere.Kok.Measure(boyut);
                pencere.Kok.Arrange(new Rect(boyut));
                pencere.Kok.UpdateLayout();
                var resim = new RenderTargetBitmap((int)boyut.Width, (int)boyut.Height, 96, 96, PixelFormats.Pbgra32);
                resim.Render(pencere.Kok);
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(resim));
                var dosya = Path.Combine(klasor, s.Ad + ".png");
                using (var f = File.Create(dosya)) png.Save(f);
                Console.WriteLine(dosya);
            }
            return 0;
        });
    }
}
