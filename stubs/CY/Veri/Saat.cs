// Stand-in for the framework's clock (CY.Veri.Saat).

namespace CY.Veri;

/// <summary>The program's clock. <see cref="Sabitle"/> pins it for a scope (the demo dates its records with it).</summary>
public static class Saat
{
    private static readonly AsyncLocal<DateTime?> _sabit = new();

    public static DateTime Simdi => _sabit.Value ?? DateTime.Now;
    public static DateTime Bugun => Simdi.Date;

    public static IDisposable Sabitle(DateTime an)
    {
        var onceki = _sabit.Value;
        _sabit.Value = an;
        return new Geri(() => _sabit.Value = onceki);
    }

    private sealed class Geri(Action geri) : IDisposable
    {
        public void Dispose() => geri();
    }
}
