// Stand-in for the framework's main window: dashboard, pages, lists, record forms, reports and the audit log.
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// One window: a menu on the left (dashboard, pages, a list per table, reports, audit log) and the
/// current view on the right with its title and toolbar. Views are kept in a history for "Geri".
/// </summary>
internal sealed class Pencere
{
    internal static Pencere? Etkin;
    private static readonly CultureInfo Kultur = CultureInfo.GetCultureInfo("tr-TR");
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly HashSet<string> Defter = ["id", "olusturma", "guncelleme", "olusturan_id"];
    private const int ListeSiniri = 300;

    private sealed record Gorunum(Func<SayfaIcerigi> Ciz, string? Tablo = null, long? Id = null);

    private readonly ArayuzSektoru _sektor;
    private readonly ContentControl _menu = new();
    private readonly ContentControl _govde = new();
    private readonly ScrollViewer _kaydirici;
    private readonly TextBlock _baslik = Ui.Yazi("", false, 20, true);
    private readonly TextBlock _altBaslik = Ui.Yazi("", true, 12);
    private readonly WrapPanel _aksiyonlar = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _geri;
    private readonly StackPanel _bildirimler = new();
    private readonly Stack<Gorunum> _gecmis = new();
    private readonly Dictionary<string, Dictionary<string, string>> _yabanci = new();
    private Gorunum? _gorunum;
    private bool _bekleyen;

