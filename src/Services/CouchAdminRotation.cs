using PrisaVan.Interfaces;
using PrisaVan.Models;

namespace PrisaVan.Services;

/// <summary>
/// Die Zugangsdaten des CouchDB-Admins.
/// </summary>
public static class CouchAdminCredentials
{
    /// <summary>
    /// Der Benutzername des CouchDB-Admins.
    /// </summary>
    public const string User = "admin";

    /// <summary>
    /// Das alte Standard-Passwort, das gilt, solange in der Config keines hinterlegt ist.
    /// </summary>
    public const string LegacyPassword = User;

    /// <summary>
    /// Liefert das CouchDB-Admin-Passwort aus der Config oder, falls keines gesetzt ist,
    /// das alte Standard-Passwort.
    /// </summary>
    public static string PasswordFor(AppConfig? config)
    {
        // An empty string counts as unset and falls back to the legacy password.
        if (!string.IsNullOrEmpty(config?.CouchAdminPassword))
        {
            return config.CouchAdminPassword;
        }

        return LegacyPassword;
    }
}

/// <summary>
/// Prueft beim Start unter Linux, ob CouchDB erreichbar ist, stellt die Systemdatenbanken sicher
/// und fuehrt die Rotation des CouchDB-Admin-Passworts durch. Ist danach noch ein vorbereitetes
/// Passwort offen, wird die Uebernahme in festen Abstaenden erneut versucht.
/// </summary>
public class CouchAdminRotationHostedService : IHostedService
{
    internal const string CouchDbProbeUrl = "http://127.0.0.1:5984";
    internal const int ProbeIntervalMs = 2_000;
    /// <summary>
    /// Waits at most 60 × 2000 ms, about two minutes, for CouchDB after boot.
    /// </summary>
    internal const int ProbeMaxRetries = 60;

    private readonly ILogger<CouchAdminRotationHostedService> _logger;
    private readonly IOsToolsService _osTools;
    private readonly IConfigService _configService;
    private readonly ICouchAdminRotationService _rotationService;
    private readonly ICouchDbService _couchDb;

    private CancellationTokenSource? _abbruch;
    private Task? _lauf;

    /// <summary>
    /// Abstand zwischen den erneuten Uebernahme-Versuchen.
    /// </summary>
    internal TimeSpan NachfassIntervall { get; set; } = TimeSpan.FromSeconds(60);

    public CouchAdminRotationHostedService(
        ILogger<CouchAdminRotationHostedService> logger,
        IOsToolsService osTools,
        IConfigService configService,
        ICouchAdminRotationService rotationService,
        ICouchDbService couchDb)
    {
        _logger = logger;
        _osTools = osTools;
        _configService = configService;
        _rotationService = rotationService;
        _couchDb = couchDb;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Nur unter Linux.
        if (!_osTools.IsLinux)
        {
            return Task.CompletedTask;
        }

        // Eigener CancellationToken, unabhaengig vom Token des Hosts.
        _abbruch = new CancellationTokenSource();
        _lauf = Task.Run(() => RunOnceAsync(_abbruch.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_abbruch == null || _lauf == null)
        {
            return;
        }

        await _abbruch.CancelAsync();
        try
        {
            // The host token bounds only how long stopping waits; the run itself was already
            // cancelled.
            await _lauf.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _abbruch.Dispose();
            _abbruch = null;
            _lauf = null;
        }
    }

    /// <summary>
    /// Fuehrt den Boot-Check aus und fasst danach nach, solange ein vorbereitetes Passwort offen ist.
    /// </summary>
    internal async Task RunOnceAsync(CancellationToken ct)
    {
        try
        {
            var bootfertig = await BootCheckAsync(ct);
            if (!bootfertig)
            {
                return;
            }

            await NachfassenAsync(ct);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("CouchAdminRotation: Boot-Check beim Herunterfahren abgebrochen");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CouchAdminRotation: Boot-Check fehlgeschlagen");
        }
    }

    /// <summary>
    /// Wartet auf CouchDB, stellt die Systemdatenbanken sicher, bereitet die Rotation vor und
    /// versucht die Uebernahme.
    ///
    /// Rueckgabe: <c>false</c>, wenn CouchDB nicht erreichbar war und nichts geschehen ist.
    /// </summary>
    internal async Task<bool> BootCheckAsync(CancellationToken ct)
    {
        var erreichbar = await _osTools.CheckUrlAsync(CouchDbProbeUrl, ProbeIntervalMs, ProbeMaxRetries, ct);
        if (!erreichbar)
        {
            _logger.LogWarning(
                "CouchAdminRotation: CouchDB nach {Retries}x{IntervalMs}ms nicht erreichbar — Rotation verschoben auf den naechsten Boot",
                ProbeMaxRetries, ProbeIntervalMs);
            return false;
        }
        ct.ThrowIfCancellationRequested();

        try
        {
            // A failure here is logged but does not stop the password rotation; only cancellation
            // is passed on.
            var angelegt = await _couchDb.EnsureSystemDatabasesAsync(ct);
            if (angelegt != null && angelegt.Count > 0)
            {
                _logger.LogInformation(
                    "CouchDB-Systemdatenbanken angelegt: {Dbs}",
                    string.Join(", ", angelegt));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CouchDB-Systemdatenbanken konnten nicht sichergestellt werden");
        }

        ct.ThrowIfCancellationRequested();
        // Preparation must precede promotion; both run only after CouchDB answered.
        await _rotationService.PrepareAsync();

        ct.ThrowIfCancellationRequested();
        var outcome = await _rotationService.PromoteAsync();

        _logger.LogInformation("CouchAdminRotation: Boot-Check abgeschlossen, Ergebnis {Outcome}", outcome);

        return true;
    }

    /// <summary>
    /// Ruft <see cref="ICouchAdminRotationService.PromoteAsync"/> alle
    /// <see cref="NachfassIntervall"/> erneut auf, solange ein vorbereitetes Passwort offen ist.
    /// </summary>
    private async Task NachfassenAsync(CancellationToken ct)
    {
        if (!PendingOffen())
        {
            return;
        }

        _logger.LogInformation(
            "CouchAdminRotation: ein vorbereitetes Passwort ist noch offen — Uebernahme wird alle {Sekunden}s erneut versucht, bis CouchDB es kennt",
            NachfassIntervall.TotalSeconds);

        using var timer = new PeriodicTimer(NachfassIntervall);
        // Checks the pending password before each wait, so the loop ends once the config no longer
        // holds one; cancellation ends the wait with OperationCanceledException, which
        // RunOnceAsync logs.
        while (PendingOffen() && await timer.WaitForNextTickAsync(ct))
        {
            ct.ThrowIfCancellationRequested();
            var outcome = await _rotationService.PromoteAsync();
            _logger.LogDebug("CouchAdminRotation: Nachfassen, Ergebnis {Outcome}", outcome);
        }
    }

    private bool PendingOffen()
        => !string.IsNullOrEmpty(_configService.CurrentConfig.PendingCouchAdminPassword);
}
