using CY.Veri;
using Xunit;
using Xunit.Abstractions;

namespace SuNobetiPro.Tests;

/// <summary>The program's 38 built-in self-tests, each as its own case named by its title, on the shared demo company.</summary>
[Collection("Demo")]
public sealed class YerlesikTestler(DemoFirma firma)
{
    public static TheoryData<YerlesikTest> Adlar()
    {
        var d = new Davranis();
        SnpTestler.Kaydet(d);
        return new TheoryData<YerlesikTest>(d.Testler.Select(t => new YerlesikTest { Ad = t.Ad }));
    }

    [Theory]
    [MemberData(nameof(Adlar))]
    public void Calisir(YerlesikTest test)
    {
        firma.App.Kimlik.OturumAc(firma.Yonetici);
        firma.D.Testler.Single(t => t.Ad == test.Ad).Govde(firma.App);
    }

    /// <summary>A self-test's title; it names the case in the test output whole.</summary>
    public sealed class YerlesikTest : IXunitSerializable
    {
        public string Ad { get; set; } = "";
        public void Deserialize(IXunitSerializationInfo info) => Ad = info.GetValue<string>(nameof(Ad));
        public void Serialize(IXunitSerializationInfo info) => info.AddValue(nameof(Ad), Ad);
        public override string ToString() => Ad;
    }
}
