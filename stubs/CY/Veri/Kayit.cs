// Stand-in for the framework's record (CY.Veri.Kayit).
using System.Collections;

namespace CY.Veri;

/// <summary>One row: column name → value (long, decimal, string or null once read from the database).</summary>
public sealed class Kayit : IEnumerable<KeyValuePair<string, object?>>
{
    private readonly Dictionary<string, object?> _alanlar = new(StringComparer.Ordinal);

    public object? this[string alan]
    {
        get => _alanlar.TryGetValue(alan, out var v) ? v : null;
        set => _alanlar[alan] = value;
    }

    public long Id => Tam("id");
    public IEnumerable<string> Anahtarlar => _alanlar.Keys;
    public bool Var(string alan) => _alanlar.ContainsKey(alan);
    public void Kaldir(string alan) => _alanlar.Remove(alan);

    public string Metin(string alan) => Cevir.Metin(this[alan]);
    public long Tam(string alan) => Cevir.Tam(this[alan]);
    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);
    public bool Bool(string alan) => Cevir.Tam(this[alan]) != 0 || this[alan] is true;

    /// <summary>Empty: null, blank text, or zero (an id that points nowhere).</summary>
    public bool Bos(string alan) => Cevir.NullVeyaBos(this[alan]) || (Cevir.SayisalMi(Metin(alan)) && Ondalik(alan) == 0);

    public Kayit Kopya()
    {
        var k = new Kayit();
        foreach (var (a, v) in _alanlar) k[a] = v;
        return k;
    }

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => _alanlar.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
