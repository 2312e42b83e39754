// Stand-in for the framework's application object (CY.Veri.Uygulama): the open company over SQLite.
using System.Globalization;

namespace CY.Veri;

/// <summary>Options of one save. <see cref="SessizSecenek"/>: no announcement of the save (the caller announces it).</summary>
public sealed class KaydetSecenek
{
    public static KaydetSecenek SessizSecenek { get; } = new() { Sessiz = true };
    public bool Sessiz { get; init; }
}

/// <summary>The open company: its database, definitions, behaviours, settings and signed-in user.</summary>
public sealed partial class Uygulama : IDisposable
{
    private const string CerceveSemasi = """
        CREATE TABLE IF NOT EXISTS `sistem_kayit` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `islem` TEXT, `tablo` TEXT,
            `kayit_id` INTEGER, `aciklama` TEXT, `olusturma` TEXT, `olusturan_id` INTEGER);
        CREATE TABLE IF NOT EXISTS `kullanici` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `ad_soyad` TEXT, `eposta` TEXT UNIQUE,
            `rol` TEXT, `olusturma` TEXT);
        CREATE TABLE IF NOT EXISTS `ayar` (`anahtar` TEXT PRIMARY KEY, `deger` TEXT);
        """;

    public Veritabani Db { get; }
    public KimlikServisi Kimlik { get; }
    public Motor Motor { get; } = new();
    public FirmaBilgisi Firma { get; }
    public ExcelServisi Excel { get; }
    public Davranis Davranis { get; }
    public Tanimlar Tanim { get; }
    /// <summary>Folder of stored attachments (photos of inspection reports).</summary>
    public string DosyaKlasoru { get; }
    /// <summary>Notices raised by hooks (<see cref="Bildir"/>), for the window to show; the window empties it.</summary>
    public List<(string Tur, string Mesaj)> Bildirimler { get; } = new();
    /// <summary>Raised after a save or delete that is not quiet: (table, id), so open lists refresh.</summary>
    public event Action<string, long>? KayitDegisti;

