using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services.Install;

namespace PrisaVan.Services;

/// <summary>
/// Richtet nach dem Umbau Ubuntu → Arch die dikasweb-Kasse ein: zieht das Paket, spielt die
/// Konfiguration, wartet auf CouchDB, baut dessen Indizes auf und schaltet erst dann den
/// nginx-Port um — die Kasse geht frei, wenn sie wirklich antwortet.
/// Gescheitert wird mit Wiederholung: die Kasse bleibt bis zum Erfolg gesperrt, und die Marke
/// bleibt liegen, sodass auch nach einem Neustart weiter versucht wird.
/// </summary>
public sealed class UmbauDikaswebNachholen : IHostedService, IDisposable
{
    private const string Frontend = "dikasweb";

    /// <summary>
    /// Beginn einer Zeile, mit der die Paketinstallation ihren Fehlergrund meldet; der Rest der
    /// Zeile wird dem gescheiterten Schritt angehängt.
    /// </summary>
    private const string PacmanFehlerZeile = "Fehler bei ZenronoWeb Installation:";

    /// <summary>Port, auf den nginx für die dikasweb zeigt.</summary>
    private const int Port = 3030;

    // Prüfungen laufen gegen 127.0.0.1, nicht gegen localhost.

    private readonly ILogger<UmbauDikaswebNachholen> _logger;
    private readonly IOsToolsService _os;
    private readonly IConfigService _konfig;
    private readonly IZenronoService _zenrono;
    private readonly ICouchDbService _couch;

    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Anzeigen und Schreiben der Statusdatei laufen über dieses Schloss serialisiert: der
    /// Takt würde sonst einen neueren Stand mit einem älteren überschreiben.
    /// </summary>
    private readonly object _anzeigeSperre = new();

    /// <summary>Uhr — im Test steht sie still, damit der Fortschrittstakt sich nicht verrennt.</summary>
    internal static Func<DateTime> Uhr { get; set; } = () => DateTime.UtcNow;

    /// <summary>
    /// Verzeichnis, das nur auf dem Live-System existiert; dort wird nichts nachgeholt.
    /// </summary>
    internal static string LiveSystemMarke { get; set; } = "/run/archiso";

