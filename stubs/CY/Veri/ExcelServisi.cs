namespace CY.Veri;

/// <summary>Rows of a sheet into a table (through the save hooks), and an empty template of a table's columns.</summary>
public sealed class ExcelServisi
{
    private readonly Uygulama _app;
    internal ExcelServisi(Uygulama app) => _app = app;

    public IceAktarSonucu IceAktar(string tablo, string dosyaYolu) => throw new NotImplementedException();
    public void SablonOlustur(string tablo, string dosyaYolu) => throw new NotImplementedException();
}

public sealed class IceAktarSonucu
{
    public int Basarili { get; init; }
    public int HataliSatir { get; init; }
    public IReadOnlyList<string> Hatalar { get; init; } = [];
}
