using System.Collections.Concurrent;
using System.Text.Json;
using Zenrono.Api.Contracts.V1.Druck;
using Zenrono.Api.Contracts.V1.HardwareAgent;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services.HardwareAgent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services.WindowsDrucker;

/// <summary>
/// Holt je eingerichteter Kennung Druckaufträge für Windows-Drucker beim lokalen Core ab, gibt sie an
/// den Windows-Druck-Spooler weiter und meldet das Ergebnis dem Core.
///
/// <para>Ein Druck, dessen Ausgang nicht bestätigt werden kann (Frist überschritten oder Spoolerannahme
/// unbestätigt), wird als nicht gedruckt mit dem Vermerk „[unbestaetigt]“ gemeldet.</para>
/// </summary>
public sealed class AgentWindowsDrucker : BackgroundService
{
    private readonly IConfigService _config;
    private readonly IWindowsDruckSchreiber _schreiber;
    private readonly IWindowsDruckerCoreClient _core;
    private readonly ILogger<AgentWindowsDrucker> _logger;
    private readonly AgentDruckDubletten _dubletten;
    private readonly AgentWindowsDruckerTakt _takt;
    private readonly TimeProvider _zeit;
    private readonly LogDrossel _drossel;

    /// <summary>Je Kennung die laufende Abholschleife und ihr Abbruch — hält den Abgleich mit den Einstellungen.</summary>
    private readonly ConcurrentDictionary<string, (CancellationTokenSource Abbruch, Task Lauf)> _laeufe =
        new(StringComparer.Ordinal);

    public AgentWindowsDrucker(
        IConfigService config,
        IWindowsDruckSchreiber schreiber,
        IWindowsDruckerCoreClient core,
        ILoggerFactory loggerFactory,
        TimeProvider? zeit = null,
        string? dublettenDatei = null,
        AgentWindowsDruckerTakt? takt = null)
    {
        _config = config;
        _schreiber = schreiber;
        _core = core;
        _logger = loggerFactory.CreateLogger<AgentWindowsDrucker>();
        _zeit = zeit ?? TimeProvider.System;
        _takt = takt ?? AgentWindowsDruckerTakt.Standard;
        _drossel = new LogDrossel(TimeSpan.FromMinutes(10), _zeit);
        _dubletten = new AgentDruckDubletten(
            loggerFactory.CreateLogger<AgentDruckDubletten>(),
            _zeit,
            dublettenDatei
                ?? Path.Combine(AppPaths.DataDir, "agent-windows-druck-dubletten.json"));
    }

