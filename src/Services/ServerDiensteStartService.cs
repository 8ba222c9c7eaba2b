/*
 * On Linux, once the host runs, asks systemd to start couchdb and logs a warning if that call
 * reports failure. The update follow-up then runs in either case. An exception from it is logged
 * as a warning and ends only this background task, not the host.
 */
namespace PrisaVan.Services;

using PrisaVan.Interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>Kehrt die Rolle <c>client</c> um (<see cref="ClientRuhendeDiensteService"/>): fährt <c>couchdb</c> an, sobald die Anwendung läuft.</summary>
/// <remarks>Reihenfolge: <c>couchdb</c> zuerst, dann Aktualisierungs-Nachlauf.</remarks>
public sealed class ServerDiensteStartService : BackgroundService
{
    private readonly ILogger<ServerDiensteStartService> _logger;
    private readonly IOsToolsService _osTools;

    public ServerDiensteStartService(ILogger<ServerDiensteStartService> logger, IOsToolsService osTools)
    {
        _logger = logger;
        _osTools = osTools;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_osTools.IsLinux) return;
        bool gestartet = await _osTools.SystemdAsync("couchdb", SystemdAction.Start);
        if (!gestartet)
            _logger.LogWarning("Rolle server: couchdb.service liess sich nicht starten — Lizenz und Daten brauchen sie.");
        try { await _osTools.UpdateNachlaufAsync(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Update-Nachlauf beim Start gescheitert"); }
    }
}
