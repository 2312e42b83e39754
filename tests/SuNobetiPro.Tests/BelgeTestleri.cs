/*
 * Prints every registered document template from the shared demo company and checks the result.
 * For each template it picks the first record, by id, of the template's table that meets its
 * registered condition, writes the PDF through BelgeServisi, reads the words back with PdfPig, and
 * checks for a fixed phrase from the template's own code and for the company name. Export settings
 * on DisaAktar are set before any document is written.
 */
using CY.Arayuz;
using UglyToad.PdfPig;
using Xunit;

namespace SuNobetiPro.Tests;

/// <summary>The 16 documents printed the way the window prints them, and read back.</summary>
public sealed class BelgeTestleri(DemoFirma firma) : IClassFixture<DemoFirma>
{
    [Fact]
    public void HerBelgeKosuluTutanKayittaYazilir()
    {
        var app = firma.App;
        // Each run writes into its own new temporary folder, so files from earlier runs cannot be
        // read back by mistake.
        DisaAktar.Klasor = Directory.CreateTempSubdirectory("belge").FullName;
        DisaAktar.Ac = null;
        // Template, table, and a text the template's own code writes.
        (string Sablon, string Tablo, string Metin)[] belgeler =
        [
            ("hesap-ekstresi", "ortak", "Hesap hareketleri"),
            ("ihtarname", "ortak", "ihtaren bildiririz"),
            ("su-kesme-bildirimi", "ortak", "su nöbetinden çıkarıldınız"),
            ("borcsuzluk-yazisi", "ortak", "borcu bulunmadığı"),
            ("ortaklik-belgesi", "ortak", "ORTAKLIK BELGESİ"),
            ("makbuz", "tahsilat", "Tahsil edilen"),
            ("borc-bildirim", "tahakkuk", "Tahakkuk dökümü"),
            ("beyan-formu", "urun_beyan", "Ekili parseller"),
            ("su-nobeti-cizelgesi", "sulama_plani", "Sıra saatinde hidranta gelmeyen"),
            ("paylastirma-cetveli", "elektrik_fatura", "Dilim bedelleri"),
            ("tespit-tutanagi", "tutanak", "Tespit eden"),
            ("genel-kurul-cagri", "toplanti", "GENEL KURUL TOPLANTI İLANI"),
            ("hazirun-cetveli", "toplanti", "Asaleten katılan"),
            ("vekaletname", "toplanti", "VEKÂLETNAME"),
            ("ortak-listesi", "toplanti", "ortaklık durumuna göredir"),
            ("yk-karar-ornegi", "toplanti", "karar defterindeki aslının aynıdır"),
        ];
        // Compares the sorted sets of names, so a template registered in Davranis without a row
        // here, or a row without a template, fails the test.
        Assert.Equal(firma.D.Belgeler.Keys.Order(), belgeler.Select(b => b.Sablon).Order());
        foreach (var (sablon, tablo, metin) in belgeler)
        {
            var kosul = firma.D.BelgeKosullari.GetValueOrDefault(sablon);
            // A template with no registered condition takes the table's first record; one with a
            // condition takes the first record by id for which it returns true.
            var kayit = app.Listele(tablo, null, "id ASC").FirstOrDefault(k => kosul?.Invoke(k, app) ?? true);
            Assert.True(kayit is not null, $"{sablon}: no demo record meets its condition");
            using var pdf = PdfDocument.Open(BelgeServisi.Yaz(app, tablo, kayit!.Id, sablon));
            // Words are joined with single spaces, so an expected phrase with several words is
            // found only when PdfPig splits it into those same words.
            var yazi = string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
            Assert.True(yazi.Contains(metin), $"{sablon}: \"{metin}\" not in: {yazi}");
            Assert.Contains(DemoFirma.FirmaAdi, yazi);
        }
        // Reached only when every check has passed.
        Directory.Delete(DisaAktar.Klasor, true);
    }
}
