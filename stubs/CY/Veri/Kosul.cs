// Stand-in for the framework's list filter (CY.Veri.Kosul).
using System.Collections;

namespace CY.Veri;

/// <summary>
/// A list filter: <c>["kolon"] = v</c> (equals), <c>["kolon op"] = v</c> with op one of &lt;, &lt;=, &gt;, &gt;=, !=,
/// an array value for IN (…), <c>":bugun"</c> for today and <c>":kullanici"</c> for the signed-in user;
/// <c>Add("raw SQL")</c> adds a condition as written. All entries are joined with AND.
/// </summary>
public sealed class Kosul : IEnumerable
{
    private static readonly string[] Islecler = ["<=", ">=", "!=", "<", ">", "="];
    private readonly List<(string Anahtar, object? Deger)> _kosullar = new();
    private readonly List<string> _ham = new();

    public object? this[string anahtar]
    {
        set => _kosullar.Add((anahtar, value));
    }

    public void Add(string hamSql) => _ham.Add(hamSql);

    /// <summary>The WHERE body (without the word) and its parameters; empty when there is no condition.</summary>
    public string Sql(Uygulama app, List<object?> p)
    {
        var parcalar = new List<string>();
        foreach (var (anahtar, deger) in _kosullar)
        {
            string kolon = anahtar.Trim(), islec = "=";
            int bosluk = kolon.IndexOf(' ');
            if (bosluk > 0)
            {
                islec = kolon[(bosluk + 1)..].Trim();
                kolon = kolon[..bosluk];
                if (!Islecler.Contains(islec)) throw new ArgumentException("Bilinmeyen işleç: " + anahtar);
            }
            if (!kolon.All(c => char.IsLetterOrDigit(c) || c == '_')) throw new ArgumentException("Geçersiz kolon: " + kolon);
            var k = "`" + kolon + "`";
            if (deger is not string && deger is IEnumerable liste)
            {
                var ogeler = liste.Cast<object?>().Select(v => Coz(app, v)).ToList();
                if (ogeler.Count == 0) { parcalar.Add(islec == "!=" ? "1 = 1" : "1 = 0"); continue; }
                parcalar.Add(k + (islec == "!=" ? " NOT IN (" : " IN (") + string.Join(", ", ogeler.Select(_ => "?")) + ")");
                p.AddRange(ogeler);
            }
            else if (deger is null)
                parcalar.Add(k + (islec == "!=" ? " IS NOT NULL" : " IS NULL"));
            else
            {
                parcalar.Add(k + " " + islec + " ?");
                p.Add(Coz(app, deger));
            }
        }
        parcalar.AddRange(_ham.Select(h => "(" + h + ")"));
        return string.Join(" AND ", parcalar);
    }

    private static object? Coz(Uygulama app, object? v) => v switch
    {
        ":bugun" => Tr.Bugun(),
        ":kullanici" => app.Kimlik.KullaniciId,
        _ => v,
    };

    IEnumerator IEnumerable.GetEnumerator() => _kosullar.GetEnumerator();
}
