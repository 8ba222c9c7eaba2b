/*
 * Restores the USB/IP device imports listed in the current configuration when the host starts, but
 * only on non-Linux systems; on Linux, start returns at once because the prisavan-usbip.service
 * unit does the attaching. Each configured connection is attached in turn, with a few retries.
 * DetachAllAsync is a separate entry point that works only on Linux: it detaches every port that
 * `usbip port` reports. StopAsync does nothing, so attached devices stay attached when the host
 * stops.
 */
using PrisaVan.Interfaces;
using PrisaVan.Models;

namespace PrisaVan.Services;

public class UsbIpService : IHostedService
{
    private readonly ILogger<UsbIpService> _logger;
    private readonly IOsToolsService _osToolsService;
    private readonly IConfigService _configService;

    public UsbIpService(ILogger<UsbIpService> logger, IOsToolsService osToolsService, IConfigService configService)
    {
        _logger = logger;
        _osToolsService = osToolsService;
        _configService = configService;
    }

    /// <summary>
    /// The host awaits this method, so startup waits for the 3 s pause and all retries. With 3
    /// attempts and 5 s pauses, a connection that keeps failing adds about 10 s plus the time the
    /// commands take.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (_osToolsService.IsLinux)
        {
            // Unter Linux übernimmt prisavan-usbip.service die Anbindung.
            _logger.LogInformation("USB/IP: Anbindung liegt unter Linux bei prisavan-usbip.service — hier nichts zu tun");
            return;
        }

        var connections = _configService.CurrentConfig.UsbIpConnections;
        // An empty list ends startup without the network pause.
        if (connections.Count == 0)
        {
            return;
        }

        _logger.LogInformation("Stelle {Count} USB/IP-Verbindung(en) wieder her...", connections.Count);

        // Kurz warten, bis Netzwerk verfügbar ist
        await Task.Delay(3000, cancellationToken);

        // Linux: VHCI Kernel-Modul laden (falls noch nicht geladen)
        if (_osToolsService.IsLinux)
        {
            var modprobeResult = await _osToolsService.RunProgAsync("sudo", new[] { "modprobe", "vhci-hcd" });
            if (modprobeResult.ExitCode != 0)
            {
                _logger.LogWarning("vhci-hcd Modul konnte nicht geladen werden: {Meldung} (modprobe: {Error})",
                    UsbIpTreiberMeldung.Erklaere(modprobeResult.Error), modprobeResult.Error?.Trim());
            }
        }

        foreach (var conn in connections)
        {
            // Connections are handled one after another. A failure on one is only logged and does
            // not stop the next.
            await AttachWithRetryAsync(conn, maxRetries: 3, delaySeconds: 5, cancellationToken);
        }
    }

    /// <summary>
    /// Imports are left in place on shutdown.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>Trennt alle aktiven USB/IP-Imports.</summary>
    public async Task DetachAllAsync()
    {
        if (!_osToolsService.IsLinux)
        {
            return;
        }

        // In the fallback below, only the number of configured connections is used, not their
        // contents.
        var connections = _configService.CurrentConfig.UsbIpConnections;
        if (connections.Count == 0)
        {
            return;
        }

        _logger.LogInformation("Trenne {Count} USB/IP-Verbindung(en)...", connections.Count);
        // Each output line matching "Port <n>:" gives the port number to detach. If a detach
        // fails, the failure is logged and the remaining ports are still tried.
        var portList = await _osToolsService.RunProgAsync("sudo", new[] { "usbip", "port" });
        if (portList.ExitCode == 0 && !string.IsNullOrEmpty(portList.Output))
        {
            foreach (var line in portList.Output.Split('\n'))
            {
                var m = System.Text.RegularExpressions.Regex.Match(line, @"Port\s+(\d+):");
                if (m.Success)
                {
                    var port = m.Groups[1].Value;
                    _logger.LogInformation("USB/IP detach Port {Port}", port);
                    var detachResult = await _osToolsService.RunProgAsync("sudo", new[] { "usbip", "detach", "-p", port });
                    if (detachResult.ExitCode != 0)
                    {
                        _logger.LogWarning("USB/IP detach Port {Port} fehlgeschlagen: {Error}", port, detachResult.Error?.Trim());
                    }
                }
            }
        }
        else
        {
            // If listing fails or prints nothing, the ports are assumed to be two-digit indices,
            // one per connection. Three connections give 00, 01 and 02. The results of these
            // detaches are not checked.
            for (int i = 0; i < connections.Count; i++)
            {
                var port = i.ToString("D2");
                _logger.LogInformation("USB/IP detach Port {Port} (Fallback)", port);
                await _osToolsService.RunProgAsync("sudo", new[] { "usbip", "detach", "-p", port });
            }
        }
    }

    /// <summary>
    /// Stops at the first exit code 0. If cancellation is requested before an attempt, the loop
    /// ends quietly. If cancellation comes during a pause inside the try, the exception is caught
    /// and logged, and the next pause then throws at once and leaves the method.
    /// </summary>
    private async Task AttachWithRetryAsync(UsbIpConnection conn, int maxRetries, int delaySeconds, CancellationToken cancellationToken)
    {
        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                _logger.LogInformation("USB/IP attach: {BusId} von {Server} ({Description}) - Versuch {Attempt}/{Max}",
                    conn.BusId, conn.Server, conn.Description, attempt, maxRetries);

                ProcessResult result;
                if (_osToolsService.IsLinux)
                {
                    result = await _osToolsService.RunProgAsync("sudo", new[] { "usbip", "attach", "-r", conn.Server, "-b", conn.BusId });
                }
                else
                {
                    result = await _osToolsService.RunProgAsync("usbip.exe", new[] { "attach", "-r", conn.Server, "-b", conn.BusId });
                }

                if (result.ExitCode == 0)
                {
                    _logger.LogInformation("USB/IP: {BusId} von {Server} verbunden", conn.BusId, conn.Server);
                    break;
                }

                // Empty stderr is logged as "unbekannter Fehler".
                var error = !string.IsNullOrEmpty(result.Error) ? result.Error.Trim() : "unbekannter Fehler";
                _logger.LogWarning("USB/IP: {BusId} von {Server} fehlgeschlagen: {Error}", conn.BusId, conn.Server, error);

                // No pause follows the last failed attempt.
                if (attempt < maxRetries)
                {
                    _logger.LogInformation("USB/IP: Warte {Delay}s vor erneutem Versuch...", delaySeconds);
                    await Task.Delay(delaySeconds * 1000, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "USB/IP: Fehler beim Wiederherstellen von {BusId} von {Server}", conn.BusId, conn.Server);
                // An exception on the last attempt ends the loop without a pause. Earlier
                // exceptions wait the same delay before the next attempt.
                if (attempt >= maxRetries)
                {
                    break;
                }
                await Task.Delay(delaySeconds * 1000, cancellationToken);
            }
        }
    }
}