    /// <summary>
    /// Opens (or creates) the company database at <paramref name="dbYolu"/> (":memory:" for a
    /// throw-away one), applies the schema <c>sema.sql</c> and reads <c>tanim.json</c> from
    /// <paramref name="veriKlasoru"/>.
    /// </summary>
    public Uygulama(string dbYolu, Davranis davranis, string veriKlasoru)
    {
        Davranis = davranis;
        var tanim = Path.Combine(veriKlasoru, "tanim.json");
        Tanim = File.Exists(tanim) ? Tanimlar.Oku(tanim) : new Tanimlar();
        Db = new Veritabani(dbYolu);
        Db.Betik(CerceveSemasi + File.ReadAllText(Path.Combine(veriKlasoru, "sema.sql")));
        Kimlik = new KimlikServisi(this);
        Firma = new FirmaBilgisi(this);
        Excel = new ExcelServisi(this);
        DosyaKlasoru = dbYolu == ":memory:" ? Path.Combine(Path.GetTempPath(), "cy-dosyalar")
            : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dbYolu))!, "Dosyalar");
    }

    #region Okuma

    /// <summary>The record with its virtual columns; null when there is none.</summary>
    public Kayit? Bul(string tablo, long id)
    {
        var k = Db.Satir("SELECT * FROM `" + tablo + "` WHERE `id` = ?", id);
        if (k is not null) SanalDoldur(tablo, k);
        return k;
    }

    /// <summary>Rows of a table matching <paramref name="kosul"/> and the table's list filter, with virtual columns.</summary>
    public List<Kayit> Listele(string tablo, Kosul? kosul, string? sirala = null, int limit = 0, bool kullanimiSayar = true)
    {
        var p = new List<object?>();
        var sql = "SELECT * FROM `" + tablo + "`" + Nerede(tablo, kosul, p) + " ORDER BY " + Sira(sirala)
                  + (limit > 0 ? " LIMIT " + limit.ToString(CultureInfo.InvariantCulture) : "");
        var liste = Db.Satirlar(sql, p);
        foreach (var k in liste) SanalDoldur(tablo, k);
        return liste;
    }

    public long Say(string tablo, Kosul? kosul)
    {
        var p = new List<object?>();
        return Db.DegerTam("SELECT COUNT(*) FROM `" + tablo + "`" + Nerede(tablo, kosul, p), p);
    }

    /// <summary>The detail lines of a parent record (the definitions name the line table).</summary>
    public List<Kayit> Kalemler(string tablo, long id) => Tanim.Tablo(tablo).Kalem is { } kalem
        ? Db.Satirlar("SELECT * FROM `" + kalem.Tablo + "` WHERE `" + kalem.Bag + "` = ? ORDER BY `id`", id)
        : [];

    private string Nerede(string tablo, Kosul? kosul, List<object?> p)
    {
        var parcalar = new List<string>();
        foreach (var k in new[] { kosul, Davranis.ListeKosullari.TryGetValue(tablo, out var f) ? f(this) : null })
            if (k?.Sql(this, p) is { Length: > 0 } s) parcalar.Add(s);
        return parcalar.Count == 0 ? "" : " WHERE " + string.Join(" AND ", parcalar);
    }

    /// <summary>"kolon ASC, kolon2 DESC" with the names quoted; the id keeps the order stable.</summary>
    private static string Sira(string? sirala)
    {
        var parcalar = new List<string>();
        foreach (var p in (sirala ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var ad = p.Split(' ', 2);
            if (!ad[0].All(c => char.IsLetterOrDigit(c) || c == '_')) throw new ArgumentException("Geçersiz sıralama: " + sirala);
            var yon = ad.Length > 1 && ad[1].Trim().Equals("DESC", StringComparison.OrdinalIgnoreCase) ? " DESC" : " ASC";
            parcalar.Add("`" + ad[0] + "`" + yon);
        }
        parcalar.Add("`id` ASC");
        return string.Join(", ", parcalar);
    }

    private void SanalDoldur(string tablo, Kayit k)
    {
        if (Davranis.Sanallar.TryGetValue(tablo, out var sanallar))
            foreach (var (alan, hesap) in sanallar) k[alan] = hesap(k, this);
    }

    #endregion

    #region Yazma

    /// <summary>
    /// Saves a record: with <paramref name="id"/> the given fields are merged onto the stored row,
    /// without it a row is inserted (fields it leaves out take the schema's defaults). Auto-numbers
    /// and derived values are filled, dates normalised, the KaydetOnce hooks run (they may change or
    /// refuse the record), the row and — when <paramref name="kalemler"/> is given — its detail lines
    /// are written, the KaydetSonra hooks run; all in one transaction. Returns the id.
    /// </summary>
    public long Kaydet(string tablo, Kayit kayit, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? secenek = null)
    {
        long sonuc = 0;
        Db.Islem(() =>
        {
            Kayit? eski = null;
            if (id is { } x) eski = Db.Satir("SELECT * FROM `" + tablo + "` WHERE `id` = ?", x) ?? throw new Hata("Kayıt bulunamadı.");
            var k = eski?.Kopya() ?? new Kayit();
            foreach (var (alan, deger) in kayit)
                if (alan != "id") k[alan] = TarihDuzelt(deger);
            var liste = kalemler?.ToList();
            if (liste is not null)
                foreach (var kalem in liste)
                    foreach (var alan in kalem.Anahtarlar.ToList()) kalem[alan] = TarihDuzelt(kalem[alan]);
            var t = Tanim.Tablo(tablo);
            if (eski is null)
                foreach (var (alan, deger) in Db.Varsayilanlar(tablo))
                    if (!k.Var(alan)) k[alan] = deger;
            if (eski is null && t.Numara is { } n && k.Bos(n.Alan)) k[n.Alan] = YeniNumara(tablo, n);
            Turet(tablo, k, liste, eski?.Id);
            if (Davranis.Oncesi.TryGetValue(tablo, out var onceler))
                foreach (var kanca in onceler) k = kanca(k, eski, this, liste);
            Turet(tablo, k, liste, eski?.Id);

            var simdi = Tr.Simdi();
            k["guncelleme"] = simdi;
            if (eski is null)
            {
                k.Kaldir("id");
                k["olusturma"] = simdi;
                k["olusturan_id"] = Kimlik.KullaniciId;
                k["id"] = Db.Ekle(tablo, k);
            }
            else Db.Guncelle(tablo, k, eski.Id);
            if (liste is not null && t.Kalem is { } kt) KalemleriYaz(kt, k.Id, liste, simdi);
            if (Davranis.Sonrasi.TryGetValue(tablo, out var sonralar))
                foreach (var kanca in sonralar) kanca(k, eski, this, liste);
            sonuc = k.Id;
        });
        Motor.Unut(tablo);
        if (secenek?.Sessiz != true) KayitDegisti?.Invoke(tablo, sonuc);
        return sonuc;
    }

    /// <summary>Deletes a record and its detail lines after the SilOnce hooks (which may refuse); then SilSonra.</summary>
    public void Sil(string tablo, long id)
    {
        Db.Islem(() =>
        {
            var k = Bul(tablo, id) ?? throw new Hata("Kayıt bulunamadı.");
            if (Davranis.SilOncesi.TryGetValue(tablo, out var onceler))
                foreach (var kanca in onceler) kanca(k, this);
            if (Tanim.Tablo(tablo).Kalem is { } kalem)
                Db.Sorgu("DELETE FROM `" + kalem.Tablo + "` WHERE `" + kalem.Bag + "` = ?", id);
            Db.SilId(tablo, id);
            if (Davranis.SilSonrasi.TryGetValue(tablo, out var sonralar))
                foreach (var kanca in sonralar) kanca(k, this);
        });
        Motor.Unut(tablo);
        KayitDegisti?.Invoke(tablo, id);
    }

    /// <summary>Lines with a stored id of this parent are updated, new ones inserted, the rest deleted.</summary>
    private void KalemleriYaz(KalemTanimi kt, long ustId, List<Kayit> liste, string simdi)
    {
        var mevcut = Db.KolonTam("SELECT `id` FROM `" + kt.Tablo + "` WHERE `" + kt.Bag + "` = ?", ustId).ToHashSet();
        var kalan = new HashSet<long>();
        foreach (var kalem in liste)
        {
            var satir = kalem.Kopya();
            satir[kt.Bag] = ustId;
            satir["guncelleme"] = simdi;
            if (!kalem.Bos("id") && mevcut.Contains(kalem.Id))
            {
                Db.Guncelle(kt.Tablo, satir, kalem.Id);
                kalan.Add(kalem.Id);
            }
            else
            {
                satir.Kaldir("id");
                satir["olusturma"] = simdi;
                satir["olusturan_id"] = Kimlik.KullaniciId;
                Db.Ekle(kt.Tablo, satir);
            }
        }
        foreach (var eskiId in mevcut.Where(i => !kalan.Contains(i))) Db.SilId(kt.Tablo, eskiId);
    }

    /// <summary>Fills the definitions' derived values on the record and its lines, and the line totals.</summary>
    private void Turet(string tablo, Kayit k, List<Kayit>? liste, long? id)
    {
        var t = Tanim.Tablo(tablo);
        foreach (var (alan, ifade) in t.Turetilen) k[alan] = Db.Ifade(ifade, k);
        if (t.Kalem is not { } kt) return;
        var kalemTanimi = Tanim.Tablo(kt.Tablo);
        if (liste is not null)
            foreach (var kalem in liste)
                foreach (var (alan, ifade) in kalemTanimi.Turetilen) kalem[alan] = Db.Ifade(ifade, kalem);
        foreach (var (alan, kaynak) in t.KalemToplami)
            k[alan] = liste is not null ? liste.Sum(x => x.Ondalik(kaynak))
                : id is { } x ? Db.DegerOndalik("SELECT COALESCE(SUM(`" + kaynak + "`),0) FROM `" + kt.Tablo + "` WHERE `" + kt.Bag + "` = ?", x)
                : 0m;
    }

    private string YeniNumara(string tablo, NumaraTanimi n)
    {
        var son = Db.DegerTam("SELECT COALESCE(MAX(CAST(SUBSTR(`" + n.Alan + "`, ?) AS INTEGER)), 0) FROM `" + tablo + "` WHERE `"
                              + n.Alan + "` LIKE ?", n.Onek.Length + 1, n.Onek + "%");
        return n.Onek + (son + 1).ToString(new string('0', Math.Max(1, n.Hane)), CultureInfo.InvariantCulture);
    }

    /// <summary>Typed date texts (see <see cref="Cevir.TarihCoz"/>) and DateTime values become the stored form.</summary>
    private static object? TarihDuzelt(object? v) => v switch
    {
        DateTime t => Cevir.TarihMetni(t),
        string s => Cevir.TarihMetni(s) ?? v,
        _ => v,
    };

    #endregion

    #region Etiketler, kayıt defteri, ayarlar, kullanıcılar

    public void Bildir(string tur, string mesaj) => Bildirimler.Add((tur, mesaj));

    /// <summary>The label of a choice value; the value itself when it has none.</summary>
    public string Goster(string tablo, string alan, object? deger)
    {
        var d = Cevir.Metin(deger);
        return Tanim.Tablo(tablo).Secenekler.TryGetValue(alan, out var s) && s.TryGetValue(d, out var ad) ? ad : d;
    }

    /// <summary>A record's display name by the definitions; a user (the framework's own table) by name.</summary>
    public string GorunumAdi(string tablo, Kayit kayit) =>
        Tanim.Tablo(tablo).Gorunum is { } ifade ? Cevir.Metin(Db.Ifade(ifade, kayit))
        : tablo == "kullanici" ? kayit.Metin("ad_soyad") : Cevir.Metin(kayit["id"]);

    public string GorunumAdi(string tablo, long id)
    {
        if (id <= 0) return "";
        if (Motor.Ad(tablo, id) is { } ad) return ad;
        var k = Db.Satir("SELECT * FROM `" + tablo + "` WHERE `id` = ?", id);
        return k is null ? "" : Motor.AdYaz(tablo, id, GorunumAdi(tablo, k));
    }

    /// <summary>Writes a row of the audit log (<c>sistem_kayit</c>).</summary>
    public void KayitEkle(string islem, string tablo, long? kayitId, string aciklama) =>
        Db.Ekle("sistem_kayit", new Kayit
        {
            ["islem"] = islem, ["tablo"] = tablo, ["kayit_id"] = kayitId, ["aciklama"] = aciklama,
            ["olusturma"] = Tr.Simdi(), ["olusturan_id"] = Kimlik.KullaniciId,
        });

    public string? Ayar(string anahtar) => Db.DegerMetin("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar);

    public void AyarYaz(string anahtar, string deger) =>
        Db.Sorgu("INSERT INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?) ON CONFLICT(`anahtar`) DO UPDATE SET `deger` = excluded.`deger`", anahtar, deger);

    public string SektorAyarMetin(string anahtar, string varsayilan) => Ayar(anahtar) is { Length: > 0 } s ? s : varsayilan;

    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan)
    {
        var s = Ayar(anahtar);
        if (string.IsNullOrWhiteSpace(s)) return varsayilan;
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : Tr.SayiCoz(s) ?? varsayilan;
    }

    public long KullaniciOlustur(string adSoyad, string eposta, string parola, string rol) => Kimlik.Olustur(adSoyad, eposta, rol);

    public string KullaniciAdi(long kullaniciId) =>
        Db.DegerMetin("SELECT `ad_soyad` FROM `kullanici` WHERE `id` = ?", kullaniciId) ?? "";

    /// <summary>A self-test's assertion: refuses with the message when the condition does not hold.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) throw new Hata(mesaj);
    }

    public string DosyaYolu(string dosya) => Path.Combine(DosyaKlasoru, dosya);

    public VarlikTanimi Varlik(string tablo)
    {
        var t = Tanim.Tablo(tablo);
        return new VarlikTanimi
        {
            Alanlar = Db.Kolonlar(tablo).ToDictionary(a => a, a => new AlanTanimi
            {
                Secenekler = t.Secenekler.TryGetValue(a, out var s) ? s.ToList() : [],
            }),
        };
    }

    #endregion

    public void Dispose() => Db.Dispose();
}

