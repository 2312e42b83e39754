// Stand-in for the framework's registration hub (CY.Veri.Davranis).
using CY.Arayuz;
using CY.Belge;

namespace CY.Veri;

/// <summary>
/// What a sector registers: save/delete hooks, virtual columns, list filters, row colours, action
/// and document conditions, audit labels, the demo loader and the self-tests. The window's own
/// registrations (detail blocks, dashboard blocks, reports, pages, documents) are kept here too,
/// added through the extension methods of CY.Arayuz.
/// </summary>
public sealed class Davranis
{
    public Dictionary<string, List<Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit>>> Oncesi { get; } = new();
    public Dictionary<string, List<Action<Kayit, Kayit?, Uygulama, List<Kayit>?>>> Sonrasi { get; } = new();
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilOncesi { get; } = new();
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilSonrasi { get; } = new();
    public Dictionary<string, Dictionary<string, Func<Kayit, Uygulama, object?>>> Sanallar { get; } = new();
    public Dictionary<string, Func<Uygulama, Kosul?>> ListeKosullari { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, string?>> SatirRenkleri { get; } = new();
    public Dictionary<(string Tablo, int Sira), Func<Kayit, Uygulama, bool>> IslemKosullari { get; } = new();
    public Dictionary<string, string> IslemAdlari { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, bool>> BelgeKosullari { get; } = new();
    public Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> Belgeler { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, object?>> Detaylar { get; } = new();
    public SortedDictionary<int, Func<Uygulama, object?>> Panolar { get; } = new();
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object?>> Raporlar { get; } = new();
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object?>> Sayfalar { get; } = new();
    public List<(string Ad, Action<Uygulama> Govde)> Testler { get; } = new();
    public Action<Uygulama>? DemoYukle { get; private set; }

    private static void Ekle<T>(Dictionary<string, List<T>> d, string tablo, T x)
    {
        if (!d.TryGetValue(tablo, out var l)) d[tablo] = l = new List<T>();
        l.Add(x);
    }

    public void KaydetOnce(string tablo, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit> kanca) => Ekle(Oncesi, tablo, kanca);
    public void KaydetSonra(string tablo, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> kanca) => Ekle(Sonrasi, tablo, kanca);
    public void SilOnce(string tablo, Action<Kayit, Uygulama> kanca) => Ekle(SilOncesi, tablo, kanca);
    public void SilSonra(string tablo, Action<Kayit, Uygulama> kanca) => Ekle(SilSonrasi, tablo, kanca);

    public void Sanal(string tablo, string alan, Func<Kayit, Uygulama, object?> hesap)
    {
        if (!Sanallar.TryGetValue(tablo, out var d)) Sanallar[tablo] = d = new();
        d[alan] = hesap;
    }

    public void ListeKosul(string tablo, Func<Uygulama, Kosul?> kosul) => ListeKosullari[tablo] = kosul;
    public void SatirRengi(string tablo, Func<Kayit, Uygulama, string?> renk) => SatirRenkleri[tablo] = renk;
    public void IslemKosulu(string tablo, int islemSirasi, Func<Kayit, Uygulama, bool> kosul) => IslemKosullari[(tablo, islemSirasi)] = kosul;
    public void IslemAdi(string islem, string ad) => IslemAdlari[islem] = ad;
    public void BelgeKosulu(string sablon, Func<Kayit, Uygulama, bool> kosul) => BelgeKosullari[sablon] = kosul;
    public void Demo(Action<Uygulama> yukle) => DemoYukle = yukle;
    public void Test(string ad, Action<Uygulama> govde) => Testler.Add((ad, govde));
}
