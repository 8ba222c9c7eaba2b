using System.IO;
using System.Net.Http;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

/// <summary>
/// Der zenrono-next-Probelauf.
///
/// Wer zenrono-next testen will, bekommt eine Kopie SEINER Daten — zum Ausprobieren
/// der Oberfläche, ohne die echte Umstellung.
///
///  – kopiert erst und baut die KOPIE um — das Original bleibt unberührt;
///  – die Kopie bekommt einen Wegwerf-Sync-Schlüssel, damit sie nicht repliziert wird;
///  – zenrono-next läuft mit eigener Test-Konfiguration, die Kasse wird auf Port 3040
///    umgeschaltet und beim Beenden wieder auf die Classic-Version (Port 3030).
/// </summary>
public class TestMigrationOrchestrator : ITestMigrationOrchestrator
{
    /// <summary>Plattenplatz, der über die Größe der Quelle hinaus frei sein muss.</summary>
    private const long PlattenplatzReserveBytes = 500L * 1024 * 1024;

    /// <summary>
    /// Wo zenrono-next sein Sicherungs-Verzeichnis erwartet.
    /// </summary>
    internal const string SicherungsVerzeichnis = "/opt/prisavan/backups/migration";

    /// <summary>
    /// Obergrenze für gescheiterte Umbauversuche von zenrono-next
    /// (siehe <see cref="WarteAufUmbauAsync"/>). Danach eine verständliche
    /// Abbruchmeldung statt einer Dauerschleife.
    /// </summary>
    internal const int MaxUmbauFehlschlaege = 5;

    /// <summary>
    /// Takt der Fortschrittsmessung während des Probelaufs und Breite des Fensters,
    /// in dem die Index-Dateien der Kopie wachsen müssen, bevor die Zeitgrenze greift.
    /// </summary>
    internal static readonly TimeSpan StandardFortschrittsTakt = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan StandardFortschrittsFenster = TimeSpan.FromMinutes(15);

    /// <summary>Letzte Statusmeldung von zenrono-next während des Umbaus — Grund bei einem Abbruch.</summary>
    private string? _letzterUmbauGrund;

    private readonly ILogger<TestMigrationOrchestrator> _logger;
    private readonly ICouchDbService _couch;
    private readonly ILocalMigrationClient _lokal;
    private readonly IZenronoService _zenrono;
    private readonly ITestMigrationStateStore _store;
    private readonly IMigrationStateStore _echteMigration;
    private readonly IConfigService _config;
    private readonly IOsToolsService _os;
    /// <summary>Boot-Kennung des Hostsystems: zeigt, seit welchem Boot der Probelauf aktiv ist.</summary>
    private readonly IBootKennung _boot;
    private readonly TimeSpan _pollInterval;
    private readonly TimeSpan _pollTimeout;
    /// <summary>Freier Plattenplatz am Verzeichnis in Bytes — gemessen, nicht geraten.</summary>
    private readonly Func<string, long> _freierPlattenplatz;
    private readonly TimeProvider _zeit;
    /// <summary>
    /// Index-Fortschritt der Testkopie als eine Zahl; übergeben wird das Testkopie-Präfix.
    /// Der Wächter vergleicht die Zahl über ein gleitendes Fenster.
    /// </summary>
    private readonly Func<string, long> _umbauFortschritt;
    private readonly TimeSpan _fortschrittsFenster;
    private readonly TimeSpan _fortschrittsTakt;

    private int _running; // 0 = frei, 1 = läuft

    /// <summary>Der GERADE laufende Start (oder <c>null</c>). <see cref="Stop"/> bricht
    /// ihn durch Abbrechen dieser Quelle ab.</summary>
    private CancellationTokenSource? _laufenderStart;

    /// <summary>
    /// Marker-Dokument in der Kopie: kennzeichnet eine Testdatenbank samt Quelle und Anlagedatum.
    /// </summary>
    internal const string TestlaufMarkerDocId = "zenrono_testlauf";

    /// <summary>Hinweis, wenn der Probelauf ohne Aufräumen lief.</summary>
    internal const string AufraeumenNichtGemessenHinweis =
        "Aufräumen (Alt-Dokumente löschen) wurde im Probelauf NICHT ausgeführt und nicht gemessen.";

    /// <summary>
    /// Daten-Root von CouchDB auf der Box.
    /// </summary>
    internal const string CouchDatenVerzeichnis = "/var/lib/couchdb";

    public TestMigrationOrchestrator(
        ILogger<TestMigrationOrchestrator> logger,
        ICouchDbService couch,
        ILocalMigrationClient lokal,
        IZenronoService zenrono,
        ITestMigrationStateStore store,
        IMigrationStateStore echteMigration,
        IConfigService config,
        IOsToolsService os,
        TimeSpan? pollInterval = null,
        TimeSpan? pollTimeout = null,
        Func<string, long>? freierPlattenplatz = null,
        TimeProvider? zeit = null,
        Func<string, long>? umbauFortschritt = null,
        TimeSpan? fortschrittsFenster = null,
        TimeSpan? fortschrittsTakt = null,
        IBootKennung? boot = null)
    {
        _logger = logger;
        _couch = couch;
        _lokal = lokal;
        _zenrono = zenrono;
        _store = store;
        _echteMigration = echteMigration;
        _config = config;
        _os = os;
        _boot = boot ?? new BootKennung("/proc/sys/kernel/random/boot_id");
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(2);
        _pollTimeout = pollTimeout ?? TimeSpan.FromHours(3);
        _freierPlattenplatz = freierPlattenplatz ?? FreierPlattenplatzAuf;
        _zeit = zeit ?? TimeProvider.System;
        _umbauFortschritt = umbauFortschritt
            ?? (prefix => ViewGroesse(CouchDatenVerzeichnis, prefix));
        _fortschrittsFenster = fortschrittsFenster ?? StandardFortschrittsFenster;
        _fortschrittsTakt = fortschrittsTakt ?? StandardFortschrittsTakt;
    }

    public TestMigrationState GetState() => _store.Load();

    /// <summary>
    /// Das Präfix der Testkopie für einen Schalternamen: <c>&lt;schalter&gt;test</c>,
    /// die Datenbank heißt dann <c>&lt;schalter&gt;test_maindb</c>.
    /// </summary>
    internal static string TestPrefixFor(string onlineName) => onlineName.Trim().ToLowerInvariant() + "test";

