namespace CY.Veri;

/// <summary>A user of the company.</summary>
public sealed class Kullanici
{
    public long Id { get; init; }
    public required string AdSoyad { get; init; }
    public required string Eposta { get; init; }
    public required string Rol { get; init; }
}

/// <summary>
/// Users, the session and role permissions. With no signed-in user every right is granted (the
/// program treats that as the administrator).
/// </summary>
public sealed class KimlikServisi
{
    public Kullanici? Kullanici { get; private set; }
    public long? KullaniciId => Kullanici?.Id;
    public string? Rol => Kullanici?.Rol;
    public bool Yonetici => throw new NotImplementedException();
    public void OturumAc(Kullanici? kullanici) => Kullanici = kullanici;
    public Kullanici? KullaniciBul(string ad) => throw new NotImplementedException();
    public bool Izin(string tablo, string islem) => throw new NotImplementedException();
}
