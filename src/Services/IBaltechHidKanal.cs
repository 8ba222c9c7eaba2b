namespace PrisaVan.Services;

/// <summary>Eine geöffnete HID-Schnittstelle zu einem Baltech-Leser.</summary>
public interface IBaltechHidKanal : IDisposable
{
    /// <summary>Schreibt einen HID-Report (mit Report-ID vorn).</summary>
    void Schreibe(byte[] report);

    /// <summary>Liest einen HID-Report; <c>null</c>, wenn in der Frist nichts kam.</summary>
    byte[]? Lese(int fristMs);
}
