namespace PrisaVan.Interfaces;

/// <summary>Die Leitung zu einer Schankanlage (seriell oder UDP).</summary>
public interface ISchankPortHandler : IDisposable
{
    /// <summary><c>true</c>, solange die Leitung bereit ist.</summary>
    bool IsOpen { get; }

    /// <summary>Sendet Daten und liefert die Antwort; <c>null</c> ohne Antwort.</summary>
    Task<byte[]?> SendDataAsync(byte[] data, CancellationToken cancellationToken = default);
}