    /// <summary>Pause zwischen den Versuchen.</summary>
    internal static TimeSpan Wiederholung { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>Pausen zwischen den Versuchen, während ein fremdes pacman läuft.</summary>
    internal static TimeSpan PacmanSperreTakt { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>Pausenzahl während einer pacman-Sperre.</summary>
    internal static int PacmanSperreVersuche { get; set; } = 60;

    /// <summary>Obergrenze für den gesamten Indexschritt.</summary>
    internal static TimeSpan IndexZeitlimit { get; set; } = TimeSpan.FromHours(3);

    /// <summary>
    /// Takt, in dem die Anzeige auch ohne neue Fortschrittsmeldung aufgefrischt wird.
    /// </summary>
    internal static TimeSpan AnzeigeTakt { get; set; } = TimeSpan.FromSeconds(30);

    public UmbauDikaswebNachholen(ILogger<UmbauDikaswebNachholen> logger, IOsToolsService os, IConfigService konfig, IZenronoService zenrono, ICouchDbService couch)
    {
        _logger = logger;
        _os = os;
        _konfig = konfig;
        _zenrono = zenrono;
        _couch = couch;
    }

    /// <summary>
    /// Ein Versuch des Einrichtens. <c>true</c>: erledigt — oder nichts zu tun, weil kein Umbau
    /// anlag bzw. die Kasse anderweitig eingerichtet ist. <c>false</c>: gescheitert, der Lauf
    /// versucht es wieder.
    /// </summary>
    internal async Task<bool> EinrichtenAsync(CancellationToken abbruch)
    {
        // Nicht unter Linux, auf ISO, bei automatischer Installation und auf dem Live-System
        // ist hier nichts zu tun.
        if (!_os.IsLinux || _konfig.IsIso || _konfig.IsAutoInstall || Directory.Exists(LiveSystemMarke))
        {
            return true;
        }
        // Without the marker no migration is pending, so the method returns true and the run loop
        // stops for good.
        if (!File.Exists(UmbauDikasweb.MarkePfad))
        {
            return true;
        }
        // Die Marke bedeutet: nachzuholen. Ist die Kasse aber bereits anders eingerichtet, wird
        // nichts überschrieben, sondern nur die Marke verworfen.
        var gewaehlt = _konfig.CurrentConfig.ServerService?.Trim();
        // An empty or missing choice still counts as dikasweb; only a different named frontend
        // drops the marker without installing anything.
        if (!string.IsNullOrEmpty(gewaehlt) && gewaehlt != Frontend)
        {
            _logger.LogWarning("Umbau-Nachholen übersprungen: Kasse bereits als {Wahl} eingerichtet — Marke {Marke} verworfen", gewaehlt, UmbauDikasweb.MarkePfad);
            UmbauDikasweb.MarkeVerwerfen(z => _logger.LogInformation("{Zeile}", z), $"Kasse ist {gewaehlt}");
            return true;
        }

        // Each step sets this before it runs, so an exception caught below names the step that
        // threw.
        var schritt = "Marke lesen";
        try
        {
            var marke = UmbauDikasweb.MarkeLesen();
            _logger.LogInformation("Umbau Ubuntu → Arch: richte dikasweb ein (Datenbank {Datenbank})", marke.AltDatabase);

            // Der Gesamtbeginn liegt einmal fest; spätere Versuche zählen ab dort weiter.
            _beginn ??= Uhr();
            // Holds the text after PacmanFehlerZeile from the install output; when set, it is
            // appended to the failed step so the status shows the package manager's reason, not
            // just the step name.
            string pacmanErsteMeldung = null;

            var bereitstellung = new ZenronoWebBereitstellung(_os);
            schritt = $"Paket {Frontend} installieren (pacman -Sy {Frontend})";
            Anzeigen("laeuft", "Kassenprogramm wird installiert");
            var gezogen = await bereitstellung.PaketSicherstellenAsync(zeile =>
            {
                _logger.LogInformation("Umbau dikasweb: {Zeile}", zeile);
                if (zeile.StartsWith(PacmanFehlerZeile, StringComparison.Ordinal))
                {
                    pacmanErsteMeldung = zeile[PacmanFehlerZeile.Length..].Trim();
                }
            }, (PacmanSperreTakt, PacmanSperreVersuche), abbruch);
            if (!gezogen)
            {
                return Gescheitert(pacmanErsteMeldung is null ? schritt : $"{schritt}: {pacmanErsteMeldung}");
            }

            // Die Konfiguration wird vor dem Start der Kasse geschrieben.
            schritt = "/opt/dikasweb/config.json schreiben";
            var kasse = UmbauDikasweb.WebKonfig(marke, _konfig.CurrentConfig);
            var geschrieben = await _os.SaveWebConfigFileAsync(kasse, "/opt/dikasweb/config.json");
            if (!geschrieben)
            {
                return Gescheitert(schritt);
            }

            schritt = "CouchDB antwortet auf http://127.0.0.1:5984";
            // CouchDB must answer before the indexes can be built; if it does not, the attempt
            // fails and is retried after Wiederholung.
            if (!await _os.CheckUrlAsync("http://127.0.0.1:5984", 2000, 60, cancellationToken: abbruch))
            {
                return Gescheitert(schritt);
            }

            // dikasweb vor dem Index-Aufbau anhalten, falls sie schon läuft.
            schritt = "dikasweb vor dem Index-Aufbau anhalten";
            // A null status counts as not running, so no stop is sent.
            var frontendZustand = await _os.GetUnitStatusAsync(Frontend);
            if (frontendZustand?.Active == true)
            {
                await _os.SystemdAsync(Frontend, SystemdAction.Stop);
            }

            schritt = "CouchDB-Indizes aufbauen";
            Anzeigen("laeuft", "Datenbank wird eingerichtet");
            var indizes = await _couch.IndizesAufbauenAsync(
                fortschritt => Anzeigen("laeuft", "Datenbank wird eingerichtet", fortschritt),
                IndexZeitlimit, abbruch);
            if (!indizes.Fertig)
            {
                // The reason gets a "Zeitlimit" prefix when the three hour IndexZeitlimit ran out,
                // so a timeout can be told apart from other failures.
                return Gescheitert($"{schritt}: {(indizes.Zeitlimit ? "Zeitlimit — " : "")}{indizes.Grund}");
            }
            _logger.LogInformation("Umbau Ubuntu → Arch: Indizes gebaut — {Datenbanken} Datenbanken, {Views} Views, " +
                "{Uebersprungen} übersprungen in {Sekunden:0} s; Kasse wird freigegeben",
                indizes.Datenbanken, indizes.Views, indizes.Uebersprungen, indizes.Dauer.TotalSeconds);

            // Erst jetzt die Kasse aktivieren und starten.
            schritt = "dikasweb aktivieren und starten";
            var frontendZustand2 = await bereitstellung.StartenAsync(zeile => _logger.LogInformation("Umbau dikasweb: {Zeile}", zeile));

            // Lief die dikasweb schon, wird sie neu gestartet.
            if (frontendZustand2.WarActive)
            {
                await _os.SystemdAsync(Frontend, SystemdAction.Restart);
            }

            schritt = $"{Frontend} antwortet auf http://127.0.0.1:{Port}";
            // Only a real answer on port 3030 lets the attempt go on; the proxy is not switched
            // before this point.
            if (!await _os.CheckUrlAsync($"http://127.0.0.1:{Port}", 2000, 60, cancellationToken: abbruch))
            {
                return Gescheitert(schritt);
            }

            // Wahl festschreiben, dann nginx auf den Port umstellen.
            schritt = $"Kassen-Frontend festschreiben und nginx auf {Port}";
            // The choice is stored before nginx is switched. If the switch throws, the next
            // attempt sees dikasweb already chosen, passes the check above and runs all steps
            // again.
            _konfig.Update(c => c.ServerService = Frontend);
            await _zenrono.SwitchKasseProxyAsync(Port);

            Anzeigen("freigegeben", "Kasse freigegeben", indexSekunden: indizes.Dauer.TotalSeconds,
                uebersprungen: indizes.Uebersprungen, ergebnis: indizes);
            // The error file and the marker are removed only after release. If a deletion throws,
            // the catch below reports the attempt as failed although the register is already
            // released.
            if (File.Exists(UmbauDikasweb.FehlerPfad))
            {
                File.Delete(UmbauDikasweb.FehlerPfad);
            }
            // Deleting the marker is what ends the retries, including those after a restart.
            File.Delete(UmbauDikasweb.MarkePfad);
            _logger.LogInformation("Umbau Ubuntu → Arch: dikasweb eingerichtet, Kasse auf Port {Port} freigegeben", Port);

            // Das EC-Terminal (dikaszvt) wird danach eingerichtet; ein Fehler dort sperrt die
            // bereits freigegebene Kasse nicht.
            await DikaszvtSicherstellenAsync();

            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !abbruch.IsCancellationRequested)
        {
            // Cancellation is let through so the run loop can end on shutdown; every other
            // exception counts as a failed attempt and is retried.
            return Gescheitert(schritt, ex);
        }
    }

    /// <summary>
    /// Runs only after release; its errors are logged and never make the attempt fail.
    /// </summary>
    private async Task DikaszvtSicherstellenAsync()
    {
        try
        {
            var ok = await _zenrono.DikaszvtSicherstellenAsync(Frontend);
            if (!ok)
            {
                _logger.LogWarning("Umbau Ubuntu → Arch: dikaszvt (EC-Terminal) nicht bereit — Kasse " +
                    "ist frei, EC fehlt; Grund siehe Fehlerzeile davor");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Umbau Ubuntu → Arch: dikaszvt (EC-Terminal) nicht eingerichtet — Kasse ist frei, EC fehlt");
        }
    }

    /// <summary>
    /// Schreibt den aktuellen Stand in die Statusdatei und protokolliert den Indexfortschritt.
    /// </summary>
    private void Anzeigen(string zustand, string schritt, IndexFortschritt fortschritt = null,
        string grund = null, double? indexSekunden = null, int uebersprungen = 0, IndexAufbau ergebnis = null)
    {
        // A single time value fills both fields, so on the first display Beginn and Stand are the
        // same before _beginn is set.
        var jetzt = Uhr();
        Schreiben(new VorbereitungsStand
        {
            Zustand = zustand,
            Schritt = schritt,
            Datenbank = fortschritt?.Datenbank ?? ergebnis?.Datenbanken ?? 0,
            Datenbanken = fortschritt?.Datenbanken ?? ergebnis?.Datenbanken ?? 0,
            Views = ergebnis?.Views,
            Aktuell = fortschritt?.Aktuell,
            Beginn = _beginn ?? jetzt,
            Stand = jetzt,
            Grund = grund,
            IndexSekunden = indexSekunden,
            Uebersprungen = uebersprungen
        });
        if (fortschritt is not null)
        {
            _logger.LogInformation("Umbau Ubuntu → Arch: Indizes Datenbank {Nr} von {Gesamt} ({Db})",
                fortschritt.Datenbank, fortschritt.Datenbanken, fortschritt.Aktuell);
        }
    }

    private void Schreiben(VorbereitungsStand stand)
    {
        // This lock is also taken in Auffrischen, which then calls Schreiben; nesting is fine
        // because Monitor locks are reentrant on the same thread.
        lock (_anzeigeSperre)
        {
            _letzterStand = stand;
            UmbauVorbereitung.Schreiben(stand, w => _logger.LogWarning("Umbau Ubuntu → Arch: {Warnung}", w));
        }
    }

    /// <summary>Schreibt den letzten laufenden oder gestörten Stand mit neuer Uhrzeit erneut.</summary>
    private void Auffrischen()
    {
        lock (_anzeigeSperre)
        {
            // A released state is never written again, so the timer cannot turn "freigegeben" back
            // into an older time.
            if (_letzterStand is { Zustand: "laeuft" or "gestoert" } stand)
            {
                Schreiben(stand with { Stand = Uhr() });
            }
        }
    }

    /// <summary>Frischt die Anzeige im <see cref="AnzeigeTakt"/> auf, bis der Takt abgebrochen wird.</summary>
    private async Task AnzeigeTaktAsync(CancellationToken abbruch)
    {
        try
        {
            while (true)
            {
                await Task.Delay(AnzeigeTakt, abbruch);
                Auffrischen();
            }
        }
        catch (OperationCanceledException)
        {
            // Takt beendet.
        }
    }

    /// <summary>
    /// Meldet einen gescheiterten Versuch im Protokoll, in der Anzeige und in der Statusdatei.
    /// </summary>
    private bool Gescheitert(string schritt, Exception ex = null)
    {
        _logger.LogError(ex, "Umbau Ubuntu → Arch: dikasweb NICHT eingerichtet — Schritt „{Schritt}“ gescheitert; die Kasse bleibt gesperrt " +
            "(Hinweisseite „Vorbereitung gestört“), bis es gelingt. Nächster Versuch in {Minuten} min und bei jedem Start (Marke {Marke}).",
            schritt, Wiederholung.TotalMinutes, UmbauDikasweb.MarkePfad);
        Anzeigen("gestoert", schritt,
            grund: schritt + (ex is null ? "" : $" ({ex.Message})"));
        try
        {
            // Uses DateTime.UtcNow directly, not Uhr, so the time in this file does not follow a
            // stopped test clock.
            File.WriteAllText(UmbauDikasweb.FehlerPfad,
                $"{DateTime.UtcNow:O} {Frontend} nach dem Umbau nicht eingerichtet: {schritt}" + (ex is null ? "" : $" ({ex.Message})") + "\n");
        }
        catch (Exception entsorgen)
        {
            _logger.LogWarning(entsorgen, "Statusdatei {Pfad} nicht schreibbar", UmbauDikasweb.FehlerPfad);
        }
        return false;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Started on the thread pool so host startup does not wait for the install, which can take
        // hours.
        _lauf = Task.Run(() => LaufAsync(_stop.Token));
        return Task.CompletedTask;
    }

    private async Task LaufAsync(CancellationToken abbruch)
    {
        using var taktEnde = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
        // The timer runs for the whole loop, including the pauses between attempts, and keeps
        // refreshing a "gestoert" state.
        var takt = AnzeigeTaktAsync(taktEnde.Token);
        try
        {
            while (!abbruch.IsCancellationRequested && !await EinrichtenAsync(abbruch))
            {
                await Task.Delay(Wiederholung, abbruch);
            }
        }
        catch (OperationCanceledException)
        {
            // Beim Beenden abgebrochen; die Marke bleibt für den nächsten Start liegen.
        }
        finally
        {
            // The timer is cancelled and awaited on every exit so no refresh writes after the loop
            // has ended.
            await taktEnde.CancelAsync();
            await takt;
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // After Dispose the token source is gone, so cancelling it would throw.
        if (_entsorgt)
        {
            return;
        }
        // Den Lauf abbrechen und auf sein Ende warten, höchstens bis zum Abbruch des Stopps.
        await _stop.CancelAsync();
        if (_lauf is not null)
        {
            // Waits for the loop to end or for the host's stop token, whichever comes first; the
            // loop is not awaited past the host's shutdown limit.
            await Task.WhenAny(_lauf, Task.Delay(Timeout.Infinite, cancellationToken));
        }
    }

    public void Dispose()
    {
        _entsorgt = true;
        _stop.Dispose();
    }
    private volatile bool _entsorgt;
    private Task _lauf;

    /// <summary>
    /// Gesamtbeginn des Umbau-Laufs (UTC), über alle Versuche hinweg.
    /// </summary>
    private DateTime? _beginn;

    /// <summary>
    /// Zuletzt geschriebener Stand: der Fortschrittstakt schreibt ihn nur im laufenden oder
    /// gestörten Zustand neu.
    /// </summary>
    private VorbereitungsStand _letzterStand;
}
