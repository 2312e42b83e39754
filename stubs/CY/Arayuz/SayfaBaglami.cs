// Stand-in for the framework's page context (CY.Arayuz.SayfaBaglami): a page's parameters, its record and its refresh.
using System.Globalization;

namespace CY.Arayuz;

/// <summary>
/// What a page or report is drawn from: its parameters, the record it was opened from, and a way to
/// draw it again with the current parameters.
/// </summary>
public sealed class SayfaBaglami
{
    public SayfaBaglami(string? varlik = null, long? id = null, Action? yenile = null)
    {
        Varlik = varlik;
        Id = id;
        _yenile = yenile;
    }

    private readonly Action? _yenile;
    public string? Varlik { get; }
    public long? Id { get; }
    public Dictionary<string, string?> Parametreler { get; } = new();

    public string? Al(string ad) => Parametreler.TryGetValue(ad, out var v) ? v : null;
    public void Yenile() => _yenile?.Invoke();

    /// <summary>The properties of an anonymous object (or a dictionary) as invariant text.</summary>
    public static Dictionary<string, string?> Degerler(object? kaynak)
    {
        var d = new Dictionary<string, string?>();
        if (kaynak is IEnumerable<KeyValuePair<string, string?>> liste)
            foreach (var (a, v) in liste) d[a] = v;
        else if (kaynak is not null)
            foreach (var p in kaynak.GetType().GetProperties())
                d[p.Name] = Metin(p.GetValue(kaynak));
        return d;
    }

    internal static string? Metin(object? v) => v is null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
}
