using Zenrono.Api.Contracts.V1.Devices;

namespace Zenrono.HardwareAgent.Core;

/// <summary>Sucht Drucker und Terminals im lokalen Netz.</summary>
public interface ILocalDeviceScanner
{
    /// <summary>
    /// Sucht im Netz des Auftrags (ohne Angabe: das eigene LAN) nach Geraeten, die an einem der Ports
    /// eine Verbindung annehmen.
    /// </summary>
    Task<IReadOnlyList<DiscoveredDevice>> ScanAsync(DeviceScanCommandPayload auftrag, CancellationToken ct);
}
