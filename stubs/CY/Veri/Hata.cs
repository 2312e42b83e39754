// Stand-in for the framework's errors (CY.Veri.Hata, DogrulamaHatasi).

namespace CY.Veri;

/// <summary>A domain rule refused the operation; the message is shown to the user as it is.</summary>
public class Hata : Exception
{
    public Hata(string mesaj) : base(mesaj) { }
}

/// <summary>A field's value was refused; <see cref="Alan"/> names the column.</summary>
public class DogrulamaHatasi : Hata
{
    public string Alan { get; }

    public DogrulamaHatasi(string alan, string mesaj) : base(mesaj) => Alan = alan;
}
