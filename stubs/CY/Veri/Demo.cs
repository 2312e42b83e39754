namespace CY.Veri;

/// <summary>Random but valid values for demo and test records.</summary>
public static class Demo
{
    public static long Sayi(long enAz, long enCok) => throw new NotImplementedException();
    public static decimal Ondalik(decimal enAz, decimal enCok) => throw new NotImplementedException();
    public static bool Olasilik(int yuzde) => throw new NotImplementedException();
    public static string Sec(params string[] secenekler) => throw new NotImplementedException();
    public static string Ad() => throw new NotImplementedException();
    public static string AdSoyad() => throw new NotImplementedException();
    public static string Tckn() => throw new NotImplementedException();
    public static string Vkn() => throw new NotImplementedException();
    public static string Telefon() => throw new NotImplementedException();
    public static string Iban() => throw new NotImplementedException();
}
