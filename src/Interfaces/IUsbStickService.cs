using PrisaVan.Models;

namespace PrisaVan.Interfaces;

/// <summary>Erstellt den Installations-Stick aus der hinterlegten ISO.</summary>
public interface IUsbStickService
{
    /// <summary>Die USB-Sticks, geprüft auf Eignung; wirft <see cref="StickFehler"/>, wenn keine Liste möglich ist.</summary>
    Task<IReadOnlyList<StickGeraet>> GeraeteAsync(CancellationToken ct);

    /// <summary>Startet die Stick-Erstellung für den Stick mit dieser Kennung (Anfrage, keine Antwort).</summary>
    Task<RestResponse> StartenAsync(string kennung);

    /// <summary>Der Fortgang des aktuellen Auftrags.</summary>
    Task<StickStatus> StatusAsync();

    /// <summary>Bricht den laufenden Auftrag ab.</summary>
    Task<RestResponse> AbbrechenAsync();
}
