using PrisaVan.Models;

namespace PrisaVan.Interfaces;

/// <summary>Ein Protokoll einer Schankanlage (Addimat, Gruber, Hogatron).</summary>
public interface ISchankProtocol
{
    /// <summary>Name des Protokolls, wie er in der Schank-Konfiguration steht.</summary>
    string Name { get; }

    /// <summary>Setzt die Sendefunktion des Port-Handlers (Daten senden, Antwort abwarten).</summary>
    void SetPortHandler(Func<byte[], Task<byte[]>> sendFunc);

    /// <summary>Prüft eine empfangene Antwort; <c>true</c>, wenn sie vollständig ist.</summary>
    bool HandleResponse(byte[] data);

    /// <summary>Sendet eine Buchung an die Anlage.</summary>
    Task<bool> SendBookingAsync(PluBooking booking, CancellationToken cancellationToken = default);

    /// <summary>Fragt die Buchungen der Anlage ab.</summary>
    Task<bool> GetBookingsAsync(CancellationToken cancellationToken = default);
}