    /// <summary>Die gerade abgeholten Kennungen (für Diagnose).</summary>
    public IReadOnlyCollection<string> LaufendeKennungen
    {
        get
        {
            List<string> ergebnis = new List<string>();
            ergebnis.AddRange(_laeufe.Keys.Order(StringComparer.Ordinal));
            return ergebnis.AsReadOnly();
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Without a spooler no loop is ever started, so no Kennung is polled and nothing is
        // reported to the Core.
        if (!_schreiber.Verfuegbar)
        {
            // Kein Spooler (nicht Windows): nichts abzuholen.
            return;
        }
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                Gleiche(stoppingToken);
                await Task.Delay(_takt.Abgleich, _zeit, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // beim Beenden abgebrochen: kein Fehler
        }
        finally
        {
            await BeendeAlleAsync();
        }
    }

    /// <summary>Start/Stopp der Abholschleifen entsprechend den Einstellungen.</summary>
    private void Gleiche(CancellationToken stopp)
    {
        // Null entries and invalid Kennungen are dropped; duplicates collapse in the ordinal set,
        // so each Kennung gets at most one loop.
        HashSet<string> soll = (_config.CurrentConfig.WindowsPrinters ?? new List<WindowsPrinterEintrag>())
            .Where(e => e != null && WindowsDruckerKonfiguration.IstGueltigeKennung(e.Kennung))
            .Select(e => e.Kennung)
            .ToHashSet(StringComparer.Ordinal);

        // Schleifen, deren Kennung nicht mehr eingerichtet ist (oder deren Task endete) stoppen.
        foreach ((string kennung, (CancellationTokenSource abbruch, Task lauf)) in _laeufe.ToArray())
        {
            // A loop whose task has ended (crash or stop) is removed even if its Kennung is still
            // configured, so the second pass below starts it fresh in the same round.
            if (soll.Contains(kennung) && !lauf.IsCompleted)
            {
                continue;
            }
            if (_laeufe.TryRemove(kennung, out (CancellationTokenSource Abbruch, Task Lauf) alter))
            {
                // Cancel before Dispose: the loop must see the cancellation, and the source is
                // only freed once nothing more is signalled through it.
                alter.Abbruch.Cancel();
                alter.Abbruch.Dispose();
                if (soll.Contains(kennung))
                {
                    _logger.LogWarning(
                        "Windows-Drucker {Kennung}: Schleife war beendet — wird neu gestartet.", kennung);
                }
            }
        }

        foreach (string kennung in soll)
        {
            if (_laeufe.ContainsKey(kennung))
            {
                continue;
            }
            // OHNE await starten, sonst blockiert die erste Schleife den Abgleich.
            CancellationTokenSource abbruch = CancellationTokenSource.CreateLinkedTokenSource(stopp);
            // The loop runs on the thread pool with CancellationToken.None, so a cancelled token
            // never leaves the task unstarted; stopping goes only through the linked source.
            Task lauf = Task.Run(() => SchleifeAsync(kennung, abbruch.Token), CancellationToken.None);
            // If another entry for this Kennung got in first, this loop is cancelled and the
            // existing one keeps running, so there is never more than one loop per Kennung.
            if (!_laeufe.TryAdd(kennung, (abbruch, lauf)))
            {
                abbruch.Cancel();
                continue;
            }
            _logger.LogInformation("Windows-Drucker {Kennung}: Abholung gestartet.", kennung);
        }
    }

    private async Task BeendeAlleAsync()
    {
        (CancellationTokenSource Abbruch, Task Lauf)[] alle = _laeufe.Values.ToArray();
        // Clearing first means a later call, from StopAsync and from the finally of ExecuteAsync,
        // finds nothing and does no second Cancel or Dispose.
        _laeufe.Clear();
        foreach ((CancellationTokenSource abbruch, Task _) in alle)
        {
            abbruch.Cancel();
        }
        try
        {
            // Sources are disposed only after all loops have ended, so no running loop touches a
            // disposed token.
            await Task.WhenAll(alle.Select(a => a.Lauf));
        }
        catch (OperationCanceledException)
        {
            // Stopp — kein Fehler.
        }
        foreach ((CancellationTokenSource abbruch, Task _) in alle)
        {
            abbruch.Dispose();
        }
    }

    /// <summary>
    /// Die Abholschleife EINER Kennung: holt ab, druckt und meldet. Ist der Core nicht erreichbar, wird
    /// mit wachsender Pause erneut versucht und die Warnung gedrosselt protokolliert.
    /// </summary>
    private async Task SchleifeAsync(string kennung, CancellationToken ct)
    {
        TimeSpan backoff = _takt.BackoffStart;
        bool gestoert = false;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                long start = _zeit.GetTimestamp();
                AbholAntwort antwort = await _core.AbholenAsync(kennung, _takt.WarteSekunden, ct);

                if (antwort.Art == AbholArt.Fehler)
                {
                    // The throttle key is per Kennung, so one unreachable printer does not silence
                    // warnings for another; resetting it on recovery makes the next outage log at
                    // once.
                    if (_drossel.Darf("abholen|" + kennung, out int verschluckt))
                    {
                        _logger.LogWarning(
                            "Windows-Drucker {Kennung}: lokaler Core nicht erreichbar ({Grund}) — neuer " +
                            "Versuch in {Sekunden} s ({Verschluckt} weitere Meldungen unterdrueckt).",
                            kennung, antwort.Grund, (int)backoff.TotalSeconds, verschluckt);
                    }
                    gestoert = true;
                    await Task.Delay(backoff, _zeit, ct);
                    // The pause doubles up to BackoffMax; with a 2 s start and a 60 s cap it goes
                    // 2, 4, 8, 16, 32, 60, 60 s.
                    backoff = TimeSpan.FromTicks(
                        Math.Min(backoff.Ticks * 2, _takt.BackoffMax.Ticks));
                    continue;
                }
                if (gestoert)
                {
                    _logger.LogInformation(
                        "Windows-Drucker {Kennung}: lokaler Core wieder erreichbar.", kennung);
                    _drossel.Zuruecksetzen("abholen|" + kennung);
                    gestoert = false;
                }
                // Any answer that is not an error resets the pause, so the next outage starts
                // again at BackoffStart.
                backoff = _takt.BackoffStart;

                if (antwort.Art == AbholArt.Nichts)
                {
                    // Kommt „nichts“ trotz Wartezeit sofort zurück, kurz bremsen — sonst wird daraus
                    // eine Schleife, die den Core ununterbrochen anfragt.
                    if (_zeit.GetElapsedTime(start) < TimeSpan.FromSeconds(1) && _takt.WarteSekunden > 0)
                    {
                        await Task.Delay(_takt.BackoffStart, _zeit, ct);
                    }
                    continue;
                }

                // Print and report run inside the loop, so a Kennung never has two jobs in flight
                // at the same time.
                await VerarbeiteAsync(kennung, antwort.Auftrag!, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // beim Stopp: kein Fehler
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Windows-Drucker {Kennung}: Abholschleife abgestuerzt.", kennung);
        }
    }

    /// <summary>Druckt eine Abholung und meldet das Ergebnis dem Core.</summary>
    private async Task VerarbeiteAsync(string kennung, WindowsDruckAuftrag auftrag, CancellationToken ct)
    {
        (bool erfolg, string? fehler) = await DruckeAsync(kennung, auftrag);

        // Das Ergebnis geht gesondert an den Core. Kommt die Meldung nicht an, bis zu dreimal mit
        // wachsender Pause erneut versuchen; was auch dann nicht ankommt, wird nur protokolliert.
        int versuch = 1;
        while (versuch <= 3)
        {
            // The report is sent with CancellationToken.None so a printed job is still reported
            // during shutdown; only the retries stop once ct is cancelled.
            bool angekommen = await _core.MeldeErgebnisAsync(
                kennung, auftrag.AuftragId, erfolg, fehler, CancellationToken.None);
            if (angekommen)
            {
                return;
            }
            if (ct.IsCancellationRequested)
            {
                break;
            }
            // The pause grows linearly: BackoffStart, then twice BackoffStart, then no pause after
            // the third failed attempt.
            await Task.Delay(_takt.BackoffStart * versuch, _zeit, CancellationToken.None);
            versuch++;
        }
        _logger.LogWarning(
            "Windows-Drucker {Kennung}: Ergebnis von Auftrag {AuftragId} ({Ausgang}) konnte dem " +
            "Core nicht gemeldet werden.",
            kennung, auftrag.AuftragId, erfolg ? "gedruckt" : "fehlgeschlagen");
    }

    private async Task<(bool Erfolg, string? Fehler)> DruckeAsync(string kennung, WindowsDruckAuftrag auftrag)
    {
        // DruckId als Jobkennung; fehlt sie, dient die AuftragId.
        string dokument = string.IsNullOrEmpty(auftrag.DruckId) ? auftrag.AuftragId : auftrag.DruckId;

        // Spoolschreibungen gehen über die Duplikatabwehr: dieselbe Jobkennung wird NICHT ein
        // zweites Mal auf Papier gebracht.
        HardwareCommand befehl = new HardwareCommand
        {
            CorrelationId = auftrag.AuftragId,
            Type = "print.job.raw",
            PayloadJson = JsonSerializer.Serialize(new { printer = kennung, paper_size = 0, JobId = dokument }),
        };
        try
        {
            // The same job key is never printed twice; the token is None, so shutdown cannot cut
            // off a write the spooler has already taken.
            HardwareCommandResult ergebnis = await _dubletten.Umhuelle(
                (_, _) => SchreibeAsync(kennung, auftrag))(befehl, CancellationToken.None);
            return (ergebnis.Success, ergebnis.ErrorMessage);
        }
        catch (UngewissException ex)
        {
            // Unbestätigt: das Ergebnis geht trotzdem an den Core, als nicht gedruckt mit Vermerk.
            _logger.LogWarning("Windows-Drucker {Kennung}: Ausgang von Auftrag {AuftragId} unbekannt — {Grund}",
                kennung, auftrag.AuftragId, ex.Message);
            // Uncertain outcomes are reported as not printed with the marker, so the Core never
            // counts them as a plain failure that could be reprinted.
            return (false, "[unbestaetigt] " + ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Windows-Drucker {Kennung}: Druck von Auftrag {AuftragId} mit unerwartetem Fehler.",
                kennung, auftrag.AuftragId);
            // Any other exception is reported with the same marker, because it is not known
            // whether the spooler already received the data.
            return (false, "[unbestaetigt] unerwarteter Fehler: " + ex.Message);
        }
    }

    private async Task<HardwareCommandResult> SchreibeAsync(string kennung, WindowsDruckAuftrag auftrag)
    {
        byte[] daten;
        try
        {
            daten = Convert.FromBase64String(auftrag.Daten);
        }
        catch (FormatException)
        {
            return Ergebnis(auftrag, false, "Druckdaten sind kein gueltiges Base64.");
        }

        // The printer name is read fresh from the current configuration, so a renamed printer
        // takes effect at once and a removed Kennung fails with a message.
        List<WindowsPrinterEintrag> drucker = _config.CurrentConfig.WindowsPrinters ?? new List<WindowsPrinterEintrag>();
        WindowsPrinterEintrag? eintrag = drucker.FirstOrDefault(e => e != null && e.Kennung == kennung);
        if (eintrag == null || string.IsNullOrWhiteSpace(eintrag.Name))
        {
            return Ergebnis(auftrag, false, $"Kennung {kennung} ist keinem Windows-Drucker zugeordnet.");
        }

        // Der Spoolerzugriff läuft mit Frist: er kann hängen bleiben, während der Auftrag offensteht.
        Task<WindowsDruckErgebnis> schreiben = Task.Run(
            () => _schreiber.Schreibe(eintrag.Name, daten, "ZenroNo " + auftrag.DruckId));
        // The timed-out write task is not cancelled; it keeps running in the background and may
        // still finish the print.
        Task erledigt = await Task.WhenAny(schreiben, Task.Delay(_takt.Druckfrist, _zeit));
        // Only if the write task itself won may its result be read; otherwise the deadline fired
        // first.
        if (!ReferenceEquals(erledigt, schreiben))
        {
            // KEIN Fehler, sondern ungewiss: der Spooler kann den Auftrag noch abschließen.
            throw new UngewissException(
                $"Drucker {eintrag.Name} hat den Auftrag nach {(int)_takt.Druckfrist.TotalSeconds} s " +
                "nicht abgeschlossen — bitte am Drucker pruefen.");
        }
        WindowsDruckErgebnis ergebnis = await schreiben;
        if (ergebnis.Unbestaetigt)
        {
            // KEIN Fehler, sondern ungewiss.
            throw new UngewissException(ergebnis.Fehler ?? $"Drucker {eintrag.Name}: Ausgang unbekannt.");
        }
        if (!ergebnis.Erfolg)
        {
            _logger.LogWarning("Windows-Drucker {Kennung}: Auftrag {AuftragId} nicht gedruckt: {Grund}",
                kennung, auftrag.AuftragId, ergebnis.Fehler);
        }
        return Ergebnis(auftrag, ergebnis.Erfolg, ergebnis.Fehler);
    }

    private static HardwareCommandResult Ergebnis(WindowsDruckAuftrag auftrag, bool erfolg, string? fehler) => new()
    {
        CorrelationId = auftrag.AuftragId,
        Success = erfolg,
        ErrorMessage = erfolg ? null : fehler,
    };

    /// <summary>Der Druck ist unbestätigt: das Ergebnis geht trotzdem an den Core.</summary>
    private sealed class UngewissException : Exception
    {
        public UngewissException(string meldung) : base(meldung)
        {
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The base stop cancels ExecuteAsync first; the explicit BeendeAlleAsync then waits for
        // every loop before the host goes on.
        await base.StopAsync(cancellationToken);
        await BeendeAlleAsync();
    }
}
