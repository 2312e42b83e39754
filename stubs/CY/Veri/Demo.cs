// Stand-in for the framework's demo data generator (CY.Veri.Demo).
using System.Globalization;

namespace CY.Veri;

/// <summary>Random but valid values for demo and test records.</summary>
public static class Demo
{
    private static Random R => Random.Shared;

    private static readonly string[] Erkek = ["Ahmet", "Mehmet", "Mustafa", "Ali", "Hüseyin", "Hasan", "İbrahim", "İsmail", "Osman", "Yusuf", "Murat", "Ömer", "Ramazan", "Halil", "Süleyman", "Abdullah", "Recep", "Kemal", "Şükrü", "Cengiz"];
    private static readonly string[] Kadin = ["Fatma", "Ayşe", "Emine", "Hatice", "Zeynep", "Elif", "Meryem", "Şerife", "Zehra", "Sultan", "Hanife", "Merve", "Gülsüm", "Özlem", "Döndü"];
    private static readonly string[] Soyad = ["Yılmaz", "Kaya", "Demir", "Şahin", "Çelik", "Yıldız", "Yıldırım", "Öztürk", "Aydın", "Özdemir", "Arslan", "Doğan", "Kılıç", "Aslan", "Çetin", "Kara", "Koç", "Kurt", "Özkan", "Şimşek", "Polat", "Korkmaz", "Karataş", "Güneş", "Erdoğan", "Tekin", "Akgül", "Başaran"];

    /// <summary>A whole number from <paramref name="enAz"/> to <paramref name="enCok"/>, both included.</summary>
    public static long Sayi(long enAz, long enCok) => R.NextInt64(enAz, enCok + 1);

    public static decimal Ondalik(decimal enAz, decimal enCok) => enAz + (enCok - enAz) * (decimal)R.NextDouble();

    public static bool Olasilik(int yuzde) => R.Next(100) < yuzde;

    public static string Sec(params string[] secenekler) => secenekler[R.Next(secenekler.Length)];

    /// <summary>A man's first name (demo callers use it for fathers and heirs).</summary>
    public static string Ad() => Erkek[R.Next(Erkek.Length)];

    public static string AdSoyad() =>
        (Olasilik(70) ? Erkek[R.Next(Erkek.Length)] : Kadin[R.Next(Kadin.Length)]) + " " + Soyad[R.Next(Soyad.Length)];

    public static string Tckn()
    {
        var d = new int[11];
        d[0] = R.Next(1, 10);
        for (int i = 1; i < 9; i++) d[i] = R.Next(10);
        d[9] = (((d[0] + d[2] + d[4] + d[6] + d[8]) * 7 - (d[1] + d[3] + d[5] + d[7])) % 10 + 10) % 10;
        d[10] = d.Take(10).Sum() % 10;
        return string.Concat(d);
    }

    /// <summary>A tax number (VKN) with the Revenue Administration's check digit.</summary>
    public static string Vkn()
    {
        var d = Enumerable.Range(0, 9).Select(_ => R.Next(10)).ToArray();
        int toplam = 0;
        for (int i = 0; i < 9; i++)
        {
            int t = (d[i] + 9 - i) % 10;
            int v = t * (1 << (9 - i)) % 9;
            toplam += t != 0 && v == 0 ? 9 : v;
        }
        return string.Concat(d) + ((10 - toplam % 10) % 10);
    }

    /// <summary>A Turkish mobile number: 05xx and 11 digits.</summary>
    public static string Telefon() =>
        "05" + Sec("30", "32", "33", "35", "36", "38", "42", "43", "44", "46", "52", "53", "55") + Sayi(0, 9_999_999).ToString("0000000", CultureInfo.InvariantCulture);

    /// <summary>A TR IBAN (26 characters) of a Turkish bank code, with valid check digits.</summary>
    public static string Iban()
    {
        var bban = Sec("00010", "00012", "00015", "00046", "00062", "00064", "00067", "00111") + "0"
            + Sayi(0, 99_999_999).ToString("00000000", CultureInfo.InvariantCulture) + Sayi(0, 99_999_999).ToString("00000000", CultureInfo.InvariantCulture);
        var kontrol = 98 - Tr.Mod97(bban + "TR00");
        return "TR" + kontrol.ToString("00", CultureInfo.InvariantCulture) + bban;
    }
}
