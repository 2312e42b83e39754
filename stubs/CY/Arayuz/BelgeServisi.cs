// Stands in for the framework's document service (CY.Arayuz.BelgeServisi): makes writers headed with the company and prints registered documents.
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

public static class BelgeServisi
{
    /// <summary>A stand-alone writer (batch letters), headed with the company, title, subtitle and date; <paramref name="ek"/> is null at every caller and unused.</summary>
    public static BelgeYazici Yazici(Uygulama app, string baslik, string? altBaslik, object? ek, DateTime tarih, bool yatay = false)
        => new(app.Firma.Ad, baslik, altBaslik, tarih, app.SektorAyarMetin("belge_alt_notu", "")) { Yatay = yatay };

    public static void TabloYaz(BelgeIcerigi hedef, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar,
        IReadOnlyCollection<int>? sagaHizali = null, IReadOnlyList<string>? toplam = null, float? satirYuksekligi = null)
        => hedef.TabloEkle(basliklar, satirlar, sagaHizali, toplam, satirYuksekligi);

    /// <summary>
    /// Prints the template <paramref name="sablon"/> registered by the sector for a record: the
    /// title comes from the table's definitions (the code when absent). Writes
    /// <c>DisaAktar.Klasor/sablon-id.pdf</c>, opens it and returns its path.
    /// </summary>
    public static string Yaz(Uygulama app, string tablo, long id, string sablon)
    {
        var kayit = app.Bul(tablo, id) ?? throw new Hata($"Kayıt bulunamadı: {tablo} #{id}");
        if (!app.Davranis.Belgeler.TryGetValue(sablon, out var yaz)) throw new Hata($"Tanımsız belge: {sablon}");
        var baslik = app.Tanim.Tablo(tablo).Belgeler.TryGetValue(sablon, out var ad) ? ad : sablon;
        var yazici = Yazici(app, baslik, null, null, Saat.Bugun);
        yaz(yazici, kayit, app);
        return DisaAktar.PdfYaz(yazici, sablon + "-" + id);
    }
}
