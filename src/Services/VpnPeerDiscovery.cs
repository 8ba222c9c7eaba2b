using System.Net.Http.Json;
using System.Text.Json;
using PrisaVan.Interfaces;
using PrisaVan.Models;

namespace PrisaVan.Services;

/// <summary>
/// Fragt das Gateway des Kunden-VPNs nach den anderen Boxen im VPN (GET /api/clients/peers,
/// derselbe Endpunkt, den <see cref="CustomerVpnMonitorService"/> als Gesundheitspruefung nutzt).
/// Das Gateway ergibt sich aus der tun-Schnittstelle (<see cref="VpnGatewayAddress"/>);
/// PRISAVAN_VPN_GATEWAY lenkt es um, etwa auf diesen Rechner.
/// </summary>
public sealed class VpnPeerDiscovery : IVpnPeerDiscovery
{
    private const string PeersPfad = "/api/clients/peers";
    private static readonly JsonSerializerOptions Optionen = new() { PropertyNameCaseInsensitive = true };

    private readonly ILogger<VpnPeerDiscovery> _logger;
    private readonly HttpClient _http;
    private readonly Func<string> _gateway;

    public VpnPeerDiscovery(ILogger<VpnPeerDiscovery> logger, HttpClient? http = null, Func<string>? gateway = null)
    {
        _logger = logger;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // Wie beim VPN-Waechter wird die Adresse bei jeder Abfrage neu bestimmt.
        _gateway = gateway ?? (() =>
        {
            var umgelenkt = Environment.GetEnvironmentVariable("PRISAVAN_VPN_GATEWAY");
            return string.IsNullOrWhiteSpace(umgelenkt) ? VpnGatewayAddress.Resolve() : umgelenkt.Trim();
        });
    }

    public async Task<List<VpnPeer>?> GetPeersAsync(CancellationToken ct = default)
    {
        var url = $"http://{_gateway()}{PeersPfad}";
        try
        {
            var peers = await _http.GetFromJsonAsync<List<VpnPeer?>>(url, Optionen, ct);
            // Eine Antwort ohne Liste gilt als fehlgeschlagen, nicht als "keine Peers".
            return peers?.OfType<VpnPeer>().ToList();
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or NotSupportedException
                                   || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            _logger.LogDebug(ex, "VPN-Peers von {Url} nicht abrufbar", url);
            return null;
        }
    }
}
