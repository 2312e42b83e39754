namespace CY.Veri;

/// <summary>Options of one save. <see cref="SessizSecenek"/>: no notice of the save (the caller announces it).</summary>
public sealed class KaydetSecenek
{
    public static KaydetSecenek SessizSecenek { get; } = new() { Sessiz = true };
    public bool Sessiz { get; init; }
}

/// <summary>The open company: its database, definitions, behaviours, settings and signed-in user.</summary>
public sealed partial class Uygulama : IDisposable
{
    public Veritabani Db { get; }
    public KimlikServisi Kimlik { get; }
    public Motor Motor { get; }
    public FirmaBilgisi Firma { get; }
    public ExcelServisi Excel { get; }
    public Davranis Davranis { get; }
    public Tanimlar Tanim { get; }
    /// <summary>Folder of stored attachments (photos of inspection reports).</summary>
    public string DosyaKlasoru { get; }
    /// <summary>Notices raised by hooks (<see cref="Bildir"/>), for the host to show; the host empties it.</summary>
    public List<(string Tur, string Mesaj)> Bildirimler { get; } = new();

    /// <summary>
    /// Opens (or creates) the company database at <paramref name="dbYolu"/> (":memory:" for a
    /// throw-away one), applies the schema <c>sema.sql</c> and reads <c>tanim.json</c> from
    /// <paramref name="veriKlasoru"/>.
    /// </summary>
    public Uygulama(string dbYolu, Davranis davranis, string veriKlasoru) => throw new NotImplementedException();

    public Kayit? Bul(string tablo, long id) => throw new NotImplementedException();
    public long Kaydet(string tablo, Kayit kayit, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? secenek = null) => throw new NotImplementedException();
    public void Sil(string tablo, long id) => throw new NotImplementedException();
    public List<Kayit> Listele(string tablo, Kosul? kosul, string? sirala = null, int limit = 0, bool kullanimiSayar = true) => throw new NotImplementedException();
    public long Say(string tablo, Kosul? kosul) => throw new NotImplementedException();
    public List<Kayit> Kalemler(string tablo, long id) => throw new NotImplementedException();
    public void Bildir(string tur, string mesaj) => Bildirimler.Add((tur, mesaj));
    public string Goster(string tablo, string alan, object? deger) => throw new NotImplementedException();
    public string GorunumAdi(string tablo, Kayit kayit) => throw new NotImplementedException();
    public string GorunumAdi(string tablo, long id) => throw new NotImplementedException();
    public void KayitEkle(string islem, string tablo, long? kayitId, string aciklama) => throw new NotImplementedException();
    public string? Ayar(string anahtar) => throw new NotImplementedException();
    public void AyarYaz(string anahtar, string deger) => throw new NotImplementedException();
    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan) => throw new NotImplementedException();
    public string SektorAyarMetin(string anahtar, string varsayilan) => throw new NotImplementedException();
    public long KullaniciOlustur(string adSoyad, string eposta, string parola, string rol) => throw new NotImplementedException();
    public string KullaniciAdi(long kullaniciId) => throw new NotImplementedException();
    public void Dogrula(bool kosul, string mesaj) { if (!kosul) throw new Hata(mesaj); }
    public string DosyaYolu(string dosya) => Path.Combine(DosyaKlasoru, dosya);
    public VarlikTanimi Varlik(string tablo) => throw new NotImplementedException();

    public void Dispose() => Db.Dispose();
}

/// <summary>The record cache kept between reads; direct Db writes call <see cref="OnbellekTemizle"/>.</summary>
public sealed class Motor
{
    public void OnbellekTemizle() => throw new NotImplementedException();
}

/// <summary>The company's own data, from its settings.</summary>
public sealed class FirmaBilgisi
{
    public string Ad => throw new NotImplementedException();
    public string? Iban => throw new NotImplementedException();
    public string? Yetkili => throw new NotImplementedException();
}

/// <summary>A table's definition as the window and exports see it.</summary>
public sealed class VarlikTanimi
{
    public required string Tablo { get; init; }
    public required IReadOnlyDictionary<string, AlanTanimi> Alanlar { get; init; }
}

public sealed class AlanTanimi
{
    public required string Ad { get; init; }
    /// <summary>Choice value → label, in the definitions' order; empty for a free field.</summary>
    public required IReadOnlyList<KeyValuePair<string, string>> Secenekler { get; init; }
}
