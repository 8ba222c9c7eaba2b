/*
 * Drives a tenant's move from the Classic register setup to the next system as a resumable
 * sequence of steps, and reports each step to the caller as German progress text on an
 * IObservable<string>. Start runs only the preflight and leaves the state at AwaitingConfirmation.
 * Resume then runs freeze, license switch, cloud migration, local clean slate and local
 * reconfiguration in that order, skipping every step whose marker the stored MigrationState has
 * already passed. All steps share one state object and save it through IMigrationStateStore after
 * each step and during long waits, so an interrupted run can continue where it stopped. A
 * single-flight flag keeps Start and Resume from running at the same time, and every
 * license-server call goes through one shared throttling back-off helper.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using System.Reactive.Linq;

namespace PrisaVan.Services;

/// <summary>
/// The run guard lives on the instance, so it only prevents overlapping runs started on this same
/// object.
/// </summary>
public class MigrationOrchestrator : IMigrationOrchestrator
{
    /// <summary>
    /// Start emits this text and then completes without error when IsInterruptedMidFlight
    /// classifies the stored state as interrupted. The text sends the user to Resume.
    /// </summary>
    private const string InterruptedMidFlightMessage =
        "Eine unterbrochene Migration wurde gefunden — bitte über \"Migration fortsetzen\" fortsetzen.";

    /// <summary>
    /// TryRevertToWebAsync adds this to the failure text when step 5 had already switched the
    /// license and the way back could not be completed. It tells the user the register stays frozen
    /// and that resuming repeats the switch.
    /// </summary>
    private const string KeinRueckwegHinweis =
        "Kein Rückweg zu Classic möglich: die Lizenz war bereits auf zenrono-next umgestellt und die Cloud-Datenbank gastrocurrent entfernt. " +
        "Die Kasse bleibt eingefroren. Bitte \"Migration fortsetzen\" wählen (wiederholt die Umstellung) oder den Support kontaktieren.";

    /// <summary>Versuche der readyz-Prüfung nach dem Start von zenrono-next.</summary>
    internal const int BereitVersuche = 150;

    /// <summary>
    /// Wartezeiten, wenn der Lizenzserver drosselt (429 bzw. PROXY_RATE_EXHAUSTED). Meldet der Server keine eigene
    /// Wartezeit, wird diese Folge verwendet; jede Pause ist durch DrosselMaxPause gedeckelt.
    /// </summary>
    internal static readonly TimeSpan[] DrosselBackoff =
    [
        TimeSpan.FromSeconds(20),
        TimeSpan.FromSeconds(40),
        TimeSpan.FromSeconds(80),
        TimeSpan.FromSeconds(120),
    ];
    /// <summary>
    /// This cap applies to every throttling pause, after choosing between the server's RetryAfter
    /// and DrosselBackoff. A server asking for 300 s therefore still gets a 120 s wait.
    /// </summary>
    private static readonly TimeSpan DrosselMaxPause = TimeSpan.FromSeconds(120);

    /// <summary>
    /// zenrono-next migriert beim ersten Hochfahren seine Datenmodelle (bei grossen Datenbanken mehrere Stunden).
    /// Solange gilt eine Ablehnung des PKI-Imports als „noch nicht aktiv" und wird nach diesen Wartezeiten wiederholt.
    /// </summary>
    internal static readonly TimeSpan[] PkiImportWiederholungen =
    [
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60),
        TimeSpan.FromSeconds(60),
        TimeSpan.FromSeconds(60),
    ];

    // nach den kurzen Wiederholungen im dauerhaften 60-s-Takt weiter.
    internal static readonly TimeSpan PkiImportDauerpause = TimeSpan.FromSeconds(60);

    /// <summary>Höchste Gesamtwartezeit des PKI-Imports, bevor der Fehler durchgereicht wird.</summary>
    internal static readonly TimeSpan PkiImportMaxWartezeit = TimeSpan.FromHours(6);

    /// <summary>Wartezeiten vor einer Wiederholung von Schritt 6 (Auslösen und Warten).</summary>
    internal static readonly TimeSpan[] CloudMigrateWiederholungen =
    [
        TimeSpan.FromSeconds(60),
        TimeSpan.FromSeconds(120),
        TimeSpan.FromSeconds(180),
        TimeSpan.FromSeconds(300),
    ];


    private readonly ILogger<MigrationOrchestrator> _logger;
    private readonly IConfigService _configService;
    private readonly ICouchDbService _couchDbService;
    private readonly IZenronoService _zenronoService;
    private readonly IOsToolsService _osTools;
    private readonly ILicMigrationClient _licClient;
    private readonly ICloudMigrationClient _cloudClient;
    /// <summary>
    /// Persist writes through this store, and Start, Resume and GetState read the last saved state
    /// from it.
    /// </summary>
    private readonly IMigrationStateStore _stateStore;
    /// <summary>
    /// These are the poll interval and the overall limit of the up-sync wait in RunFreezeAsync. The
    /// limit is compared with the summed poll intervals, not with wall-clock time.
    /// </summary>
    private readonly TimeSpan _freezePollInterval;
    private readonly TimeSpan _freezeMaxWait;
    /// <summary>
    /// These are the poll interval and the overall limit of the status loop in step 6, counted the
    /// same way as the freeze wait.
    /// </summary>
    private readonly TimeSpan _cloudMigratePollInterval;
    private readonly TimeSpan _cloudMigratePollTimeout;
    /// <summary>
    /// This is optional. When it is null, freeze skips the Classic CA preparation, and step 8
    /// imports the CA only if PkiImport is set.
    /// </summary>
    private readonly LocalPkiService? _localPki;
    private int _running; // single-flight guard (0 = frei, 1 = läuft)

    /// <summary>Warteprimitive — im Test ersetzt, damit Minuten-Backoffs und Migrationspausen sofort vergehen.</summary>
    internal Func<TimeSpan, CancellationToken, Task> Warten { get; init; } = (dauer, ct) => Task.Delay(dauer, ct);

    /// <summary>fstab-Pfad (Testseam).</summary>
    internal string FstabPfad { get; init; } = "/etc/fstab";

    /// <summary>PKI-Import, im Test ersetzt.</summary>
    internal Func<CancellationToken, Task<CoreImportResult>>? PkiImport { get; set; }

    /// <summary>
    /// When a TimeSpan is omitted, freeze polls every 10 s for up to 10 min, and the cloud
    /// migration status is polled every 15 s for up to 3 h.
    /// </summary>
    public MigrationOrchestrator(
        ILogger<MigrationOrchestrator> logger,
        IConfigService configService,
        ICouchDbService couchDbService,
        IZenronoService zenronoService,
        IOsToolsService osTools,
        ILicMigrationClient licClient,
        ICloudMigrationClient cloudClient,
        IMigrationStateStore stateStore,
        TimeSpan? freezePollInterval = null,
        TimeSpan? freezeMaxWait = null,
        TimeSpan? cloudMigratePollInterval = null,
        TimeSpan? cloudMigratePollTimeout = null,
        LocalPkiService? localPki = null)
    {
        _logger = logger;
        _configService = configService;
        _couchDbService = couchDbService;
        _zenronoService = zenronoService;
        _osTools = osTools;
        _licClient = licClient;
        _cloudClient = cloudClient;
        _stateStore = stateStore;
        _freezePollInterval = freezePollInterval ?? TimeSpan.FromSeconds(10);
        _freezeMaxWait = freezeMaxWait ?? TimeSpan.FromMinutes(10);
        _cloudMigratePollInterval = cloudMigratePollInterval ?? TimeSpan.FromSeconds(15);
        _cloudMigratePollTimeout = cloudMigratePollTimeout ?? TimeSpan.FromHours(3);
        _localPki = localPki;
    }

    /// <summary>
    /// Classifies a failure as "not yet active" by its text alone: it must be an
    /// HttpRequestException whose message contains NEXT_NOT_ACTIVATED or the fragment "(423",
    /// compared ordinally. Any other exception type or message does not match and is not retried.
    /// </summary>
    private static bool IstNextNochNichtAktiviert(Exception ex) =>
        ex is HttpRequestException
        && (ex.Message.Contains("NEXT_NOT_ACTIVATED", StringComparison.Ordinal)
            || ex.Message.Contains("(423", StringComparison.Ordinal));

    /// <summary>Der Schritt-8-PKI-Import wird wiederholt, solange zenrono-next noch nicht aktiviert ist.</summary>
    private async Task<CoreImportResult> ImportClassicMitWiederholungAsync(
        MigrationState state, IObserver<string> observer, CancellationToken ct)
    {
        // Only the pauses are added here, not the time spent inside the import calls, so the
        // six-hour limit bounds sleeping time.
        var gewartet = TimeSpan.Zero;
        for (var versuch = 0; ; versuch++)
        {
            try
            {
                // The injected delegate takes precedence over _localPki. The only caller, step 8,
                // enters this method only when at least one of the two is non-null.
                if (PkiImport is not null)
                    return await PkiImport(ct);
                return await _localPki!.ImportClassicIntoNextAsync(ct);
            }
            catch (HttpRequestException ex) when (IstNextNochNichtAktiviert(ex))
            {
                // Once six hours of pauses are used up, the matching exception is rethrown
                // unchanged to the step 8 handler.
                if (gewartet >= PkiImportMaxWartezeit)
                    throw;
                // The pause schedule is 15, 30, 60, 60 and 60 s for the first five failures, then
                // 60 s for each further one. After the short pauses gewartet is 225 s, and 356
                // more pauses bring it to 21585 s. The next pause is clipped to 15 s so it lands
                // exactly on 21600 s (six hours), and the failure after that is rethrown.
                var pause = versuch < PkiImportWiederholungen.Length
                    ? PkiImportWiederholungen[versuch]
                    : PkiImportDauerpause;
                if (gewartet + pause > PkiImportMaxWartezeit)
                    pause = PkiImportMaxWartezeit - gewartet;
                // Holds the whole minutes waited so far, which the message prints with "Min".
                var stunden = (int)gewartet.TotalMinutes;
                observer.OnNext(
                    $"Schritt 8: zenrono-next ist noch nicht aktiviert (Datenbank-Indizes werden aufgebaut, bei grossen Datenbanken kann das " +
                    $"Stunden dauern) — warte seit {stunden} Min, naechster Versuch in {pause.TotalSeconds:F0} s...");
                // Saving during a wait that can last hours keeps refreshing UpdatedAt in the
                // stored state.
                Persist(state);
                await Warten(pause, ct);
                gewartet += pause;
            }
        }
    }

    /// <summary>Drosselschutz: höchstens maxWiederholungen Wiederholungen, solange der Lizenzserver drosselt,
    /// dazwischen mit der vom Server gemeldeten Wartezeit. Bleibt er in der Drossel, kommt das letzte Ergebnis zurueck.</summary>
    private async Task<LicClientResult<T>> MitDrosselBackoffAsync<T>(
        Func<Task<LicClientResult<T>>> aufruf, string was, int maxWiederholungen,
        MigrationState state, IObserver<string> observer, CancellationToken ct)
    {
        // The first call is not counted. At most maxWiederholungen further calls follow, so with
        // DrosselBackoff.Length (4) there are up to five calls in total.
        var ergebnis = await aufruf();
        var versuch = 0;
        while (ergebnis.IstGedrosselt && versuch < maxWiederholungen)
        {
            // A server-supplied RetryAfter wins. Otherwise the schedule is indexed by attempt and
            // stays on its last entry. With four retries and no RetryAfter the pauses are 20, 40,
            // 80 and 120 s; with two retries, as in the rollback, they are 20 and 40 s.
            var pause = ergebnis.RetryAfter ?? DrosselBackoff[Math.Min(versuch, DrosselBackoff.Length - 1)];
            if (pause > DrosselMaxPause) pause = DrosselMaxPause;
            observer.OnNext($"{was}: Lizenzserver drosselt (zu viele Anfragen) — warte {pause.TotalSeconds:F0} s, " +
                            $"Wiederholung {versuch + 1} von {maxWiederholungen}...");
            Persist(state);
            await Warten(pause, ct);
            ergebnis = await aufruf();
            versuch++;
        }
        // The result may still be throttled. Each caller checks IstGedrosselt itself and decides
        // whether to throw.
        return ergebnis;
    }

    /// <summary>
    /// Reads the store on every call; nothing is cached on the instance.
    /// </summary>
    public MigrationState GetState() => _stateStore.Load();

    public IObservable<string> Start(CancellationToken ct = default)
    {
        // The work starts per subscription. The steps receive the cancellationToken that
        // Observable.Create supplies for that subscription.
        return Observable.Create<string>(async (observer, cancellationToken) =>
        {
            // A concurrent second run gets the error on its own subscription; the run already in
            // progress is not affected.
            if (!TryAcquireRunGuard())
            {
                observer.OnError(new InvalidOperationException("Migration läuft bereits."));
                return;
            }
            // freigegeben makes the guard release and the terminal notification happen at most
            // once, whichever of Abschluss, Fehler or the finally block runs first.
            var freigegeben = false;
            void Abschluss() { if (!freigegeben) { freigegeben = true; ReleaseRunGuard(); observer.OnCompleted(); } }
            void Fehler(Exception ex) { if (!freigegeben) { freigegeben = true; ReleaseRunGuard(); observer.OnError(ex); } }
            try
            {
                // A previously interrupted migration must be continued via Resume, not restarted.
                var existing = _stateStore.Load();
                // An interrupted run ends here with a message and OnCompleted, not an error. A
                // stored state that is Failed, AwaitingConfirmation or Completed is not
                // interrupted and is replaced below.
                if (IsInterruptedMidFlight(existing))
                {
                    observer.OnNext(InterruptedMidFlightMessage);
                    Abschluss();
                    return;
                }

                // The configured DatabaseName becomes the OnlineName prefix for local database
                // names such as OnlineName + "_maindb".
                var license = _configService.CurrentConfig.DatabaseName;
                if (string.IsNullOrWhiteSpace(license))
                {
                    Fehler(new InvalidOperationException("Kein lizenziertes System (keine OnlineName-Konfiguration)."));
                    return;
                }
                // This fresh state replaces whatever the store held, so earlier step markers and
                // PKI flags are discarded when preflight starts again.
                var state = new MigrationState
                {
                    Step = MigrationStep.Preflight,
                    Status = MigrationPhase.Running,
                    OnlineName = license,
                    StartedAt = DateTime.UtcNow,
                };
                Persist(state);
                // On success the state ends at AwaitingConfirmation and this subscription
                // completes; the remaining steps need a separate Resume.
                await RunPreflightGuardedAsync(state, observer, cancellationToken);
                Abschluss();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Migration Start (Preflight) fehlgeschlagen");
                Fehler(ex);
            }
            finally { if (!freigegeben) { freigegeben = true; ReleaseRunGuard(); } }
        });
    }

    public IObservable<string> Resume(CancellationToken ct = default)
    {
        return Observable.Create<string>(async (observer, cancellationToken) =>
        {
            if (!TryAcquireRunGuard())
            {
                observer.OnError(new InvalidOperationException("Migration läuft bereits."));
                return;
            }
            var freigegeben = false;
            void Abschluss() { if (!freigegeben) { freigegeben = true; ReleaseRunGuard(); observer.OnCompleted(); } }
            void Fehler(Exception ex) { if (!freigegeben) { freigegeben = true; ReleaseRunGuard(); observer.OnError(ex); } }
            try
            {
                // Resume continues from whatever the store holds, including a Failed state. That
                // state's error is cleared below before the steps are repeated.
                var state = _stateStore.Load();
                // None and Preflight both mean preflight never reached AwaitingConfirmation, so
                // there is no confirmed run to continue.
                if (state.Step == MigrationStep.None || state.Step == MigrationStep.Preflight)
                {
                    Fehler(new InvalidOperationException("Preflight noch nicht abgeschlossen — zuerst Start ausführen."));
                    return;
                }
                // A completed migration is reported and then completed as a normal end, not as an
                // error.
                if (state.Status == MigrationPhase.Completed)
                {
                    observer.OnNext("Migration bereits abgeschlossen.");
                    Abschluss();
                    return;
                }
                // Marking the state Running before any step matters: if the process dies mid-step,
                // IsInterruptedMidFlight sees Running and Start refuses to begin anew.
                state.Status = MigrationPhase.Running;
                state.Error = null;
                Persist(state);

                await RunRemainingStepsGuardedAsync(state, observer, cancellationToken);

                // Done is set only here, after every remaining step has returned without throwing.
                state.Step = MigrationStep.Done;
                state.Status = MigrationPhase.Completed;
                state.CompletedAt = DateTime.UtcNow;
                Persist(state);
                observer.OnNext("Migration abgeschlossen — zenrono-next ist aktiv.");
                Abschluss();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Migration Resume fehlgeschlagen");
                Fehler(ex);
            }
            finally { if (!freigegeben) { freigegeben = true; ReleaseRunGuard(); } }
        });
    }

    /// <summary>
    /// Meldungstext zum lizenzseitigen Vor-Migrations-Backup. Cloud-DB und LiC-Metadaten
    /// sind getrennte Ziele (z. B. gastrocurrent vs. maindb) — der Text benennt, was tatsaechlich gesichert wurde.
    /// </summary>
    internal static string BackupAusgeloestText(IEnumerable<string>? ausgeloest)
    {
        // Null becomes an empty sequence and blank names are dropped. For example,
        // ["a_gastrocurrent", " ", "a_maindb"] yields a text ending in ": a_gastrocurrent,
        // a_maindb.", while an empty or all-blank list yields the short text without a list.
        var ziele = (ausgeloest ?? Enumerable.Empty<string>()).Where(z => !string.IsNullOrWhiteSpace(z)).ToList();
        return ziele.Count == 0
            ? "Freeze: Vor-Migrations-Backup ausgelöst."
            : "Freeze: Vor-Migrations-Backup ausgelöst: " + string.Join(", ", ziele) + ".";
    }

    /// <summary>
    /// Name der Cloud-Hauptdatenbank fuer Up-Sync-Verifikation und Replikation.
    /// Bevorzugt die aus der Lizenz ermittelte DatabaseName; Lizenzen ohne DatabaseName-Feld
    /// bleiben beim OnlineName mit dem Suffix "_maindb" als Fallback.
    /// </summary>
    internal static string CloudMainDbName(SystemLicense license, string onlineName)
    {
        // The license's DatabaseName is passed through CouchDbService.NormalizeDatabasePrefix, and
        // only a non-blank result is used. If the result is blank and onlineName is "shop1", the
        // name is "shop1_maindb".
        var tenant = CouchDbService.NormalizeDatabasePrefix(license.DatabaseName);
        return !string.IsNullOrWhiteSpace(tenant) ? $"{tenant}_maindb" : $"{onlineName}_maindb";
    }

    // Kept for call-site readability; identisch zu CloudMainDbName.
    private static string CloudMainDb(SystemLicense license, string onlineName) => CloudMainDbName(license, onlineName);

    // ------------------------------------------------------------------ Schritt 2: Preflight

    /// <summary>
    /// Schritt 2 — ermittelt den Cloud-DB-Server, prüft die Sync-Gesundheit und setzt die Migration auf
    /// AwaitingConfirmation.
    /// </summary>
    public async Task RunPreflightAsync(MigrationState state, IObserver<string> observer, CancellationToken ct)
    {
        try
        {
            // OnlineName is set by Start; without it preflight cannot name the local license
            // database.
            var onlineName = state.OnlineName;
            if (string.IsNullOrWhiteSpace(onlineName))
                throw new InvalidOperationException("OnlineName fehlt — Preflight kann nicht laufen.");

            // zenrono-next muss aktuell sein, bevor der Lizenzserver befragt wird.
            await ZenronoNextAktuell.SicherstellenAsync(_osTools, _logger, observer.OnNext, ct);

            // The local license supplies SyncLink, which every license-server and cloud call here
            // uses. A missing license and a blank SyncLink both stop preflight with the same
            // message.
            var localLicense = await _couchDbService.GetLocalLicenseAsync(onlineName + "_maindb")
                               ?? throw new InvalidOperationException("Lokale Lizenz-Datenbank nicht lesbar — bitte Support kontaktieren.");
            if (string.IsNullOrWhiteSpace(localLicense.SyncLink))
                throw new InvalidOperationException("Lokale Lizenz-Datenbank nicht lesbar — bitte Support kontaktieren.");

            observer.OnNext("Preflight: frage Lizenzserver nach dem aktuellen Cloud-DB-Server...");
            // Allows up to four retries on throttling before the result is judged.
            var dbConfig = await MitDrosselBackoffAsync(
                () => _licClient.GetDbConfigAsync(onlineName, localLicense.SyncLink, ct),
                "Preflight", DrosselBackoff.Length, state, observer, ct);
            // A result still throttled after the retries is a hard stop even when a local DBUrl
            // exists. The message tells the user that nothing was switched and that they can start
            // again later.
            if (!dbConfig.Success && dbConfig.IstGedrosselt)
                throw new InvalidOperationException(
                    $"Der Lizenzserver ist gerade ausgelastet (zu viele Anfragen) — nach {DrosselBackoff.Length} " +
                    "Wiederholungen aufgegeben. Es wurde nichts umgestellt. Bitte in einigen Minuten erneut starten.");
            // Server choice: a successful answer with a non-blank DbServer wins, otherwise the
            // local license's DBUrl is used, and with neither preflight fails. The chosen URL is
            // stored on the state and every later step reuses it.
            if (dbConfig.Success && !string.IsNullOrWhiteSpace(dbConfig.Data?.DbServer))
            {
                observer.OnNext("Preflight: Cloud-DB-Server laut Lizenzserver: " + dbConfig.Data!.DbServer);
                state.CloudDbServerUrl = dbConfig.Data!.DbServer;
            }
            else if (!string.IsNullOrWhiteSpace(localLicense.DBUrl))
            {
                // The message shows the server's ErrorCode, or its HTTP status when no code came
                // back.
                observer.OnNext($"Preflight: Lizenzserver liefert keine DB-Adresse: {dbConfig.ErrorCode ?? dbConfig.HttpStatusCode.ToString()} " +
                                $"— nutze die der lokalen Lizenz: {localLicense.DBUrl}");
                state.CloudDbServerUrl = localLicense.DBUrl;
            }
            else
            {
                throw new InvalidOperationException(
                    $"Kein Cloud-DB-Server ermittelbar für '{onlineName}': Lizenzserver antwortete {dbConfig.HttpStatusCode} ({dbConfig.ErrorCode ?? "ohne Fehlercode"}) und die lokale " +
                    "Lizenz enthält keine DBUrl. Bitte Support kontaktieren.");
            }

            observer.OnNext("Preflight: prüfe Sync-Gesundheit...");
            // The cloud main database name can differ from the local OnlineName + "_maindb" when
            // the license carries its own DatabaseName.
            var cloudMainDb = CloudMainDb(localLicense, onlineName);
            var currentCloudCount = await _couchDbService.GetCloudDocCountAsync(
                cloudMainDb, state.CloudDbServerUrl!, onlineName, localLicense.SyncLink);
            // A negative count is the service's signal for an unreachable tenant or broken
            // replication. One rebuild of the pull replication is tried, and a second negative
            // count aborts preflight.
            if (currentCloudCount < 0)
            {
                observer.OnNext("Preflight: Cloud-Tenant nicht erreichbar oder Replikation gebrochen — baue Pull-Replikation neu auf...");
                // The rebuild turns the local license into a replication job against the chosen
                // cloud URL and drains its progress, saving once per message.
                var job = _couchDbService.ConvertLicense(localLicense, state.CloudDbServerUrl!);
                await DrainWithHeartbeatAsync(_couchDbService.ReplicateForZenronoNext(job), state, observer, ct);
                currentCloudCount = await _couchDbService.GetCloudDocCountAsync(
                    cloudMainDb, state.CloudDbServerUrl!, onlineName, localLicense.SyncLink);
                if (currentCloudCount < 0)
                    throw new InvalidOperationException("Cloud-Tenant-Datenbank auch nach Wiederherstellungsversuch nicht erreichbar — bitte Support kontaktieren.");
            }
            observer.OnNext($"Preflight abgeschlossen — Cloud-Datenbestand: {currentCloudCount} Dokumente. Bereit für Bestätigung.");

            // Step and status both move to AwaitingConfirmation, which is the state Resume
            // continues from.
            state.Step = MigrationStep.AwaitingConfirmation;
            state.Status = MigrationPhase.AwaitingConfirmation;
            state.Error = null;
            Persist(state);
        }
        catch (Exception ex)
        {
            // The failure is recorded on the state before rethrowing. HandleStepFailure later sees
            // Failed and leaves this message in place.
            state.Status = MigrationPhase.Failed;
            state.Error = ex.Message;
            Persist(state);
            throw;
        }
    }

    // ------------------------------------------------------------------ Schritt 3: Freeze

    public async Task RunFreezeAsync(MigrationState state, IObserver<string> observer, CancellationToken ct)
    {
        try
        {
            // 1. Classic-CA sichern (nur einmal)
            if (!state.ClassicPkiPrepared && _localPki is not null)
            {
                // ClassicPkiPrepared is saved right after the preparation, so a freeze repeated on
                // a later Resume skips this CA backup.
                observer.OnNext("Freeze: prüfe und sichere die lokale Classic-CA...");
                await _localPki.PrepareClassicMigrationAsync(ct);
                state.ClassicPkiPrepared = true;
                Persist(state);
            }

            // 2. Classic-Dienst stoppen und deaktivieren
            if (_osTools.IsLinux)
            {
                // On Linux the Classic unit is stopped before the up-sync wait begins, then
                // disabled so systemd does not start it again.
                observer.OnNext("Freeze: stoppe dikasweb...");
                await _osTools.SystemdAsync("dikasweb", SystemdAction.Stop);
                await _osTools.SystemdAsync("dikasweb", SystemdAction.Disable);
            }

            // 3. Auf vollständigen Up-Sync warten.
            observer.OnNext("Freeze: Sicherheitsnetz — tägliches Cloud-Backup und eingefrorene lokale Datenbank.");

            // The license is read again here rather than taken from preflight, because freeze runs
            // in a Resume call separate from Start.
            var localLicense = await _couchDbService.GetLocalLicenseAsync(state.OnlineName + "_maindb")
                               ?? throw new InvalidOperationException("Lokale Lizenz-Datenbank nicht lesbar.");
            // The local name is always OnlineName + "_maindb", while the cloud name may come from
            // the license's DatabaseName.
            var mainDb = state.OnlineName + "_maindb";
            var cloudMainDb = CloudMainDb(localLicense, state.OnlineName);
            observer.OnNext("Freeze: warte auf vollständigen Up-Sync...");

            var elapsedMs = 0.0;
            var maxWaitMs = _freezeMaxWait.TotalMilliseconds;
            // -1 marks a count that was never read or could not be read. The check after the loop
            // treats any negative count as failure.
            long localCount = -1;
            long cloudCount = -1;
            // With the defaults the loop runs up to 60 polls (10 min / 10 s). Only the delays are
            // added to the elapsed time, so slow count queries stretch the real wait.
            while (elapsedMs < maxWaitMs)
            {
                ct.ThrowIfCancellationRequested();
                localCount = await _couchDbService.GetLocalDocCountAsync(mainDb);
                cloudCount = await _couchDbService.GetCloudDocCountAsync(cloudMainDb, state.CloudDbServerUrl!, state.OnlineName, localLicense.SyncLink);
                // Success needs both counts readable and the cloud count at least equal to the
                // local one. Local 1200 with cloud 1205 passes; local 1200 with cloud 1199 keeps
                // waiting.
                if (localCount >= 0 && cloudCount >= 0 && cloudCount >= localCount)
                {
                    // Doc counts give no revision/content hash, so this relies on a single-writer assumption
                    // rather than proving that the sync queue is drained.
                    _logger.LogInformation("Freeze up-sync verified for {Db} under single-writer assumption (local={Local}, cloud={Cloud})", mainDb, localCount, cloudCount);
                    observer.OnNext($"Freeze: Up-Sync vollständig — lokal {localCount}, Cloud {cloudCount}.");
                    break;
                }
                observer.OnNext($"Freeze: Up-Sync läuft noch — lokal {localCount}, Cloud {cloudCount}...");
                // Saving each round keeps UpdatedAt advancing during a wait of up to ten minutes.
                Persist(state);
                await Task.Delay(_freezePollInterval, ct);
                elapsedMs += _freezePollInterval.TotalMilliseconds;
            }

            // Uses the counts from the last poll. After a break this condition is always false;
            // after a timeout it restates the condition that was not met.
            if (localCount < 0 || cloudCount < 0 || cloudCount < localCount)
                throw new InvalidOperationException(
                    $"Up-Sync nach {_freezeMaxWait.TotalMinutes:F0} Minuten nicht vollständig (lokal={localCount}, cloud={cloudCount}) — Migration abgebrochen, Kasse bleibt Classic.");

            // 4. Lizenzseitiges Vor-Migrations-Backup — best-effort
            observer.OnNext("Freeze: löse Vor-Migrations-Backup aus...");
            try
            {
                // This is best-effort: an unsuccessful result and an exception each only produce a
                // message, and freeze continues with the frozen local database as the fallback
                // named in the text.
                var backup = await _licClient.TriggerPreMigrationBackupAsync(state.OnlineName, localLicense.SyncLink, ct);
                observer.OnNext(backup.Success
                    ? BackupAusgeloestText(backup.Data?.Triggered)
                    : $"Freeze: Vor-Migrations-Backup-Trigger fehlgeschlagen: {backup.ErrorCode}. Migration läuft weiter, das eingefrorene lokale Backup bleibt als Sicherheitsnetz.");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Vor-Migrations-Backup-Trigger fehlgeschlagen (best-effort)");
                observer.OnNext("Freeze: Vor-Migrations-Backup-Trigger fehlgeschlagen — Migration läuft trotzdem weiter.");
            }

            observer.OnNext("Freeze: stoppe alle Replikation...");
            // Replication is removed only after the up-sync was verified and the backup attempted.
            // The removal's progress stream is forwarded to the observer message by message.
            var job = _couchDbService.ConvertLicense(localLicense, state.CloudDbServerUrl!);
            await _couchDbService.RemoveAllReplicationsForTenant(job).ForEachAsync(observer.OnNext, ct);

            observer.OnNext("Freeze abgeschlossen — Kasse eingefroren.");
        }
        catch (Exception ex)
        {
            // Any failure in freeze, including the up-sync timeout, marks the state Failed with
            // the bare exception message. The step marker stays below Freeze, so Resume repeats
            // the whole freeze.
            state.Status = MigrationPhase.Failed;
            state.Error = ex.Message;
            Persist(state);
            throw;
        }
    }

    // ------------------------------------------------------------------ Schritt 5: Umstellung (Lizenz Web→Next)

    public async Task RunSwitchToNextAsync(MigrationState state, IObserver<string> observer, CancellationToken ct)
    {
        try
        {
            observer.OnNext("Schritt 5: lic switch-to-next...");
            var localLicense = await _couchDbService.GetLocalLicenseAsync(state.OnlineName + "_maindb")
                               ?? throw new InvalidOperationException("Lokale Lizenz-Datenbank nicht lesbar.");

            // Allows at most four throttle retries. Any unsuccessful result after that is turned
            // into an exception, so the catch below runs the rollback.
            var switchResult = await MitDrosselBackoffAsync(
                () => _licClient.SwitchToNextAsync(state.OnlineName, localLicense.SyncLink, ct),
                "Schritt 5", DrosselBackoff.Length, state, observer, ct);
            if (!switchResult.Success)
            {
                if (switchResult.IstGedrosselt)
                    throw new InvalidOperationException(
                        $"Der Lizenzserver drosselt die Anfragen (zu viele Versuche) — nach {DrosselBackoff.Length} " +
                        "Wiederholungen aufgegeben. Es wurde nichts umgestellt. Bitte in einigen Minuten \"Migration fortsetzen\" erneut wählen.");
                throw new InvalidOperationException(
                    $"lic switch-to-next fehlgeschlagen ({switchResult.ErrorCode}: {switchResult.ErrorMessage}).");
            }
            // An AlreadyMigrated answer counts as success, so repeating step 5 after a switch that
            // already went through does not fail.
            observer.OnNext(switchResult.Data?.AlreadyMigrated == true
                ? "Schritt 5: war bereits auf next geschaltet."
                : "Schritt 5: Lizenz auf zenrono-next umgeschaltet.");
        }
        catch (Exception ex)
        {
            observer.OnNext($"Schritt 5 fehlgeschlagen: {ex.Message} — rolle zurück...");
            // The rollback runs for every failure in step 5. When its returned text is non-null it
            // is appended to the error, telling the user whether the way back is still open.
            var info = await TryRevertToWebAsync(state, observer, ct);
            state.Status = MigrationPhase.Failed;
            state.Error = info is null ? ex.Message : $"{ex.Message} {info}";
            Persist(state);
            throw;
        }
    }

    // ------------------------------------------------------------------ Schritt 6: Cloud-Migration

    public async Task RunCloudMigrateAsync(MigrationState state, IObserver<string> observer, CancellationToken ct)
    {
        // Auslösen + Warten als eine Operation. Bei Fehlern werden das Auslösen und das Warten
        // frisch wiederholt, bis die Wiederholungen aufgebraucht sind; Abbruch wird sofort weitergereicht.
        for (var versuch = 0; ; versuch++)
        {
            try
            {
                // Each attempt triggers and waits from scratch. A trigger answered with
                // MIGRATION_IN_PROGRESS is accepted, so a repeat does not fail on the trigger
                // itself.
                await RunCloudMigrateVersuchAsync(state, observer, ct);
                break;
            }
            catch (Exception ex) when (ex is not OperationCanceledException
                                      && versuch < CloudMigrateWiederholungen.Length)
            {
                // Pauses by attempt are 60, 120, 180 and 300 s. The filter lets attempts 0 to 3
                // retry, giving up to five attempts in all, and the fifth failure falls to the
                // next catch. Cancellation skips both catches and propagates at once.
                var pause = CloudMigrateWiederholungen[versuch];
                observer.OnNext($"Schritt 6 fehlgeschlagen: {ex.Message} — Wiederholung {versuch + 1} von {CloudMigrateWiederholungen.Length} " +
                                $"in {pause.TotalSeconds:F0} s (die Migration wird zu Ende gebracht)...");
                Persist(state);
                await Warten(pause, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Step 6 does not roll back. The state is marked Failed with a message saying that
                // resuming continues at step 6, and the marker stays below CloudMigrate so that is
                // what happens.
                observer.OnNext($"Schritt 6 fehlgeschlagen: {ex.Message} — alle Wiederholungen aufgebraucht, die Migration haelt an.");
                state.Status = MigrationPhase.Failed;
                state.Error = $"{ex.Message} Die Migration ist nicht zurückgerollt: bitte \"Migration fortsetzen\" wählen, sie macht bei Schritt 6 weiter. Die Kasse bleibt bis dahin eingefroren.";
                Persist(state);
                throw;
            }
        }
    }

    // Auslösen + Warten für Schritt 6. Idempotent: MIGRATION_IN_PROGRESS behandelt die laufende
    // Migration als Erfolg.
    private async Task RunCloudMigrateVersuchAsync(MigrationState state, IObserver<string> observer, CancellationToken ct)
    {
        observer.OnNext("Schritt 6: Cloud-Migration auslösen...");
        var localLicense = await _couchDbService.GetLocalLicenseAsync(state.OnlineName + "_maindb")
                           ?? throw new InvalidOperationException("Lokale Lizenz-Datenbank nicht lesbar.");
        // MIGRATION_IN_PROGRESS is treated as a migration already running; any other unsuccessful
        // trigger aborts this attempt.
        var trigger = await _cloudClient.TriggerAsync(state.OnlineName, localLicense.SyncLink, ct);
        if (!trigger.Success && trigger.ErrorCode != "MIGRATION_IN_PROGRESS")
            throw new InvalidOperationException($"Cloud-Migration konnte nicht gestartet werden ({trigger.ErrorCode}: {trigger.ErrorMessage}).");
        observer.OnNext(trigger.Queued ? "Schritt 6: Cloud-Migration eingereiht." : "Schritt 6: Cloud-Migration läuft bereits.");

        observer.OnNext("Schritt 6: warte auf Cloud-Migration...");
        // With the defaults the do-while polls at least once and at most 720 times (3 h / 15 s).
        // After the 720th delay the summed time equals the limit, and the loop ends without
        // another poll.
        var elapsedMs = 0.0;
        var maxWaitMs = _cloudMigratePollTimeout.TotalMilliseconds;
        CloudMigrationStatusResult status;
        do
        {
            ct.ThrowIfCancellationRequested();
            status = await _cloudClient.GetStatusAsync(state.OnlineName, ct);
            // Each polled state, phase and count of remaining legacy documents is saved at once,
            // so the stored state mirrors the cloud's last report even after a crash.
            state.CloudMigrationState = status.State;
            state.CloudMigrationPhase = status.Phase;
            state.CloudLegacyDocsRemaining = status.LegacyDocsRemaining;
            Persist(state);

            // Only the two terminal states end the wait early. Any other value, including null,
            // keeps polling.
            if (status.State is "Completed" or "Failed") break;
            observer.OnNext($"Schritt 6: Status={status.State}" + (status.Phase is null ? "" : $" — {status.Phase}") + "...");
            await Task.Delay(_cloudMigratePollInterval, ct);
            elapsedMs += _cloudMigratePollInterval.TotalMilliseconds;
        }
        while (elapsedMs < maxWaitMs);

        // Ending without either terminal state means the time limit ran out.
        if (status.State is not ("Completed" or "Failed"))
            throw new InvalidOperationException($"Cloud-Migration nach {_cloudMigratePollTimeout.TotalMinutes:F0} Minuten nicht abgeschlossen (Status={status.State}).");
        // Completed is accepted only when LegacyDocsRemaining is exactly 0. A Completed report
        // with, say, 3 legacy documents left is treated like Failed.
        if (status.State != "Completed" || status.LegacyDocsRemaining != 0)
            throw new InvalidOperationException($"Cloud-Migration fehlgeschlagen (Status={status.State}, verbleibende Legacy-Dokumente={status.LegacyDocsRemaining}): {status.Error}");
        observer.OnNext("Schritt 6: Cloud-Migration erfolgreich verifiziert.");
    }

    /// <summary>
    /// Rollback-Ziel eines fehlgeschlagenen Schritt 5. Steht der Schritt-Marker auf SwitchToNext oder
    /// CloudMigrate, faellt er auf Freeze zurueck, damit das naechste Fortsetzen Schritt 5 erneut ausfuehrt.
    /// Ab CleanSlate und bis einschliesslich Freeze bleibt der Marker unveraendert.
    /// </summary>
    internal static MigrationStep SchrittNachRollback(MigrationStep aktuell) =>
        aktuell >= MigrationStep.CleanSlate ? aktuell
        : aktuell <= MigrationStep.Freeze ? aktuell
        : MigrationStep.Freeze;

    /// <summary>
    /// Undoes the license switch of step 5 and rebuilds replication. It returns KeinRueckwegHinweis
    /// when the license had already been switched and the way back was not completed, and null
    /// otherwise. Failures after the marker reset are caught and reported rather than thrown.
    /// </summary>
    private async Task<string?> TryRevertToWebAsync(MigrationState state, IObserver<string> observer, CancellationToken ct)
    {
        // Hatte Schritt 5 (das lic-Flag) bereits umgelegt? Der Rückweg ist dann eingeschraenkt.
        var umstellungVollzogen = state.Step >= MigrationStep.SwitchToNext;

        // Den Schritt-Marker VOR dem Rueckweg zuruecksetzen, damit ein Abbruch genau jetzt
        // beim naechsten Fortsetzen nicht Schritt 5 ueberspringt.
        var schrittNachRollback = SchrittNachRollback(state.Step);
        // The marker changes only when it stood between Freeze and CleanSlate. SwitchToNext and
        // CloudMigrate become Freeze, so the next Resume repeats step 5; Freeze itself stays
        // Freeze.
        if (schrittNachRollback != state.Step)
        {
            observer.OnNext("Rollback: Schritt 5 wird beim naechsten Fortsetzen erneut ausgefuehrt.");
            state.Step = schrittNachRollback;
            Persist(state);
        }
        try
        {
            // A missing license does not throw. The revert is skipped, and the hint is returned
            // only if the switch had already happened.
            var localLicense = await _couchDbService.GetLocalLicenseAsync(state.OnlineName + "_maindb");
            if (localLicense is null)
            {
                observer.OnNext("Rollback: lokale Lizenz nicht lesbar — revert-to-web übersprungen, bitte manuell prüfen.");
                return umstellungVollzogen ? KeinRueckwegHinweis : null;
            }

            if (umstellungVollzogen)
                observer.OnNext("Rollback: Die Lizenz war schon auf Next umgestellt — der Rückweg zu Classic ist nur eingeschränkt möglich.");
            // Only two throttle retries are allowed here: 20 and 40 s without a server value, or
            // at most 120 s each when the server supplies one.
            var revert = await MitDrosselBackoffAsync(
                () => _licClient.RevertToWebAsync(state.OnlineName, localLicense.SyncLink, ct),
                "Rollback", 2, state, observer, ct);
            observer.OnNext(revert.Success
                ? umstellungVollzogen
                    ? "Rollback: lic revert-to-web erfolgreich — Lizenz-Flag zurückgesetzt."
                    : "Rollback: lic revert-to-web erfolgreich — Lizenz zurück auf Classic."
                : $"Rollback: lic revert-to-web fehlgeschlagen: {revert.ErrorCode} — bitte manuell prüfen.");

            // Replication is rebuilt whether or not the revert succeeded, reversing the removal
            // done at the end of freeze.
            var job = _couchDbService.ConvertLicense(localLicense, state.CloudDbServerUrl!);
            observer.OnNext("Rollback: baue Replikation wieder auf...");
            await DrainWithHeartbeatAsync(_couchDbService.ReplicateForZenronoNext(job), state, observer, ct);

            // If the switch was already done and the revert failed, the hint is returned. If the
            // switch was not done, or the revert succeeded, null is returned.
            return umstellungVollzogen && !revert.Success ? KeinRueckwegHinweis : null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Rollback (revert-to-web) fehlgeschlagen");
            if (umstellungVollzogen)
            {
                observer.OnNext($"Rollback nicht möglich: {ex.Message}. {KeinRueckwegHinweis}");
                return KeinRueckwegHinweis;
            }
            observer.OnNext($"Rollback fehlgeschlagen: {ex.Message} — bitte Support kontaktieren.");
            return null;
        }
    }

    // ------------------------------------------------------------------ Schritt 7: Clean Slate

    public async Task RunCleanSlateAsync(MigrationState state, IObserver<string> observer, CancellationToken ct)
    {
        // Stays false until the license has been reread. The error text below uses it to tell an
        // early abort from one after local data may already have been deleted.
        var dropStarted = false;
        try
        {
            observer.OnNext("Schritt 7: Clean-Slate — lokale Mandanten-Datenbanken droppen. Ab hier ist kein Rollback über den Knopf mehr möglich...");
            var localLicense = await _couchDbService.GetLocalLicenseAsync(state.OnlineName + "_maindb")
                               ?? throw new InvalidOperationException("Lokale Lizenz-Datenbank nicht lesbar (vor dem Drop erneut geprüft).");
            // Set before the first drop, so any failure from here on is reported as critical even
            // if no drop has finished yet.
            dropStarted = true;
            // Beide lokalen Mandanten-Datenbanken droppen, jeweils mit Meldung.
            foreach (var dbNeutral in new[] { "maindb", "gastrocurrent" })
            {
                // Both databases are dropped even for a single-database tenant. A failed drop only
                // produces a notice and does not stop the step.
                var name = state.OnlineName + "_" + dbNeutral;
                observer.OnNext("Schritt 7: droppe " + name + "...");
                var geloescht = await _couchDbService.DropLocalDatabaseAsync(name);
                observer.OnNext(geloescht
                    ? "Schritt 7: " + name + " gedroppt."
                    : "Schritt 7: Hinweis — " + name + " konnte nicht gedroppt werden.");
            }
            // Zieldatenbanken leer anlegen; Mandanten mit nur einer Datenbank bekommen nur maindb.
            var dbList = localLicense.SingleDb ? new[] { "maindb" } : new[] { "maindb", "gastrocurrent" };
            // SingleDb tenants get only maindb recreated; other tenants get maindb and
            // gastrocurrent created empty. Any failed creation aborts the step.
            if (localLicense.SingleDb)
                observer.OnNext("Schritt 7: Mandant läuft auf einer Datenbank, keine gastrocurrent.");
            foreach (var dbNeutral in dbList)
            {
                var name = state.OnlineName + "_" + dbNeutral;
                var created = await _couchDbService.CreateLocalDatabaseAsync(name);
                if (!created)
                    throw new InvalidOperationException("Leere Zieldatenbank " + name + " konnte nach dem Drop nicht angelegt werden.");
                observer.OnNext("Schritt 7: leere " + name + " angelegt.");
            }
            observer.OnNext("Schritt 7: ziehe frisch aus der migrierten Cloud-Datenbank...");
            // The fresh pull builds its job from the local license and the stored cloud URL, and
            // saves the state on each progress message during a possibly long transfer.
            var job = _couchDbService.ConvertLicense(localLicense, state.CloudDbServerUrl!);
            await DrainWithHeartbeatAsync(_couchDbService.ReplicateForZenronoNext(job), state, observer, ct);
            observer.OnNext("Schritt 7 abgeschlossen — lokale Daten stammen jetzt aus der migrierten Cloud-DB.");
        }
        catch (Exception ex)
        {
            state.Status = MigrationPhase.Failed;
            // The Failed state gets one of two texts. After dropStarted the local copy may be gone
            // and the text points to the cloud backup; before it the text says local data is
            // untouched. The marker stays below CleanSlate, so Resume runs this step again.
            state.Error = dropStarted
                ? "KRITISCH nach lokalem Drop: " + ex.Message + " — Recovery nur über Cloud-Backup, Support kontaktieren."
                : "Migration vor dem Drop abgebrochen: " + ex.Message + " — lokale Daten unangetastet.";
            Persist(state);
            throw;
        }
    }

    // ------------------------------------------------------------------ Schritt 8: lokale Umstellung

    public async Task RunLocalReconfigureAsync(MigrationState state, IObserver<string> observer, CancellationToken ct)
    {
        try
        {
            observer.OnNext("Schritt 8: lokal auf zenrono-next umstellen...");
            var localLicense = await _couchDbService.GetLocalLicenseAsync(state.OnlineName + "_maindb")
                               ?? throw new InvalidOperationException("Lokale Lizenz-Datenbank nicht lesbar.");

            // The reconfiguration stream is drained, with a save per message, before any service
            // is touched.
            await DrainWithHeartbeatAsync(_zenronoService.ReconfigureForZenronoNext(localLicense), state, observer, ct);

            // Service changes, the TSE mount and the HTTP checks run only on Linux. On other
            // systems the step goes straight to the PKI import.
            if (_osTools.IsLinux)
            {
                // Erst Classic stoppen und deaktivieren.
                observer.OnNext("Schritt 8: stoppe dikasweb...");
                await _osTools.SystemdAsync("dikasweb", SystemdAction.Stop);
                await _osTools.SystemdAsync("dikasweb", SystemdAction.Disable);
                // Den ZVT-Dienst nur stoppen, wenn sein Paket installiert ist.
                var pacman = await _osTools.RunProgAsync("/usr/bin/pacman", ["-Q", "dikaszvt"]);
                // pacman -Q exits with 0 only when the package is installed, so the ZVT unit is
                // stopped and disabled only in that case.
                if (pacman.ExitCode == 0)
                {
                    observer.OnNext("Schritt 8: stoppe dikaszvt...");
                    await _osTools.SystemdAsync("dikaszvt", SystemdAction.Stop);
                    await _osTools.SystemdAsync("dikaszvt", SystemdAction.Disable);
                }
                // Die TSE für zenrono-next freigeben — ohne Schreibzugriff auf /mnt/tse liefe zenrono-next ohne TSE.
                await TseEinhaengungFuerNextAsync(observer);

                observer.OnNext("Schritt 8: starte zenrono-next...");
                // The unit is enabled first. An already active unit is restarted rather than
                // started; an inactive one is started.
                await _osTools.SystemdAsync("dikasnext", SystemdAction.Enable);
                var unitStatus = await _osTools.GetUnitStatusAsync("dikasnext");
                await _osTools.SystemdAsync("dikasnext", unitStatus.Active ? SystemdAction.Restart : SystemdAction.Start);
                observer.OnNext("Schritt 8: prüfe zenrono-next...");
                // Makes 60 tries with 2000 as the per-try value, which the error message equates
                // to two minutes. A failing healthz check aborts step 8.
                var erreichbar = await _osTools.CheckUrlAsync("http://127.0.0.1:3040/healthz", 2000, 60);
                if (!erreichbar)
                {
                    throw new InvalidOperationException("zenrono-next ist nach 2 Minuten nicht erreichbar (healthz).");
                }
                observer.OnNext("Schritt 8: warte, bis zenrono-next bereit ist (Datenbank-Indizes werden aufgebaut)...");
                // Makes BereitVersuche (150) tries. A negative result is only reported, because
                // the import below retries for up to six hours while the next system is not yet
                // active.
                var bereit = await _osTools.CheckUrlAsync("http://127.0.0.1:3040/readyz", 2000, BereitVersuche);
                if (!bereit)
                {
                    // Nicht abbrechen: der PKI-Import wird wiederholt, bis zenrono-next aktiv ist.
                    observer.OnNext("Schritt 8: zenrono-next meldet sich noch nicht als bereit — die PKI-Übernahme wird mit Wiederholung versucht.");
                }
            }

            // LocalPkiImported is saved right after the import, so step 8 repeated after a later
            // failure does not import a second time.
            if (!state.LocalPkiImported && (_localPki is not null || PkiImport is not null))
            {
                observer.OnNext("Schritt 8: übernehme die Classic-CA in die synchronisierte Standort-PKI...");
                var result = await ImportClassicMitWiederholungAsync(state, observer, ct);
                state.LocalPkiImported = true;
                // CaChanged is stored on the state. True means an existing site CA was kept
                // instead of the Classic one, and devices must accept the change, as the message
                // says.
                state.LocalPkiCaChanged = result.CaChanged;
                Persist(state);
                observer.OnNext(result.CaChanged
                    ? "Achtung: Eine vorhandene Standort-CA hat gewonnen. Betroffene Endgeräte müssen dem CA-Wechsel ausdrücklich zustimmen."
                    : "Classic-CA übernommen; bestehende Geräte behalten denselben Root-Fingerprint.");
            }

            observer.OnNext("Schritt 8 abgeschlossen — zenrono-next ist aktiv.");
        }
        catch (Exception ex)
        {
            state.Status = MigrationPhase.Failed;
            // The data already sits in the cloud at this point. The marker stays below
            // LocalReconfigure, which makes the text's promise hold that Resume repeats only this
            // step.
            state.Error = "Lokale Umstellung auf zenrono-next (Schritt 8) fehlgeschlagen: " + ex.Message +
                          " — die Daten liegen vollständig in der Cloud. Nach Behebung „Migration fortsetzen“: es wird nur dieser Schritt wiederholt.";
            Persist(state);
            throw;
        }
    }

    /// <summary>
    /// TSE für zenrono-next freigeben: stellt die TSE-Zeile der fstab um (die alte fstab wird vorher gesichert)
    /// und hängt die TSE neu ein. Scheitert das Schreiben, bricht der Schritt ab; scheitert nur das Einhängen,
    /// wird gewarnt und weitergemacht.
    /// </summary>
    private async Task TseEinhaengungFuerNextAsync(IObserver<string> observer)
    {
        // A missing fstab, or no TSE line to change (Umstellen returns null), means there is
        // nothing to do and no error.
        if (!File.Exists(FstabPfad))
            return;
        var vorher = await File.ReadAllTextAsync(FstabPfad);
        var neu = TseFstab.Umstellen(vorher);
        if (neu is null)
            return;
        observer.OnNext("Schritt 8: gebe die TSE für zenrono-next frei (fstab: umask=000 statt Classic-Benutzer dikasweb)...");
        // The untouched text is written to a .vor-migration copy first. Because of the
        // short-circuit, the real fstab is written only after the copy succeeded, and either write
        // failing stops step 8 before the next system is started.
        var gesichert = await _osTools.WriteFileAsRootAsync(FstabPfad + ".vor-migration", vorher);
        if (!gesichert || !await _osTools.WriteFileAsRootAsync(FstabPfad, neu))
            throw new InvalidOperationException(
                "Die TSE-Zeile in " + FstabPfad + " konnte nicht umgestellt werden — zenrono-next hätte keinen Schreibzugriff auf die TSE (WORM_ERROR_IO), die Kasse liefe ohne TSE. " +
                "zenrono-next wurde deshalb nicht gestartet.");
        // The umount result is ignored; only the remount decides between success and a warning.
        await _osTools.RunProgAsync("sudo", ["umount", "/mnt/tse"]);
        var mounted = await _osTools.RunProgAsync("sudo", ["mount", "/mnt/tse"]);
        // A null result also counts as a failed mount, since a null ExitCode is not 0. The step
        // continues with a warning because the fstab is already changed.
        if (mounted?.ExitCode != 0)
        {
            _logger.LogWarning("TSE nach fstab-Umstellung nicht neu eingehaengt (Exit {Exit}): {Fehler}", mounted?.ExitCode, mounted?.Error?.Trim());
            observer.OnNext("Warnung: die TSE ließ sich nicht neu einhängen (nicht gesteckt?). Die fstab ist umgestellt — nach dem Einstecken bzw. einem Neustart in zenrono-next „TSE aktivieren“.");
        }
    }

    // ------------------------------------------------------------------ Helper methods

    private async Task RunPreflightGuardedAsync(MigrationState state, IObserver<string> observer, CancellationToken ct)
    {
        try
        {
            // The inner step records its own failure. This wrapper only fills in Failed for
            // exceptions that escape without doing so.
            await RunPreflightAsync(state, observer, ct);
        }
        catch (Exception ex)
        {
            HandleStepFailure(state, ex);
            throw;
        }
    }

    private async Task RunRemainingStepsGuardedAsync(MigrationState state, IObserver<string> observer, CancellationToken ct)
    {
        try
        {
            // Each step runs only if the marker is below it, and the marker advances and is saved
            // right after the step returns. A Resume after a failure therefore starts at the first
            // unfinished step.
            if (state.Step < MigrationStep.Freeze)
            {
                await RunFreezeAsync(state, observer, ct);
                state.Step = MigrationStep.Freeze;
                Persist(state);
            }
            if (state.Step < MigrationStep.SwitchToNext)
            {
                await RunSwitchToNextAsync(state, observer, ct);
                state.Step = MigrationStep.SwitchToNext;
                Persist(state);
            }
            // Schritt 6: nach der lic-Umstellung wird die Cloud-Datenbank migriert. Bis das verifiziert ist,
            // keine lokalen Daten anrühren.
            if (state.Step < MigrationStep.CloudMigrate)
            {
                await RunCloudMigrateAsync(state, observer, ct);
                state.Step = MigrationStep.CloudMigrate;
                Persist(state);
            }
            // CleanSlate runs only after the CloudMigrate marker was saved. Local databases are
            // therefore dropped only after the cloud migration was verified as Completed with no
            // legacy documents left.
            if (state.Step < MigrationStep.CleanSlate)
            {
                await RunCleanSlateAsync(state, observer, ct);
                state.Step = MigrationStep.CleanSlate;
                Persist(state);
            }
            if (state.Step < MigrationStep.LocalReconfigure)
            {
                await RunLocalReconfigureAsync(state, observer, ct);
                state.Step = MigrationStep.LocalReconfigure;
                Persist(state);
            }
        }
        catch (Exception ex)
        {
            HandleStepFailure(state, ex);
            throw;
        }
    }

    private void HandleStepFailure(MigrationState state, Exception ex)
    {
        // Steps that already handle failure internally would otherwise be overwritten here —
        // clobbering the message/rollback info they just recorded. Only fill in the failure state if no
        // inner handler did it already.
        if (state.Status != MigrationPhase.Failed)
        {
            state.Status = MigrationPhase.Failed;
            state.Error = ex.Message;
            Persist(state);
        }
    }

    // A migration past the preflight counts as interrupted if it is still stored as Running, or if it is
    // before Done with a status other than AwaitingConfirmation, Failed or Completed.
    private static bool IsInterruptedMidFlight(MigrationState state)
    {
        // Example: Freeze with Running is interrupted, while SwitchToNext with Failed is not.
        // Start may therefore overwrite a failed run, and Resume remains the way to continue it.
        var stepZumFortsetzen = state.Step;
        if (stepZumFortsetzen is MigrationStep.None or MigrationStep.Preflight)
            return false;
        if (state.Status != MigrationPhase.Running)
            return stepZumFortsetzen < MigrationStep.Done
                && state.Status is not (MigrationPhase.AwaitingConfirmation or MigrationPhase.Failed or MigrationPhase.Completed);
        return true;
    }

    // Single-flight guard: refuse a second Start/Resume while one is already running (e.g. a double-click).
    private bool TryAcquireRunGuard() => Interlocked.CompareExchange(ref _running, 1, 0) == 0;
    /// <summary>
    /// The release is unconditional. Each caller uses freigegeben so it runs once per acquired run.
    /// </summary>
    private void ReleaseRunGuard() => Interlocked.Exchange(ref _running, 0);

    private void Persist(MigrationState state)
    {
        // Every save stamps UpdatedAt, so the timestamp shows the last activity even during waits
        // that change nothing else.
        state.UpdatedAt = DateTime.UtcNow;
        _stateStore.Save(state);
    }

    // Drains a replication progress stream while persisting the state on every message, so a crash during a long
    // transfer leaves current state on disk.
    private async Task DrainWithHeartbeatAsync(IObservable<string> progress, MigrationState state, IObserver<string> observer, CancellationToken ct)
    {
        // Cancelling ct ends the drain with an exception, and an error in the progress stream
        // propagates to the calling step.
        await progress.ForEachAsync(msg =>
        {
            observer.OnNext(msg);
            Persist(state);
        }, ct);
    }
}
