using System.Diagnostics;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services.Update;

/// <summary>
/// Der Windows-Update-Agent: prueft periodisch den Update-Feed, laedt eine neuere Installer-EXE,
/// prueft Manifest-Signatur + SHA-256 VOR jeder Ausfuehrung, startet sie silent und realisiert per
/// Health-Check und Versionsvergleich Rollback. Unterscheidet "Datei geladen" von "Dienst antwortet"
/// und prueft die Version.
/// </summary>
public class WindowsUpdateAgentService : BackgroundService
{
    /// <summary>
    /// The file name of the key cache in the updates directory; a key stored there is pinned, and the
    /// key is fetched only while none is stored.
    /// </summary>
    internal const string PublicKeyCacheFileName = "zenrono-update-public-key.pem";
    // Harte Obergrenze gegen endloses Weiterlaufen.
    private const int MaxHealthAttempts = 1000;

    private readonly ILogger<WindowsUpdateAgentService> _logger;
    private readonly UpdateStateStore _stateStore;
    private readonly IConfigService _config;
    private readonly IOsToolsService _osTools;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<TimeSpan> _systemUptime;
    private readonly Func<HttpMessageHandler> _handlerFactory;
    private readonly Action<string, string, string> _startProcess;
    private readonly Func<CancellationToken, Task<bool>> _selfHealthCheck;
    private readonly Func<CancellationToken, Task<bool>> _coreHealthCheck;
    private readonly Func<bool> _coreExpected;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly SemaphoreSlim _wakeUp = new(0, 1);
    private readonly Func<string> _readInstalledVersion;
    private readonly Func<bool> _isExternalSetupInProgress;
    private readonly Func<bool> _setupSperreDateiVorhanden;
    /// <summary>UTC-Zeit, zu der die veraltete Setup-Sperre gemeldet wurde.</summary>
    private DateTime? _veralteteSperreGemeldet;
    private readonly string _updatesDir;
    private readonly WindowsComponentStager _componentStager;
    private readonly string _componentsRoot;
    private readonly string _componentActivationScript;
    private readonly string _componentActivationResultFile;
    /// <summary>Was dieses Produkt über den Feed prüft, lädt und wie ein Setup installiert wird.</summary>
    private readonly UpdateRollenProfil _profil;
    /// <summary>
    /// True, wenn auf diesem Rechner das Windows-Client-Setup nachweislich gelaufen ist
    /// (<see cref="AppPaths.ClientInstalledVersionFile"/>). Injizierbar, damit Rolle×Marke-Fälle testbar
    /// bleiben, ohne ein gebrandetes Setup zu faken.
    /// </summary>
    private readonly Func<bool> _clientSetupInstalliert;
    private int _isRunning;

    /// <summary>Version aus dem letzten Feed-Check — auch wenn kein Update nötig war (für /api/update/status).</summary>
    private string? _lastFeedVersion;

    /// <summary>
    /// Startzeit des laufenden Dienstprozesses. Zerbrochene Suchmarken vergangener Läufe datieren vor
    /// diesem Zeitpunkt (siehe <see cref="RaeumeVerwaisteSucheAuf"/>).
    /// </summary>
    private readonly DateTime _dienstStartUtc;

