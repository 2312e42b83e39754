namespace CY.Veri;

/// <summary>Turkish formats and checks. Stored dates are ISO text: <c>yyyy-MM-dd</c>, <c>yyyy-MM-dd HH:mm:ss</c>.</summary>
public static class Tr
{
    public static string Bugun() => throw new NotImplementedException();
    public static string Simdi() => throw new NotImplementedException();
    public static string AyBasi(string? tarih = null) => throw new NotImplementedException();
    public static string TarihEkle(string tarih, int miktar, string birim = "day") => throw new NotImplementedException();
    public static int GunFarki(string bas, string bit) => throw new NotImplementedException();
    public static string TarihBicim(string tarih) => throw new NotImplementedException();
    public static string TarihSaatBicim(string tarihSaat) => throw new NotImplementedException();
    public static string TarihUzun(string tarih, bool gunAdi = false) => throw new NotImplementedException();
    public static string ParaBicim(decimal tutar, string? sembol = null) => throw new NotImplementedException();
    public static string SayiBicim(decimal sayi, int basamak = 0) => throw new NotImplementedException();
    public static string SayiKisa(decimal sayi, int enFazlaBasamak) => throw new NotImplementedException();
    public static decimal? SayiCoz(string metin) => throw new NotImplementedException();
    public static string Yaziyla(decimal tutar) => throw new NotImplementedException();
    public static string Kisalt(string metin, int uzunluk) => throw new NotImplementedException();
    public static string TrKucuk(string metin) => throw new NotImplementedException();
    public static string TrBuyuk(string metin) => throw new NotImplementedException();
    public static string TelefonBicim(string telefon) => throw new NotImplementedException();
    public static bool TcknGecerli(string tckn, bool bosGecerli) => throw new NotImplementedException();
    public static bool IbanGecerli(string iban) => throw new NotImplementedException();
}

/// <summary>Field helpers of the forms.</summary>
public static class Alan
{
    public static string IbanBicim(string iban) => throw new NotImplementedException();
    public static string? TarihSaatCoz(string metin) => throw new NotImplementedException();
}
