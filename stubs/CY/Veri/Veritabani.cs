// Stand-in for the framework's database access, on SQLite (Microsoft.Data.Sqlite).
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>
/// The company database (SQLite). SQL runs as written: backtick names, <c>?</c> parameters. Writes here
/// bypass the save hooks and the record cache.
/// </summary>
public sealed class Veritabani : IDisposable
{
    private static readonly CultureInfo TrKultur = CultureInfo.GetCultureInfo("tr-TR");
    private readonly SqliteConnection _baglanti;
    private SqliteTransaction? _islem;
    private readonly Dictionary<string, List<(string Ad, string? Varsayilan)>> _kolonlar = new();

    internal Veritabani(string yol)
    {
        _baglanti = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = yol }.ToString());
        _baglanti.Open();
        _baglanti.CreateFunction("tr_kucuk", (string? s) => s?.ToLower(TrKultur), isDeterministic: true);
    }

    public long DegerTam(string sql, params object?[] p) => Cevir.Tam(Deger(sql, p));
    public long DegerTam(string sql, IEnumerable<object?> p) => Cevir.Tam(Deger(sql, p.ToArray()));
    public string? DegerMetin(string sql, params object?[] p) => Deger(sql, p) is { } v ? Cevir.Metin(v) : null;
    public decimal DegerOndalik(string sql, params object?[] p) => Cevir.Ondalik(Deger(sql, p));

    /// <summary>The first column of the first row; null when there is no row.</summary>
    public object? Deger(string sql, params object?[] p)
    {
        using var komut = Komut(sql, p);
        return Oku(komut.ExecuteScalar());
    }

    public Kayit? Satir(string sql, params object?[] p) => Satirlar(sql, p).FirstOrDefault();
    public List<Kayit> Satirlar(string sql, IEnumerable<object?> p) => Satirlar(sql, p.ToArray());

    public List<Kayit> Satirlar(string sql, params object?[] p)
    {
        using var komut = Komut(sql, p);
        using var okuyucu = komut.ExecuteReader();
        var sonuc = new List<Kayit>();
        while (okuyucu.Read())
        {
            var k = new Kayit();
            for (int i = 0; i < okuyucu.FieldCount; i++) k[okuyucu.GetName(i)] = Oku(okuyucu.GetValue(i));
            sonuc.Add(k);
        }
        return sonuc;
    }

    public List<long> KolonTam(string sql, params object?[] p)
    {
        using var komut = Komut(sql, p);
        using var okuyucu = komut.ExecuteReader();
        var sonuc = new List<long>();
        while (okuyucu.Read()) sonuc.Add(Cevir.Tam(Oku(okuyucu.GetValue(0))));
        return sonuc;
    }

    public int Sorgu(string sql, params object?[] p)
    {
        using var komut = Komut(sql, p);
        return komut.ExecuteNonQuery();
    }

    /// <summary>Sets the given fields of row <paramref name="id"/>; fields that are not columns are left out.</summary>
    public void Guncelle(string tablo, Kayit degerler, long id)
    {
        var kolonlar = Kolonlar(tablo);
        var alanlar = degerler.Anahtarlar.Where(a => a != "id" && kolonlar.Contains(a)).ToList();
        if (alanlar.Count == 0) return;
        Sorgu("UPDATE `" + tablo + "` SET " + string.Join(", ", alanlar.Select(a => "`" + a + "` = ?")) + " WHERE `id` = ?",
            [.. alanlar.Select(a => degerler[a]), id]);
    }

    /// <summary>Inserts the fields that are columns of the table and returns the new id.</summary>
    public long Ekle(string tablo, Kayit kayit)
    {
        var kolonlar = Kolonlar(tablo);
        var alanlar = kayit.Anahtarlar.Where(a => kolonlar.Contains(a) && (a != "id" || !kayit.Bos("id"))).ToList();
        Sorgu(alanlar.Count == 0 ? "INSERT INTO `" + tablo + "` DEFAULT VALUES"
            : "INSERT INTO `" + tablo + "` (" + string.Join(", ", alanlar.Select(a => "`" + a + "`")) + ") VALUES ("
              + string.Join(", ", alanlar.Select(_ => "?")) + ")", [.. alanlar.Select(a => kayit[a])]);
        return DegerTam("SELECT last_insert_rowid()");
    }

    public void SilId(string tablo, long id) => Sorgu("DELETE FROM `" + tablo + "` WHERE `id` = ?", id);

    /// <summary>Runs <paramref name="islem"/> in one transaction; a call inside another joins it.</summary>
    public void Islem(Action islem)
    {
        if (_islem is not null)
        {
            islem();
            return;
        }
        _islem = _baglanti.BeginTransaction();
        try
        {
            islem();
            _islem.Commit();
        }
        catch
        {
            _islem.Rollback();
            throw;
        }
        finally
        {
            _islem.Dispose();
            _islem = null;
        }
    }

    /// <summary>A case- and Turkish-insensitive LIKE on <paramref name="kolon"/> with one <c>?</c>.</summary>
    public string AraIfadesi(string kolon) => "tr_kucuk(" + kolon + ") LIKE ? ESCAPE '\\'";

    /// <summary>The value for the <c>?</c> of <see cref="AraIfadesi"/>.</summary>
    public object? AraDegeri(string arama) =>
        "%" + arama.Trim().ToLower(TrKultur).Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";

    /// <summary>The column names of a table, in order (cached; the schema does not change while open).</summary>
    public IReadOnlyList<string> Kolonlar(string tablo) => Yapi(tablo).Select(k => k.Ad).ToList();

    /// <summary>The columns that have a default in the schema, with the default's value now.</summary>
    internal IEnumerable<(string Ad, object? Deger)> Varsayilanlar(string tablo) =>
        Yapi(tablo).Where(k => k.Varsayilan is not null).Select(k => (k.Ad, Deger("SELECT " + k.Varsayilan)));

    private List<(string Ad, string? Varsayilan)> Yapi(string tablo)
    {
        if (!_kolonlar.TryGetValue(tablo, out var l))
        {
            l = Satirlar("PRAGMA table_info(`" + tablo + "`)").Select(s => (s.Metin("name"), (string?)s["dflt_value"])).ToList();
            if (l.Count > 0) _kolonlar[tablo] = l;
        }
        return l;
    }

    private static readonly Regex Degisken = new(@"\$([A-Za-z_][A-Za-z0-9_]*)");

    /// <summary>Evaluates a definitions expression, binding each <c>$alan</c> to the record's field (NULL when absent).</summary>
    internal object? Ifade(string ifade, Kayit k)
    {
        using var komut = _baglanti.CreateCommand();
        komut.Transaction = _islem;
        komut.CommandText = "SELECT " + ifade;
        foreach (var ad in Degisken.Matches(ifade).Select(m => m.Groups[1].Value).Distinct())
            komut.Parameters.AddWithValue("$" + ad, Yaz(k[ad]));
        return Oku(komut.ExecuteScalar());
    }

    /// <summary>Runs a script of several statements (the schema).</summary>
    internal void Betik(string sql)
    {
        using var komut = _baglanti.CreateCommand();
        komut.CommandText = sql;
        komut.ExecuteNonQuery();
        _kolonlar.Clear();
    }

    private SqliteCommand Komut(string sql, object?[] p)
    {
        var komut = _baglanti.CreateCommand();
        komut.Transaction = _islem;
        komut.CommandText = Numarala(sql);
        for (int i = 0; i < p.Length; i++) komut.Parameters.AddWithValue("$p" + (i + 1), Yaz(p[i]));
        return komut;
    }

    /// <summary>Turns each <c>?</c> outside quotes and comments into <c>$pN</c>, since the provider binds names.</summary>
    private static string Numarala(string sql)
    {
        var sb = new StringBuilder(sql.Length + 16);
        int n = 0;
        for (int i = 0; i < sql.Length; i++)
        {
            char c = sql[i];
            if (c is '\'' or '"' or '`')
            {
                int son = sql.IndexOf(c, i + 1);
                if (son < 0) son = sql.Length - 1;
                sb.Append(sql, i, son - i + 1);
                i = son;
            }
            else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                int son = sql.IndexOf('\n', i);
                if (son < 0) son = sql.Length - 1;
                sb.Append(sql, i, son - i + 1);
                i = son;
            }
            else if (c == '?') sb.Append("$p").Append(++n);
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>A value as SQLite stores it: numbers as numbers, dates as ISO text.</summary>
    private static object Yaz(object? v) => v switch
    {
        null => DBNull.Value,
        decimal d => (double)d,
        bool b => b ? 1L : 0L,
        DateTime t => Cevir.TarihMetni(t),
        Enum e => e.ToString(),
        _ => v,
    };

    /// <summary>A stored value as the callers read it: long, decimal, string or null.</summary>
    private static object? Oku(object? v) => v switch
    {
        null or DBNull => null,
        double d => (decimal)d,
        _ => v,
    };

    public void Dispose()
    {
        _islem?.Dispose();
        _baglanti.Dispose();
    }
}
