/*
 * Pushes system info to every SignalR client as "SysInfoUpdated". It sends once at start, then
 * checks every 10 seconds and sends only when the serialized info differs from the last sent copy
 * or a network event has occurred since the previous tick. Network event handlers run outside the
 * loop and only set a volatile flag that the loop reads and clears. Failures are logged at debug
 * level, and the next tick tries again.
 */
using System.Net.NetworkInformation;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using PrisaVan.Hubs;
using PrisaVan.Interfaces;
using PrisaVan.Services.HardwareAgent;

namespace PrisaVan.Services;

public class SysInfoBroadcastService : Microsoft.Extensions.Hosting.BackgroundService
{
    private readonly ILogger<SysInfoBroadcastService> _logger;
    private readonly IHubContext<SysInfoHub> _hubContext;
    private readonly ISystemInfoService _systemInfoService;
    private readonly HardwareAgentHostedService _hardwareAgent;
    private volatile bool _networkChangeTriggered;
    /// <summary>
    /// The last sent info as JSON; only the loop touches it, so it needs no locking.
    /// </summary>
    private string _lastHash = string.Empty;

    public SysInfoBroadcastService(
        ILogger<SysInfoBroadcastService> logger,
        IHubContext<SysInfoHub> hubContext,
        ISystemInfoService systemInfoService,
        HardwareAgentHostedService hardwareAgent)
    {
        _logger = logger;
        _hubContext = hubContext;
        _systemInfoService = systemInfoService;
        _hardwareAgent = hardwareAgent;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Network changes force a push on the next tick; the timer also pushes whenever the system info has changed.
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;

        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
            await BroadcastIfChangedAsync(force: true, stoppingToken);

            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                var force = _networkChangeTriggered;
                // Clearing the flag here means one network event forces exactly one push.
                _networkChangeTriggered = false;
                await BroadcastIfChangedAsync(force, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        }
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        _networkChangeTriggered = true;
        _logger.LogDebug("Network address change detected, scheduling sysinfo push.");
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        _networkChangeTriggered = true;
        _logger.LogDebug("Network availability changed ({Available}), scheduling sysinfo push.", e.IsAvailable);
    }

    private async Task BroadcastIfChangedAsync(bool force, CancellationToken cancellationToken)
    {
        try
        {
            var info = await _systemInfoService.GetSystemInfoAsync(true);

            // These are set before serializing, so a change in the agent's connection alone counts
            // as a change.
            info.HardwareAgentConnected = _hardwareAgent.Connected;
            info.HardwareAgentCloudUrl = _hardwareAgent.CloudUrl;

            // The full JSON text is the comparison key, not a digest.
            var hash = JsonSerializer.Serialize(info);
            if (!force && hash == _lastHash) return;

            // This is updated before sending, so after a failed send the same info is only sent
            // again when forced.
            _lastHash = hash;
            await _hubContext.Clients.All.SendAsync("SysInfoUpdated", info, cancellationToken);
        }
        catch (Exception ex)
        {
            // Cancellation during the send also lands here; the loop then ends at its next wait.
            _logger.LogDebug(ex, "SysInfo SignalR broadcast failed");
        }
    }
}