    public Pencere(ArayuzSektoru sektor, Uygulama app)
    {
        _sektor = sektor;
        App = app;
        Etkin = this;
        _geri = Ui.Buton("Geri", "hayalet", "geri", Geri);
        _kaydirici = new ScrollViewer { Content = new Border { Padding = new Thickness(20), Child = _govde }, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        var ust = new DockPanel();
        DockPanel.SetDock(_geri, Dock.Left);
        DockPanel.SetDock(_aksiyonlar, Dock.Right);
        ust.Children.Add(_geri);
        ust.Children.Add(_aksiyonlar);
        ust.Children.Add(Ui.Dikey(2, _baslik, _altBaslik));
        var sag = new DockPanel();
        var ustKutu = new Border { Child = ust, Background = Brushes.White, BorderBrush = Renk.Cizgi, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(16, 10, 16, 10) };
        DockPanel.SetDock(ustKutu, Dock.Top);
        DockPanel.SetDock(_bildirimler, Dock.Bottom);
        _bildirimler.Margin = new Thickness(20, 0, 20, 8);
        sag.Children.Add(ustKutu);
        sag.Children.Add(_bildirimler);
        sag.Children.Add(_kaydirici);

        var sol = new Border
        {
            Background = Brushes.White, BorderBrush = Renk.Cizgi, BorderThickness = new Thickness(0, 0, 1, 0), Padding = new Thickness(12),
            Child = new ScrollViewer { Content = _menu, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        Kok = new Grid { Background = Renk.Zemin };
        Kok.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
        Kok.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(sag, 1);
        Kok.Children.Add(sol);
        Kok.Children.Add(sag);
        MenuKur();
        app.KayitDegisti += Duyur;
    }

    public Uygulama App { get; }
    public Grid Kok { get; }
    private Davranis D => App.Davranis;
    /// <summary>The administrator, or a session with no user (full rights).</summary>
    private bool Yonetici => App.Kimlik.Kullanici == null || App.Kimlik.Yonetici;

    // ----------------------------------------------------------- menü, geçmiş, bildirimler

    private void MenuKur()
    {
        var y = Ui.Dikey(1);
        var marka = Ui.Yazi((Renk.Simge(_sektor.Marka.Ikon) + " " + _sektor.Marka.Ad).Trim(), false, 18, true);
        marka.Foreground = Renk.Firca("ana");
        y.Children.Add(marka);
        y.Children.Add(Ui.Yazi(_sektor.FirmaEtiketi + ": " + App.Firma.Ad, true, 12, false, true));
        void Git(string ad, Action a)
        {
            var b = Ui.Buton(ad, "hayalet", "", a);
            b.Foreground = Brushes.Black;
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            y.Children.Add(b);
        }
        void Grup(string ad)
        {
            var e = (FrameworkElement)Ui.UstBaslik(ad);
            e.Margin = new Thickness(0, 12, 0, 2);
            y.Children.Add(e);
        }
        Git("Pano", PanoAc);
        Grup("Sayfalar");
        foreach (var kod in D.Sayfalar.Keys) Git(Ad(kod), () => SayfaAc(kod, new()));
        Grup("Kayıtlar");
        // Detail-line tables are edited in their parent's form, where its save hooks run.
        var kalemTablolari = App.Tanim.Tablolar.Values.Select(x => x.Kalem?.Tablo).ToHashSet();
        foreach (var (t, tt) in App.Tanim.Tablolar)
            if (!kalemTablolari.Contains(t) && App.Kimlik.Izin(t, "oku")) Git(tt.Ad ?? Etiket(t), () => ListeAc(t, new()));
        Grup("Raporlar");
        foreach (var kod in D.Raporlar.Keys) Git(Ad(kod), () => RaporAc(kod));
        Grup("Sistem");
        Git("İşlem kaydı", KayitlarAc);
        if (Yonetici) Git("Ayarlar", AyarlarAc);
        var k = App.Kimlik.Kullanici;
        y.Children.Add(Ui.Ipucu("Oturum: " + (k == null ? "yok (tam yetki)" : k.AdSoyad + " · " + RolAdi(App, k.Rol))));
        _menu.Content = y;
    }

    private void Goster(Gorunum g)
    {
        if (_gorunum != null) _gecmis.Push(_gorunum);
        _gorunum = g;
        Ciz(false);
    }

    private void Geri()
    {
        if (!_gecmis.TryPop(out var g)) return;
        _gorunum = g;
        Ciz(false);
    }

    /// <summary>Draws the current view again; <paramref name="yerinde"/> keeps the scroll position (a page's Yenile).</summary>
    private void Ciz(bool yerinde)
    {
        if (_gorunum == null) return;
        double konum = yerinde ? _kaydirici.VerticalOffset : 0;
        SayfaIcerigi s;
        try { s = _gorunum.Ciz(); }
        catch (Hata h) { s = new SayfaIcerigi(Ui.Uyari(h.Message, "hata"), "Hata"); }
        _baslik.Text = s.Baslik ?? "";
        _altBaslik.Text = s.AltBaslik ?? "";
        _altBaslik.Visibility = string.IsNullOrEmpty(s.AltBaslik) ? Visibility.Collapsed : Visibility.Visible;
        _aksiyonlar.Children.Clear();
        foreach (var a in s.Aksiyonlar)
        {
            if (a is FrameworkElement fe) fe.Margin = new Thickness(6, 0, 0, 0);
            _aksiyonlar.Children.Add(a);
        }
        _govde.Content = s.Icerik;
        _geri.IsEnabled = _gecmis.Count > 0;
        _kaydirici.UpdateLayout();
        _kaydirici.ScrollToVerticalOffset(konum);
        Bildirimler();
    }

    public void Bildir(string tur, string mesaj)
    {
        var e = Ui.Uyari(mesaj, tur);
        _bildirimler.Children.Add(e);
        while (_bildirimler.Children.Count > 4) _bildirimler.Children.RemoveAt(0);
        var zaman = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
        zaman.Tick += (_, _) => { zaman.Stop(); _bildirimler.Children.Remove(e); };
        zaman.Start();
    }

    /// <summary>Shows the notices the hooks raised and empties the list.</summary>
    public void Bildirimler()
    {
        foreach (var (tur, mesaj) in App.Bildirimler) Bildir(tur, mesaj);
        App.Bildirimler.Clear();
    }

    /// <summary>A change in a table: an open list or record of it is drawn again once the current handler has finished.</summary>
    public void Duyur(string tablo, long id)
    {
        var g = _gorunum;
        if (g?.Tablo != tablo || (id != 0 && g.Id is { } gid && gid != id) || _bekleyen) return;
        _bekleyen = true;
        Kok.Dispatcher.BeginInvoke(() =>
        {
            _bekleyen = false;
            if (_gorunum == g) Ciz(true);
        });
    }

    /// <summary>The sign-in stand-in: pick a user of the company, or none (full rights). False when the dialog was closed.</summary>
    internal static bool OturumSec(Uygulama app, ArayuzSektoru sektor, out Kullanici? secilen)
    {
        var kullanicilar = app.Kimlik.Kullanicilar();
        var secim = Ui.Secim("Kullanıcı", kullanicilar.Select(u => new SecimOgesi(u.Id.ToString(Inv), u.AdSoyad + " · " + RolAdi(app, u.Rol))),
            app.Kimlik.KullaniciId?.ToString(Inv), "Oturum yok (tam yetki)");
        bool tamam = false;
        Window? w = null;
        var m = sektor.Marka;
        var icerik = Ui.Dikey(12,
            Ui.Yazi(m.Ad + " " + m.Surum, false, 20, true),
            Ui.Yazi(sektor.GirisBasligi, true, 13, false, true),
            Ui.Dikey(3, m.GirisMaddeleri.Select(x => Ui.Yazi("• " + x.Split('|')[^1], false, 12, false, true)).ToArray()),
            Ui.Ipucu("Giriş ekranı yerine: bir kullanıcı seçin ya da oturum açmadan tam yetkiyle devam edin."),
            secim,
            Ui.Buton("Devam", "ana", "onay", () => { tamam = true; w!.Close(); }));
        w = Ileti.Diyalog(m.Ad + " — oturum", icerik, 480);
        w.ShowDialog();
        secilen = kullanicilar.FirstOrDefault(u => u.Id.ToString(Inv) == secim.SeciliDeger);
        return tamam;
    }

    private static string RolAdi(Uygulama app, string rol) => app.Tanim.Roller.TryGetValue(rol, out var r) && r.Ad.Length > 0 ? r.Ad : rol;

    // ----------------------------------------------------------- pano, sayfa, rapor

    public void PanoAc() => Goster(new Gorunum(() =>
    {
        var kartlar = new List<UIElement>();
        foreach (var blok in D.Panolar.Values)
        {
            try { if (blok(App) is UIElement e) kartlar.Add(Ui.Kart(e)); }
            catch (Hata h) { kartlar.Add(Ui.Kart(Ui.Uyari(h.Message, "hata"))); }
        }
        return new SayfaIcerigi(Ui.Izgara(kartlar, 2, 16, 420), "Pano") { AltBaslik = App.Firma.Ad + " · " + Tr.TarihUzun(Tr.Bugun()) };
    }));

    /// <summary>Opens a registered page with parameters; <paramref name="varlik"/>/<paramref name="id"/> name the record it was opened from.</summary>
    public void SayfaAc(string kod, Dictionary<string, string?> parametreler, string? varlik = null, long? id = null)
    {
        if (!D.Sayfalar.TryGetValue(kod, out var ciz)) { Bildir("uyari", "Tanımsız sayfa: " + kod); return; }
        var b = new SayfaBaglami(varlik, id, () => Ciz(true));
        foreach (var (a, v) in parametreler) b.Parametreler[a] = v;
        Goster(new Gorunum(() => Sonuc(ciz(App, b), Ad(kod))));
    }

    public void RaporAc(string kod)
    {
        if (!D.Raporlar.TryGetValue(kod, out var ciz)) { Bildir("uyari", "Tanımsız rapor: " + kod); return; }
        var b = new SayfaBaglami(null, null, () => Ciz(true));
        Goster(new Gorunum(() => Sonuc(ciz(App, b), "Rapor · " + Ad(kod))));
    }

    private static SayfaIcerigi Sonuc(object? r, string baslik)
    {
        if (r is SayfaIcerigi s) { s.Baslik ??= baslik; return s; }
        return new SayfaIcerigi(r as UIElement ?? Ui.Bos("Gösterilecek bir şey yok.", "bilgi"), baslik);
    }

    /// <summary>Action <c>islem</c> of a record: its page, with the record id under the action's parameter.</summary>
    private void IslemAc(string tablo, Kayit k, IslemTanimi islem)
    {
        var p = islem.Ek.ToDictionary(x => x.Key, x => (string?)x.Value);
        p[islem.Parametre] = k.Id.ToString(Inv);
        SayfaAc(islem.Sayfa, p, tablo, k.Id);
    }

    private void KayitlarAc() => Goster(new Gorunum(() =>
    {
        var satirlar = App.Db.Satirlar("SELECT * FROM `sistem_kayit` ORDER BY `olusturma` DESC, rowid DESC LIMIT " + ListeSiniri);
        var tablo = Ui.Tablo(["Zaman", "İşlem", "Kayıt", new TabloSutunu("Açıklama", false, "*", 0, true), "Kullanıcı"],
            satirlar.Select(r => new object?[]
            {
                Tr.TarihSaatBicim(r.Metin("olusturma")), D.IslemAdlari.GetValueOrDefault(r.Metin("islem"), r.Metin("islem")),
                (App.Tanim.Tablo(r.Metin("tablo")).Ad ?? r.Metin("tablo")) + (r.Tam("kayit_id") > 0 ? " · " + KayitAdi(r.Metin("tablo"), r.Tam("kayit_id")) : ""),
                r.Metin("aciklama"), r.Tam("olusturan_id") > 0 ? App.KullaniciAdi(r.Tam("olusturan_id")) : "—",
            }),
            null, i => { if (satirlar[i].Tam("kayit_id") > 0 && App.Tanim.Tablolar.ContainsKey(satirlar[i].Metin("tablo"))) KayitAc(satirlar[i].Metin("tablo"), satirlar[i].Tam("kayit_id")); },
            "Henüz işlem kaydı yok.", true);
        return new SayfaIcerigi(tablo, "İşlem kaydı") { AltBaslik = "En yeni " + ListeSiniri + " kayıt" };
    }));

    /// <summary>The settings the program reads (labels from the definitions), each with its stored value; saved with AyarYaz.</summary>
    private void AyarlarAc() => Goster(new Gorunum(() =>
    {
        var kutular = App.Tanim.Ayarlar.Select(a => (Anahtar: a.Key, Kutu: Ui.Metin(a.Value, App.Ayar(a.Key)))).ToList();
        var s = new SayfaIcerigi(Ui.Kart(Ui.Form(kutular.Select(x => ((UIElement)x.Kutu, AlanGenisligi.Yarim)).ToArray())), "Ayarlar")
        {
            AltBaslik = "Belgelerde, mesajlarda ve hesaplarda kullanılan ayarlar; boş bırakılan ayar varsayılanını kullanır.",
        };
        s.Aksiyonlar.Add(Ui.Buton("Kaydet", "ana", "kaydet", () =>
        {
            foreach (var (anahtar, kutu) in kutular)
                if (kutu.Deger.Trim() != (App.Ayar(anahtar) ?? "")) App.AyarYaz(anahtar, kutu.Deger.Trim());
            MenuKur();
            Bildir("basari", "Ayarlar kaydedildi.");
        }));
        return s;
    }));

    // ----------------------------------------------------------- liste

    /// <summary>A table's list, newest first, <see cref="ListeSiniri"/> rows at a time ("Daha fazla" adds as many again).</summary>
    public void ListeAc(string tablo, Dictionary<string, object?> filtre)
    {
        int sinir = ListeSiniri;
        Goster(new Gorunum(() => ListeCiz(tablo, filtre, sinir, () => { sinir += ListeSiniri; Ciz(true); }), tablo));
    }

    private SayfaIcerigi ListeCiz(string tablo, Dictionary<string, object?> filtre, int sinir, Action dahaFazla)
    {
        var tt = App.Tanim.Tablo(tablo);
        string ad = tt.Ad ?? Etiket(tablo);
        if (!App.Kimlik.Izin(tablo, "oku")) return new SayfaIcerigi(Ui.Uyari("Bu listeyi görme yetkiniz yok.", "hata"), ad);
        Kosul? kosul = null;
        if (filtre.Count > 0)
        {
            kosul = new Kosul();
            foreach (var (a, v) in filtre) kosul[a] = v;
        }
        var kayitlar = App.Listele(tablo, kosul, "id DESC", sinir);
        var kolonlar = Kolonlar(tablo).Select(c => c.Ad).Concat(Sanallar(tablo)).ToList();
        var renk = D.SatirRenkleri.GetValueOrDefault(tablo);
        var islem = tt.Islemler.FirstOrDefault();
        var islemKosulu = D.IslemKosullari.GetValueOrDefault((tablo, 0));

        var sutunlar = kolonlar.Select(k => new TabloSutunu(Etiket(k))).ToList();
        if (islem != null) sutunlar.Add(new TabloSutunu(""));
        var satirlar = kayitlar.Select(k =>
        {
            var h = kolonlar.Select(c => Hucre(tablo, c, k[c])).ToList();
            if (islem != null) h.Add(islemKosulu == null || islemKosulu(k, App) ? Ui.Buton(islem.Ad, "ikincil", "", () => IslemAc(tablo, k, islem)) : null);
            return h;
        });
        var izgara = Ui.Tablo(sutunlar, satirlar, null, i => KayitAc(tablo, kayitlar[i].Id), "Kayıt yok.", true,
            renk == null ? null : i => renk(kayitlar[i], App));

        var s = new SayfaIcerigi(Ui.YatayKaydirici(izgara), ad)
        {
            AltBaslik = kayitlar.Count + " kayıt" + (kayitlar.Count == sinir ? " (en yeni " + sinir + ")" : "")
                + (filtre.Count > 0 ? " · süzgeç: " + string.Join(", ", filtre.Select(f => Etiket(f.Key) + " = " + Cevir.Metin(f.Value))) : ""),
        };
        if (kayitlar.Count == sinir) s.Aksiyonlar.Add(Ui.Buton("Daha fazla", "hayalet", "", dahaFazla));
        if (filtre.Count > 0) s.Aksiyonlar.Add(Ui.Buton("Süzgeci kaldır", "hayalet", "kapat", () => ListeAc(tablo, new())));
        if (App.Kimlik.Izin(tablo, "yaz"))
            s.Aksiyonlar.Add(Ui.Buton("Yeni", "ana", "ekle", () => { if (YeniKayit(tablo, new()) is { } id) KayitAc(tablo, id); }));
        return s;
    }

    private object? Hucre(string tablo, string kolon, object? v)
    {
        if (Cevir.NullVeyaBos(v)) return "";
        if (App.Tanim.Tablo(tablo).Secenekler.ContainsKey(kolon)) return Ui.SecimRozeti(App, tablo, kolon, v);
        if (Yabanci(tablo, kolon) is { } hedef && Cevir.Tam(v) > 0) return KayitAdi(hedef, Cevir.Tam(v));
        return v switch
        {
            decimal d => Tr.SayiKisa(d, 4),
            double d => Tr.SayiKisa((decimal)d, 4),
            string m => Tr.Kisalt(m, 60),
            _ => Cevir.Metin(v),
        };
    }

    private string KayitAdi(string tablo, long id) => App.GorunumAdi(tablo, id) is { Length: > 0 } a ? a : "#" + id;

    // ----------------------------------------------------------- kayıt formu

    public void KayitAc(string tablo, long id) =>
        Goster(new Gorunum(() => KayitCiz(tablo, id, null, _ => Duyur(tablo, id), () => { if (_gecmis.Count > 0) Geri(); else ListeAc(tablo, new()); }), tablo, id));

    /// <summary>A new-record form in a dialog, prefilled; the new id when it was saved.</summary>
    public long? YeniKayit(string tablo, Dictionary<string, object?> varsayilan)
    {
        long? sonuc = null;
        Window? w = null;
        var s = KayitCiz(tablo, null, varsayilan, id => { sonuc = id; w!.Close(); }, null);
        var icerik = Ui.Dikey(14, s.Icerik, Ui.Yatay(8, s.Aksiyonlar.ToArray()));
        w = Ileti.Diyalog(s.Baslik ?? tablo, new ScrollViewer { Content = icerik, MaxHeight = 720, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 820);
        w.ShowDialog();
        return sonuc;
    }

    /// <summary>
    /// The record form: the sector's detail block, the fields of the table's columns (choices and
    /// references as combo boxes), the virtual columns, the detail lines in an editable grid, and the
    /// toolbar with save, delete, the table's actions and the documents whose condition holds.
    /// </summary>
    private SayfaIcerigi KayitCiz(string tablo, long? id, Dictionary<string, object?>? varsayilan, Action<long> kaydedildi, Action? silindi)
    {
        var tt = App.Tanim.Tablo(tablo);
        string ad = tt.Ad ?? Etiket(tablo);
        if (!App.Kimlik.Izin(tablo, "oku")) return new SayfaIcerigi(Ui.Uyari("Bu kaydı görme yetkiniz yok.", "hata"), ad);
        var kayit = id is { } x ? App.Bul(tablo, x) : null;
        if (id != null && kayit == null) return new SayfaIcerigi(Ui.Bos("Kayıt bulunamadı.", "uyari"), ad);
        bool yaz = App.Kimlik.Izin(tablo, "yaz");

        var hataYeri = Ui.Dikey(0);
        var govde = Ui.Dikey(16, hataYeri);
        var s = new SayfaIcerigi(govde, kayit == null ? "Yeni kayıt · " + ad : ad + " · " + App.GorunumAdi(tablo, kayit));

        if (kayit != null && D.Detaylar.TryGetValue(tablo, out var blok) && blok(kayit, App) is UIElement detay) govde.Children.Add(detay);

        var okuyucular = new List<(string Ad, string Tur, Func<string> Oku, string Ilk)>();
        var alanlar = new List<(UIElement Alan, AlanGenisligi Genislik)>();
        foreach (var (kolon, tur) in Kolonlar(tablo))
        {
            object? deger = kayit != null ? kayit[kolon] : varsayilan?.GetValueOrDefault(kolon);
            string ilk = Yazi(deger);
            FrameworkElement alan;
            Func<string> oku;
            if (Secenekler(tablo, kolon, ilk) is { } ogeler)
            {
                var k = new SecimKutusu(Etiket(kolon), ogeler, ilk, "—", ogeler.Count > 12);
                alan = k;
                oku = () => k.SeciliDeger ?? "";
            }
            else
            {
                var m = Ui.Metin(Etiket(kolon), ilk);
                alan = m;
                oku = () => m.Deger.Trim();
            }
            alan.IsEnabled = yaz;
            alanlar.Add((alan, AlanGenisligi.Ucte1));
            okuyucular.Add((kolon, tur, oku, ilk));
        }
        govde.Children.Add(Ui.Kart(Ui.Form(alanlar.ToArray()), "Bilgiler"));

        if (kayit != null && Sanallar(tablo).ToList() is { Count: > 0 } sanal)
            govde.Children.Add(Ui.Kart(Ui.TanimListesi(sanal.Select(a => (Etiket(a), Cevir.Metin(Hucre(tablo, a, kayit[a])))).ToArray()), "Hesaplanan"));

        // Detail lines: every value is edited as text and converted by the column's type on save.
        DataTable? satirlar = null;
        DataGrid? izgara = null;
        var kalemKolonlari = new List<(string Ad, string Tur)>();
        bool kalemDegisti = false;
        if (tt.Kalem is { Tablo.Length: > 0 } kt)
        {
            kalemKolonlari = Kolonlar(kt.Tablo).Where(c => c.Ad != kt.Bag).ToList();
            satirlar = new DataTable();
            satirlar.Columns.Add("id");
            foreach (var c in kalemKolonlari) satirlar.Columns.Add(c.Ad);
            if (kayit != null)
                foreach (var r in App.Kalemler(tablo, kayit.Id))
                    satirlar.Rows.Add(kalemKolonlari.Select(c => Yazi(r[c.Ad])).Prepend(r.Id.ToString(Inv)).ToArray());
            satirlar.AcceptChanges();
            satirlar.RowChanged += (_, _) => kalemDegisti = true;
            satirlar.RowDeleted += (_, _) => kalemDegisti = true;
            izgara = new DataGrid
            {
                ItemsSource = satirlar.DefaultView, IsReadOnly = !yaz, CanUserAddRows = yaz, CanUserDeleteRows = yaz, MaxHeight = 420,
                HeadersVisibility = DataGridHeadersVisibility.Column, Background = Brushes.White, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            };
            izgara.AutoGeneratingColumn += (_, e) =>
            {
                if (e.PropertyName == "id") { e.Cancel = true; return; }
                if (Secenekler(kt.Tablo, e.PropertyName, "") is { } ogeler)
                    e.Column = new DataGridComboBoxColumn { ItemsSource = ogeler, SelectedValuePath = "Deger", DisplayMemberPath = "Ad", SelectedValueBinding = new Binding(e.PropertyName) };
                e.Column.Header = Etiket(e.PropertyName);
            };
            govde.Children.Add(Ui.Kart(izgara, App.Tanim.Tablo(kt.Tablo).Ad ?? Etiket(kt.Tablo), null,
                yaz ? "Yeni satırı en alttaki boş satıra yazın; bir satırı silmek için seçip Delete'e basın." : null));
        }

        void Hatali(string mesaj)
        {
            hataYeri.Children.Clear();
            hataYeri.Children.Add(Ui.Uyari(mesaj, "hata"));
            Bildirimler();
            Bildir("uyari", mesaj);
        }

        void Kaydet()
        {
            try
            {
                // A line still being edited is committed first, so its edit is saved too.
                izgara?.CommitEdit(DataGridEditingUnit.Row, true);
                // An existing record sends only the fields that changed; a new one every filled field.
                var k = new Kayit();
                foreach (var (a, tur, oku, ilk) in okuyucular)
                {
                    var t = oku();
                    if (kayit != null ? t == ilk : t.Length == 0) continue;
                    k[a] = Deger(a, t, tur);
                }
                List<Kayit>? kalemler = null;
                if (satirlar != null && (kalemDegisti || (kayit == null && satirlar.Rows.Count > 0)))
                {
                    kalemler = new List<Kayit>();
                    foreach (DataRow r in satirlar.Rows)
                    {
                        if (r.RowState == DataRowState.Deleted) continue;
                        var kalemKaydi = new Kayit();
                        foreach (var (a, tur) in kalemKolonlari)
                            if ((r[a] as string ?? "").Trim() is { Length: > 0 } t) kalemKaydi[a] = Deger(a, t, tur);
                        if (!kalemKaydi.Anahtarlar.Any()) continue;
                        if (r["id"] is string kalemId && kalemId.Length > 0) kalemKaydi["id"] = long.Parse(kalemId, Inv);
                        kalemler.Add(kalemKaydi);
                    }
                }
                long yeni = App.Kaydet(tablo, k, id, kalemler);
                Bildirimler();
                Bildir("basari", ad + " kaydedildi.");
                kaydedildi(yeni);
            }
            catch (DogrulamaHatasi h) { Hatali(Etiket(h.Alan) + ": " + h.Message); }
            catch (Hata h) { Hatali(h.Message); }
        }

        if (yaz) s.Aksiyonlar.Add(Ui.Buton("Kaydet", "ana", "kaydet", Kaydet));
        if (kayit == null) return s;
        if (yaz)
            s.Aksiyonlar.Add(Ui.Buton("Sil", "tehlike", "", () =>
            {
                if (!Ileti.Sor(ad + " kaydı silinecek: " + App.GorunumAdi(tablo, kayit), "Kaydı sil", "Sil")) return;
                try
                {
                    App.Sil(tablo, kayit.Id);
                    Bildirimler();
                    Bildir("basari", ad + " silindi.");
                    silindi?.Invoke();
                }
                catch (Hata h) { Hatali(h.Message); }
            }));
        for (int i = 0; i < tt.Islemler.Count; i++)
        {
            var islem = tt.Islemler[i];
            if (D.IslemKosullari.TryGetValue((tablo, i), out var kosul) && !kosul(kayit, App)) continue;
            s.Aksiyonlar.Add(Ui.Buton(islem.Ad, "ikincil", "", () => IslemAc(tablo, kayit, islem)));
        }
        foreach (var (kod, baslik) in tt.Belgeler)
        {
            if (D.BelgeKosullari.TryGetValue(kod, out var kosul) && !kosul(kayit, App)) continue;
            s.Aksiyonlar.Add(Ui.Buton(baslik, "ikincil", "yazdir", () => Gezgin.Yazdir(tablo, kayit.Id, kod)));
        }
        return s;
    }

    // ----------------------------------------------------------- tablo bilgisi

    /// <summary>The table's stored columns (name, declared type), without the id and bookkeeping columns, and without the administrator-only ones for others.</summary>
    private List<(string Ad, string Tur)> Kolonlar(string tablo) =>
        App.Db.Satirlar("PRAGMA table_info(`" + tablo + "`)")
            .Select(r => (Ad: r.Metin("name"), Tur: r.Metin("type").ToUpperInvariant()))
            .Where(c => !Defter.Contains(c.Ad) && (Yonetici || !App.Tanim.Tablo(tablo).YoneticiAlanlari.Contains(c.Ad))).ToList();

    private IEnumerable<string> Sanallar(string tablo) => D.Sanallar.TryGetValue(tablo, out var s) ? s.Keys : [];

    /// <summary>The table a column points at: a link of the definitions, a declared foreign key, else <c>x_id</c> → table <c>x</c> (only tables of the definitions).</summary>
    private string? Yabanci(string tablo, string kolon)
    {
        if (App.Tanim.Tablo(tablo).Baglar.TryGetValue(kolon, out var bag)) return bag;
        if (!_yabanci.TryGetValue(tablo, out var m))
            _yabanci[tablo] = m = App.Db.Satirlar("PRAGMA foreign_key_list(`" + tablo + "`)")
                .GroupBy(r => r.Metin("from")).ToDictionary(g => g.Key, g => g.First().Metin("table"));
        var hedef = m.TryGetValue(kolon, out var h) ? h : kolon.EndsWith("_id", StringComparison.Ordinal) ? kolon[..^3] : null;
        return hedef != null && App.Tanim.Tablolar.ContainsKey(hedef) ? hedef : null;
    }

    /// <summary>The choices of a column (its labels, or the records it points at), keeping the current value; null for a free field.</summary>
    private List<SecimOgesi>? Secenekler(string tablo, string kolon, string simdiki)
    {
        List<SecimOgesi> ogeler;
        if (App.Tanim.Tablo(tablo).Secenekler.TryGetValue(kolon, out var sec))
            ogeler = sec.Select(x => new SecimOgesi(x.Key, x.Value)).ToList();
        else if (Yabanci(tablo, kolon) is { } hedef)
            ogeler = App.Db.Satirlar("SELECT * FROM `" + hedef + "` ORDER BY `id` DESC LIMIT 2000")
                .Select(r => new SecimOgesi(r.Id.ToString(Inv), App.GorunumAdi(hedef, r))).ToList();
        else return null;
        if (simdiki.Length > 0 && !ogeler.Any(o => o.Deger == simdiki)) ogeler.Add(new SecimOgesi(simdiki, simdiki));
        return ogeler;
    }

    private static string Yazi(object? v) => v switch
    {
        decimal d => d.ToString("0.##########", Kultur),
        double d => ((decimal)d).ToString("0.##########", Kultur),
        _ => Cevir.Metin(v),
    };

    /// <summary>Typed text as the value to store, by the column's declared type.</summary>
    private static object? Deger(string alan, string metin, string tur)
    {
        if (metin.Length == 0) return null;
        if (tur.Contains("INT"))
            return long.TryParse(metin, NumberStyles.Integer, Inv, out var l) ? l
                : Tr.SayiCoz(metin) is { } d && d == decimal.Truncate(d) ? (long)d : throw new DogrulamaHatasi(alan, "Tam sayı girin.");
        if (tur.Contains("REAL") || tur.Contains("NUM") || tur.Contains("DEC") || tur.Contains("FLOA") || tur.Contains("DOUB"))
            return Tr.SayiCoz(metin) ?? throw new DogrulamaHatasi(alan, "Sayı girin.");
        return metin;
    }

    private static string Etiket(string ad)
    {
        var s = (ad.EndsWith("_id", StringComparison.Ordinal) ? ad[..^3] : ad).Replace('_', ' ');
        return s.Length == 0 ? ad : char.ToUpper(s[0], Kultur) + s[1..];
    }

    private static string Ad(string kod) => Etiket(kod.Replace('-', ' '));
}
