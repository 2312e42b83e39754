// Stands in for the framework's document body (CY.Belge): collects the parts a document's code writes and lays them out with MigraDocCore.
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using PdfSharpCore.Drawing;

namespace CY.Belge;

/// <summary>
/// The body of a document. Each call adds a part; the parts are laid out on a MigraDoc section when
/// the document is rendered, once the page width (portrait or landscape) is known. Texts take the
/// <c>**bold**</c> markup (<see cref="BelgeBicim"/>); signers' names print as given.
/// </summary>
public abstract class BelgeIcerigi
{
    private protected static readonly Color Cerceve = new(0xA8, 0xA8, 0xA8);
    private protected static readonly Color Golge = new(0xEE, 0xEE, 0xEE);
    private protected static readonly Color Soluk = new(0x60, 0x60, 0x60);

    /// <summary>The parts in order; each gets the section and the usable width in points.</summary>
    private protected readonly List<Action<Section, double>> Parcalar = new();

    private protected static double Mm(double mm) => Unit.FromMillimeter(mm).Point;

    public void Paragraf(string metin, Hiza hiza = Hiza.Sola, bool italik = false, double boyut = 10) => Parcalar.Add((s, _) =>
    {
        Paragraph Yeni()
        {
            var p = s.AddParagraph();
            p.Format.Alignment = hiza switch
            {
                Hiza.Ortala => ParagraphAlignment.Center,
                Hiza.IkiYana => ParagraphAlignment.Justify,
                _ => ParagraphAlignment.Left,
            };
            p.Format.Font.Size = boyut;
            p.Format.Font.Italic = italik;
            return p;
        }
        // Each line is a paragraph of its own, so that a justified line is not stretched before a line break.
        Yaz(Yeni(), metin, Yeni).Format.SpaceAfter = 6;
    });

    public void Bolum(string baslik) => Parcalar.Add((s, _) =>
    {
        var p = Yaz(s.AddParagraph(), baslik);
        p.Format.Font.Size = 11;
        p.Format.Font.Bold = true;
        p.Format.SpaceBefore = 10;
        p.Format.SpaceAfter = 5;
        p.Format.KeepWithNext = true;
        p.Format.Borders.Bottom.Width = 0.75;
        p.Format.Borders.Bottom.Color = Cerceve;
        p.Format.Borders.Distance = 1.5;
    });

    public void Not(string metin) => Parcalar.Add((s, _) =>
    {
        var p = Yaz(s.AddParagraph(), metin);
        p.Format.Font.Size = 8;
        p.Format.Font.Color = Soluk;
        p.Format.SpaceBefore = 3;
        p.Format.SpaceAfter = 3;
    });

    public void BilgiKutusu(string metin) => Parcalar.Add((s, _) =>
    {
        var p = Yaz(s.AddParagraph(), metin);
        p.Format.Shading.Color = new Color(0xEA, 0xF2, 0xFA);
        p.Format.Borders.Width = 0.5;
        p.Format.Borders.Color = new Color(0x9D, 0xB9, 0xD5);
        p.Format.Borders.Distance = 5;
        p.Format.LeftIndent = 5;
        p.Format.RightIndent = 5;
        p.Format.SpaceBefore = 10;
        p.Format.SpaceAfter = 10;
    });

    public void Kutu(string baslik, params string?[] satirlar) => Kutular(new KutuIcerigi(baslik, satirlar.OfType<string>().ToArray()));

    public void Kutular(params KutuIcerigi[] kutular) => Parcalar.Add((s, w) =>
    {
        var bosluk = Mm(4);
        var t = Tablo(s);
        for (var i = 0; i < kutular.Length; i++)
        {
            if (i > 0) t.AddColumn(bosluk);
            t.AddColumn((w - bosluk * (kutular.Length - 1)) / kutular.Length);
        }
        var r = t.AddRow();
        for (var i = 0; i < kutular.Length; i++)
        {
            var c = r.Cells[i * 2];
            c.Borders.Width = 0.75;
            c.Borders.Color = Cerceve;
            var b = Yaz(c.AddParagraph(), kutular[i].Baslik);
            b.Format.Font.Size = 8;
            b.Format.Font.Bold = true;
            b.Format.Font.Color = Soluk;
            b.Format.SpaceAfter = 2;
            foreach (var satir in kutular[i].Satirlar) Yaz(c.AddParagraph(), satir);
        }
        Bosluk(s, 8);
    });

