/*
 * Watches the customer VPN systemd unit on Linux: it checks once at start and then every minute. A
 * check counts as healthy only when the unit is active and an HTTP GET to the gateway's peers
 * endpoint returns a success status. Each result goes to CustomerVpnWatchdog, and the unit is
 * restarted when that reports three failures in a row. An unreadable status or a disabled unit
 * resets the count instead. _neustartSchlugFehl logs a failed restart as Error the first time and
 * as Warning on repeats, until a healthy check clears it.
 */
using PrisaVan.Interfaces;
using PrisaVan.Models;

namespace PrisaVan.Services;

/// <summary>
/// Ueberwacht den Kunden-VPN-Client (<c>openvpn-client@customer</c>) und
/// startet ihn neu, wenn wiederholte Gesundheitspruefungen scheitern.
/// </summary>
public sealed class CustomerVpnMonitorService : BackgroundService
{
    internal const string CustomerVpnUnit = "openvpn-client@customer";
    private const string VpnHealthPath = "/api/clients/peers";

    private readonly ILogger<CustomerVpnMonitorService> _logger;
    private readonly IOsToolsService _osTools;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// The failure counter lives in this instance and persists between ticks of the loop.
    /// </summary>
    private readonly CustomerVpnWatchdog _watchdog = new();
    private readonly Func<string> _vpnGatewayAddress;
    private bool _neustartSchlugFehl;

    public CustomerVpnMonitorService(
        ILogger<CustomerVpnMonitorService> logger,
        IOsToolsService osTools,
        HttpClient httpClient,
        Func<string>? vpnGatewayAddress = null)
    {
        _logger = logger;
        _osTools = osTools;
        _httpClient = httpClient;
        // The address delegate is called on every probe, so a changed gateway address is picked up
        // at the next check. Without an argument, VpnGatewayAddress.Resolve is used.
        _vpnGatewayAddress = vpnGatewayAddress ?? VpnGatewayAddress.Resolve;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // On other platforms ExecuteAsync returns at once and no checks ever run.
        if (!_osTools.IsLinux) return;
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        try
        {
            // The first check runs right away instead of waiting one minute for the first timer
            // tick.
            await CheckAsync(stoppingToken);
            while (await timer.WaitForNextTickAsync(stoppingToken))
                await CheckAsync(stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    internal async Task CheckAsync(CancellationToken cancellationToken)
    {
        SystemDUnit status = await _osTools.GetUnitStatusAsync(CustomerVpnUnit);
        if (!status.AbfrageGeglueckt)
        {
            _watchdog.Reset();
            _logger.LogWarning("Kunden-VPN-Status konnte nicht gelesen werden; kein Neustart ohne sichere Grundlage.");
            return;
        }
        if (!status.Enabled)
        {
            _watchdog.Reset();
            return;
        }

        // && short-circuits, so an inactive unit counts as unhealthy without any HTTP request.
        bool healthy = status.Active && await CanReachVpnAsync(cancellationToken);
        if (healthy)
            _neustartSchlugFehl = false;
        if (!healthy)
            _logger.LogWarning("Kunden-VPN-Gesundheitspruefung fehlgeschlagen (Dienst aktiv: {Active}).", status.Active);
        // For example, fail, fail returns false twice, and the third fail returns true and resets
        // the counter to zero. A further restart then needs three new failures.
        if (!_watchdog.RegisterProbe(healthy)) return;

        _logger.LogWarning("Kunden-VPN ist dreimal nacheinander nicht erreichbar; starte {Unit} neu.", CustomerVpnUnit);
        bool neustart = await _osTools.SystemdAsync(CustomerVpnUnit, SystemdAction.Restart);
        if (!neustart)
        {
            LogLevel level = _neustartSchlugFehl ? LogLevel.Warning : LogLevel.Error;
            _neustartSchlugFehl = true;
            _logger.Log(level, "Neustart des Kunden-VPNs {Unit} fehlgeschlagen.", CustomerVpnUnit);
        }
    }

    private async Task<bool> CanReachVpnAsync(CancellationToken cancellationToken)
    {
        try
        {
            Uri uri = new($"http://{_vpnGatewayAddress()}{VpnHealthPath}");
            using HttpResponseMessage response = await _httpClient.GetAsync(uri, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogDebug(ex, "VPN-Endpunkt ist nicht erreichbar.");
            return false;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogDebug("VPN-Gesundheitspruefung hat das Zeitlimit ueberschritten.");
            return false;
        }
    }
}
