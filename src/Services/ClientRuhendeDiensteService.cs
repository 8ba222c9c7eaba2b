namespace PrisaVan.Services;

using PrisaVan.Interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>
/// Rolle »client«: hält dikasnext und couchdb beim Start an (spart Speicher).
/// Rückweg ist die Rolle »server«.
/// </summary>
public sealed class ClientRuhendeDiensteService : BackgroundService
{
    /// <summary>Einheiten, die in dieser Reihenfolge angehalten werden.</summary>
    internal static readonly string[] Einheiten = ["dikasnext", "couchdb"];

    private readonly ILogger<ClientRuhendeDiensteService> _logger;
    private readonly IOsToolsService _osTools;

    public ClientRuhendeDiensteService(ILogger<ClientRuhendeDiensteService> logger, IOsToolsService osTools)
    {
        _logger = logger;
        _osTools = osTools;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_osTools.IsLinux)
        {
            // Nur auf einer Linux-Maschine gibt es diese Dienste.
            return;
        }
        foreach (string einheit in Einheiten)
        {
            // Cancellation is checked between units, so a shutdown can leave the later units
            // running.
            if (stoppingToken.IsCancellationRequested) return;
            bool gestoppt = await _osTools.SystemdAsync(einheit, SystemdAction.Stop);
            // A false result is logged as information only, because an absent or already stopped
            // unit is the normal case.
            if (gestoppt)
                _logger.LogInformation("Rolle client: {Einheit} angehalten (spart Speicher; Rueckweg = Rolle server).", einheit);
            else
                _logger.LogInformation("Rolle client: {Einheit} nicht angehalten (nicht vorhanden oder schon aus).", einheit);
        }
    }
}