    public void Tablo(IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar,
        IReadOnlyCollection<int>? sagaHizali = null, IReadOnlyList<string>? toplam = null)
        => TabloEkle(basliklar, satirlar, sagaHizali, toplam, null);

    /// <summary>A table with a repeated header row; the rows are read now, since they may query the data.</summary>
    internal void TabloEkle(IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar,
        IReadOnlyCollection<int>? sagaHizali, IReadOnlyList<string>? toplam, float? satirYuksekligi)
    {
        var govde = satirlar.Select(r => r.ToArray()).ToList();
        Parcalar.Add((s, w) =>
        {
            var t = Tablo(s);
            t.Borders.Width = 0.5;
            t.Borders.Color = Cerceve;
            t.Format.Font.Size = 8.5;
            var genislikler = SutunGenislikleri(basliklar, govde, toplam, w, t.LeftPadding.Point + t.RightPadding.Point + 2);
            for (var i = 0; i < basliklar.Count; i++)
                t.AddColumn(genislikler[i]).Format.Alignment =
                    sagaHizali?.Contains(i) == true ? ParagraphAlignment.Right : ParagraphAlignment.Left;
            var baslik = Satir(t, basliklar);
            baslik.HeadingFormat = true;
            baslik.Shading.Color = Golge;
            baslik.Format.Font.Bold = true;
            foreach (var r in govde)
            {
                var satir = Satir(t, r);
                if (satirYuksekligi is { } h)
                {
                    satir.Height = h;
                    satir.HeightRule = RowHeightRule.AtLeast;
                    satir.VerticalAlignment = VerticalAlignment.Center;
                }
            }
            if (toplam is not null)
            {
                var alt = Satir(t, toplam);
                alt.Format.Font.Bold = true;
                alt.Shading.Color = Golge;
            }
            Bosluk(s, 6);
        });
    }

    public void Toplamlar(params (string Etiket, string Deger)[] satirlar) => Parcalar.Add((s, w) =>
    {
        var t = Tablo(s);
        t.Rows.Alignment = RowAlignment.Right;
        var genislik = Math.Min(w, Mm(95));
        t.AddColumn(genislik * 0.6);
        t.AddColumn(genislik * 0.4).Format.Alignment = ParagraphAlignment.Right;
        foreach (var (etiket, deger) in satirlar)
        {
            var r = t.AddRow();
            r.Borders.Bottom.Width = 0.5;
            r.Borders.Bottom.Color = Cerceve;
            Yaz(r.Cells[0].AddParagraph(), etiket);
            Yaz(r.Cells[1].AddParagraph(), deger).Format.Font.Bold = true;
        }
        Bosluk(s, 8);
    });

    public void Imzalar(params string[] unvanlar) => Imzalar(unvanlar.Select(u => new Imza(u)).ToArray());

    public void Imzalar(params Imza[] imzalar) => Parcalar.Add((s, w) =>
    {
        Bosluk(s, 14);
        var t = Tablo(s);
        t.LeftPadding = Mm(5);
        t.RightPadding = Mm(5);
        // A lone signature stands on the right, as under a letter.
        t.Rows.Alignment = RowAlignment.Right;
        foreach (var _ in imzalar)
            t.AddColumn(imzalar.Length == 1 ? Math.Min(w, Mm(75)) : w / imzalar.Length).Format.Alignment = ParagraphAlignment.Center;
        var r = t.AddRow();
        for (var i = 0; i < imzalar.Length; i++)
        {
            var c = r.Cells[i];
            c.AddParagraph().AddFormattedText(imzalar[i].Unvan, TextFormat.Bold);
            c.AddParagraph(imzalar[i].Ad ?? "");
            var cizgi = c.AddParagraph(imzalar[i].Alt ?? "");
            cizgi.Format.SpaceBefore = Mm(14);
            cizgi.Format.Font.Size = 7.5;
            cizgi.Format.Font.Color = Soluk;
            cizgi.Format.Borders.Top.Width = 0.5;
            cizgi.Format.Borders.Top.Color = Soluk;
        }
    });