/// <summary>The cache of display names; direct Db writes call <see cref="OnbellekTemizle"/>.</summary>
public sealed class Motor
{
    private readonly Dictionary<(string, long), string> _adlar = new();

    public void OnbellekTemizle() => _adlar.Clear();
    internal string? Ad(string tablo, long id) => _adlar.TryGetValue((tablo, id), out var a) ? a : null;
    internal string AdYaz(string tablo, long id, string ad) => _adlar[(tablo, id)] = ad;
    internal void Unut(string tablo)
    {
        foreach (var a in _adlar.Keys.Where(a => a.Item1 == tablo).ToList()) _adlar.Remove(a);
    }
}

/// <summary>The company's own data, from its settings.</summary>
public sealed class FirmaBilgisi
{
    private readonly Uygulama _app;
    internal FirmaBilgisi(Uygulama app) => _app = app;

    public string Ad => _app.Ayar("firma_adi") ?? "";
    public string? Iban => _app.Ayar("firma_iban");
    public string? Yetkili => _app.Ayar("firma_yetkili");
}

/// <summary>A table's definition as the window and exports see it.</summary>
public sealed class VarlikTanimi
{
    public required IReadOnlyDictionary<string, AlanTanimi> Alanlar { get; init; }
}

public sealed class AlanTanimi
{
    /// <summary>Choice value → label, in the definitions' order; empty for a free field.</summary>
    public required IReadOnlyList<KeyValuePair<string, string>> Secenekler { get; init; }
}
