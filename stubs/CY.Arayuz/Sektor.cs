// Stand-in for the framework's sector base (a product's brand, behaviours and screen scenarios), written from its callers.
using CY.Veri;

namespace CY.Arayuz;

/// <summary>A product built on the host: its brand, its registrations and its screen scenarios.</summary>
public abstract class ArayuzSektoru
{
    public abstract Marka Marka { get; }
    public virtual string GirisBasligi => Marka.Slogan;
    public virtual string FirmaEtiketi => "Firma";
    public virtual string FirmaOrnegi => "";
    public virtual string DemoFirmaAdi => "Örnek Firma";
    public virtual void Davranislar(Davranis d) { }
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => [];
}

public sealed class Marka
{
    public string Ad { get; init; } = "";
    /// <summary>The name in plain ASCII, for folders and files.</summary>
    public string AsciiAd { get; init; } = "";
    public string UrunKodu { get; init; } = "";
    public string Sektor { get; init; } = "";
    public string Slogan { get; init; } = "";
    public string Renk { get; init; } = "#0369a1";
    public string Ikon { get; init; } = "";
    public string Surum { get; init; } = "";
    /// <summary>Welcome lines, each <c>"ikon|metin"</c>.</summary>
    public IReadOnlyList<string> GirisMaddeleri { get; init; } = [];
}

/// <summary>A screen to save as a picture: <c>"s:&lt;page&gt;"</c> with page parameters, or <c>"v:&lt;table&gt;"</c> with a record id.</summary>
public sealed class EkranSenaryosu(string ad, string hedef, object? parametre)
{
    public string Ad { get; } = ad;
    public string Hedef { get; } = hedef;
    public object? Parametre { get; } = parametre;
}