    /// <summary>
    /// Adds the runs of a marked-up text; a line break in it breaks the line, or starts the paragraph
    /// <paramref name="yeniSatir"/> makes. Returns the last paragraph.
    /// </summary>
    private protected static Paragraph Yaz(Paragraph p, string metin, Func<Paragraph>? yeniSatir = null)
    {
        foreach (var (parca, kalin) in BelgeBicim.Parcala(metin))
        {
            var satirlar = parca.Replace("\r", "").Split('\n');
            for (var i = 0; i < satirlar.Length; i++)
            {
                if (i > 0) p = yeniSatir?.Invoke() ?? SatirAtla(p);
                if (satirlar[i].Length == 0) continue;
                if (kalin) p.AddFormattedText(satirlar[i], TextFormat.Bold);
                else p.AddText(satirlar[i]);
            }
        }
        return p;
    }

    private static Paragraph SatirAtla(Paragraph p)
    {
        p.AddLineBreak();
        return p;
    }

    private protected static Table Tablo(Section s)
    {
        var t = s.AddTable();
        t.TopPadding = 2;
        t.BottomPadding = 2;
        t.LeftPadding = 4;
        t.RightPadding = 4;
        return t;
    }

    private static Row Satir(Table t, IReadOnlyList<string> hucreler)
    {
        var r = t.AddRow();
        for (var i = 0; i < t.Columns.Count && i < hucreler.Count; i++) Yaz(r.Cells[i].AddParagraph(), hucreler[i] ?? "");
        return r;
    }

    /// <summary>
    /// Column widths from the measured text: each column wants its longest cell (a header may wrap at
    /// its spaces; a column left blank for handwriting wants room for it). If the table is too wide,
    /// the widest columns are narrowed to a common width, so short ones keep theirs; if narrower, all
    /// are widened in proportion.
    /// </summary>
    private static double[] SutunGenislikleri(IReadOnlyList<string> basliklar, List<string[]> govde, IReadOnlyList<string>? toplam,
        double w, double bosluk)
    {
        var olcer = XGraphics.CreateMeasureContext(new XSize(w, w), XGraphicsUnit.Point, XPageDirection.Downwards);
        var yazi = new XFont(YaziTipiCozucu.Aile, 8.5, XFontStyle.Bold);
        double En(string metin) => olcer.MeasureString(metin, yazi).Width;
        var istenen = basliklar.Select((b, i) =>
        {
            var baslik = BelgeBicim.Duz(b).Split(' ').Max(En);
            var hucreler = govde.Select(r => i < r.Length ? r[i] : "").Concat(toplam is not null && i < toplam.Count ? [toplam[i]] : [])
                .Select(h => BelgeBicim.Duz(h ?? "")).ToList();
            var enUzun = hucreler.Select(En).DefaultIfEmpty(0).Max();
            return bosluk + (hucreler.All(h => h.Length == 0) ? Math.Max(baslik, Mm(22)) : Math.Max(baslik, enUzun));
        }).ToArray();
        if (istenen.Sum() <= w) return istenen.Select(x => x * w / istenen.Sum()).ToArray();
        var sirali = istenen.Order().ToArray();
        double once = 0, tavan = 0;
        for (var i = 0; i < sirali.Length; once += sirali[i], i++)
        {
            tavan = (w - once) / (sirali.Length - i);
            if (sirali[i] >= tavan) break;
        }
        return istenen.Select(x => Math.Min(x, tavan)).ToArray();
    }

    /// <summary>Vertical space after a table (a table has no spacing of its own).</summary>
    private protected static void Bosluk(Section s, double nokta)
    {
        var p = s.AddParagraph();
        p.Format.LineSpacingRule = LineSpacingRule.Exactly;
        p.Format.LineSpacing = nokta;
    }
}
