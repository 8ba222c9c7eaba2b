using Zenrono.Api.Contracts.V1.Druck;
using Zenrono.Api.Contracts.V1.HardwareAgent;

namespace PrisaVan.Services.WindowsDrucker;

/// <summary>
/// Abholung von Druckaufträgen für Windows-Drucker beim lokalen Core und Meldung ihres Ergebnisses.
/// </summary>
public interface IWindowsDruckerCoreClient
{
    /// <summary>
    /// Holt die Druckaufträge für den Windows-Drucker <paramref name="kennung"/> ab. Wartet bis zu
    /// <paramref name="waitSeconds"/> Sekunden serverseitig.
    /// </summary>
    Task<AbholAntwort> AbholenAsync(string kennung, int waitSeconds, CancellationToken ct);

    /// <summary>
    /// Meldet dem lokalen Core den Ausgang des gedruckten Auftrags. <c>false</c> heißt: die Meldung kam
    /// nicht an.
    /// </summary>
    Task<bool> MeldeErgebnisAsync(
        string kennung, string auftragId, bool erfolg, string? fehler, CancellationToken ct);
}

/// <summary>Was eine Abholung zurückgibt.</summary>
public sealed record AbholAntwort(
    AbholArt Art,
    WindowsDruckAuftrag? Auftrag = null,
    string? Grund = null);

/// <summary>Ein Druckauftrag aus der Abholung.</summary>
public sealed record WindowsDruckAuftrag(string AuftragId, string DruckId, string Daten);
