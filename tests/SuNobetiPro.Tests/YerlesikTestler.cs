using CY.Veri;
using Xunit;

namespace SuNobetiPro.Tests;

/// <summary>The program's 38 built-in self-tests, each as its own case, in order, on the shared demo company.</summary>
[Collection("Demo")]
public sealed class YerlesikTestler(DemoFirma firma)
{
    public static TheoryData<string> Adlar()
    {
        var d = new Davranis();
        SnpTestler.Kaydet(d);
        return new TheoryData<string>(d.Testler.Select(t => t.Ad));
    }

    [Theory]
    [MemberData(nameof(Adlar))]
    public void YerlesikTest(string ad)
    {
        firma.App.Kimlik.OturumAc(firma.Yonetici);
        firma.D.Testler.Single(t => t.Ad == ad).Govde(firma.App);
    }
}
