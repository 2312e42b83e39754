// Stand-in for the framework's Excel import and template service, on MiniExcel.
using System.Globalization;
using Microsoft.Data.Sqlite;
using MiniExcelLibs;
using MiniExcelLibs.Csv;

namespace CY.Veri;

/// <summary>Rows of a sheet into a table (through the save hooks), and an empty template of a table's columns.</summary>
public sealed class ExcelServisi
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string[] Defter = ["id", "olusturma", "guncelleme", "olusturan_id"];

    private readonly Uygulama _app;
    internal ExcelServisi(Uygulama app) => _app = app;

    /// <summary>
    /// Reads the first sheet of an .xlsx (or a .csv); the first row holds headers, matched to the
    /// table's columns by folding ("Dekont no" → dekont_no). Each non-empty row is saved with
    /// <see cref="Uygulama.Kaydet"/>; a row refused by a rule is counted and its message kept.
    /// </summary>
    public IceAktarSonucu IceAktar(string tablo, string dosyaYolu)
    {
        var kolonlar = Kolonlar(tablo).ToDictionary(k => k.Ad, k => k.Sayisal);
        List<IDictionary<string, object?>> satirlar;
        try
        {
            satirlar = Oku(dosyaYolu);
        }
        catch (Exception e) when (e is not Hata)
        {
            throw new Hata("Dosya okunamadı: " + e.Message);
        }
        if (satirlar.Count == 0) return new IceAktarSonucu();

        // cell letter (A, B, …) → table column
        var eslesme = satirlar[0]
            .Select(h => (Hucre: h.Key, Kolon: Katla(Convert.ToString(h.Value, Inv) ?? "")))
            .Where(h => kolonlar.ContainsKey(h.Kolon))
            .ToList();

        int basarili = 0;
        var hatalar = new List<string>();
        for (int i = 1; i < satirlar.Count; i++)
        {
            var satir = satirlar[i];
            if (satir.Values.All(BosMu)) continue;
            int no = i + 1;
            try
            {
                if (eslesme.Count == 0)
                    throw new Hata($"başlık satırında {tablo} tablosunun sütunlarından hiçbiri yok.");
                var kayit = new Kayit();
                foreach (var (hucre, kolon) in eslesme)
                {
                    var deger = satir.TryGetValue(hucre, out var v) ? v : null;
                    if (!BosMu(deger)) kayit[kolon] = Deger(deger!, kolon, kolonlar[kolon]);
                }
                // only cells outside the table's columns are filled
                if (!kayit.Any()) continue;
                _app.Kaydet(tablo, kayit);
                basarili++;
            }
            catch (Exception e) when (e is Hata or SqliteException)
            {
                hatalar.Add($"Satır {no}: {e.Message}");
            }
        }
        return new IceAktarSonucu { Basarili = basarili, HataliSatir = hatalar.Count, Hatalar = hatalar };
    }

    /// <summary>Writes an .xlsx with one header row of the table's columns (dekont_no → "Dekont no").</summary>
    public void SablonOlustur(string tablo, string dosyaYolu)
    {
        var baslik = new Dictionary<string, object?>();
        foreach (var (ad, _) in Kolonlar(tablo))
        {
            var etiket = ad.Replace('_', ' ');
            baslik[ad] = Tr.TrBuyuk(etiket[..1]) + etiket[1..];
        }
        MiniExcel.SaveAs(dosyaYolu, new[] { baslik }, printHeader: false, sheetName: Tr.Kisalt(tablo, 31),
            excelType: ExcelType.XLSX, overwriteFile: true);
    }

    private List<(string Ad, bool Sayisal)> Kolonlar(string tablo)
    {
        var kolonlar = _app.Db.Satirlar("PRAGMA table_info(`" + tablo + "`)")
            .Where(k => !Defter.Contains(k.Metin("name")))
            .Select(k => (k.Metin("name"), SayisalTur(k.Metin("type"))))
            .ToList();
        if (kolonlar.Count == 0) throw new Hata("Tablo bulunamadı: " + tablo);
        return kolonlar;
    }

    private static bool SayisalTur(string tur)
    {
        tur = tur.ToUpperInvariant();
        return tur.Contains("INT") || tur.Contains("REAL") || tur.Contains("NUM") || tur.Contains("DEC")
            || tur.Contains("DOUB") || tur.Contains("FLOA");
    }

    private static List<IDictionary<string, object?>> Oku(string yol)
    {
        if (!string.Equals(Path.GetExtension(yol), ".csv", StringComparison.OrdinalIgnoreCase))
            return MiniExcel.Query(yol, useHeaderRow: false, excelType: ExcelType.XLSX)
                .Select(r => (IDictionary<string, object?>)r).ToList();
        // Turkish spreadsheets write CSV with ';' because ',' is the decimal mark.
        var ilk = File.ReadLines(yol).FirstOrDefault() ?? "";
        var ayirici = ilk.Count(c => c == ';') > ilk.Count(c => c == ',') ? ';' : ',';
        return MiniExcel.Query(yol, useHeaderRow: false, excelType: ExcelType.CSV, configuration: new CsvConfiguration { Seperator = ayirici })
            .Select(r => (IDictionary<string, object?>)r).ToList();
    }

    /// <summary>"Dekont no" → dekont_no, "Açıklama" → aciklama.</summary>
    private static string Katla(string baslik)
    {
        var s = Tr.TrKucuk(baslik.Trim());
        return string.Concat(s.Select(c => c switch
        {
            'ç' => 'c', 'ğ' => 'g', 'ı' => 'i', 'ö' => 'o', 'ş' => 's', 'ü' => 'u', ' ' => '_', _ => c,
        }));
    }

    private static bool BosMu(object? v) => v is null or DBNull || (v is string s && s.Trim().Length == 0);

    /// <summary>A cell as the column stores it: dates as ISO text, numbers as decimal (as text in a text column).</summary>
    private static object Deger(object v, string kolon, bool sayisal)
    {
        switch (v)
        {
            case DateTime t:
                return Cevir.TarihMetni(t);
            case double or float:
                var sayi = Convert.ToDecimal(v, Inv);
                return sayisal ? sayi : sayi.ToString(Inv);
            case string s:
                s = s.Trim();
                if (sayisal)
                    return Tr.SayiCoz(s) ?? throw new Hata($"{kolon}: \"{s}\" bir sayı değil.");
                return Cevir.TarihMetni(s) ?? s;
            default:
                return v;
        }
    }
}

public sealed class IceAktarSonucu
{
    public int Basarili { get; init; }
    public int HataliSatir { get; init; }
    public IReadOnlyList<string> Hatalar { get; init; } = [];
}
