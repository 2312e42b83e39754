// Stand-in for the framework's users, session and role permissions.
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
/// Users, the session and role permissions (from the definitions' roles). With no signed-in user
/// every right is granted (the program treats that as the administrator).
/// </summary>
public sealed class KimlikServisi
{
    private readonly Uygulama _app;
    internal KimlikServisi(Uygulama app) => _app = app;

    public Kullanici? Kullanici { get; private set; }
    public long? KullaniciId => Kullanici?.Id;
    public string? Rol => Kullanici?.Rol;
    public bool Yonetici => Kullanici is { } k && _app.Tanim.Roller.TryGetValue(k.Rol, out var r) && r.Yonetici;

    public void OturumAc(Kullanici? kullanici) => Kullanici = kullanici;

    /// <summary>A user by e-mail address or by its local part ("bekci" → bekci@…); null when none.</summary>
    public Kullanici? KullaniciBul(string ad) => Kullanicilar().FirstOrDefault(k =>
        k.Eposta.Equals(ad, StringComparison.OrdinalIgnoreCase) || k.Eposta.Split('@')[0].Equals(ad, StringComparison.OrdinalIgnoreCase));

    /// <summary>Every user of the company, for the sign-in choice.</summary>
    public List<Kullanici> Kullanicilar() => _app.Db.Satirlar("SELECT * FROM `kullanici` ORDER BY `id`")
        .Select(s => new Kullanici { Id = s.Id, AdSoyad = s.Metin("ad_soyad"), Eposta = s.Metin("eposta"), Rol = s.Metin("rol") })
        .ToList();

    /// <summary>Whether the session may read ("oku") or write ("yaz") a table; writing implies reading.</summary>
    public bool Izin(string tablo, string islem)
    {
        if (Kullanici is null) return true;
        if (!_app.Tanim.Roller.TryGetValue(Kullanici.Rol, out var r)) return false;
        if (r.Yonetici) return true;
        bool Var(List<string> l) => l.Contains("*") || l.Contains(tablo);
        return islem == "oku" ? Var(r.Oku) || Var(r.Yaz) : Var(r.Yaz);
    }

    internal long Olustur(string adSoyad, string eposta, string rol) =>
        _app.Db.Ekle("kullanici", new Kayit { ["ad_soyad"] = adSoyad, ["eposta"] = eposta, ["rol"] = rol, ["olusturma"] = Tr.Simdi() });
}
