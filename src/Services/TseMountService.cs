/*
 * Hosted service that on Linux, unless auto-install is configured, starts a background scan for
 * the TSE partition. The scan runs lsblk and matches a fixed UUID or label. A partition that is
 * already mounted ends the scan. An unmounted one is handed to the shared activation service,
 * which mounts it. The scan also stops once the attempts are used up or when StopAsync cancels it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrisaVan.Interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

/// <summary>
/// Scan-Fallback für den TSE-Stick beim Start: udev ist unzuverlässig. Der
/// Scan sucht mit begrenzter Zahl von Versuchen nach der TSE-Partition; ist
/// sie schon gemountet, ist nichts zu tun, sonst geht sie an die gemeinsame
/// Aktivierung.
/// </summary>
public class TseMountService : IHostedService
{
    private readonly ILogger<TseMountService> _logger;
    private readonly IOsToolsService _osTools;
    private readonly IConfigService _configService;
    private readonly ITseActivationService _aktivierung;
    /// <summary>
    /// Number of scan rounds, with _schnellAbstand between them; the public constructor uses 6
    /// rounds 5 s apart, which is about 30 s of scanning.
    /// </summary>
    private readonly int _schnelleVersuche;
    private readonly TimeSpan _schnellAbstand;

    public TseMountService(
        ILogger<TseMountService> logger,
        IOsToolsService osTools,
        IConfigService configService,
        ITseActivationService aktivierung)
        : this(logger, osTools, configService, aktivierung, 6, TimeSpan.FromSeconds(5))
    {
    }

    internal TseMountService(
        ILogger<TseMountService> logger,
        IOsToolsService osTools,
        IConfigService configService,
        ITseActivationService aktivierung,
        int schnelleVersuche,
        TimeSpan schnellAbstand)
    {
        _logger = logger;
        _osTools = osTools;
        _configService = configService;
        _aktivierung = aktivierung;
        _schnelleVersuche = schnelleVersuche;
        _schnellAbstand = schnellAbstand;
    }

    /// <summary>
    /// Owned by the service rather than taken from StartAsync, because the scan keeps running after
    /// StartAsync returns; StopAsync cancels it.
    /// </summary>
    private readonly CancellationTokenSource _stopp = new();

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (!_osTools.IsLinux || _configService.IsAutoInstall)
        {
            return Task.CompletedTask;
        }

        // The scan is not awaited, so host startup is not blocked by it; errors inside a round are
        // caught and logged per round.
        _ = Task.Run(() => ScanAndMountAsync(_stopp.Token));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _stopp.Cancel();
        return Task.CompletedTask;
    }

    private async Task ScanAndMountAsync(CancellationToken ct)
    {
        var versuch = 0;
        // The loop ends when the rounds are used up, when the token is cancelled, or by break once
        // a partition is found.
        while (versuch < _schnelleVersuche && !ct.IsCancellationRequested)
        {
            try
            {
                var device = await FindTsePartitionAsync();
                if (device is not null)
                {
                    var bereitsGemountet = await IsMountedAsync(device);
                    if (bereitsGemountet)
                    {
                        // Bereits gemountet: nichts zu tun.
                        _logger.LogInformation("TSE {Device} ist bereits gemountet", device);
                        // A mounted partition needs no activation, so the scan ends without
                        // further rounds.
                        break;
                    }

                    // Die gefundene Partition geht an die gemeinsame Aktivierung,
                    // deren Entprellung auch fuer udev gilt. Die Aktivierung
                    // mountet selbst.
                    _logger.LogInformation(
                        "TSE beim Start gefunden ({Device}) – wird gemountet und die App benachrichtigt", device);
                    // ScheduleAsync awaits this call through the debounce window and the
                    // activation, so the scan ends only after that work is done.
                    await _aktivierung.OnTsePluggedAsync(device);
                    break;
                }
            }
            catch (Exception ex)
            {
                // The counter starts at 0, so +1 gives the 1-based attempt shown in the log.
                _logger.LogDebug(ex, "TSE-Scan Fehler (Versuch {Attempt})", versuch + 1);
            }

            // The delay also runs after an error or an empty result; a cancelled delay ends the
            // scan at once. With 6 rounds, round 6 is followed by one more delay before the loop
            // exits.
            try { await Task.Delay(_schnellAbstand, ct); }
            catch (OperationCanceledException) { break; }
            versuch++;
        }
    }

    private async Task<string?> FindTsePartitionAsync()
    {
        // -r gives raw space-separated output, -n drops the header, and --paths prints full device
        // paths. Each line therefore starts with the device path.
        var result = await _osTools.RunProgAsync(
            "lsblk", ["-rno", "NAME,UUID,LABEL", "--paths"]);
        // 5AFD-8706 oder SWISSBIT-relevante Label
        foreach (var line in result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // The match is case-insensitive and can hit anywhere in the line.
            if (line.Contains("5AFD-8706", StringComparison.OrdinalIgnoreCase)
                || line.Contains("SWISSBIT", StringComparison.OrdinalIgnoreCase))
            {
                // The first token is the device path from the NAME column.
                var first = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                if (!string.IsNullOrEmpty(first)) return first;
            }
        }
        return null;
    }

    private async Task<bool> IsMountedAsync(string device)
    {
        var result = await _osTools.RunProgAsync(
            "lsblk", ["-rno", "NAME,MOUNTPOINT", "--paths", device]);
        // A line with at least two tokens carries a mount point. For example, "/dev/sda1 /mnt/tse"
        // counts as mounted, while a bare "/dev/sda1" does not.
        return result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Any(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 2);
    }
}
