// Stand-in for the framework's definitions beside a product's schema (tanim.json).
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CY.Veri;

/// <summary>
/// The definitions that stand beside a product's schema (<c>tanim.json</c>): per table its title,
/// display name, auto-number, detail-line table, derived values, links, administrator-only columns,
/// choice labels and colours, documents and actions; the roles with their table permissions; and
/// the labels of the settings. SQL expressions in it read
/// the record's fields as <c>$alan</c> parameters.
/// </summary>
public sealed class Tanimlar
{
    [JsonPropertyName("tablolar")] public Dictionary<string, TabloTanimi> Tablolar { get; init; } = new();
    [JsonPropertyName("roller")] public Dictionary<string, RolTanimi> Roller { get; init; } = new();
    /// <summary>The settings the program reads (key → label), in the order the settings view shows them.</summary>
    [JsonPropertyName("ayarlar")] public Dictionary<string, string> Ayarlar { get; init; } = new();

    public TabloTanimi Tablo(string tablo) => Tablolar.TryGetValue(tablo, out var t) ? t : new TabloTanimi();

    public static Tanimlar Oku(string yol) =>
        JsonSerializer.Deserialize<Tanimlar>(File.ReadAllText(yol), new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip })
        ?? new Tanimlar();
}

public sealed class TabloTanimi
{
    /// <summary>Title of the table's list.</summary>
    [JsonPropertyName("ad")] public string? Ad { get; init; }
    /// <summary>SQL expression of a record's display name, e.g. <c>$ortak_no || ' ' || $ad_soyad_unvan</c>.</summary>
    [JsonPropertyName("gorunum")] public string? Gorunum { get; init; }
    [JsonPropertyName("numara")] public NumaraTanimi? Numara { get; init; }
    [JsonPropertyName("kalem")] public KalemTanimi? Kalem { get; init; }
    /// <summary>Column → SQL expression filled on every save, before the hooks run and again after them.</summary>
    [JsonPropertyName("turetilen")] public Dictionary<string, string> Turetilen { get; init; } = new();
    /// <summary>Column → the detail-line column whose sum it holds.</summary>
    [JsonPropertyName("kalem_toplami")] public Dictionary<string, string> KalemToplami { get; init; } = new();
    /// <summary>Link columns not named <c>&lt;table&gt;_id</c>: column → the table it points at (<c>kullanici</c>: the company's users).</summary>
    [JsonPropertyName("baglar")] public Dictionary<string, string> Baglar { get; init; } = new();
    /// <summary>Columns shown to administrators only.</summary>
    [JsonPropertyName("yonetici_alanlari")] public List<string> YoneticiAlanlari { get; init; } = new();
    /// <summary>Column → (value → label), in display order.</summary>
    [JsonPropertyName("secenekler")] public Dictionary<string, Dictionary<string, string>> Secenekler { get; init; } = new();
    /// <summary>Column → (value → colour name) for badges.</summary>
    [JsonPropertyName("renkler")] public Dictionary<string, Dictionary<string, string>> Renkler { get; init; } = new();
    /// <summary>Document templates offered on a record of the table: code → printed title (e.g. "makbuz" → "Tahsilat Makbuzu").</summary>
    [JsonPropertyName("belgeler")] public Dictionary<string, string> Belgeler { get; init; } = new();
    /// <summary>The table's actions; the first is action 0.</summary>
    [JsonPropertyName("islemler")] public List<IslemTanimi> Islemler { get; init; } = new();
}

/// <summary>An auto-number: <c>onek</c> + a serial padded to <c>hane</c> digits.</summary>
public sealed class NumaraTanimi
{
    [JsonPropertyName("alan")] public string Alan { get; init; } = "";
    [JsonPropertyName("onek")] public string Onek { get; init; } = "";
    [JsonPropertyName("hane")] public int Hane { get; init; } = 5;
}

/// <summary>The detail-line table of a parent and its column pointing at the parent.</summary>
public sealed class KalemTanimi
{
    [JsonPropertyName("tablo")] public string Tablo { get; init; } = "";
    [JsonPropertyName("bag")] public string Bag { get; init; } = "";
}

/// <summary>An action on a record: opens a page with the record's id under <c>parametre</c>.</summary>
public sealed class IslemTanimi
{
    [JsonPropertyName("ad")] public string Ad { get; init; } = "";
    [JsonPropertyName("sayfa")] public string Sayfa { get; init; } = "";
    [JsonPropertyName("parametre")] public string Parametre { get; init; } = "id";
    /// <summary>Extra fixed page parameters.</summary>
    [JsonPropertyName("ek")] public Dictionary<string, string> Ek { get; init; } = new();
}

/// <summary>A role: its label, whether it is the administrator, and the tables it may read and write (<c>*</c> = all).</summary>
public sealed class RolTanimi
{
    [JsonPropertyName("ad")] public string Ad { get; init; } = "";
    [JsonPropertyName("yonetici")] public bool Yonetici { get; init; }
    [JsonPropertyName("oku")] public List<string> Oku { get; init; } = new();
    [JsonPropertyName("yaz")] public List<string> Yaz { get; init; } = new();
}