    /// <summary>
    /// Startet den Probelauf: Vorprüfung, Kopie (oder Weiterverwendung einer vorhandenen
    /// Kopie), Isolation, zenrono-next starten, auf den Umbau warten und die Kasse umschalten.
    /// </summary>
    public IObservable<string> Start(bool frischeKopie = false, CancellationToken ct = default, bool aufraeumen = false)
        => Observable.Create<string>(async (observer, _) =>
        {
            if (!TryAcquire())
            {
                observer.OnError(new InvalidOperationException("Ein Probelauf-Vorgang läuft bereits."));
                return;
            }

            // Tracks whether the guard was already released and the observer already terminated,
            // so that Freigeben, Scheitern and the finally block together release exactly once and
            // signal OnCompleted or OnError at most once.
            var freigegeben = false;

            // „Test beenden" muss einen Start im Gang stoppen können.
            using var start = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                // Published so that Stop, which cannot take the guard while this start holds it,
                // can cancel this run through the linked source.
                _laufenderStart = start;
                var token = start.Token;

                var state = _store.Load();

                // Captured before VorpruefungAsync overwrites Step with Vorpruefung.
                // BrauchbareKopieAsync needs the step the previous run reached, not the step of
                // this run.
                var gestarteterSchritt = state.Step;

                // Cleared so that a cancellation message never quotes a status left over from an
                // earlier run.
                _letzterUmbauGrund = null;

                // An active trial run must be ended with Stop first. Returning here leaves the
                // stored state untouched, and Scheitern still releases the guard.
                if (state.Phase == TestPhase.Active)
                {
                    Scheitern(new InvalidOperationException(
                        "Es ist bereits ein Probelauf aktiv — bitte zuerst „Test beenden“."));
                    return;
                }

                var gestartet = false;
                try
                {
                    await VorpruefungAsync(state, observer, token);
                    // Set only after the pre-check has passed. Until then nothing on the box has
                    // been changed, so a failure only removes replications. After this point a
                    // failure takes the full return path through AufraeumenAsync.
                    gestartet = true;

                    // OnlineName was set by VorpruefungAsync, which throws if it is blank.
                    // Example: "Kasse1" gives the source "kasse1_maindb" and the copy
                    // "kasse1test_maindb".
                    var quellDb = state.OnlineName!.ToLowerInvariant() + "_maindb";
                    var prefix = TestPrefixFor(state.OnlineName);
                    var testDb = prefix + "_maindb";

                    // frischeKopie forces a new copy even if a reusable one exists.
                    var brauchbareKopie = frischeKopie
                        ? null
                        : await BrauchbareKopieAsync(state, gestarteterSchritt, testDb, quellDb);

                    // Eine ohne Aufräumen umgebaute Kopie taugt nicht für einen Lauf MIT Aufräumen.
                    if (brauchbareKopie is { AufraeumenUebersprungen: true } && aufraeumen)
                    {
                        observer.OnNext("Die vorhandene Testkopie wurde ohne Aufräumen umgebaut — für einen Lauf "
                            + "MIT Aufräumen wird sie nicht weiterverwendet, es wird neu kopiert.");
                        brauchbareKopie = null;
                    }

                    // A reused copy keeps the flag it was built with. A new copy skips cleanup
                    // exactly when cleanup was not requested.
                    state.AufraeumenUebersprungen = brauchbareKopie?.AufraeumenUebersprungen ?? !aufraeumen;
                    if (brauchbareKopie is { } kopie)
                    {
                        state.KopieAngelegtAm = kopie.AngelegtAm;
                        state.Step = TestStep.Kopie;
                        Persist(state);
                        observer.OnNext($"Vorhandene Testkopie {(kopie.AngelegtAm is { } zeitpunkt ? $"vom {Datumstext(zeitpunkt)}" : "(Kopierdatum unbekannt — sie kann beliebig alt sein)")} wird weiterverwendet — es wird nichts neu kopiert und nichts neu umgebaut.");
                    }
                    else
                    {
                        // Also sets TestDbName and KopieAngelegtAm, and drops any leftover copy
                        // first.
                        await KopiereAsync(state, quellDb, testDb, observer, token);
                    }

                    // The copy is isolated again even when reused, so every run writes a fresh
                    // throwaway sync key and refreshes the marker.
                    await IsoliereKopieAsync(state, testDb, quellDb, brauchbareKopie is not null, observer);
                    await HaengeDienstUmAsync(state, prefix, quellDb, aufraeumen, observer, token);
                    await WarteAufUmbauAsync(state, observer, token);

                    observer.OnNext("Schalte die Kasse auf das Testsystem um...");
                    // Switched only after the conversion reports Active. Port 3040 is the trial
                    // system and 3030 is Classic.
                    await _zenrono.SwitchKasseProxyAsync(3040);

                    state.Step = TestStep.Umgeschaltet;
                    state.Phase = TestPhase.Active;
                    // Records the boot in which the run became active, so a later reader can tell
                    // whether the box has rebooted since.
                    state.AktivSeitBoot = _boot.Aktuell();
                    state.CompletedAt = DateTime.UtcNow;
                    state.Fortschritt = null;
                    Persist(state);
                    observer.OnNext("Probelauf aktiv — die Kasse zeigt zenrono-next mit einer Kopie Ihrer Daten.");
                    if (state.AufraeumenUebersprungen)
                        observer.OnNext(AufraeumenNichtGemessenHinweis);
                    // Completes the observer and releases the guard inside the try. The finally
                    // block then sees freigegeben and does nothing.
                    Freigeben();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Probelauf fehlgeschlagen");

                    // A cancellation message on its own would not say why, so the last conversion
                    // status reported by zenrono-next is appended when there is one.
                    var grund = ex is OperationCanceledException
                        ? "Probelauf abgebrochen, bevor zenrono-next fertig war"
                            + (string.IsNullOrWhiteSpace(_letzterUmbauGrund) ? "." : $" — zuletzt: {_letzterUmbauGrund}")
                        : ex.Message;

                    if (!gestartet)
                    {
                        observer.OnNext($"Probelauf nicht gestartet: {grund}");

                        try
                        {
                            // Failures before the copy exists can still leave replicator documents
                            // naming the test prefix. Removing them is best effort and must not
                            // hide the original error.
                            await RaeumeTestReplikationenWegAsync(state, observer);
                        }
                        catch (Exception wegEx)
                        {
                            _logger.LogWarning(wegEx, "Replikationen der Testkopie nicht entfernt");
                        }

                        state.Phase = TestPhase.Failed;
                        state.Error = grund;
                        Persist(state);
                        // A cancellation is wrapped so that the subscriber receives the readable
                        // reason instead of a bare OperationCanceledException.
                        Scheitern(ex is OperationCanceledException
                            ? new InvalidOperationException(grund, ex)
                            : ex);
                        return;
                    }

                    observer.OnNext($"Probelauf abgebrochen: {grund} — räume auf...");
                    // Eine nicht prüfbare Kopie und eine Kopie nach der Zeitgrenze bleiben liegen.
                    var rueckweg = await AufraeumenAsync(state, observer,
                        kopieLoeschen: ex is not KopieNichtPruefbarException && ex is not UmbauZeitgrenzeException);
                    state.Phase = TestPhase.Failed;
                    // The stored error names both the cause and any part of the return path that
                    // failed.
                    state.Error = rueckweg is null ? grund : $"{grund} — Rückweg unvollständig: {rueckweg}";
                    Persist(state);
                    // The Classic message is shown only when the whole return path succeeded,
                    // because the proxy switch may have been the part that failed.
                    if (rueckweg is null)
                        observer.OnNext($"Die Kasse läuft wieder auf der Classic-Version. Grund des Abbruchs: {grund}");
                    Scheitern(ex is OperationCanceledException
                        ? new InvalidOperationException(grund, ex)
                        : ex);
                }
            }
            finally
            {
                // Covers every path that neither completed nor failed the observer, including
                // exceptions thrown outside the inner catch. The guard is still freed and the
                // handle for Stop is cleared.
                if (!freigegeben)
                {
                    freigegeben = true;
                    _laufenderStart = null;
                    Release();
                }
            }

            void Freigeben()
            {
                if (freigegeben) return;
                freigegeben = true;
                _laufenderStart = null;
                Release();
                observer.OnCompleted();
            }

            void Scheitern(Exception fehler)
            {
                if (freigegeben) return;
                freigegeben = true;
                _laufenderStart = null;
                Release();
                observer.OnError(fehler);
            }
        });

    /// <summary>
    /// „Test beenden": bricht einen gerade laufenden Start ab, wartet auf dessen Ende und
    /// schaltet die Kasse dann unter demselben Guard zurück auf die Classic-Version.
    /// </summary>
    public IObservable<string> Stop(CancellationToken ct = default)
        => Observable.Create<string>(async (observer, _) =>
        {
            // The guard being held means a start or another operation is running. Cancelling the
            // published start lets Stop take over once it has unwound.
            if (!TryAcquire())
            {
                // The start disposes its source when it ends, so a cancel that races with that end
                // can hit a disposed source. That case is ignored.
                try { _laufenderStart?.Cancel(); } catch (ObjectDisposedException) { }
                observer.OnNext("Ein laufender Probelauf-Vorgang wird abgebrochen...");

                // Polls for up to 30 seconds and takes the guard on success. From here on Stop
                // holds the guard and releases it in its own finally block.
                if (!await WarteAufGuardAsync(TimeSpan.FromSeconds(30), ct))
                {
                    observer.OnError(new InvalidOperationException(
                        "Ein Probelauf-Vorgang reagiert nicht — bitte die Box neu starten, "
                        + "sie kommt in der Classic-Version hoch."));
                    return;
                }
            }

            var freigegeben = false;
            try
            {
                var state = _store.Load();
                // Stop never deletes the copy, so it stays available for reuse or for Discard.
                string? fehler = await AufraeumenAsync(state, observer, kopieLoeschen: false);
                if (fehler is not null)
                {
                    state.Error = "Rückweg unvollständig: " + fehler;
                    Persist(state);
                    Scheitern(new InvalidOperationException(
                        $"Probelauf nicht vollständig beendet — {fehler}. "
                        + "Bitte erneut „Test beenden“ oder den Support kontaktieren."));
                    return;
                }

                // Ready means no test copy exists any longer. Prepared means a copy remains that
                // the next start can reuse.
                state.Phase = state.TestDbName is null ? TestPhase.Ready : TestPhase.Prepared;
                state.Error = null;
                Persist(state);
                observer.OnNext("Probelauf beendet — die Kasse läuft wieder auf der Classic-Version.");
                Freigeben();
            }
            finally
            {
                if (!freigegeben)
                {
                    freigegeben = true;
                    Release();
                }
            }

            void Freigeben()
            {
                if (freigegeben) return;
                freigegeben = true;
                Release();
                observer.OnCompleted();
            }

            void Scheitern(Exception ex)
            {
                if (freigegeben) return;
                freigegeben = true;
                Release();
                observer.OnError(ex);
            }
        });

    /// <summary>
    /// Löscht die Testkopie. Nicht, solange der Probelauf aktiv ist.
    /// </summary>
    public IObservable<string> Discard(CancellationToken ct = default)
    => Observable.Create<string>(async (observer, _) =>
    {
        if (!TryAcquire())
        {
            observer.OnError(new InvalidOperationException(
                "Ein Probelauf-Vorgang läuft gerade — bitte zuerst beenden."));
            return;
        }

        var freigegeben = false;
        try
        {
            var state = _store.Load();
            // The copy must not be dropped while the till is switched to it.
            if (state.Phase == TestPhase.Active)
            {
                Scheitern(new InvalidOperationException(
                    "Der Probelauf ist noch aktiv — bitte zuerst beenden."));
                return;
            }

            var name = state.TestDbName;
            if (name is null)
            {
                observer.OnNext("Keine Testdaten vorhanden.");
                Freigeben();
                return;
            }

            observer.OnNext($"Lösche die Testkopie {name}...");
            // Dropped first, so the state is reset only after the drop has succeeded. If the drop
            // throws, the stored state still names the copy.
            await _couch.DropLocalDatabaseAsync(name);

            // A fresh state forgets the online name, the earlier service state and the copy date,
            // not just the database name.
            _store.Save(new TestMigrationState());
            observer.OnNext("Testdaten gelöscht.");
            Freigeben();
        }
        finally
        {
            if (!freigegeben)
            {
                freigegeben = true;
                Release();
            }
        }

        void Freigeben()
        {
            if (freigegeben) return;
            freigegeben = true;
            Release();
            observer.OnCompleted();
        }

        void Scheitern(Exception ex)
        {
            if (freigegeben) return;
            freigegeben = true;
            Release();
            observer.OnError(ex);
        }
    });

    /// <summary>
    /// Vorprüfung: keine echte Migration im Gang, lizenziertes System, zenrono-next aktuell,
    /// keine Replikation kennt die Testkopie, Lizenz der Quelle lesbar.
    /// </summary>
    private async Task VorpruefungAsync(
        TestMigrationState state, IObserver<string> observer, CancellationToken ct)
    {
        // Every field of the previous run that describes progress or the earlier service state is
        // reset and saved before the first check. A check that fails therefore leaves no stale
        // values behind.
        state.Phase = TestPhase.Running;
        state.Step = TestStep.Vorpruefung;
        state.Error = null;
        state.Fortschritt = null;
        state.ZenronoNextWarAktiv = null;
        state.ZenronoNextWarEnabled = null;
        state.StartedAt = DateTime.UtcNow;
        state.CompletedAt = null;
        Persist(state);

        // Neben einer echten Migration läuft kein Probelauf.
        var echt = _echteMigration.Load();
        // A real migration counts as running when its status is Running or Rollback, or when it
        // has left step 0 but has not reached Abgeschlossen.
        if (echt.Status is MigrationPhase.Running or MigrationPhase.Rollback
            || (echt.Step > 0 && echt.Step < MigrationStep.Abgeschlossen))
        {
            throw new InvalidOperationException(
                "Es läuft bereits eine echte Migration — ein Probelauf ist erst danach möglich.");
        }

        var onlineName = _config.CurrentConfig.DatabaseName;
        if (string.IsNullOrWhiteSpace(onlineName))
            throw new InvalidOperationException("Kein lizenziertes System (keine OnlineName-Konfiguration).");
        state.OnlineName = onlineName;

        // Runs before any copy is made, so the trial always uses the updated zenrono-next.
        await AktualisiereZenronoNextAsync(observer);

        var prefix = TestPrefixFor(onlineName);

        // Keine Replikation darf die Testkopie kennen, bevor sie angelegt wird.
        observer.OnNext("Vorprüfung: prüfe, dass keine Replikation die Testkopie kennt...");
        // The test prefix must be unknown to the replicator before the copy exists. Any match
        // stops the run before anything is created.
        var schonRepliziert = await _couch.FindReplicatorDocsMentioningAsync(prefix);
        if (schonRepliziert.Count > 0)
        {
            throw new InvalidOperationException(
                $"Es existiert bereits eine Replikation, die die Testdatenbank nennt "
                + $"({string.Join(", ", schonRepliziert)}) — Probelauf abgebrochen, bitte Support kontaktieren.");
        }

        var quellDb = onlineName.ToLowerInvariant() + "_maindb";
        // Only checks that the license is readable. HaengeDienstUmAsync reads it again when it
        // writes the configuration.
        var quellLizenz = await _couch.GetLocalLicenseAsync(quellDb)
            ?? throw new InvalidOperationException("Lokale Lizenz-Datenbank nicht lesbar.");
        // The checks themselves are not cancellable. Cancellation is honoured once they are done.
        ct.ThrowIfCancellationRequested();
    }

    private async Task PruefePlattenplatzAsync(string quellDb, IObserver<string> observer)
    {
        var groesse = await _couch.GetLocalDatabaseSizeAsync(quellDb);
        // A size of zero or less means the size could not be measured, and the disk check is
        // skipped.
        if (groesse <= 0) return; // nicht ermittelbar — ohne Messwert kein Vetorecht
        // Example: a 2048 MB source needs 2048 + 500 = 2548 MB free.
        var noetig = groesse + PlattenplatzReserveBytes;

        var frei = _freierPlattenplatz(CouchDatenVerzeichnis);
        // A negative free value means the free space could not be measured, and the run is not
        // blocked on it.
        if (frei >= 0 && frei < noetig)
        {
            throw new InvalidOperationException(
                $"Zu wenig Speicherplatz für die Testkopie: benötigt {noetig / 1024 / 1024} MB, "
                + $"frei {frei / 1024 / 1024} MB.");
        }
        observer.OnNext($"Vorprüfung: Datenbestand {groesse / 1024 / 1024} MB, Platz reicht.");
    }

    /// <summary>
    /// Liefert die vorhandene Testkopie, falls sie weiterverwendet werden kann: der letzte
    /// Lauf kam bis zur Umschaltung, und das Marker-Dokument nennt dieselbe Quelle.
    /// </summary>
    private async Task<BrauchbareKopie?> BrauchbareKopieAsync(
        TestMigrationState state, TestStep letzterStep, string testDb, string quellDb)
    {
        // Reuse requires a stored copy name and a previous run that reached the switch-over. A
        // copy from a run that stopped earlier may be only partly converted.
        if (state.TestDbName is null || letzterStep < TestStep.Umgeschaltet) return null;

        Dictionary<string, object?>? marker;
        try
        {
            // Any error while reading becomes KopieNichtPruefbarException. Start maps this to
            // keeping the copy, instead of treating the copy as missing and copying over it.
            marker = await _couch.GetLocalDocumentAsync(testDb, TestlaufMarkerDocId);
        }
        catch (Exception ex)
        {
            // Nicht prüfbar ist nicht dasselbe wie nicht vorhanden.
            throw new KopieNichtPruefbarException(
                "Die vorhandene Testkopie ließ sich nicht prüfen (" + ex.Message
                + "). Sie bleibt liegen — bitte später erneut starten.", ex);
        }

        // A missing marker, or a marker naming a different source, means the copy is not reused,
        // and a new copy replaces it.
        if (marker is null) return null;
        if (Feldtext(marker, "quelle") != quellDb) return null;

        // The marker stores a bool. The comparison reads it through its text form, so True and
        // true both match.
        var ohneAufraeumen = string.Equals(
            Feldtext(marker, "aufraeumenUebersprungen"), "true", StringComparison.OrdinalIgnoreCase);

        // Ohne lesbares Anlagedatum im Marker gilt das aus dem Zustand.
        if (DateTime.TryParse(
                Feldtext(marker, "angelegtAm"), null,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var angelegt))
        {
            // RoundtripKind keeps the kind written by the "O" format. The value is then brought to
            // UTC.
            return new BrauchbareKopie(angelegt.ToUniversalTime(), ohneAufraeumen);
        }
        return new BrauchbareKopie(state.KopieAngelegtAm, ohneAufraeumen);
    }

    /// <summary>Textinhalt eines CouchDB-Dokumentfelds.</summary>
    private static string? Feldtext(Dictionary<string, object?> doc, string feld)
        => doc.TryGetValue(feld, out var wert) ? wert?.ToString() : null;

    /// <summary>Zeitstempel für Meldungen, in Ortszeit.</summary>
    internal static string Datumstext(DateTime zeitpunkt)
        => zeitpunkt.ToLocalTime().ToString("dd.MM.yyyy, HH:mm");

    /// <summary>
    /// Kopiert die Quelle NUR lokal in die Testdatenbank und meldet dabei den Fortschritt.
    /// </summary>
    private async Task KopiereAsync(
        TestMigrationState state, string quellDb, string testDb,
        IObserver<string> observer, CancellationToken ct)
    {
        await PruefePlattenplatzAsync(quellDb, observer);
        observer.OnNext($"Kopiere {quellDb} nach {testDb} (nur lokal, kein Netz)...");
        state.Step = TestStep.Kopie;
        state.TestDbName = testDb;
        state.KopieAngelegtAm = DateTime.UtcNow;
        Persist(state);

        // Eine Restkopie aus einem gescheiterten Lauf wird vorher entfernt.
        await _couch.DropLocalDatabaseAsync(testDb);

        var kopieAufgabe = _couch.CopyLocalDatabaseAsync(quellDb, testDb, ct);
        var gesamt = await _couch.GetLocalDocCountAsync(quellDb);
        var messer = new ProbelaufFortschrittsMesser(_couch, _fortschrittsTakt);

        // The first check means a copy that has already finished never starts the loop.
        while (!kopieAufgabe.IsCompleted)
        {
            // Progress is reported every 5 seconds while the copy runs. Because the delay uses ct,
            // cancelling ends the wait with an OperationCanceledException.
            if (await Task.WhenAny(kopieAufgabe, Task.Delay(TimeSpan.FromSeconds(5), ct)) == kopieAufgabe)
                break;

            var gezaehlt = await _couch.GetLocalDocCountAsync(testDb);
            // A negative count means the count could not be read. A zero total would make "of 0"
            // meaningless, so that progress line is not shown.
            if (gezaehlt >= 0 && gesamt > 0)
                observer.OnNext($"Kopiere... {gezaehlt} von {gesamt} Dokumenten.");

            var meldung = await messer.MesseAsync(state, quellDb, testDb, DateTime.UtcNow, ct);
            if (meldung is not null)
                observer.OnNext(meldung);
            // Saved on every pass, so the state store shows the progress written by the measurer.
            Persist(state);
        }
        // Awaited again so that an exception from the copy itself surfaces here.
        var ergebnis = await kopieAufgabe;

        if (!ergebnis) throw new InvalidOperationException(
            $"Testkopie {testDb} konnte nicht angelegt werden.");
        observer.OnNext($"Testkopie angelegt: {await _couch.GetLocalDocCountAsync(testDb)} Dokumente.");
    }

    /// <summary>
    /// Ist an der Box der Classic-Disco-Betrieb eingeschaltet, bekommt die Lizenz der
    /// Kopie das Modul „disco"; liefert die ergänzten Lizenzdaten oder <c>null</c>.
    /// </summary>
    private async Task<JsonNode?> DiscoModulFuerKopieAsync(string testDb, IObserver<string> observer)
    {
        try
        {
            // Reads from the copy, which has the same content as the source at this point.
            var konfig = await _couch.GetLocalDocumentAsync(testDb, "MobilDeviceConfig");
            if (!ClassicDiscoAn(konfig))
                return null;

            var lizenz = await _couch.GetLocalDocumentAsync(testDb, "systemlic");
            // Without a license document or a Data field there is nothing to extend, and the
            // license is left as it is.
            if (lizenz is null || !lizenz.TryGetValue("Data", out var daten))
                return null;

            // Data arrives as an untyped object and is turned into a JsonNode so it can be edited.
            var datenNode = JsonSerializer.SerializeToNode(daten);
            var ergaenzt = MitDiscoModul(datenNode, DateTime.UtcNow);
            if (ergaenzt is not null)
                observer.OnNext("Classic-Disco erkannt: Lizenzmodul „disco“ in der Testkopie eingetragen "
                    + "(bei der echten Umstellung traegt es der Lizenzserver nach).");
            return ergaenzt;
        }
        catch (HttpRequestException ex)
        {
            // Testkopie nicht erreichbar — der Lauf soll am Disco-Modul nicht scheitern.
            _logger.LogWarning(ex, "Classic-Disco in {TestDb} nicht pruefbar — Modul disco nicht eingetragen", testDb);
            observer.OnNext("Hinweis: Classic-Disco nicht pruefbar — die Disco-Kasse fehlt im Probelauf eventuell.");
            return null;
        }
    }

    /// <summary>
    /// Der Disco-Betrieb ist der Schalter <c>Disco.Enabled</c> in MobilDeviceConfig.
    /// Fehlt der Schalter, gilt er als aus.
    /// </summary>
    internal static bool ClassicDiscoAn(IReadOnlyDictionary<string, object?>? mobilDeviceConfig)
    {
        if (mobilDeviceConfig is null
            || !mobilDeviceConfig.TryGetValue("Disco", out var wert)
            || wert is null) return false;

        var json = JsonSerializer.SerializeToNode(wert);
        // Enabled must be a JSON boolean. A string such as "true", or a missing field, counts as
        // off.
        return json as JsonObject is { } objekt
            && objekt["Enabled"] is JsonValue enabled
            && enabled.TryGetValue<bool>(out var an)
            && an;
    }

    /// <summary>
    /// Ergänzt die Lizenzdaten um das disco-Modul (gültig ab heute bis 2100-01-01).
    /// Liefert <c>null</c>, wenn nichts zu tun ist oder die Daten nicht passen.
    /// </summary>
    internal static JsonNode? MitDiscoModul(JsonNode? data, DateTime heute)
    {
        if (data is not JsonObject objekt) return null;

        JsonArray listen;
        // A missing Config becomes a new empty list. A Config that exists but is not an array
        // returns null, so foreign data is left unchanged.
        if (objekt["Config"] is null)
        {
            listen = [];
            objekt["Config"] = listen;
        }
        else if (objekt["Config"] is not JsonArray vorhanden)
        {
            return null;
        }
        else { listen = vorhanden; }

        // A module whose LicId is "disco" in any letter case already exists, so null tells the
        // caller not to patch Data.
        if (listen.Any(m => m?["LicId"] is JsonValue wert
            && string.Equals(wert.ToString(), "disco", StringComparison.OrdinalIgnoreCase)))
        {
            return null; // bereits vorhanden — nichts zu tun
        }

        listen.Add(new JsonObject
        {
            ["Name"] = "Disco Modus",
            ["LicId"] = "disco",
            ["Count"] = 1,
            ["StartDate"] = new JsonArray(
                (JsonNode)heute.Year, heute.Month, heute.Day, 0, 0, 0),
            ["EndDate"] = new JsonArray(2100, 1, 1, 0, 0, 0),
        });
        return objekt;
    }

    /// <summary>
    /// Isoliert die Kopie: zufälliger Sync-Schlüssel, keine DB-URL, IsZenronoNext gesetzt,
    /// gegebenenfalls das Disco-Modul, und das Marker-Dokument.
    /// </summary>
    private async Task IsoliereKopieAsync(
        TestMigrationState state, string testDb, string quellDb,
        bool weiterverwendet, IObserver<string> observer)
    {
        state.Step = TestStep.KopieVorbereitet;
        Persist(state);
        // 32 random bytes give a 64-character lowercase hex key that is unique to this run, so the
        // copy cannot match a real sync partner.
        var wegwerfSchluessel = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        observer.OnNext("Setze den Sync-Schlüssel der Kopie auf einen Wegwerfwert (keine Replikation möglich)...");
        // An empty DBUrl and a random SyncLink give the copy no replication target. IsZenronoNext
        // marks the copy's license for the new software.
        var lizenzFelder = new Dictionary<string, object?>
        {
            ["SyncLink"] = wegwerfSchluessel,
            ["DBUrl"] = string.Empty,
            ["IsZenronoNext"] = true,
        };
        var nextPruefroute = await DiscoModulFuerKopieAsync(testDb, observer);
        // Data is patched only when the disco module was actually added.
        if (nextPruefroute is not null) lizenzFelder["Data"] = nextPruefroute;

        // Without the isolating license patch the run must not go on, so a failed patch aborts
        // here.
        if (!await _couch.PatchLocalDocumentAsync(testDb, "systemlic", lizenzFelder))
            throw new InvalidOperationException(
                "Lizenzdokument der Testkopie konnte nicht angepasst werden.");

        // Marker: kennzeichnet die Kopie; bei einer weiterverwendeten Kopie bleibt das
        // ursprüngliche Anlagedatum erhalten.
        var marker = new Dictionary<string, object?>
        {
            ["type"] = TestlaufMarkerDocId,
            ["quelle"] = quellDb,
            ["hinweis"] = "Kopie fuer den Probelauf (prisavan). Kein Produktivbestand.",
        };
        // For a reused copy, angelegtAm and aufraeumenUebersprungen are not sent, so this patch
        // does not write the original creation values again. Only the continuation time is added.
        if (!weiterverwendet)
        {
            marker["angelegtAm"] = (state.KopieAngelegtAm ?? DateTime.UtcNow).ToString("O");
            marker["aufraeumenUebersprungen"] = state.AufraeumenUebersprungen;
        }
        else
        {
            marker["zuletztFortgesetztAm"] = DateTime.UtcNow.ToString("O");
        }
        // The marker patch result is not checked. A missing marker only stops the copy from being
        // reused next time.
        await _couch.PatchLocalDocumentAsync(testDb, TestlaufMarkerDocId, marker);
    }

    private async Task HaengeDienstUmAsync(
        TestMigrationState state, string prefix, string quellDb, bool aufraeumen,
        IObserver<string> observer, CancellationToken ct)
    {
        // Den Vorzustand LESEN und nicht blind notieren — der Rückweg stellt ihn wieder her.
        var vorher = await _os.GetUnitStatusAsync("dikasnext");
        if (!vorher.AbfrageGeglueckt)
        {
            state.ZenronoNextWarEnabled = null;
            state.ZenronoNextWarAktiv = null;
            Persist(state);
            _logger.LogWarning("Probelauf: Zustand von dikasnext nicht abfragbar — Abbruch vor dem Umhaengen");
            throw new InvalidOperationException(
                "Der Zustand von zenrono-next ist gerade nicht abfragbar (systemd) — Probelauf abgebrochen, "
                + "bevor etwas umgestellt wurde. Bitte in einer Minute erneut versuchen.");
        }
        state.ZenronoNextWarEnabled = vorher.Enabled;
        state.ZenronoNextWarAktiv = vorher.Active;
        // Step and the earlier service state are saved before the service is touched. A crash from
        // here on still leaves enough information to restore it.
        state.Step = TestStep.DienstUmgehaengt;
        Persist(state);

        observer.OnNext("Schreibe zenrono-next-Konfiguration (Secrets)...");
        var quellLizenz = await _couch.GetLocalLicenseAsync(quellDb)
            ?? throw new InvalidOperationException("Lokale Lizenz-Datenbank nicht lesbar.");
        await _zenrono.WriteZenronoNextTestConfigAsync(quellLizenz);
        await _zenrono.WriteZenronoNextTestOverridesAsync(observer, prefix, state.KopieAngelegtAm, aufraeumen);

        // Must run before the service starts, because zenrono-next does not convert anything
        // without its backup directory.
        await BereiteSicherungsVerzeichnisVorAsync(observer);

        observer.OnNext("Starte zenrono-next im Probelauf...");
        await _os.SystemdAsync("dikasnext", SystemdAction.Enable);
        // A service that was already running is restarted so it picks up the test configuration
        // written above.
        await _os.SystemdAsync("dikasnext", vorher.Active ? SystemdAction.Restart : SystemdAction.Start);

        // The error text assumes that these arguments amount to about 2 minutes of waiting. The
        // journal is read only to add a reason to the message.
        if (!await _os.CheckUrlAsync("http://127.0.0.1:3040/healthz", 2000, 60, default))
        {
            var dienstFehler = await LetzterDienstFehlerAsync();
            throw new InvalidOperationException(
                "zenrono-next ist nach 2 Minuten nicht erreichbar (healthz)."
                + (dienstFehler is null ? "" : $" Grund laut Dienst-Protokoll: {dienstFehler}"));
        }

        // The service start itself is not cancellable. A cancel that arrives during it takes
        // effect here, after which Start runs the full return path.
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Legt das Sicherungs-Verzeichnis für zenrono-next an und übergibt es dem Dienstbenutzer —
    /// ohne Sicherung baut zenrono-next nichts um.
    /// </summary>
    private async Task BereiteSicherungsVerzeichnisVorAsync(IObserver<string> observer)
    {
        observer.OnNext("Lege das Sicherungsverzeichnis für zenrono-next an...");
        // The two steps run in order, and the first failure throws. chown gives ownership to the
        // service user, who needs to write there.
        foreach (var args in new[]
                 {
                     new[] { "mkdir", "-p", SicherungsVerzeichnis },
                     new[] { "chown", "dikasnext:dikasnext", SicherungsVerzeichnis },
                 })
        {
            var sudo = await _os.RunProgAsync("/usr/bin/sudo", args);
            // A null result counts as failure too. In that case the details show "Exit " with no
            // code.
            if (sudo is not { ExitCode: 0 })
            {
                var grund = (sudo?.Error ?? "").Trim();
                var details = string.IsNullOrWhiteSpace(grund)
                    ? $"Exit {sudo?.ExitCode}"
                    : grund;
                throw new InvalidOperationException(
                    $"Sicherungsverzeichnis {SicherungsVerzeichnis} konnte nicht angelegt "
                    + $"werden ({args[0]}: {details}). "
                    + "Ohne Sicherung baut zenrono-next nichts um.");
            }
        }
    }

    /// <summary>
    /// Stellt sicher, dass zenrono-next vor dem Probelauf aktuell ist.
    /// </summary>
    private async Task AktualisiereZenronoNextAsync(IObserver<string> observer)
        => await ZenronoNextAktuell.SicherstellenAsync(
            _os, _logger, observer.OnNext, CancellationToken.None);

    /// <summary>
    /// Diagnose: letzte Fehlerzeile aus dem Journal des zenrono-next-Dienstes.
    /// </summary>
    private async Task<string?> LetzterDienstFehlerAsync()
    {
        try
        {
            var ergebnis = await _os.RunProgAsync(
                "/usr/bin/journalctl",
                ["-u", "dikasnext", "-n", "50", "--no-pager", "-o", "cat"]);
            // Diagnosis is best effort. Any failure yields null, so the caller's message simply
            // goes without a reason.
            return ergebnis is { ExitCode: 0 } ? DienstFehlerAusJournal(ergebnis.Output) : null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Journal von dikasnext nicht lesbar");
            return null;
        }
    }

    /// <summary>
    /// Sucht im Journal die letzte Zeile mit „ANGEHALTEN", sonst die letzte Fehlerzeile
    /// (JSON-Zeilen nach Stufe Error/Fatal, Textzeilen nach Exception/[FTL]/Error:).
    /// Höchstens 400 Zeichen.
    /// </summary>
    internal static string? DienstFehlerAusJournal(string journal)
    {
        string? fehler = null;
        string? start = null;
        // Handles both structured JSON log lines and plain text lines. A JSON line that does not
        // parse is treated as text that is not an error.
        foreach (var zeile in journal.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string nachricht;
            bool istFehler;
            if (zeile.StartsWith('{'))
            {
                try
                {
                    using var dokument = JsonDocument.Parse(zeile);
                    var root = dokument.RootElement;
                    nachricht = root.TryGetProperty("@m", out var m) ? m.GetString() ?? "" : "";
                    var stufe = root.TryGetProperty("@l", out var l) ? l.GetString() : null;
                    istFehler = stufe is "Error" or "Fatal";
                }
                catch (JsonException)
                {
                    nachricht = zeile;
                    istFehler = false;
                }
            }
            else
            {
                nachricht = zeile;
                istFehler = zeile.Contains("Exception") || zeile.Contains("[FTL]") || zeile.Contains("Error:");
            }

            if (string.IsNullOrWhiteSpace(nachricht)) continue;
            // A line containing "ANGEHALTEN" takes precedence over any error line, and in both
            // groups the last match in the journal wins.
            if (nachricht.Contains("ANGEHALTEN"))
            {
                start = nachricht;
            }
            else if (istFehler)
            {
                fehler = nachricht;
            }
        }
        // Surrounding spaces and '=' characters are trimmed, then the text is cut to 400
        // characters. Example: a 500-character message keeps its first 400.
        var grund = (start ?? fehler)?.Trim(' ', '=');
        return grund?.Length > 400 ? grund[..400] : grund;
    }

    /// <summary>
    /// Wartet, bis zenrono-next die Testkopie umgebaut hat. Bricht ab nach
    /// <see cref="MaxUmbauFehlschlaege"/> gescheiterten Versuchen oder wenn die Zeitgrenze
    /// erreicht ist UND die Index-Dateien seit dem Fortschrittsfenster nicht mehr wachsen.
    /// </summary>
    private async Task WarteAufUmbauAsync(
        TestMigrationState state, IObserver<string> observer, CancellationToken ct)
    {
        observer.OnNext("zenrono-next baut die Testkopie um (lokal, ohne Cloud)...");
        state.Step = TestStep.Migriert;
        Persist(state);

        // Uses TimeProvider, so the time limit and the progress window can be driven by a fake
        // clock.
        var beginn = _zeit.GetTimestamp();
        var letzterAnstieg = beginn;
        var hoechsterFortschritt = 0L;
        var prefix = TestPrefixFor(state.OnlineName!);
        var letzteMeldung = string.Empty;
        var messer = new ProbelaufFortschrittsMesser(_couch, _fortschrittsTakt);
        var quellDb = state.OnlineName!.ToLowerInvariant() + "_maindb";
        var fehlschlaege = 0;
        var warFehlgeschlagen = false;
        _letzterUmbauGrund = null;

        while (true)
        {
            // Checked at the top of every pass. The status call and the delay also take the token.
            ct.ThrowIfCancellationRequested();
            var status = await _lokal.GetNextStatusAsync(ct);

            var fortschritt = await messer.MesseAsync(
                state, quellDb, state.TestDbName ?? prefix + "_maindb", DateTime.UtcNow, ct);
            if (fortschritt is not null)
                observer.OnNext(fortschritt);
            // Saved on every pass, even when nothing is reported, so the state store follows the
            // measurer's progress.
            Persist(state);

            // Active ends the wait before any failure counting, so a final failed status never
            // blocks success.
            if (status.Active) break;

            var meldung = status.Converting
                ? "Daten werden umgebaut..."
                : string.IsNullOrWhiteSpace(status.Reason) ? "zenrono-next startet..." : status.Reason;
            // Each distinct status is reported once, and it becomes the reason quoted if the run
            // is cancelled.
            if (meldung != letzteMeldung)
            {
                observer.OnNext(meldung);
                letzteMeldung = meldung;
                _letzterUmbauGrund = meldung;
            }

            // Ein gescheiterter Versuch zählt einmal, solange die Meldung anhält.
            var fehlgeschlagen = !status.Converting
                && (status.Reason?.Contains("fehlgeschlagen", StringComparison.OrdinalIgnoreCase) ?? false);
            if (fehlgeschlagen && !warFehlgeschlagen)
                fehlschlaege++;
            warFehlgeschlagen = fehlgeschlagen;

            // MaxUmbauFehlschlaege is 5, so the fifth distinct failure aborts with the journal
            // reason, or with the last status if the journal has none.
            if (fehlschlaege >= MaxUmbauFehlschlaege)
            {
                var dienstFehler = await LetzterDienstFehlerAsync();
                throw new InvalidOperationException(
                    $"zenrono-next konnte die Testkopie nicht umbauen ({fehlschlaege} Versuche gescheitert). "
                    + (dienstFehler is null ? meldung : "Grund laut Dienst-Protokoll: " + dienstFehler));
            }

            await Task.Delay(_pollInterval, ct);

            var jetzt = _zeit.GetTimestamp();
            // Only a new maximum counts as growth. A file size that shrinks or stays level does
            // not reset the window.
            var gemessen = MesseUmbauFortschritt(prefix);
            if (gemessen > hoechsterFortschritt)
            {
                hoechsterFortschritt = gemessen;
                letzterAnstieg = jetzt;
            }

            var dauer = _zeit.GetElapsedTime(beginn, jetzt);
            // Both conditions must hold. With the defaults the run is over 3 hours old and the
            // index files have not grown for 15 minutes. A conversion that is still growing at the
            // 3-hour mark keeps running.
            if (dauer >= _pollTimeout && _zeit.GetElapsedTime(letzterAnstieg, jetzt) >= _fortschrittsFenster)
            {
                // This exception type tells Start to leave the copy in place.
                throw new UmbauZeitgrenzeException(
                    $"Der Umbau der Testkopie ist nach {dauer.TotalMinutes:F0} Minuten nicht "
                    + $"abgeschlossen ({letzteMeldung}) und die Index-Dateien wachsen seit "
                    + $"{_zeit.GetElapsedTime(letzterAnstieg, jetzt).TotalMinutes:F0} Minuten nicht mehr. "
                    + "Die Testkopie bleibt liegen.");
            }
        }

        Persist(state);
    }

    /// <summary>
    /// Wie viel der Umbau der Testkopie bereits geschafft hat, als EINE Zahl;
    /// nicht messbar zählt als 0.
    /// </summary>
    private long MesseUmbauFortschritt(string prefix)
    {
        try
        {
            // The -1 for missing shards, and any exception, count as 0, which never beats a real
            // maximum.
            return Math.Max(0, _umbauFortschritt(prefix));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Index-Fortschritt der Testkopie nicht messbar");
            return 0;
        }
    }

    /// <summary>
    /// Summe der Indexdateien (mrview/*.view) aller Designs der Testkopie in Byte —
    /// wächst, solange zenrono-next ihren Index neu baut. -1, wenn es keine Shards gibt.
    /// </summary>
    internal static long ViewGroesse(string datadir, string prefix)
    {
        // Reads CouchDB's shard directory layout directly. Without a .shards directory the result
        // is -1.
        var shards = Path.Combine(datadir, ".shards");
        if (!Directory.Exists(shards)) return -1;

        var groesse = 0L;
        foreach (var b in Directory.EnumerateDirectories(shards))
        {
            // Matches design directories whose names start with the test prefix and an underscore.
            // Example: prefix "kasse1test" matches "kasse1test_maindb_design".
            var dbs = Directory.EnumerateDirectories(b, $"{prefix}_*_design");
            foreach (var db in dbs)
            {
                var mrview = Path.Combine(db, "mrview");
                if (!Directory.Exists(mrview)) continue;

                groesse += Directory.EnumerateFiles(mrview, "*.view")
                    .Sum(f => new FileInfo(f).Length);
            }
        }
        return groesse;
    }

    /// <summary>Freier Plattenplatz am Pfad (oder an der Wurzel); -1, wenn nicht ermittelbar.</summary>
    private static long FreierPlattenplatzAuf(string pfad)
    {
        try
        {
            // A path that does not exist falls back to the root filesystem instead of failing.
            return new DriveInfo(Directory.Exists(pfad) ? pfad : "/").AvailableFreeSpace;
        }
        catch
        {
            // -1 tells PruefePlattenplatzAsync that the value is unknown, so the check does not
            // block the run.
            return -1;
        }
    }

    /// <summary>
    /// Rückweg: Kasse auf Classic, zenrono-next-Konfiguration zurück, Dienst in den
    /// Vorzustand, Replikationen der Testkopie entfernen und auf Wunsch die Kopie löschen.
    /// Liefert <c>null</c> oder eine Beschreibung dessen, was nicht gelang.
    /// </summary>
    private async Task<string?> AufraeumenAsync(
        TestMigrationState state, IObserver<string> observer, bool kopieLoeschen)
    {
        SystemLicense? originalLizenz = null;
        string? fehler = null;
        try
        {
            // The proxy switch is tried first and on its own. Its failure is recorded, but the
            // rest of the return path still runs.
            try
            {
                observer.OnNext("Schalte die Kasse zurück auf die Classic-Version...");
                await _zenrono.SwitchKasseProxyAsync(3030);
            }
            catch (Exception kasseEx)
            {
                _logger.LogError(kasseEx, "Kasse konnte nicht auf Classic zurueckgeschaltet werden (nginx)");
                fehler = $"Kasse nicht auf Classic zurückgeschaltet ({kasseEx.Message})";
                observer.OnNext($"FEHLER: {fehler} — der übrige Rückweg läuft weiter.");
            }

            // zenrono-nexts eigene Konfiguration auf den lizenzierten Stand zurückstellen.
            var fachlich = state.OnlineName;
            try
            {
                // Without an online name or a readable license there is nothing to restore from,
                // and the configuration stays as it is with a hint.
                if (fachlich is not null)
                {
                    originalLizenz = await _couch.GetLocalLicenseAsync(fachlich.ToLowerInvariant() + "_maindb");
                }
                if (originalLizenz is not null)
                {
                    observer.OnNext("Stelle die zenrono-next-Konfiguration auf den lizenzierten Stand zurück...");
                    await _zenrono.RestoreZenronoNextOverridesAsync(observer, originalLizenz);
                }
                else
                {
                    observer.OnNext("Hinweis: Lizenz nicht lesbar — die zenrono-next-Konfiguration bitte prüfen lassen.");
                }
            }
            catch (Exception dnEx)
            {
                _logger.LogError(dnEx, "zenrono-next-Konfiguration konnte nicht zurueckgestellt werden");
                observer.OnNext($"Hinweis: zenrono-next-Konfiguration nicht zurückgestellt ({dnEx.Message}).");
            }

            // dikasnext: nur anfassen, was der Probelauf selbst umgestellt hat.
            if (state.ZenronoNextWarAktiv is null || state.ZenronoNextWarEnabled is null)
            {
                _logger.LogWarning("Probelauf-Aufraeumen: Vorzustand von dikasnext unbekannt — Dienst bleibt unveraendert");
                observer.OnNext("Hinweis: Zustand von zenrono-next vor dem Probelauf unbekannt — der Dienst wird nicht angefasst.");
            }
            else if (state.ZenronoNextWarAktiv == false)
            {
                // A service that was already running before the trial keeps running.
                await _os.SystemdAsync("dikasnext", SystemdAction.Stop);
            }
            if (state.ZenronoNextWarEnabled == false)
                await _os.SystemdAsync("dikasnext", SystemdAction.Disable);

            // Errors from here on are caught by the outer handler and appended to any earlier
            // proxy error.
            await RaeumeTestReplikationenWegAsync(state, observer);

            if (kopieLoeschen && state.TestDbName is { } name)
            {
                observer.OnNext($"Entferne die Testkopie {name}...");
                await _couch.DropLocalDatabaseAsync(name);
                // Cleared only after a successful drop, so Stop then reports Ready instead of
                // Prepared.
                state.TestDbName = null;
                state.KopieAngelegtAm = null;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Aufräumen des Probelaufs unvollständig");
            observer.OnNext($"Hinweis: Aufräumen unvollständig ({ex.Message}) — bitte Support kontaktieren.");
            var text = $"Aufräumen unvollständig ({ex.Message})";
            fehler = fehler is null ? text : $"{fehler}; {text}";
        }
        return fehler;
    }

    private async Task RaeumeTestReplikationenWegAsync(TestMigrationState state, IObserver<string> observer)
    {
        if (state.OnlineName is null) return;
        var entfernt = await _couch.RemoveReplicatorDocsMentioningAsync(TestPrefixFor(state.OnlineName));
        if (entfernt > 0)
            observer.OnNext($"Replikationen der Testkopie entfernt: {entfernt}.");
    }

    /// <summary>Nimmt den Einzel-Guard atomar — nur ein Vorgang gleichzeitig.</summary>
    private bool TryAcquire() => Interlocked.CompareExchange(ref _running, 1, 0) == 0;
    private void Release() => Interlocked.Exchange(ref _running, 0);

    /// <summary>Wartet (begrenzt) auf die Freigabe des Einzel-Guards und nimmt ihn.</summary>
    private async Task<bool> WarteAufGuardAsync(TimeSpan maximal, CancellationToken ct)
    {
        var gewartet = TimeSpan.Zero;
        var takt = TimeSpan.FromMilliseconds(200);
        // With 30 seconds and 200 ms that is up to 150 attempts, plus the one after the loop.
        // Cancelling ct throws out of the delay instead of returning false.
        while (gewartet < maximal)
        {
            if (TryAcquire()) return true;
            await Task.Delay(takt, ct);
            gewartet += takt;
        }
        // One last attempt covers a release that happened during the final delay.
        return TryAcquire();
    }

    private void Persist(TestMigrationState state)
    {
        // Every save stamps UpdatedAt, so a reader can see how fresh the stored state is.
        state.UpdatedAt = DateTime.UtcNow;
        _store.Save(state);
    }

    private sealed record BrauchbareKopie(DateTime? AngelegtAm, bool AufraeumenUebersprungen = false);

    private sealed class KopieNichtPruefbarException : InvalidOperationException
    {
        public KopieNichtPruefbarException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    private sealed class UmbauZeitgrenzeException : InvalidOperationException
    {
        public UmbauZeitgrenzeException(string message) : base(message)
        {
        }
    }
}
