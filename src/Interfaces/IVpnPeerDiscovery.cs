using PrisaVan.Models;

namespace PrisaVan.Interfaces;

/// <summary>Findet die anderen Boxen im Kunden-VPN.</summary>
public interface IVpnPeerDiscovery
{
    /// <summary>Liefert die Peers; <c>null</c>, wenn die Abfrage fehlgeschlagen ist (nicht leer!).</summary>
    Task<List<VpnPeer>?> GetPeersAsync(CancellationToken ct = default);
}
