// Stands in for the framework's document writer (CY.Belge): a titled document, headed with the company, rendered to PDF with MigraDocCore and PdfSharpCore.
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;

namespace CY.Belge;

/// <summary>
/// A whole document: every page is headed with the company, the title, the subtitle and the date,
/// and footed with the company's document note and the page number.
/// </summary>
public sealed class BelgeYazici : BelgeIcerigi
{
    private readonly string _firma;
    private readonly string _baslik;
    private readonly string? _altBaslik;
    private readonly DateTime _tarih;
    private readonly string? _altNot;

    internal BelgeYazici(string firma, string baslik, string? altBaslik, DateTime tarih, string? altNot)
    {
        _firma = firma;
        _baslik = baslik;
        _altBaslik = altBaslik;
        _tarih = tarih;
        _altNot = altNot;
    }

    /// <summary>Landscape pages.</summary>
    public bool Yatay { get; set; }

    /// <summary>Label/value pairs, <paramref name="iki"/> pairs to a row; pairs left at default are skipped.</summary>
    public void TanimTablosu((string Etiket, string Deger) s1, (string Etiket, string Deger) s2 = default,
        (string Etiket, string Deger) s3 = default, (string Etiket, string Deger) s4 = default,
        (string Etiket, string Deger) s5 = default, (string Etiket, string Deger) s6 = default,
        (string Etiket, string Deger) s7 = default, (string Etiket, string Deger) s8 = default,
        (string Etiket, string Deger) s9 = default, (string Etiket, string Deger) s10 = default, int iki = 1)
        => TanimTablosu(new[] { s1, s2, s3, s4, s5, s6, s7, s8, s9, s10 }.Where(x => x.Etiket is not null), iki);

    public void TanimTablosu(IEnumerable<(string Etiket, string Deger)> satirlar, int iki = 1)
    {
        var ciftler = satirlar.ToList();
        iki = Math.Max(1, iki);
        Parcalar.Add((s, w) =>
        {
            var t = Tablo(s);
            t.Borders.Width = 0.5;
            t.Borders.Color = Cerceve;
            var etiket = w / iki * (iki == 1 ? 0.35 : 0.4);
            for (var j = 0; j < iki; j++)
            {
                t.AddColumn(etiket);
                t.AddColumn(w / iki - etiket);
            }
            for (var i = 0; i < ciftler.Count; i += iki)
            {
                var r = t.AddRow();
                for (var j = 0; j < iki && i + j < ciftler.Count; j++)
                {
                    r.Cells[j * 2].Shading.Color = Golge;
                    Yaz(r.Cells[j * 2].AddParagraph(), ciftler[i + j].Etiket).Format.Font.Color = Soluk;
                    Yaz(r.Cells[j * 2 + 1].AddParagraph(), ciftler[i + j].Deger ?? "");
                }
            }
            Bosluk(s, 8);
        });
    }

    public void UzunMetin(string baslik, string metin)
    {
        Bolum(baslik);
        Paragraf(metin, Hiza.IkiYana);
    }

    /// <summary>A picture <paramref name="genislik"/> mm wide (at most the page's width).</summary>
    public void Gorsel(string yol, double genislik) => Parcalar.Add((s, w) =>
    {
        var g = s.AddParagraph().AddImage(ImageSource.FromFile(yol));
        g.LockAspectRatio = true;
        g.Width = Math.Min(Mm(genislik), w);
    });

    public void Cizgi() => Parcalar.Add((s, _) =>
    {
        var p = s.AddParagraph();
        p.Format.SpaceBefore = Mm(6);
        p.Format.SpaceAfter = Mm(6);
        p.Format.Borders.Bottom.Width = 0.5;
        p.Format.Borders.Bottom.Style = BorderStyle.DashLargeGap;
        p.Format.Borders.Bottom.Color = Soluk;
    });

    public void SayfaSonu() => Parcalar.Add((s, _) => s.AddPageBreak());

    /// <summary>Lays the document out on A4 pages and writes it as a PDF file.</summary>
    internal void PdfYaz(string yol)
    {
        YaziTipiCozucu.Kur();
        var belge = new Document();
        belge.Info.Title = _baslik;
        belge.Info.Author = _firma;
        var normal = belge.Styles[StyleNames.Normal];
        normal.Font.Name = YaziTipiCozucu.Aile;
        normal.Font.Size = 9.5;
        var s = belge.AddSection();
        s.PageSetup = belge.DefaultPageSetup.Clone();
        s.PageSetup.PageFormat = PageFormat.A4;
        s.PageSetup.Orientation = Yatay ? Orientation.Landscape : Orientation.Portrait;
        s.PageSetup.LeftMargin = s.PageSetup.RightMargin = Unit.FromMillimeter(18);
        s.PageSetup.TopMargin = Unit.FromMillimeter(_altBaslik is null ? 30 : 34);
        s.PageSetup.BottomMargin = Unit.FromMillimeter(22);
        s.PageSetup.HeaderDistance = Unit.FromMillimeter(10);
        s.PageSetup.FooterDistance = Unit.FromMillimeter(8);
        var genislik = Mm((Yatay ? 297 : 210) - 36);
        BaslikVeAltlik(s, genislik);
        foreach (var parca in Parcalar) parca(s, genislik);
        var cizici = new PdfDocumentRenderer(true) { Document = belge };
        cizici.RenderDocument();
        cizici.PdfDocument.Save(yol);
    }

    private void BaslikVeAltlik(Section s, double genislik)
    {
        var ust = s.Headers.Primary.AddParagraph();
        ust.Format.AddTabStop(genislik, TabAlignment.Right);
        ust.AddFormattedText(_firma, TextFormat.Bold);
        ust.AddTab();
        ust.AddText(_tarih.ToString("dd.MM.yyyy"));
        var baslik = s.Headers.Primary.AddParagraph();
        baslik.AddFormattedText(_baslik, TextFormat.Bold).Size = 13;
        baslik.Format.SpaceBefore = 3;
        if (_altBaslik is not null)
        {
            baslik.AddLineBreak();
            var alt = baslik.AddFormattedText(_altBaslik);
            alt.Size = 8.5;
            alt.Color = Soluk;
        }
        baslik.Format.Borders.Bottom.Width = 0.75;
        baslik.Format.Borders.Bottom.Color = Cerceve;
        baslik.Format.Borders.Distance = 3;

        var altlik = s.Footers.Primary;
        if (!string.IsNullOrWhiteSpace(_altNot))
        {
            var not = altlik.AddParagraph(_altNot);
            not.Format.Font.Size = 7.5;
            not.Format.Font.Color = Soluk;
            not.Format.Alignment = ParagraphAlignment.Center;
        }
        var sayfa = altlik.AddParagraph("Sayfa ");
        sayfa.AddPageField();
        sayfa.AddText(" / ");
        sayfa.AddNumPagesField();
        sayfa.Format.Font.Size = 7.5;
        sayfa.Format.Alignment = ParagraphAlignment.Right;
    }
}
