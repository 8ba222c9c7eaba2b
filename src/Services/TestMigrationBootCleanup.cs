using System.Reactive.Linq;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

/// <summary>
/// Wird bei jedem Start von prisavan.service aufgerufen. Ist noch ein Probelauf aktiv oder zeigt
/// das Drop-in des lizenzierten dikasnext.service noch auf die Testkopie, wird der Probelauf
/// zurueckgebaut und der lizenzierte Stand wiederhergestellt.
/// </summary>
public class TestMigrationBootCleanup : Microsoft.Extensions.Hosting.IHostedService
{
    private readonly Microsoft.Extensions.Logging.ILogger<TestMigrationBootCleanup> _logger;
    private readonly ITestMigrationOrchestrator _orchestrator;
    private readonly IZenronoService _zenrono;
    private readonly IBootKennung _boot;

    public TestMigrationBootCleanup(
        Microsoft.Extensions.Logging.ILogger<TestMigrationBootCleanup> logger,
        ITestMigrationOrchestrator orchestrator,
        IZenronoService zenrono,
        IBootKennung boot)
    {
        _logger       = logger;
        _orchestrator = orchestrator;
        _zenrono        = zenrono;
        _boot         = boot;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var state = _orchestrator.GetState();
        // Starting counts as active for cleanup, but only Active can survive a restart below, so
        // an interrupted Starting phase is always rolled back.
        var aktiv = state.Phase is TestPhase.Starting or TestPhase.Active;

        // prisavan-Neustart im laufenden Probelauf: Steht beim Start dieselbe Boot-Kennung drin
        // wie beim Aktivieren, wurde prisavan im selben Systemstart neu gestartet (z. B.
        // Paket-Update) — der Probelauf bleibt dann bestehen.
        if (state.Phase == TestPhase.Active)
        {
            var bootKennung = _boot.Aktuell();
            // An empty or missing boot ID never matches, so the trial is then stopped rather than
            // kept on an unknown boot.
            if (!string.IsNullOrEmpty(bootKennung) && bootKennung == state.AktivSeitBoot)
            {
                _logger.LogInformation(
                    "Probelauf bleibt aktiv: prisavan wurde im selben Systemstart neu gestartet (z. B. Paket-Update)");
                return;
            }
        }

        // The drop-in is only queried when no trial is active; with an active trial, Stop runs
        // anyway.
        var zenronoAktiv = !aktiv;
        if (zenronoAktiv)
            zenronoAktiv = await _zenrono.IstTestDropinGesetztAsync();

        if (!aktiv && !zenronoAktiv)
            return;   // normaler Betrieb

        if (zenronoAktiv)
            _logger.LogWarning(
                "Kein Probelauf aktiv (Phase {Phase}), aber das dikasnext-Drop-in zeigt noch auf die Testkopie — stelle den lizenzierten Stand wieder her",
                state.Phase);

        _logger.LogInformation("Probelauf-Aufraeumen beim Start (Schritt {Step})", state.Step);
        try
        {
            // Awaiting ForEachAsync drains the whole Stop sequence, so every cleanup line is
            // logged and startup waits for the rollback to finish.
            await _orchestrator.Stop(cancellationToken)
                .ForEachAsync(zeile => _logger.LogInformation("Probelauf-Aufraeumen: {Zeile}", zeile), cancellationToken);
        }
        catch (Exception ex)
        {
            // The error is logged and swallowed, so a failed rollback does not abort the host's
            // start.
            _logger.LogError(ex, "Aufraeumen des Probelaufs beim Start fehlgeschlagen");
        }
    }

    /// <summary>
    /// Shutdown does no cleanup; a running trial is only handled at the next start.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
