// Stands in for the framework's document vocabulary (CY.Belge): alignment, box and signature items, and the inline markup.
using System.Text;

namespace CY.Belge;

public enum Hiza { Sola, Ortala, IkiYana }

/// <summary>One of the boxes set side by side by <see cref="BelgeIcerigi.Kutular"/>.</summary>
public sealed record KutuIcerigi(string Baslik, IReadOnlyList<string> Satirlar);

/// <summary>A signature block: the signer's title, name, and a line under the signature space.</summary>
public sealed record Imza(string Unvan, string? Ad = null, string? Alt = null);

/// <summary>The documents' inline markup: <c>**bold**</c>; a backslash makes the next <c>*</c> or <c>\</c> literal.</summary>
public static class BelgeBicim
{
    /// <summary>Escapes user text so that it prints as typed, never as markup.</summary>
    public static string Kacis(string metin) => metin.Replace("\\", "\\\\").Replace("*", "\\*");

    /// <summary>
    /// The runs of a marked-up text, un-escaped, each with whether it is bold. Only a run of exactly
    /// two unescaped <c>*</c> that has a partner marks bold: longer runs (a masked number such as
    /// <c>123******90</c>, which callers pass unescaped) and a last unpaired <c>**</c> print as text.
    /// </summary>
    internal static List<(string Metin, bool Kalin)> Parcala(string metin)
    {
        var ayraclar = new List<int>();
        for (var i = 0; i < metin.Length; i++)
        {
            if (Kacan(metin, i)) i++;
            else if (metin[i] == '*')
            {
                var j = i;
                while (j < metin.Length && metin[j] == '*') j++;
                if (j - i == 2) ayraclar.Add(i);
                i = j - 1;
            }
        }
        if (ayraclar.Count % 2 == 1) ayraclar.RemoveAt(ayraclar.Count - 1);

        var parcalar = new List<(string, bool)>();
        var sb = new StringBuilder();
        var kalin = false;
        for (var i = 0; i < metin.Length; i++)
        {
            if (Kacan(metin, i)) sb.Append(metin[++i]);
            else if (ayraclar.Contains(i))
            {
                if (sb.Length > 0) parcalar.Add((sb.ToString(), kalin));
                sb.Clear();
                kalin = !kalin;
                i++;
            }
            else sb.Append(metin[i]);
        }
        if (sb.Length > 0) parcalar.Add((sb.ToString(), kalin));
        return parcalar;
    }

    private static bool Kacan(string metin, int i) => metin[i] == '\\' && i + 1 < metin.Length && metin[i + 1] is '\\' or '*';

    internal static string Duz(string metin) => string.Concat(Parcala(metin).Select(p => p.Metin));
}