    public WindowsUpdateAgentService(
        ILogger<WindowsUpdateAgentService> logger,
        UpdateStateStore stateStore,
        IConfigService config,
        IOsToolsService osTools,
        Func<DateTimeOffset>? now = null,
        Func<HttpMessageHandler>? httpHandlerFactory = null,
        Action<string, string, string>? startProcess = null,
        Func<CancellationToken, Task<bool>>? selfHealthCheck = null,
        Func<CancellationToken, Task<bool>>? coreHealthCheck = null,
        Func<bool>? coreExpected = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<string>? readInstalledVersion = null,
        Func<bool>? setupInProgress = null,
        string? updatesDir = null,
        Func<TimeSpan>? systemUptime = null,
        WindowsComponentStager? componentStager = null,
        string? componentsRoot = null,
        string? componentActivationScript = null,
        string? componentActivationResultFile = null,
        AppRolle rolle = AppRolle.Server,
        Func<bool>? clientSetupInstalliert = null,
        Func<bool>? setupSperreDateiVorhanden = null)
    {
        _profil = UpdateRollenProfil.Fuer(rolle);
        _clientSetupInstalliert = clientSetupInstalliert ?? (() => File.Exists(AppPaths.ClientInstalledVersionFile));
        _logger = logger;
        _stateStore = stateStore;
        _config = config;
        _osTools = osTools;
        _now = now ?? (() => DateTimeOffset.Now);
        _handlerFactory = httpHandlerFactory ?? (() => new HttpClientHandler());
        _startProcess = startProcess ?? StartProcessDefault;
        _selfHealthCheck = selfHealthCheck ?? UrlHealthCheck("http://127.0.0.1:3000/healthz");
        _coreHealthCheck = coreHealthCheck ?? UrlHealthCheck("http://127.0.0.1:3040/version");
        // Vor der ersten Kernsynchronisation ist der Core legitim noch nicht installiert: erst die
        // erfolgreich abgeschlossene Initialinstallation darf ihn zur Pflicht fuer den Health-Check machen.
        _coreExpected = coreExpected ?? (() => File.Exists(AppPaths.WindowsInitialSyncFile));
        _delay = delay ?? Task.Delay;
        _readInstalledVersion = readInstalledVersion ?? ReadInstalledVersionDefault;
        _isExternalSetupInProgress = setupInProgress ?? (() => SetupSperre.Pruefe(
            AppPaths.SetupInProgressFile, _now().UtcDateTime, _logger, ref _veralteteSperreGemeldet));
        _setupSperreDateiVorhanden = setupSperreDateiVorhanden ?? (() => File.Exists(AppPaths.SetupInProgressFile));
        _updatesDir = updatesDir ?? AppPaths.UpdatesDir;
        _systemUptime = systemUptime ?? (() => TimeSpan.FromMilliseconds(Environment.TickCount64));
        var prisaVanInstallDir = Directory.GetParent(
            AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))?.FullName
            ?? AppContext.BaseDirectory;
        _componentStager = componentStager ?? new WindowsComponentStager();
        _componentsRoot = componentsRoot ?? Path.Combine(prisaVanInstallDir, "components");
        _componentActivationScript = componentActivationScript
            ?? Path.Combine(prisaVanInstallDir, "setup", "activate-components.ps1");
        _componentActivationResultFile = componentActivationResultFile
            ?? Path.Combine(AppPaths.DataDir, "component-activation-result.json");
        _dienstStartUtc = UtcNow();
    }

    // ====================================================================
    //  Öffentlicher Read-Wrapper (für Endpoint + Tests)
    // ====================================================================

    /// <summary>True, wenn die Betriebszeit beim Dienststart kurz genug ist, um als Systemstart zu gelten (kein manueller Dienststart).</summary>
    internal static bool IstEchterSystemstart(TimeSpan uptime) =>
        uptime < StartupInstallMaxUptime;

    /// <summary>Die im Feed zuletzt gesehene Version (null vor dem ersten erfolgreichen Check).</summary>
    public string? LastFeedVersion => _lastFeedVersion;

    /// <summary>
    /// True, wenn der Agent <em>diese</em> Maschine automatisch aktualisiert. Ein installierter
    /// Desktop-Client ist das nicht (siehe <see cref="UpdateRollenProfil.Fuer"/>) — der Agent
    /// aktualisiert dann nur noch von Hand. Maßgeblich ist das Setup-Ergebnis, nicht die config:
    /// sonst genügte eine geerbte <c>prisavan.json</c> mit <c>"Role":"client"</c> auf dem Server,
    /// um diesen still außer Kraft zu setzen.
    /// </summary>
    public bool AutomatischAktiv =>
        _profil.Artefakt != "client" && !_clientSetupInstalliert();

    /// <summary>Installierte Version (Versionsmarke) — für manuelle Update-Prüfung/Chat.</summary>
    public string? InstalledVersion => _readInstalledVersion();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (_osTools.IsLinux)
        {
            _logger.LogDebug("Update-Agent: Linux erkannt — pacman bleibt für Updates zuständig, Agent schläft.");
            return;
        }

        try
        {
            RaeumeVerwaisteSucheAuf();

            // Während das externe Master-Setup läuft, würde ein eigener Healthcheck diesen legitimen
            // Wartungszustand als fehlgeschlagenes Update bewerten.
            var externesSetupBeendet = false;
            if (_isExternalSetupInProgress())
            {
                _logger.LogInformation(
                    "Update-Agent: externes Windows-Setup laeuft — Feed-Check wartet auf Abschlussmarke.");
                // 150 attempts of 2 s each wait up to 5 minutes; the loop also ends as soon as the
                // lock is gone.
                for (var attempt = 0; attempt < 150 && _isExternalSetupInProgress(); attempt++)
                    await _delay(TimeSpan.FromSeconds(2), stoppingToken);

                if (_isExternalSetupInProgress())
                {
                    _logger.LogWarning(
                        "Update-Agent: Setup-Sperre nach 5 Minuten noch aktiv — kein Feed-Check, bis sie weg oder aelter als {Minuten} min ist.",
                        (int)SetupSperre.VeraltetNach.TotalMinutes);
                    // After the 5 minutes this only waits minute by minute; the loop ends when
                    // SetupSperre.Pruefe no longer reports the lock, either because the file was
                    // removed or because the lock counts as outdated.
                    while (_isExternalSetupInProgress())
                        await _delay(TimeSpan.FromMinutes(1), stoppingToken);
                    // Eine nur veraltete Sperre gilt nicht als beendetes Setup, erst die entfernte Sperrdatei.
                    externesSetupBeendet = !_setupSperreDateiVorhanden();
                }
                else
                {
                    // Das Setup ist innerhalb der Wartezeit beendet worden.
                    externesSetupBeendet = true;
                }
            }

            // The first pass may adopt a newer version from the external setup over a pending one;
            // it has to run before the health check, which would otherwise judge that version
            // against the wrong expected value.
            ReconcileInstalledVersion(externesSetupBeendet);
            // A rollback already finished by the activation script has to clear PendingVersion
            // before ResolvePendingInstallAsync, so the health check does not wait for a version
            // that was withdrawn on purpose.
            ReconcileComponentActivationResult();
            await ResolvePendingInstallAsync(stoppingToken);
            // The result file is removed after the health check, so a later start never evaluates
            // the same result again.
            TryDeleteComponentActivationResult();
            // The second reconcile pass, without superseding, adopts a marker that changed while
            // the health check or rollback was running.
            ReconcileInstalledVersion();

            if (!AutomatischAktiv)
            {
                if (_profil.Artefakt == "master")
                {
                    _logger.LogError(
                        "Update-Agent: Rolle server, aber das Client-Setup ist installiert ({Marke}) — keine automatische Aktualisierung. prisavan.json pruefen (\"Role\":\"client\").",
                        AppPaths.ClientInstalledVersionFile);
                }

                // Desktop-Client: kein Feed-Check, kein Auslösen eines Installers. Der Dienst bleibt nur
                // wegen "Update jetzt installieren" am Leben.
                _logger.LogInformation("Update-Agent: Windows-Client — automatische Aktualisierung aus, nur noch von Hand (\"Update jetzt installieren\").");
                // On a client the agent stays alive only until the service stops; manual installs
                // start through TryStartCheckNow.
                await Task.Delay(Timeout.Infinite, stoppingToken);
                return;
            }

            using var configSubscription = SubscribeConfigChanges();
            var consecutiveFailures = 0;
            var uptime = _systemUptime();
            // Only the very first cycle after a real system start may install outside the window;
            // every later cycle runs with false.
            var firstCycleAfterStart = IstEchterSystemstart(uptime);
            if (!firstCycleAfterStart)
            {
                _logger.LogInformation("Update-Agent: Dienststart bei Betriebszeit {Uptime} — kein Systemstart, ein bereitliegendes Update wartet auf das Wartungsfenster.",
                    uptime);
            }
            while (!stoppingToken.IsCancellationRequested)
            {
                var checkSucceeded = await RunGuardedCycleAsync(stoppingToken, firstCycleAfterStart);
                firstCycleAfterStart = false;
                // The failure counter drives the backoff: from RetryBaseInterval (1 h) up to
                // MaxRetryDelay (6 h), and it resets to 0 after a successful check.
                consecutiveFailures = checkSucceeded ? 0 : consecutiveFailures + 1;

                // SystemId ist stabil → pro Kunde ein fester Zeitpunkt im Fenster, und
                // haengende Kunden spreizen sich automatisch.
                var systemId = _config.CurrentConfig.SystemId;
                var delay = consecutiveFailures == 0
                    ? ErrorReportSchedulePlanner.NextDelay(0, PollInterval, PollInterval, stableSeed: systemId)
                    : ErrorReportSchedulePlanner.NextDelay(
                        consecutiveFailures, RetryBaseInterval, MaxRetryDelay, stableSeed: systemId);

                // Liegt nach einem erfolgreichen Prüflauf ein Update bereit, wartet der naechste Lauf
                // auf den Beginn des Wartungsfensters.
                if (consecutiveFailures == 0
                    && _stateStore.Load().LastResult is "downloaded" or "components-downloaded" &&
                    _config.CurrentConfig is { } fensterCfg)
                {
                    delay = UpdateFenster.BisZumNaechstenStart(
                        _now(), fensterCfg.UpdateWindowStart, fensterCfg.UpdateWindowEnd, systemId, delay);
                }

                // A fresh linked token per round makes sure the task that is still waiting (delay
                // or wake-up) is cancelled and no longer holds the semaphore.
                using var iterationCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                var delayTask = Task.Delay(delay, iterationCts.Token);
                var wakeTask = _wakeUp.WaitAsync(iterationCts.Token);
                // A config change releases _wakeUp and ends the wait early; otherwise the computed
                // delay ends it.
                await Task.WhenAny(delayTask, wakeTask);
                // den jeweils noch wartenden Task (Delay oder Wakeup) abbrechen
                await iterationCts.CancelAsync();
            }
        }
        catch (OperationCanceledException)
        {
            // Dienst wird regulär beendet.
        }
    }

    /// <summary>
    /// Wertet das Ergebnis der Komponenten-Aktivierung aus: Hat das Aktivierungsskript die ausstehende
    /// Version bereits zurueckgerollt, wird sie nicht mehr als Pending-Version geprueft.
    /// </summary>
    private void ReconcileComponentActivationResult()
    {
        try
        {
            if (!File.Exists(_componentActivationResultFile))
                return;
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(_componentActivationResultFile));
            var root = document.RootElement;
            var version = root.GetProperty("version").GetString();
            var status = root.GetProperty("status").GetString();
            if (!string.Equals(status, "rollback", StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(version))
            {
                return;
            }

            var state = _stateStore.Load();
            if (!string.Equals(state.PendingVersion, version, StringComparison.Ordinal))
                return;
            state.PendingVersion = null;
            state.LastResult = "components-rollback";
            _stateStore.Save(state);
            TryDeleteComponentActivationResult();
            _logger.LogWarning(
                "Update-Agent: Komponenten-Aktivierung {Version} wurde bereits auf den vorherigen Dienststand zurueckgerollt.",
                version);
        }
        catch (Exception ex) when (ex is IOException
            or UnauthorizedAccessException
            or System.Text.Json.JsonException
            or InvalidOperationException)
        {
            _logger.LogWarning(ex,
                "Update-Agent: Komponenten-Aktivierungsergebnis ist unlesbar — normaler Pending-Healthcheck bleibt aktiv.");
        }
    }

    private void TryDeleteComponentActivationResult()
    {
        try
        {
            File.Delete(_componentActivationResultFile);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(ex,
                "Update-Agent: Komponenten-Aktivierungsergebnis konnte nicht entfernt werden.");
        }
    }

    /// <summary>
    /// Abonniert Config-Aenderungen: Aendern sich UpdateChannel oder das Update-Fenster, wird die
    /// Warteschleife sofort geweckt (User warten nicht bis zum naechsten Tick). Die erste Beobachtung
    /// setzt nur den Ausgangswert.
    /// </summary>
    private IDisposable? SubscribeConfigChanges()
    {
        try
        {
            string? seenChannel = null;
            string? seenStart = null;
            string? seenEnd = null;

            var observable = _config.ConfigObservable;
            return observable?.Subscribe(new Action<PrisaVan.Models.AppConfig>((cfg) =>
            {
                // The first notification only records the starting value; seenChannel stays null
                // until then, so even a null channel from the config counts as not yet observed.
                var beobachtet = seenChannel is not null;
                var geaendert = beobachtet
                    && (cfg.UpdateChannel != seenChannel
                        || cfg.UpdateWindowStart != seenStart
                        || cfg.UpdateWindowEnd != seenEnd);
                seenChannel = cfg.UpdateChannel;
                seenStart = cfg.UpdateWindowStart;
                seenEnd = cfg.UpdateWindowEnd;
                // Checking CurrentCount == 0 keeps the semaphore, which has a maximum of 1, from
                // receiving a second Release, which would throw SemaphoreFullException.
                if (geaendert && _wakeUp.CurrentCount == 0)
                {
                    _logger.LogInformation("Update-Agent: Kanal/Fenster geändert — sofortiger Re-Check.");
                    _wakeUp.Release();
                }
            }));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Update-Agent: ConfigObservable nicht verfügbar — Änderungen greifen ab nächstem Tick.");
            return null;
        }
    }

    private async Task<bool> RunGuardedCycleAsync(CancellationToken ct, bool installOnStartup)
    {
        // While a manual check is running the cycle counts as successful, so the running manual
        // check does not raise the failure counter.
        if (Interlocked.CompareExchange(ref _isRunning, 1, 0) != 0)
            return true;

        try
        {
            return await RunUpdateCycleOnceAsync(ct, manuell: false, installOnStartup: installOnStartup);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Update-Agent: Zyklus fehlgeschlagen");
            return false;
        }
        finally
        {
            Interlocked.Exchange(ref _isRunning, 0);
        }
    }

    /// <summary>
    /// Startet einen manuellen Update-Check außerhalb der periodischen Timer-Schleife, aber dennoch unter
    /// demselben Mutex, im Hintergrund. Der Download läuft jederzeit; installiert wird im Wartungsfenster
    /// oder sofort, wenn <paramref name="installImmediately"/> gesetzt ist.
    /// </summary>
    public bool TryStartCheckNow(bool installImmediately = false)
    {
        // The same _isRunning guard as the periodic loop prevents two cycles from swapping files
        // or writing the state file at the same time.
        if (Interlocked.CompareExchange(ref _isRunning, 1, 0) != 0)
        {
            // Bereits ein Zyklus aktiv → nicht erneut starten; sofortiger Exit ohne Locks.
            return false;
        }

        // Ein Klick ist ein neuer Auftrag: eine alte Fehlermeldung im Verlauf darf nicht bis zum Ende des
        // neuen Download-/Installstarts stehen bleiben und den Nutzer als Premature-Exit verunsichern.
        var eingeleitet = _stateStore.Load();
        // The state is set to checking synchronously, before Task.Run, so a status query right
        // after the click already sees the new request.
        eingeleitet.LastCheckUtc = UtcNow();
        eingeleitet.LastResult = "checking";
        _stateStore.Save(eingeleitet);

        _ = Task.Run(async () =>
        {
            try
            {
                // CancellationToken.None: the manual run is not bound to the service stop token
                // and runs to its end even while the service is stopping.
                await RunUpdateCycleOnceAsync(CancellationToken.None, installImmediately, manuell: true);
            }
            catch (Exception ex)
            {
                // Zyklus hat eine Ausnahme geworfen → "checking" muss ein Ende bekommen, sonst zeigt der
                // Chat die Suche auf unbestimmte Zeit ("die Update-Suche läuft noch immer").
                var fehlgeschlagen = _stateStore.Load();
                // Only overwrite checking; a cycle that already wrote its own result keeps that
                // more precise reason.
                if (fehlgeschlagen.LastResult == "checking")
                {
                    fehlgeschlagen.LastResult = "manual-check-failed";
                    _stateStore.Save(fehlgeschlagen);
                }
                _logger.LogError(ex, "Update-Agent: manueller Check fehlgeschlagen");
            }
            finally
            {
                // Guard immer freigeben (auch wenn Zyklus ohne Install/Ausnahme endet).
                Interlocked.Exchange(ref _isRunning, 0);
            }
        });

        return true;
    }

    /// <summary>
    /// Ein Check-Zyklus: Key → Feed-Manifest holen → Signatur gegen den geladenen Key prüfen →
    /// ggf. neue EXE laden (sha256-verifiziert) → starten.
    /// Gibt true zurück, wenn der Feed ordentlich erreicht und geprüft wurde (kein Netzwerk-/Key-/
    /// Download-Fehler) — maßgeblich für die verdichtete Fehlermeldung im Geräterapport. Ein preflight
    /// gefundenes "kein Handlungsbedarf" ist ebenfalls ein erfolgreich geprüfter Zyklus.
    /// </summary>
    internal async Task<bool> RunUpdateCycleOnceAsync(CancellationToken ct = default, bool installImmediately = false, bool installOnStartup = false, bool manuell = false)
    {
        var cfg = _config.CurrentConfig;
        // A manual check bypasses this client guard; the decision whether to install is made later
        // through installImmediately.
        if (!manuell && !AutomatischAktiv)
        {
            _logger.LogDebug("Update-Agent: Windows-Client — kein automatischer Lauf.");
            return true;
        }
        if (!cfg.UpdateAgentEnabled)
        {
            _logger.LogDebug("Update-Agent: deaktiviert (UpdateAgentEnabled=false) — nichts zu tun.");
            // Bleibt "checking" stehen, meldet die Suche einen falschen Fehlgrund und kippt über den
            // Premature-exit-Watchdog nach 120 s auf "manual-check-failed" — für die Ursache falsch.
            if (manuell) SchreibeFruehesEnde("deaktiviert");
            return true;
        }

        // Der externe Guard hat gerade "ein Setup läuft" gemeldet; ein Update-Durchlauf (ggf. mit
        // Install) würde parallel zum laufenden Master-Setup Dateien tauschen.
        if (_isExternalSetupInProgress())
        {
            _logger.LogInformation("Update-Agent: Master-Setup läuft — kein paralleler Feed-/Installationslauf.");
            if (manuell) SchreibeFruehesEnde("setup-laeuft");
            return true;
        }

        var state = _stateStore.Load();

        // Nie parallel zum Healthcheck eines frisch installierten Updates.
        if (state.PendingVersion is not null)
        {
            _logger.LogDebug("Update-Agent: Installation {Version} ausstehend — Zyklus übersprungen.", state.PendingVersion);
            // Ohne diesen Schlusszustand wurde bei manuellem Check "checking" nie aufgelöst, sodass
            // der Web-Chat auf unbestimmte Zeit "Update-Suche (PC) läuft" meldete.
            if (manuell) SchreibeFruehesEnde("installation-ausstehend");
            return true;
        }

        using var client = new HttpClient(_handlerFactory()) { Timeout = TimeSpan.FromMinutes(10) };

        var pem = await ResolvePublicKeyAsync(cfg, client, ct);
        if (pem is null)
        {
            // Weder Fetch noch Cache liefern einen Key → fail-closed, Update wird NICHT eingespielt und
            // das Ergebnis wird gemerkt (erzwungener Fail-Closed-Fallback, kein Weiter-so).
            state.LastCheckUtc = UtcNow();
            state.LastResult = "key-unavailable";
            _stateStore.Save(state);
            _logger.LogWarning("Update-Agent: kein Public Key (Fetch UND Cache fehlgeschlagen) — fail-closed, kein Update.");
            // false counts as a failed check and drives the backoff; key-unavailable stays in the
            // state for the status display.
            return false;
        }

        var channel = MapChannel(cfg.UpdateChannel);
        // Pro Rolle ein eigener Feed-Unterpfad (UpdateRollenProfil); auf dem Server bleibt das der Bestandsfeed.
        var feedBase = cfg.UpdateFeedUrl.TrimEnd('/') + "/" + _profil.FeedUnterpfad + channel;

        string manifestJson, signature;
        try
        {
            manifestJson = await GetStringNoCacheAsync(client, feedBase + "/manifest.json", ct);
            // Trim removes trailing line breaks from the signature file, which would otherwise
            // break the verification.
            signature = (await GetStringNoCacheAsync(client, feedBase + "/manifest.sig", ct)).Trim();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            state.LastCheckUtc = UtcNow();
            state.LastResult = "feed-unavailable";
            _stateStore.Save(state);
            _logger.LogWarning(ex, "Update-Agent: Feed nicht erreichbar ({FeedBase}).", feedBase);
            return false;
        }

        // LastCheckUtc is only set after the feed was reached; feed and key errors above set it
        // themselves.
        state.LastCheckUtc = UtcNow();

        // Signatur ist VOR jeder Auswertung/Ausführung zu prüfen.
        using (var verifier = new UpdateSignatureVerifier(pem))
        {
            if (!verifier.Verify(manifestJson, signature))
            {
                state.LastResult = "signature-invalid";
                _stateStore.Save(state);
                _logger.LogWarning("Update-Agent: Manifest-Signatur ungültig — Abbruch VOR dem Download.");
                // Der Feed wurde ordentlich erreicht und geprüft — eine ungültige Signatur ist ein
                // anderer Fehler als ein Netzwerkabbruch (verdichtete Fehlermeldung im Geräterapport).
                return true;
            }
        }

        var manifest = UpdateManifest.Parse(manifestJson);
        if (manifest is null)
        {
            state.LastResult = "manifest-invalid";
            _stateStore.Save(state);
            _logger.LogWarning("Update-Agent: Manifest unparsebar — Abbruch.");
            return true;
        }

        // Version des Feeds merken (Status-API: Nutzer sehen "Feed zeigt XX" auch ohne Update).
        _lastFeedVersion = manifest.Version;

        var installedMark = _readInstalledVersion()?.Trim();
        // The check counts as up to date when either the state or the marker is at least the feed
        // version; either source alone stops a downgrade or reinstall.
        var stateAktuell = state.CurrentVersion is not null
            && !VersionComparer.IsNewer(manifest.Version, state.CurrentVersion);
        var markeAktuell = !string.IsNullOrWhiteSpace(installedMark)
            && !VersionComparer.IsNewer(manifest.Version, installedMark);

        if (stateAktuell || markeAktuell)
        {
            state.LastResult = "no-update";
            _stateStore.Save(state);
            return true;
        }

        // Die automatische Prüfung überspringt bekannte Fehlschläge (kein Neuversuch jede Stunde).
        // Eine Sofortinstallation von Hand umgeht sie — ausdrücklich gewollt ("Update jetzt installieren").
        var bekannterFehlschlag = state.FehlgeschlageneVersion?.Trim()
            .Equals(manifest.Version.Trim(), StringComparison.OrdinalIgnoreCase) == true;
        if (bekannterFehlschlag && !installImmediately)
        {
            state.LastResult = "version-fehlgeschlagen";
            _stateStore.Save(state);
            _logger.LogDebug("Update-Agent: Feed-Version {Version} ist als fehlgeschlagen gemerkt — kein automatischer Neuversuch.",
                manifest.Version);
            return true;
        }

        // Vertrauensgrenze: auf einer Maschine mit Client-Setup wird nie das Master-Setup installiert,
        // selbst wenn die Rolle das hergibt (config/Marke widersprechen sich). Die config einer manuellen
        // prisavan.json ist nicht vertrauenswürdig, das Setup-Ergebnis schon.
        if (_profil.Artefakt == "master" && _clientSetupInstalliert())
        {
            state.LastResult = "master-auf-client-verweigert";
            _stateStore.Save(state);
            _logger.LogError(
                "Update-Agent: Rolle server, aber das Client-Setup ist installiert ({Marke}) — Master-Setup {Version} wird NICHT eingespielt. prisavan.json pruefen (\"Role\":\"client\").",
                AppPaths.ClientInstalledVersionFile, manifest.Version);
            return true;
        }

        // Windows-Client: ein manueller Check meldet nur "verfügbar"; installiert wird ausschließlich
        // auf ausdrücklichen Wunsch ("Update jetzt installieren").
        if (!AutomatischAktiv && !installImmediately)
        {
            state.LastResult = "update-verfuegbar";
            _stateStore.Save(state);
            _logger.LogInformation("Update-Agent: Windows-Client — Version {Version} verfuegbar, Installation nur von Hand.",
                manifest.Version);
            return true;
        }

        // Komponenten-Updates (nur Beta-Kanal und wenn aktiviert): der Stager prueft die Komponenten.
        // Jeder Fehler faellt ohne Verlust des laufenden Kerns auf das klassische Vollsetup zurueck.
        WindowsComponentStageResult? componentStage = null;
        // Component updates only run in the beta channel and only when both the role profile and
        // the config allow them; any error below sets componentStage back to null and falls back
        // to the full setup.
        if (_profil.Komponenten
            && cfg.WindowsComponentUpdatesEnabled
            && string.Equals(channel, "beta", StringComparison.Ordinal))
        {
            try
            {
                var activeMarker = Path.Combine(_componentsRoot, "active-version.txt");
                var activeVersion = File.Exists(activeMarker)
                    ? File.ReadAllText(activeMarker).Trim()
                    : null;
                componentStage = await _componentStager.StageAsync(
                    client,
                    cfg.UpdateFeedUrl.TrimEnd('/') + "/components",
                    pem,
                    _componentsRoot,
                    activeVersion,
                    ct);
                // Components and setup must point to the same version, because the health check
                // then compares the marker with manifest.Version.
                if (!string.Equals(componentStage.Version, manifest.Version, StringComparison.Ordinal))
                    throw new InvalidDataException("Komponenten- und Setup-Feed zeigen auf unterschiedliche Versionen.");
                // The version is placed in double quotes in the PowerShell arguments; a quote
                // inside it would break the argument string.
                if (manifest.Version.Contains('"'))
                    throw new InvalidDataException("Ungueltige Versionskennung fuer die Komponenten-Aktivierung.");
                if (!File.Exists(_componentActivationScript))
                {
                    throw new FileNotFoundException(
                        "Komponenten-Aktivierung fehlt; Vollsetup wird verwendet.",
                        _componentActivationScript);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                componentStage = null;
                _logger.LogWarning(ex,
                    "Update-Agent: Komponenten-Staging fehlgeschlagen — sicherer Fallback auf Vollsetup.");
            }
        }

        var artifact = manifest.Artifacts.FirstOrDefault(a => a.Name == _profil.Artefakt);
        if (artifact is null)
        {
            state.LastResult = $"no-{_profil.Artefakt}-artifact";
            _stateStore.Save(state);
            _logger.LogWarning("Update-Agent: Manifest {Version} ohne Artefakt '{Artefakt}'.", manifest.Version, _profil.Artefakt);
            return true;
        }

        // Jede Feed-Version bekommt ihren eigenen Ordner — das Setup der Vorversion bleibt so für
        // den Rollback erhalten.
        var stagingDir = componentStage?.Directory ?? Path.Combine(_updatesDir, manifest.Version);
        var targetFile = Path.Combine(stagingDir, artifact.File);

        // An existing target file with a matching hash is reused, so a download finished outside
        // the window is not fetched again.
        if (componentStage is null
            && (!File.Exists(targetFile) || !HashMatchesHex(targetFile, artifact.Sha256)))
        {
            var downloadProblem = await DownloadArtifactAsync(
                client, feedBase, artifact, state.CurrentVersion, stagingDir, targetFile, ct);
            if (downloadProblem is not null)
            {
                state.LastResult = downloadProblem;
                _stateStore.Save(state);
                return false;
            }
        }

        // Installation nur im Update-Fenster, nach einem Systemstart oder auf manuellen Wunsch;
        // der Download oben darf ruhig außerhalb laufen.
        var stimmtFenster = UpdateFenster.IstImFenster(_now(), cfg.UpdateWindowStart, cfg.UpdateWindowEnd);
        // Outside the window, without a system start and without a manual request, the file only
        // stays ready; the main loop then waits until the window starts.
        if (!installImmediately && !installOnStartup && !stimmtFenster)
        {
            state.LastResult = componentStage is null ? "downloaded" : "components-downloaded";
            _stateStore.Save(state);
            _logger.LogInformation("Update-Agent: {Version} bereitgestellt — außerhalb des Installationsfensters ({Start}-{End}).",
                manifest.Version, cfg.UpdateWindowStart, cfg.UpdateWindowEnd);
            return true;
        }

        if (installImmediately)
        {
            _logger.LogInformation("Update-Agent: manuelle Sofortinstallation von {Version} angefordert.", manifest.Version);
        }

        // PendingVersion is saved before the setup starts: the setup stops the service, and the
        // next start has to find the pending installation for the health check.
        state.PendingVersion = manifest.Version;
        state.LastInstallUtc = UtcNow();
        state.LastResult = "install-started";
        _stateStore.Save(state);

        // Das Setup bzw. die Komponenten-Aktivierung laeuft mit dem Staging-Ordner als Arbeitsverzeichnis.
        var fileName = componentStage is null ? targetFile : "powershell.exe";
        var arguments = componentStage is null
            ? "/S"
            : $"-NoProfile -ExecutionPolicy Bypass -File \"{_componentActivationScript}\" -ComponentsRoot \"{_componentsRoot}\" -Version \"{manifest.Version}\"";
        _logger.LogInformation("Update-Agent: starte {Mode} fuer {Version} ({Reason}, WorkingDirectory={Dir}).",
            componentStage is null ? "Vollsetup" : "Komponenten-Aktivierung",
            manifest.Version,
            installImmediately ? "manuell"
                : installOnStartup && !stimmtFenster ? "Neustart"
                : "Wartungsfenster",
            stagingDir);
        try
        {
            _startProcess(fileName, arguments, stagingDir);
        }
        catch (Exception ex)
        {
            // Setup nicht gestartet: PendingVersion bliebe sonst stehen und der Update-Zyklus steckte fest.
            state.PendingVersion = null;
            state.LastResult = "install-start-failed";
            _stateStore.Save(state);
            _logger.LogError(ex, "Update-Agent: Setup-Start {File} fehlgeschlagen — PendingVersion zurückgenommen, Retry im nächsten Zyklus.", targetFile);
        }

        // true even after a failed setup start: the feed was checked correctly, and the cycle is
        // retried on the next run.
        return true;
    }

    /// <summary>
    /// Räumt einen hängengebliebenen manuellen Check auf: Steht "checking" schon beim Dienststart, kann
    /// die Suche nur in einem früheren Prozess begonnen haben, der vor ihrem Ende beendet wurde (Dienst
    /// gestoppt, Rechner aus) — nach einem Neustart läuft von alledem nichts mehr. Solange der Zustand
    /// "checking" bliebe, zeigte der Web-Chat die Suche auf unbestimmte Zeit an
    /// ("die Update-Suche läuft noch immer"), obwohl zu der Zeit gar keiner lief.
    /// Eine im selben Prozess gestartete, noch laufende Suche ist jünger als der Dienst und bleibt unberührt.
    /// </summary>
    internal void RaeumeVerwaisteSucheAuf()
    {
        var state = _stateStore.Load();
        if (state.LastResult != "checking")
            return;

        // Fehlt "LastCheckUtc" (obwohl der Zustand noch "checking" zeigt), ist die Suche vom Lebensalter
        // dieses Prozesses nicht zu unterscheiden: aufräumen statt auf ein Ende warten, das es nicht gibt.
        if (state.LastCheckUtc is { } gesucht && gesucht >= _dienstStartUtc)
            return;

        state.LastResult = "manual-check-failed";
        _stateStore.Save(state);
        _logger.LogWarning(
            "Update-Agent: Suche von {Zeit:u} wurde nie beendet (Dienst/PC dazwischen beendet) — als fehlgeschlagen vermerkt.",
            state.LastCheckUtc);
    }

    /// <summary>
    /// Merkt den Grund, aus dem die Suche nicht zur eigentlichen Prüfung kam, als Endzustand.
    /// Ohne Endzustand schaltet der Premature-exit-Watchdog nach 120 s auf "manual-check-failed" um —
    /// also auf einen Grund, der das wahre Problem zudeckt.
    /// Schreibt nur, wenn <see cref="RaeumeVerwaisteSucheAuf"/> den "checking"-Vermerk noch nicht
    /// in `manual-check-failed` abgeräumt hat — sonst klebte ein verspäteter Endzustand an einem
    /// bereits abgeschlossenen Versuch.
    /// </summary>
    private void SchreibeFruehesEnde(string ergebnis)
    {
        var state = _stateStore.Load();
        // Only checking is overwritten; an entry already cleaned up or finished keeps its value.
        if (state.LastResult != "checking")
            return;
        state.LastResult = ergebnis;
        _stateStore.Save(state);
    }

    /// <summary>
    /// Key-Quelle: 1) der gespeicherte Key (gepinnt) 2) nur ohne ihn UpdatePublicKeyUrl, dessen
    /// Antwort gespeichert wird. "Mit Embedded Resource"-Fallback gibt es im .NET-Build NICHT — das
    /// wäre ein Verifikations-Downgrade gegenüber dem Rust-Client und ist ausgeschlossen. Liefern
    /// weder Cache noch Abruf einen Key, bleibt das Ergebnis null (fail-closed).
    /// </summary>
    private async Task<string?> ResolvePublicKeyAsync(AppConfig cfg, HttpClient client, CancellationToken ct)
    {
        var cacheFile = Path.Combine(_updatesDir, PublicKeyCacheFileName);

        // Ein schon gespeicherter Key ist der gepinnte und wird nie aus dem Netz ersetzt; geholt
        // (und gespeichert) wird nur, solange keiner da ist.
        if (!File.Exists(cacheFile))
        {
            try
            {
                var pem = await client.GetStringAsync(
                    ChannelEndpoints.ResolveUpdatePublicKeyUrl(cfg.UpdatePublicKeyUrl), ct);
                // An empty key from the fetch is not cached, so no key is found.
                if (!string.IsNullOrWhiteSpace(pem))
                {
                    TryCachePublicKey(cacheFile, pem);
                    return pem;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Update-Agent: Public-Key-Fetch fehlgeschlagen — versuche Cache.");
            }
        }

        try
        {
            if (File.Exists(cacheFile))
                return await File.ReadAllTextAsync(cacheFile, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Update-Agent: Public-Key-Cache nicht lesbar.");
        }

        return null;
    }

    private void TryCachePublicKey(string cacheFile, string pem)
    {
        try
        {
            Directory.CreateDirectory(_updatesDir);
            File.WriteAllText(cacheFile, pem);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Update-Agent: Public-Key-Cache konnte nicht geschrieben werden.");
        }
    }

    /// <summary>GET ohne HTTP-Cache (Feeds ggf. gecacht).</summary>
    private static async Task<string> GetStringNoCacheAsync(HttpClient client, string url, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
        request.Headers.Pragma.ParseAdd("no-cache");
        using var response = await client.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(ct);
    }

    /// <summary>
    /// Lädt die Installer-Datei nach <paramref name="targetFile"/>, prüft die SHA-256 und löscht bei
    /// Mismatch die Datei sofort. Gibt einen Status bei Fehlschlag, sonst null.
    /// Download in eine Temp-Datei, erst nach erfolgreicher Hash-Prüfung an den Zielnamen
    /// verschieben — eine abgebrochene Übertragung bleibt dadurch nicht als scheinbar
    /// vollständige Datei liegen (wäre sonst bis zum SHA-Check sichtbar).
    /// </summary>
    private async Task<string?> DownloadArtifactAsync(
        HttpClient client, string feedBase, UpdateArtifact artifact, string? currentVersion,
        string stagingDir, string targetFile, CancellationToken ct)
    {
        var tempFile = targetFile + ".tmp";
        try
        {
            Directory.CreateDirectory(stagingDir);

            // Die Blockmap erlaubt eine Delta-Rekonstruktion aus dem Setup der aktuellen Version. Sie wird
            // gegen die signierte Feed-Hash-/Längenangabe verifiziert; falsche Blockmaps führen nur zum
            // Volldownload, niemals zu einem als Update angenommenen Installer.
            byte[]? targetBlockmapBytes = null;
            WindowsBlockmap? targetBlockmap = null;
            // Blockmaps larger than 10 MiB (10_485_760 bytes) are not loaded; the full download is
            // used instead.
            if (artifact.Blockmap is not null && artifact.Blockmap.Size <= 10_485_760)
            {
                try
                {
                    targetBlockmapBytes = await client.GetByteArrayAsync(
                        feedBase + "/" + artifact.Blockmap.File, ct);
                    // The blockmap is parsed only when its size and hash match the signed values
                    // from the manifest.
                    if (targetBlockmapBytes.Length == artifact.Blockmap.Size
                        && WindowsBlockmap.HashMatches(targetBlockmapBytes, artifact.Blockmap.Sha256))
                        targetBlockmap = WindowsBlockmap.Parse(targetBlockmapBytes, artifact.Size);
                    if (targetBlockmap is null)
                    {
                        _logger.LogWarning(
                            "Update-Agent: Blockmap von {File} ungueltig — sicherer Volldownload.", artifact.File);
                        targetBlockmapBytes = null;
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex,
                        "Update-Agent: Blockmap von {File} nicht ladbar — sicherer Volldownload.", artifact.File);
                    targetBlockmapBytes = null;
                }
            }

            var reconstructed = false;
            if (targetBlockmap is not null
                && !string.IsNullOrEmpty(currentVersion)
                && char.IsLetterOrDigit(currentVersion[0])
                && currentVersion.All(c => char.IsLetterOrDigit(c) || c is '-' or '.'))
            {
                // The delta base is the setup of the current version in its own version folder,
                // with the name built from the role prefix and the version.
                var baseFile = Path.Combine(_updatesDir, currentVersion, _profil.SetupPraefix + currentVersion + ".exe");
                var baseBlockmapFile = baseFile + ".blockmap";
                try
                {
                    if (File.Exists(baseFile) && File.Exists(baseBlockmapFile))
                    {
                        var baseBlockmapBytes = await File.ReadAllBytesAsync(baseBlockmapFile, ct);
                        var baseBlockmap = WindowsBlockmap.Parse(
                            baseBlockmapBytes, new FileInfo(baseFile).Length);
                        if (baseBlockmap is not null)
                        {
                            reconstructed = await WindowsBlockmap.ReconstructAsync(
                                client, feedBase + "/" + artifact.File,
                                baseFile, baseBlockmap, targetBlockmap, tempFile, ct);
                            // Even after a successful reconstruction, the hash of the file must
                            // match; otherwise the full download follows.
                            if (reconstructed && !HashMatchesHex(tempFile, artifact.Sha256))
                                reconstructed = false;
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex,
                        "Update-Agent: Delta-Rekonstruktion von {File} fehlgeschlagen — sicherer Volldownload.", artifact.File);
                    reconstructed = false;
                }
                // Remove partial reconstruction output before the full download overwrites the
                // temp file.
                if (!reconstructed) TryDelete(tempFile);
            }

            if (!reconstructed)
            {
                await using var source = await client.GetStreamAsync(feedBase + "/" + artifact.File, ct);
                await using var sink = File.Create(tempFile);
                await source.CopyToAsync(sink, ct);
            }

            // Every path, delta or full, ends with this hash check; only a verified file is moved
            // to the target name.
            if (!HashMatchesHex(tempFile, artifact.Sha256))
            {
                TryDelete(tempFile);
                _logger.LogWarning("Update-Agent: SHA-256-Mismatch für {File} — Datei verworfen.", artifact.File);
                return "hash-mismatch";
            }

            File.Move(tempFile, targetFile, overwrite: true);
            // The verified blockmap is saved next to the setup, so it can serve as the delta base
            // for the next version.
            if (targetBlockmapBytes is not null)
            {
                await File.WriteAllBytesAsync(
                    targetFile + ".blockmap.tmp", targetBlockmapBytes, ct);
                File.Move(targetFile + ".blockmap.tmp", targetFile + ".blockmap", overwrite: true);
            }
            return null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            TryDelete(tempFile);
            TryDelete(targetFile + ".blockmap.tmp");
            _logger.LogWarning(ex, "Update-Agent: Download von {File} fehlgeschlagen.", artifact.File);
            return "download-failed";
        }
    }

    /// <summary>
    /// Wartet nach einem Install auf Dienstantwort + echte Versionsübereinstimmung.
    /// Antworten beide Dienste, aber die Marke ist alt → kein Erfolg. Schlägt der Check fehl, wird auf
    /// die Vorversion zurückgerollt, sofern deren Setup im Staging liegt.
    /// </summary>
    internal async Task ResolvePendingInstallAsync(CancellationToken ct = default)
    {
        var state = _stateStore.Load();
        var pending = state.PendingVersion;
        if (pending is null)
            return;

        var previous = state.CurrentVersion;

        _logger.LogInformation("Update-Agent: ausstehende Installation {Version} — Health-Check (max. {Minutes} min).",
            pending, HealthTimeout.TotalMinutes);

        var deadline = _now() + HealthTimeout;
        var healthy = false;
        var attempts = 0;
        var reachable = false;
        var versionOk = false;

        // Three exits bound the loop: cancellation, the 10-minute deadline and MaxHealthAttempts.
        // With the 5-second poll interval the deadline is normally reached after about 120
        // attempts, long before the hard cap.
        while (!ct.IsCancellationRequested && _now() < deadline && attempts < MaxHealthAttempts)
        {
            var selfOk = await SafeHealthAsync(_selfHealthCheck, ct);
            // The core check runs only when the local service itself answered, when the role
            // expects a core, and when the initial sync marker exists; before that first sync a
            // missing core is not counted as a failure.
            var coreOk = selfOk && (!_profil.KernErwartet || !_coreExpected() || await SafeHealthAsync(_coreHealthCheck, ct));
            reachable = selfOk && coreOk;
            // Versionsvergleich, nicht nur Erreichbarkeit: die Dienste antworten auch mit der alten
            // Version — ein echter Healthcheck muss prüfen, dass das neue Setup tatsächlich gelaufen ist.
            versionOk = VersionMatches(pending);

            if (reachable && versionOk)
            {
                healthy = true;
                break;
            }

            attempts++;
            // Cancellation during the wait only ends the loop; the result is then judged as
            // unhealthy, which can lead to a rollback.
            try { await _delay(HealthPollInterval, ct); }
            catch (OperationCanceledException) { break; }
        }

        if (healthy)
        {
            state.PreviousVersion = previous;
            state.CurrentVersion = pending;
            state.PendingVersion = null;
            state.LastResult = "ok";
            _stateStore.Save(state);
            _logger.LogInformation("Update-Agent: Installation {Version} gesund — Update abgeschlossen.", pending);
            return;
        }

        if (reachable && !versionOk)
        {
            _logger.LogError(
                "Update-Agent: Dienste antworten, aber die installierte Version ist {Installed} statt {Pending} — das Setup ist nicht durchgelaufen. Setup-Log prüfen: %ProgramData%\\zenrono\\logs\\setup-install.log.",
                _readInstalledVersion() ?? "(keine Marke)", pending);
        }

        // Fehlschlag nur merken, wenn das Setup nachweislich gelaufen ist und eine andere Marke als die
        // Vorversion geschrieben hat.
        var installed = _readInstalledVersion()?.Trim();
        // A failed version is remembered only when the services answered, the marker is not the
        // pending version, and the marker is non-empty and differs from the previous version, so
        // the setup provably ran but wrote something else. A mere timeout or an unchanged old
        // marker does not block a later automatic retry.
        var markeBestaetigt = reachable && !versionOk && pending != previous
            && !string.IsNullOrWhiteSpace(installed)
            && !string.Equals(installed, previous?.Trim(), StringComparison.OrdinalIgnoreCase);
        if (markeBestaetigt)
        {
            state.FehlgeschlageneVersion = pending;
            _logger.LogError(
                "Update-Agent: Setup {Pending} schrieb die Marke {Marke} — diese Feed-Version wird nicht erneut automatisch eingespielt (Sofortinstallation von Hand oder neuere Feed-Version noetig). Feed-Manifest und Setup-Version pruefen.",
                pending, installed);
        }

        // A rollback needs a known previous version that differs from the pending one and an
        // existing previous setup in its own version folder under the updates directory; otherwise
        // the state ends as failed-no-rollback.
        if (previous is not null && pending != previous)
        {
            var prevDir = Path.Combine(_updatesDir, previous);
            var prevSetup = Path.Combine(prevDir, _profil.SetupPraefix + previous + ".exe");
            if (File.Exists(prevSetup))
            {
                _logger.LogWarning("Update-Agent: Health-Check fehlgeschlagen — Rollback auf {Version}.", previous);
                // PendingVersion is set to the previous version, so after the rollback setup
                // restarts the service, the next health check verifies the rollback itself and not
                // the failed version.
                state.PendingVersion = previous;
                state.LastResult = "rollback";
                _stateStore.Save(state);
                try
                {
                    _startProcess(prevSetup, "/S", prevDir);
                }
                catch (Exception ex)
                {
                    // Ohne diesen Abschluss steht PendingVersion für immer auf dem ungetesteten Rollback-Ziel;
                    // der nächste Zyklus rutscht in den pending-Guard und aktualisiert nie.
                    state.LastResult = "rollback-start-failed";
                    _stateStore.Save(state);
                    _logger.LogError(ex, "Update-Agent: Start des Rollback-Setups {File} fehlgeschlagen — Rollback muss manuell angestoßen werden.", prevSetup);
                }
                return;
            }
        }

        // Clearing PendingVersion ends the pending guard, so later cycles can check the feed again
        // instead of skipping forever.
        state.PendingVersion = null;
        state.LastResult = "failed-no-rollback";
        _stateStore.Save(state);
        _logger.LogError("Update-Agent: Health-Check für {Version} fehlgeschlagen, kein Rollback-Setup für {Previous} im Staging.",
            pending, previous ?? "?");
    }

    /// <summary>True, wenn die installierte Versionsmarke <em>genau</em> auf <paramref name="erwartet"/> steht.</summary>
    internal bool VersionMatches(string erwartet)
    {
        var mark = _readInstalledVersion();
        return !string.IsNullOrWhiteSpace(mark)
               && string.Equals(mark.Trim(), erwartet.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Übernimmt die bereits geschriebene Versionsmarke in den lokalen State, wenn ein Setup direkt
    /// (ohne ausstehende Installation des Agenten) gelaufen ist.
    ///
    /// <para>
    /// Steht eine Installation aus, bleibt grundsätzlich der Healthcheck maßgeblich. Nur bei
    /// <paramref name="supersedeMismatchedPending"/> (das externe Windows-Setup ist nachweislich beendet)
    /// wird eine Marke übernommen, die nicht der ausstehenden Version entspricht, aber <b>neuer als</b>
    /// sie ist.
    /// </para>
    /// </summary>
    internal void ReconcileInstalledVersion(bool supersedeMismatchedPending = false)
    {
        var installed = _readInstalledVersion()?.Trim();
        if (string.IsNullOrWhiteSpace(installed))
            return;

        var state = _stateStore.Load();
        var pendingPasst = string.Equals(state.PendingVersion?.Trim(), installed,
            StringComparison.OrdinalIgnoreCase);

        if (state.PendingVersion is not null)
        {
            // Nur übernehmen, wenn die Marke tatsächlich NEUER als die erwartete ist. Eine passende oder
            // ältere Marke bleibt Sache des Healthchecks.
            if (!supersedeMismatchedPending || pendingPasst)
                return;
            // A pending installation is superseded only when the external setup has finished and
            // the marker is strictly newer than the pending version. Example: pending 2.1, marker
            // 2.2 gives installed-directly, while a marker of 2.0 leaves the decision to the
            // health check.
            if (!VersionComparer.IsNewer(installed, state.PendingVersion.Trim()))
                return;
        }
        else if (string.Equals(state.CurrentVersion?.Trim(), installed, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        state.PreviousVersion = state.CurrentVersion;
        state.CurrentVersion = installed;
        state.PendingVersion = null;
        state.LastResult = "installed-directly";
        _stateStore.Save(state);
        _logger.LogInformation("Update-Agent: direkte Installation {Version} in CurrentVersion uebernommen.", installed);
    }

    private string? ReadInstalledVersionDefault()
    {
        // Versionsmarke des Produkts; fehlt sie oder ist sie unlesbar, ergibt sich null.
        try
        {
            var path = _profil.VersionsmarkeDatei;
            // A missing file gives null, which callers treat as "no marker".
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Update-Agent: Versionsmarke nicht lesbar — gilt als nicht installiert.");
            return null;
        }
    }

    private static async Task<bool> SafeHealthAsync(Func<CancellationToken, Task<bool>> check, CancellationToken ct)
    {
        try
        {
            return await check(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Standard → main, Beta → beta.</summary>
    internal static string MapChannel(string configChannel) =>
        string.Equals(configChannel, "beta", StringComparison.OrdinalIgnoreCase) ? "beta" : "main";

    /// <summary>SHA-256 der Datei mit dem erwarteten Hex-Wert vergleichen (case-insensitiv).</summary>
    internal static bool HashMatchesHex(string filePath, string? expectedSha256Hex)
    {
        // An empty expected value never counts as a match, so a manifest without a hash never
        // accepts a file.
        if (string.IsNullOrWhiteSpace(expectedSha256Hex))
            return false;
        try
        {
            using var stream = File.OpenRead(filePath);
            var hash = System.Security.Cryptography.SHA256.HashData(stream);
            // Convert.ToHexString returns uppercase; the comparison therefore ignores case.
            return Convert.ToHexString(hash)
                .Equals(expectedSha256Hex.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static void StartProcessDefault(string fileName, string arguments, string workingDirectory)
    {
        // Startet das Setup im übergebenen Arbeitsverzeichnis, ohne Fenster und ohne Shell.
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // Process.Start can return null; using handles that, and only the handle is released, the
        // setup keeps running.
        using var process = Process.Start(startInfo);
        // Nicht auf process.WaitForExit() warten — das Setup beendet den Dienst selbst.
    }

    /// <summary>GET-Check: true wenn HTTP-Erfolg (Selbst-/Kern-API).</summary>
    private static Func<CancellationToken, Task<bool>> UrlHealthCheck(string url) =>
        async (ct) =>
        {
            try
            {
                // 3 seconds per request keeps a single health check short within the 5-second poll
                // cycle.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
                using var response = await client.GetAsync(url, ct);
                return response.IsSuccessStatusCode;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                return false;
            }
        };

    private DateTime UtcNow() => _now().UtcDateTime;

    private void TryDelete(string file)
    {
        try
        {
            if (File.Exists(file))
                File.Delete(file);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Update-Agent: Temp-Datei {File} konnte nicht gelöscht werden.", file);
        }
    }

    /// <summary>
    /// 24 h normal poll; after failures the delay grows from 1 h up to at most 6 h.
    /// </summary>
    internal static readonly TimeSpan PollInterval = TimeSpan.FromHours(24);
    internal static readonly TimeSpan RetryBaseInterval = TimeSpan.FromHours(1);
    internal static readonly TimeSpan MaxRetryDelay = TimeSpan.FromHours(6);
    internal static readonly TimeSpan HealthTimeout = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan HealthPollInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// A service start within 10 minutes of uptime counts as a system start and allows an immediate
    /// install.
    /// </summary>
    internal static readonly TimeSpan StartupInstallMaxUptime = TimeSpan.FromMinutes(10);
}
