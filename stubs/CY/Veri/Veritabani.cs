namespace CY.Veri;

/// <summary>
/// The company database (SQLite). SQL runs as written: backtick names, <c>?</c> parameters. Writes here
/// bypass the save hooks and the record cache.
/// </summary>
public sealed class Veritabani : IDisposable
{
    public long DegerTam(string sql, params object?[] p) => throw new NotImplementedException();
    public long DegerTam(string sql, IEnumerable<object?> p) => throw new NotImplementedException();
    public string? DegerMetin(string sql, params object?[] p) => throw new NotImplementedException();
    public decimal DegerOndalik(string sql, params object?[] p) => throw new NotImplementedException();
    public object? Deger(string sql, params object?[] p) => throw new NotImplementedException();
    public Kayit? Satir(string sql, params object?[] p) => throw new NotImplementedException();
    public List<Kayit> Satirlar(string sql, params object?[] p) => throw new NotImplementedException();
    public List<Kayit> Satirlar(string sql, IEnumerable<object?> p) => throw new NotImplementedException();
    public List<long> KolonTam(string sql, params object?[] p) => throw new NotImplementedException();
    public int Sorgu(string sql, params object?[] p) => throw new NotImplementedException();
    public void Guncelle(string tablo, Kayit degerler, long id) => throw new NotImplementedException();
    public long Ekle(string tablo, Kayit kayit) => throw new NotImplementedException();
    public void SilId(string tablo, long id) => throw new NotImplementedException();
    public void Islem(Action islem) => throw new NotImplementedException();
    /// <summary>A case- and Turkish-insensitive LIKE on <paramref name="kolon"/> with one <c>?</c>.</summary>
    public string AraIfadesi(string kolon) => throw new NotImplementedException();
    /// <summary>The value for the <c>?</c> of <see cref="AraIfadesi"/>.</summary>
    public object? AraDegeri(string arama) => throw new NotImplementedException();
    public void Dispose() { }
}
