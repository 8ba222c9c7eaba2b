using System.Net;
using System.Net.Http.Json;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using PrisaVan.Interfaces;
using PrisaVan.Models;

namespace PrisaVan.Services;

/// <summary>
/// Der Kassenserver auf der Box: holt die Lizenz vom Lizenzserver, richtet dikasweb oder
/// zenrono-next (dikasnext) für sie ein, schaltet den Kassen-Proxy (nginx) zwischen Port 3030
/// (Classic) und 3040 (zenrono-next) um, schreibt die Konfiguration von zenrono-next samt
/// Probelauf-Einstellungen und gleicht beim Serverstart Proxy, Frontend und Schlüssel ab.
/// </summary>
public sealed class ZenronoService : IZenronoService
{
    /// <summary>
    /// Unit names of the two frontends and the EC terminal; the frontend names double as the
    /// ServerService values stored in the settings.
    /// </summary>
    private const string Web = "dikasweb";
    private const string Next = "dikasnext";
    private const string Zvt = "dikaszvt";
    /// <summary>
    /// Absolute program paths handed to RunProgAsync; root-level file and systemd work goes through
    /// sudo.
    /// </summary>
    private const string Sudo = "/usr/bin/sudo";
    private const string Pacman = "/usr/bin/pacman";

    /// <summary>Port von dikasweb (Classic).</summary>
    internal const int WebPort = 3030;
    /// <summary>Port von zenrono-next.</summary>
    internal const int NextPort = 3040;

    /// <summary>Zeitlimit, das der Kassen-Proxy für Lesen und Senden bekommt (nginx-Vorgabe: 60 s).</summary>
    internal const string ProxyZeitlimit = "600s";

    /// <summary>Wurzel der Systempfade (nginx, /opt, systemd); im Test ein eigener Ordner.</summary>
    internal static string SystemWurzel { get; set; } = "/";

    /// <summary>
    /// Built from SystemWurzel on each access, so changing the root in a test moves this and every
    /// other Systempfad-based path at once.
    /// </summary>
    internal static string WebKonfigPfad => Systempfad("opt/dikasweb/config.json");

    /// <summary>Die Konfiguration von zenrono-next; unter Windows die des Kerns.</summary>
    internal static string NextKonfigPfad => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "zenrono", "config.json")
        : Systempfad("opt/dikasnext/config.json");

    /// <summary>Die Konfiguration von zenrono-next im Probelauf (Wegwerf-Secrets).</summary>
    internal static string NextProbelaufKonfigPfad => Systempfad("opt/dikasnext/config.probelauf.json");

    /// <summary>
    /// Both drop-ins live here; DropinSchreibenAsync creates the folder with sudo before writing
    /// either of them.
    /// </summary>
    internal static string NextDropinOrdner => Systempfad("etc/systemd/system/dikasnext.service.d");
    internal static string LizenzserverDropin => Path.Combine(NextDropinOrdner, "lizenzserver.conf");
    internal static string ProbelaufDropin => Path.Combine(NextDropinOrdner, "probelauf.conf");

    /// <summary>Die nginx-Konfiguration der Kasse (https://127.0.0.1 → Frontend-Port).</summary>
    internal static string KasseProxyDatei => Systempfad("etc/nginx/conf.d/kasse.conf");

    /// <summary>Merker einer laufenden Cloud-Demo: was der Start wiederherstellen muss.</summary>
    internal static string DemoMerkerPfad => Path.Combine(AppPaths.DataDir, "cloud-demo.json");

    /// <summary>Die Datenbank des Kerns unter Windows; liegt sie vor, ist die Erstsynchronisation durch.</summary>
    public static string WindowsCoreDatabaseFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "zenrono", "data", "zenrono.db");

    /// <summary>
    /// Shared by the licence envelope reader and KonfigLesen; case-insensitive matching lets JSON
    /// property names differ in case from the C# properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Nur Aufrufe auf die Frontend-Ports; ein proxy_pass auf andere Dienste bleibt.</summary>
    private static readonly Regex ProxyPass =
        new(@"(proxy_pass[ \t]+https?://(?:127\.0\.0\.1|localhost)):(3030|3040)\b", RegexOptions.Compiled);

    /// <summary>
    /// Settings, OS tooling, CouchDB and test-run state are injected; this class keeps no other
    /// mutable state of its own.
    /// </summary>
    private readonly ILogger<ZenronoService> _logger;
    private readonly IConfigService _config;
    private readonly IOsToolsService _os;
    private readonly ICouchDbService _couch;
    private readonly ITestMigrationStateStore _probelauf;
    /// <summary>
    /// Own client used only for the licence request; the 30 s timeout applies to the whole GET.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Only stores the dependencies; no file or network work happens until a method is called.
    /// </summary>
    public ZenronoService(
        ILogger<ZenronoService> logger,
        IConfigService config,
        IOsToolsService os,
        ICouchDbService couch,
        ITestMigrationStateStore probelauf)
    {
        _logger = logger;
        _config = config;
        _os = os;
        _couch = couch;
        _probelauf = probelauf;
    }

    // ----------------------------- Lizenz -----------------------------

    /// <summary>
    /// Fragt den Lizenzserver des Kanals nach der Lizenz zum Schlüssel. Jede Ablehnung (auch eine
    /// Antwort ohne Lizenz) wirft eine <see cref="HttpRequestException"/> mit dem HTTP-Status und
    /// dem Text des Servers; ist der Server nicht erreichbar, fliegt der Fehler des Abrufs.
    /// </summary>
    public async Task<SystemLicense> GetLicenseAsync(string licenseKey)
    {
        // A null key becomes an empty string; escaping keeps characters such as "/" or "?" inside
        // the single path segment.
        var schluessel = (licenseKey ?? string.Empty).Trim();
        var url = $"{ChannelEndpoints.LicenseServerUrl}/api/v1/license/{Uri.EscapeDataString(schluessel)}";
        using var antwort = await _http.GetAsync(url);

        // Stays null when the body is not the expected JSON, so the refusal path below still works
        // with only the HTTP status.
        LicApiEnvelope<SystemLicense>? huelle = null;
        try
        {
            // A non-JSON body (for example an HTML error page) raises JsonException or
            // NotSupportedException, which is logged at debug level and swallowed.
            huelle = await antwort.Content.ReadFromJsonAsync<LicApiEnvelope<SystemLicense>>(Json);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            _logger.LogDebug(ex, "Lizenzserver: Antwort ohne lesbare Hülle (HTTP {Status})", (int)antwort.StatusCode);
        }

        // Success needs all three: a 2xx status, Success true, and a non-null Data payload.
        if (antwort.IsSuccessStatusCode && huelle is { Success: true, Data: { } lizenz })
        {
            _logger.LogInformation("Lizenz {OnlineName} vom Lizenzserver geladen", lizenz.OnlineName);
            return lizenz;
        }

        // A 2xx answer without a licence is a refusal too; it is reported as 403.
        var status = antwort.IsSuccessStatusCode ? HttpStatusCode.Forbidden : antwort.StatusCode;
        // Without a server message the text names the raw code, e.g. a 404 without an envelope
        // gives "Lizenzserver antwortet mit HTTP 404" and status 404; a 200 with Success false
        // gives status 403 but the log still shows 200.
        var text = string.IsNullOrWhiteSpace(huelle?.ErrorMessage)
            ? $"Lizenzserver antwortet mit HTTP {(int)antwort.StatusCode}"
            : huelle.ErrorMessage;
        _logger.LogWarning("Lizenzserver lehnt ab: HTTP {Status} {Code} — {Text}", (int)antwort.StatusCode, huelle?.ErrorCode, text);
        // The status travels in HttpRequestException.StatusCode so callers can tell an HTTP
        // refusal from a network failure, which surfaces from GetAsync instead.
        throw new HttpRequestException(text, null, status);
    }

    /// <summary>
    /// Das gewählte Kassen-Frontend. Ist keins gewählt, gibt ein eingerichtetes Frontend die
    /// Antwort und wird festgeschrieben; ohne eines wird neu als dikasnext installiert.
    /// </summary>
    public async Task<string> GetInstallServerAsync()
    {
        // Normalised before comparing, e.g. " DikasNext " becomes "dikasnext" and is returned as
        // is; any other value counts as no choice.
        var gewaehlt = _config.CurrentConfig.ServerService?.Trim().ToLowerInvariant();
        if (gewaehlt is Web or Next)
            return gewaehlt;
        // Without Linux there are no systemd units to inspect, so the answer is always
        // zenrono-next and nothing is persisted.
        if (!_os.IsLinux)
            return Next;

        // When both units count as set up, zenrono-next wins.
        var next = await _os.GetUnitStatusAsync(Next);
        var web = await _os.GetUnitStatusAsync(Web);
        var eingerichtet = Eingerichtet(next) ? Next : Eingerichtet(web) ? Web : null;
        if (eingerichtet is null)
        {
            _logger.LogInformation("Installationsziel: kein Frontend eingerichtet — eine neue Installation wird dikasnext");
            return Next;
        }

        // Only a detected frontend is written to the settings; the fresh-install answer above
        // leaves ServerService untouched.
        _config.Update(c => c.ServerService = eingerichtet);
        _logger.LogInformation("Installationsziel: {Frontend} ist eingerichtet und als Kassen-Frontend festgeschrieben", eingerichtet);
        return eingerichtet;
    }

    // ----------------------------- Einrichten -----------------------------

    public IObservable<string> StartServer(SystemLicense license, string licenseKey, string installServer) =>
        Observable.Create<string>(async (beobachter, abbruch) =>
        {
            // Every progress line goes straight to the subscriber; an exception thrown anywhere in
            // this lambda ends the sequence with OnError.
            var melde = (Action<string>)beobachter.OnNext;
            // Unlike GetInstallServerAsync this comparison is exact and case-sensitive: anything
            // other than "dikasweb" installs zenrono-next.
            var frontend = installServer == Web ? Web : Next;
            melde($"Richte die Kasse {license.OnlineName} als {frontend} ein...");

            // The Windows branch returns early, so VPN setup and the final licence message below
            // are skipped; WindowsEinrichtenAsync saves the licence itself.
            if (!_os.IsLinux)
            {
                await WindowsEinrichtenAsync(license, licenseKey, melde);
                return;
            }

            // The order matters: the package is brought up to date and the CouchDB data are
            // replicated before the config is written, and Classic is stopped only right before
            // zenrono-next is started.
            if (frontend == Next)
            {
                await ZenronoNextAktuell.SicherstellenAsync(_os, _logger, melde, abbruch);
                melde("Prüfe CouchDB...");
                await _couch.CheckSystem().ForEachAsync(melde, abbruch);
                melde("Übernehme die Daten der Lizenz...");
                await _couch.ReplicateForZenronoNext(_couch.ConvertLicense(license)).ForEachAsync(melde, abbruch);
                ConfigFuerLizenz(license, licenseKey, Next);
                await ReconfigureForZenronoNext(license).ForEachAsync(melde, abbruch);
                await ClassicAnhaltenAsync(melde);

                melde("Starte zenrono-next...");
                // The state is read before Enable so that an already running unit is restarted to
                // load the new config, while a stopped one is simply started.
                var zustand = await _os.GetUnitStatusAsync(Next);
                await _os.SystemdAsync(Next, SystemdAction.Enable);
                await _os.SystemdAsync(Next, zustand?.Active == true ? SystemdAction.Restart : SystemdAction.Start);
                // The arguments 2000 and 60 match the two minutes named in the error message; an
                // unreachable health endpoint fails the whole setup.
                if (!await _os.CheckUrlAsync($"http://127.0.0.1:{NextPort}/healthz", 2000, 60, abbruch))
                    throw new InvalidOperationException("zenrono-next ist nach 2 Minuten nicht erreichbar (healthz).");
                melde("zenrono-next antwortet.");
            }
            else
            {
                // CouchDB und die Daten hat der Aufrufer schon eingerichtet.
                ConfigFuerLizenz(license, licenseKey, Web);
                // Local CouchDB auth and database security are set before the dikasweb config that
                // relies on them is written.
                await CouchZugangAsync(license, melde);
                melde("Schreibe die Konfiguration von dikasweb...");
                // Here the licence key is passed as the init key; the zenrono-next path passes
                // null and falls back inside KonfigSchreibenAsync.
                await KonfigSchreibenAsync(WebKonfigPfad, license, licenseKey);
                await WebStartenAsync(license.OnlineName, melde, abbruch);
                melde($"Schalte die Kasse auf dikasweb (Port {WebPort})...");
                // The proxy is switched only after dikasweb answered or is building indices;
                // WebStartenAsync throws on anything else, so the proxy then still points at the
                // old port.
                await SwitchKasseProxyAsync(WebPort);
                // A missing EC terminal is reported to the subscriber but does not fail the setup.
                if (!await DikaszvtSicherstellenAsync(Web))
                    melde("Hinweis: das EC-Terminal (dikaszvt) ist nicht bereit — die Kasse läuft ohne EC.");
            }

            // The licence file is written last, after a possible VPN failure was only reported;
            // HeileLokalenServerAsync treats a missing licence file as no server to heal.
            await VpnEinrichtenAsync(license, melde, abbruch);
            await LizenzSpeichernAsync(license);
            melde($"Lizenz {license.OnlineName} gespeichert — die Kasse ist eingerichtet.");
        });

    /// <summary>
    /// Windows-Server: keine lokale CouchDB und kein systemd — der Kern bekommt seine
    /// Konfiguration und synchronisiert selbst; begonnen und fertig zeigen die zwei Marker.
    /// </summary>
    private async Task WindowsEinrichtenAsync(SystemLicense license, string licenseKey, Action<string> melde)
    {
        // Settings and core config come first, then the start marker and the licence file, and
        // finally the check whether the core database is already there.
        ConfigFuerLizenz(license, licenseKey, Next);
        melde("Schreibe die Konfiguration des Kerns...");
        await KonfigSchreibenAsync(NextKonfigPfad, license, licenseKey);
        // Records when the initial sync began; the completion marker is a separate file written by
        // EnsureWindowsInitialSyncMarker.
        await File.WriteAllTextAsync(AppPaths.WindowsInitialSyncStartFile, $"{DateTime.UtcNow:O} Erstsynchronisation von {license.OnlineName} begonnen\n");
        await LizenzSpeichernAsync(license);
        // Right after a first setup the core database usually does not exist yet, so the second
        // message is the common case until a later Serverstart check writes the marker.
        melde(EnsureWindowsInitialSyncMarker(AppPaths.LicenseFile, WindowsCoreDatabaseFile, AppPaths.WindowsInitialSyncFile, "Einrichtung")
            ? "Erstsynchronisation abgeschlossen."
            : "Der Kern synchronisiert die Daten — die Kasse ist bereit, sobald seine Datenbank vorliegt.");
    }

    /// <summary>Startet eine Cloud-Demo: die Kasse zeigt bis zum nächsten Start auf die Demo-URL.</summary>
    public IObservable<string> StartCloudDemo(string demoUrl) =>
        Observable.Create<string>(async (beobachter, abbruch) =>
        {
            // A box set up as a local server refuses a demo, because the reset at boot would
            // overwrite its target settings.
            var cfg = _config.CurrentConfig;
            if (cfg.IsLocalServer)
                throw new InvalidOperationException("Diese Box ist Kassen-Server — eine Cloud-Demo ist nur auf einer nicht eingerichteten Box möglich.");

            beobachter.OnNext("Warte auf die Demo-Umgebung...");
            // 30 attempts with the 2000 argument; the settings are not touched when the demo never
            // answers.
            if (!await _os.CheckUrlAsync(demoUrl, 2000, 30, abbruch))
                throw new InvalidOperationException($"Die Demo-Umgebung {demoUrl} antwortet nicht.");

            // A second demo keeps the first marker, so the boot reset returns to the state before any demo.
            if (!File.Exists(DemoMerkerPfad))
            {
                // Stores the pre-demo target URL and flag that ResetTransientDemoOnBootAsync
                // restores, plus the demo URL used to detect a later manual change.
                var merker = new JsonObject
                {
                    ["DemoUrl"] = demoUrl,
                    ["TargetServerUrl"] = cfg.TargetServerUrl,
                    ["IsTargetServer"] = cfg.IsTargetServer,
                    ["Beginn"] = DateTime.UtcNow.ToString("O"),
                };
                await File.WriteAllTextAsync(DemoMerkerPfad, merker.ToJsonString());
            }
            else
            {
                // Only DemoUrl is replaced, so the boot reset compares the current target against
                // the latest demo while restoring the values from before the first one; an
                // unreadable marker throws and ends the sequence with an error.
                var merker = JsonNode.Parse(await File.ReadAllTextAsync(DemoMerkerPfad, abbruch))!.AsObject();
                merker["DemoUrl"] = demoUrl;
                await File.WriteAllTextAsync(DemoMerkerPfad, merker.ToJsonString(), abbruch);
            }

            // The settings change only after the marker is on disk, so a restart between the two
            // steps still finds a marker and either restores or discards it.
            _config.Update(c =>
            {
                c.TargetServerUrl = demoUrl;
                c.IsTargetServer = true;
            });
            _logger.LogInformation("Cloud-Demo gestartet: {DemoUrl} (bis zum nächsten Start)", demoUrl);
            beobachter.OnNext("Die Kasse zeigt die Cloud-Demo bis zum nächsten Start.");
        });

    /// <summary>
    /// Nimmt beim Start eine Cloud-Demo zurück: der Kassen-Server von vorher gilt wieder. Wurde
    /// der Kassen-Server seit der Demo anders gewählt, bleibt diese Wahl.
    /// </summary>
    public async Task ResetTransientDemoOnBootAsync()
    {
        // Any failure is logged and swallowed so the boot continues; a marker that could not be
        // deleted is processed again on the next boot.
        try
        {
            if (!File.Exists(DemoMerkerPfad))
            {
                _logger.LogInformation("Cloud-Demo: keine vorübergehende Demo — nichts zurückzusetzen");
                return;
            }

            // A marker containing JSON null gives a null object and takes the discard branch; the
            // file is then deleted as well.
            var merker = JsonNode.Parse(await File.ReadAllTextAsync(DemoMerkerPfad))?.AsObject();
            var demoUrl = (string?)merker?["DemoUrl"];
            // Example: demo A was started, then server B was chosen by hand; the target is B, not
            // A, so B stays and only the marker goes.
            if (merker is not null && _config.CurrentConfig.TargetServerUrl == demoUrl)
            {
                _config.Update(c =>
                {
                    c.TargetServerUrl = (string?)merker["TargetServerUrl"];
                    // A missing or null flag in the marker restores to false.
                    c.IsTargetServer = (bool?)merker["IsTargetServer"] ?? false;
                });
                _logger.LogInformation("Cloud-Demo {DemoUrl} beim Start zurückgesetzt — Kassen-Server wieder {Vorher}",
                    demoUrl, (string?)merker["TargetServerUrl"] ?? "(keiner)");
            }
            else
            {
                _logger.LogInformation("Cloud-Demo-Merker verworfen: der Kassen-Server wurde seit der Demo neu gewählt");
            }
            // Deleted in both branches, so each demo is undone at most once.
            File.Delete(DemoMerkerPfad);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Cloud-Demo beim Start nicht zurückgesetzt");
        }
    }

    // ----------------------------- zenrono-next -----------------------------

    /// <summary>
    /// Stellt die Box auf zenrono-next um, bevor es startet: Einstellungen, lokale
    /// CouchDB-Anmeldung, Konfiguration von zenrono-next, Lizenzserver und Kassen-Proxy.
    /// </summary>
    public IObservable<string> ReconfigureForZenronoNext(SystemLicense license) =>
        Observable.Create<string>(async beobachter =>
        {
            // This observable takes no cancellation token; StartServer awaits it with its own
            // token only for the subscription.
            var melde = (Action<string>)beobachter.OnNext;
            melde($"Stelle die Kasse {license.OnlineName} auf zenrono-next um...");
            // The licence's CouchDB key replaces the stored one only when it is non-blank; the
            // frontend choice becomes zenrono-next unconditionally.
            _config.Update(c =>
            {
                c.DatabaseName = license.OnlineName;
                if (!string.IsNullOrWhiteSpace(license.CouchLocalKey))
                    c.CouchLocalKey = license.CouchLocalKey;
                c.ServerService = Next;
            });

            // CouchDB auth and security are set only on Linux, where CouchDB runs on the box.
            if (_os.IsLinux)
                await CouchZugangAsync(license, melde);

            melde("Schreibe die Konfiguration von zenrono-next...");
            // A null init key lets KonfigSchreibenAsync keep the existing InitKey of the same
            // database or fall back to the licence key in the settings.
            await KonfigSchreibenAsync(NextKonfigPfad, license, null);

            if (_os.IsLinux)
            {
                // The licence-server drop-in and the proxy exist only under systemd and nginx,
                // hence the second Linux check.
                await ApplyLicenseServerToZenronoNextAsync();
                melde($"Schalte die Kasse auf zenrono-next (Port {NextPort})...");
                await SwitchKasseProxyAsync(NextPort);
            }
            melde("Umstellung auf zenrono-next vorbereitet.");
        });

    /// <summary>
    /// Legt den Lizenzserver des Kanals als Drop-in von dikasnext.service ab; hat er sich
    /// geändert, wird ein laufendes zenrono-next neu gestartet. Ohne zenrono-next nichts zu tun.
    /// </summary>
    public async Task ApplyLicenseServerToZenronoNextAsync()
    {
        // Without the dikasnext config folder zenrono-next is taken as not installed and nothing
        // is written.
        if (!_os.IsLinux || !Directory.Exists(Path.GetDirectoryName(NextKonfigPfad)))
            return;
        try
        {
            // The content depends only on the channel's licence-server URL; identical content on
            // disk returns early, which avoids a daemon-reload and a restart on every call.
            var inhalt = "# Von prisavan geschrieben: Lizenzserver des Paketkanals für zenrono-next.\n[Service]\n"
                         + $"Environment=\"ZENRONO_LICENSE_SERVER_URL={ChannelEndpoints.LicenseServerUrl}\"\n";
            if (File.Exists(LizenzserverDropin) && await File.ReadAllTextAsync(LizenzserverDropin) == inhalt)
                return;

            // DropinSchreibenAsync also runs daemon-reload; only an active unit is restarted, a
            // stopped one picks the drop-in up at its next start.
            await DropinSchreibenAsync(LizenzserverDropin, inhalt);
            if ((await _os.GetUnitStatusAsync(Next))?.Active == true)
                await _os.SystemdAsync(Next, SystemdAction.Restart);
            _logger.LogInformation("zenrono-next: Lizenzserver {Url} übernommen", ChannelEndpoints.LicenseServerUrl);
        }
        catch (Exception ex)
        {
            // Failures are only logged, so callers such as ReconfigureForZenronoNext carry on
            // without the drop-in.
            _logger.LogWarning(ex, "zenrono-next: Lizenzserver nicht übernommen");
        }
    }

    /// <summary>Die Secrets des Probelaufs: eigene Konfiguration mit Wegwerf-JWT-Schlüssel.</summary>
    public async Task WriteZenronoNextTestConfigAsync(SystemLicense license)
    {
        // Each call makes a new random JWT secret, so every test run gets its own throw-away
        // tokens; the CouchDB key prefers the licence and falls back to the settings.
        var cfg = _config.CurrentConfig;
        var test = ZenronoServerConfigFactory.ForLicense(cfg, license.OnlineName,
            jwtSecretKey: NeuesGeheimnis(),
            couchLocalKey: NullWennLeer(license.CouchLocalKey) ?? NullWennLeer(cfg.CouchLocalKey));
        if (!await _os.SaveWebConfigFileAsync(test, NextProbelaufKonfigPfad))
            throw new InvalidOperationException($"Die Probelauf-Konfiguration {NextProbelaufKonfigPfad} ließ sich nicht schreiben.");
        _logger.LogInformation("Probelauf: Konfiguration von zenrono-next geschrieben ({Pfad})", NextProbelaufKonfigPfad);
    }

    /// <summary>
    /// Das Probelauf-Drop-in von dikasnext.service: Probelauf-Konfiguration, Testkopie,
    /// Anlagedatum der Kopie und ob zenrono-next beim Umbau aufräumen darf.
    /// </summary>
    public async Task WriteZenronoNextTestOverridesAsync(IObserver<string> observer, string testPrefix, DateTime? kopieAngelegtAm, bool aufraeumen)
    {
        // Each line of the list becomes one line of the drop-in; the config path and database
        // prefix point zenrono-next at the test copy.
        observer.OnNext($"Stelle zenrono-next auf die Testkopie {testPrefix}_maindb um...");
        var zeilen = new List<string>
        {
            "# Von prisavan geschrieben: zenrono-next-Probelauf auf der Testkopie; wird beim Beenden entfernt.",
            "[Service]",
            $"Environment=\"ZENRONO_CONFIG={NextProbelaufKonfigPfad}\"",
            $"Environment=\"ZENRONO_DATABASE_PREFIX={testPrefix}\"",
            $"Environment=\"ZENRONO_MIGRATION_CLEANUP={(aufraeumen ? "true" : "false")}\"",
        };
        // The creation date is written only when known, converted to UTC in the round-trip "O"
        // format.
        if (kopieAngelegtAm is { } angelegt)
            zeilen.Add($"Environment=\"ZENRONO_COPY_CREATED_AT={angelegt.ToUniversalTime():O}\"");
        // Joined with "\n" plus a final newline, then written as root followed by daemon-reload.
        await DropinSchreibenAsync(ProbelaufDropin, string.Join('\n', zeilen) + "\n");
        if (!aufraeumen)
            observer.OnNext("Aufräumen (Alt-Dokumente löschen) bleibt im Probelauf ausgeschaltet.");
    }

    /// <summary>Entfernt Probelauf-Drop-in und -Konfiguration und schreibt die lizenzierte neu.</summary>
    public async Task RestoreZenronoNextOverridesAsync(IObserver<string> observer, SystemLicense license)
    {
        observer.OnNext("Entferne die Probelauf-Einstellungen von zenrono-next...");
        // "-f" makes removing already-missing files succeed, so a repeated restore works; "--"
        // keeps the paths from being read as options.
        var weg = await _os.RunProgAsync(Sudo, ["rm", "-f", "--", ProbelaufDropin, NextProbelaufKonfigPfad]);
        if (weg.ExitCode != 0)
            throw new InvalidOperationException($"Probelauf-Einstellungen nicht entfernt: {weg.Error.Trim()}");
        // After reloading systemd the licensed config is rewritten; a non-zero rm exit throws
        // before either step.
        await SystemdNeuLadenAsync();
        await KonfigSchreibenAsync(NextKonfigPfad, license, null);
        observer.OnNext($"zenrono-next zeigt wieder auf die lizenzierte Datenbank {license.OnlineName}.");
    }

    /// <summary>
    /// A synchronous existence check on the drop-in, returned as a completed task.
    /// </summary>
    public Task<bool> IstTestDropinGesetztAsync() => Task.FromResult(File.Exists(ProbelaufDropin));

    // ----------------------------- Kassen-Proxy -----------------------------

    /// <summary>
    /// Schaltet den Kassen-Proxy auf den Port und erhöht dabei die Zeitlimits. Nimmt nginx die
    /// Datei nicht an (Prüfung, Neuladen oder Start scheitern), wird der vorige Stand
    /// zurückgeschrieben und der Fehler geworfen.
    /// </summary>
    public async Task SwitchKasseProxyAsync(int targetPort)
    {
        // On non-Linux hosts there is no nginx proxy, so switching is a no-op.
        if (!_os.IsLinux)
            return;

        var datei = KasseProxyDatei;
        // Unlike ReconcileKasseProxyAsync, which just logs a missing file, an explicit switch
        // treats it as an error.
        if (!File.Exists(datei))
            throw new InvalidOperationException($"Kassen-Proxy: {datei} fehlt — nginx lässt sich nicht auf Port {targetPort} umschalten.");
        var vorher = await File.ReadAllTextAsync(datei);
        // MitZielport throws when no proxy_pass on 3030 or 3040 is found, before anything is
        // written.
        var nachher = MitZielport(vorher, targetPort);
        // Unchanged text means the port and both 600s timeouts are already in place, so nginx is
        // not reloaded.
        if (nachher == vorher)
        {
            _logger.LogInformation("Kassen-Proxy zeigt schon auf Port {Port}", targetPort);
            return;
        }

        // The file belongs to root, so it is written through the OS tools rather than
        // File.WriteAllText.
        if (!await _os.WriteFileAsRootAsync(datei, nachher))
            throw new InvalidOperationException($"Kassen-Proxy: {datei} nicht schreibbar.");
        try
        {
            // Any failure while nginx checks, reloads or starts writes the previous text back and
            // rethrows, so the caller still sees the error.
            await NginxAktivierung.AnwendenAsync(_os);
        }
        catch (Exception ex)
        {
            await _os.WriteFileAsRootAsync(datei, vorher);
            _logger.LogError(ex, "Kassen-Proxy: nginx hat Port {Port} nicht übernommen — {Datei} auf den vorigen Stand zurückgesetzt", targetPort, datei);
            throw;
        }
        _logger.LogInformation("Kassen-Proxy auf Port {Port} umgeschaltet", targetPort);
    }

    /// <summary>
    /// Der Kassen-Proxy folgt beim Start dem eingerichteten Frontend (wie switchstatus: ein
    /// aktiviertes oder laufendes dikasnext heißt 3040), im aktiven Probelauf 3040. Während ein
    /// Umbau nachgeholt wird, bleibt die Kasse gesperrt und der Proxy unberührt.
    /// </summary>
    public async Task ReconcileKasseProxyAsync()
    {
        // Everything runs in one try so that a failing reconciliation never stops the service
        // start.
        try
        {
            if (!_os.IsLinux)
                return;
            if (!File.Exists(KasseProxyDatei))
            {
                _logger.LogInformation("Kassen-Proxy-Abgleich: {Datei} fehlt — keine Kasse eingerichtet", KasseProxyDatei);
                return;
            }
            // While the Umbau marker exists, the kiosk stays locked and the proxy is left for the
            // Umbau to set.
            if (File.Exists(UmbauDikasweb.MarkePfad))
            {
                _logger.LogInformation("Kassen-Proxy-Abgleich: Umbau wird nachgeholt — die Kasse bleibt bis zur Freigabe gesperrt");
                return;
            }

            int soll;
            // An active test run always runs on zenrono-next, so 3040 wins without asking systemd.
            if (_probelauf.Load().Phase == TestPhase.Active)
            {
                soll = NextPort;
            }
            else
            {
                var next = await _os.GetUnitStatusAsync(Next);
                // A failed unit query leaves the proxy alone instead of wrongly falling back to
                // 3030.
                if (next is not { AbfrageGeglueckt: true })
                {
                    _logger.LogWarning("Kassen-Proxy-Abgleich: Zustand von dikasnext nicht abfragbar — Proxy bleibt unverändert");
                    return;
                }
                // An active or enabled dikasnext unit means 3040; otherwise 3030.
                soll = Eingerichtet(next) ? NextPort : WebPort;
            }

            // ist is null when the file has no matching proxy_pass; it then differs from soll, and
            // the switch throws inside MitZielport and is logged below.
            var ist = ProxyPort(await File.ReadAllTextAsync(KasseProxyDatei));
            if (ist == soll)
            {
                _logger.LogInformation("Kassen-Proxy-Abgleich: zeigt auf Port {Port}, passt", soll);
                return;
            }
            _logger.LogWarning("Kassen-Proxy-Abgleich: zeigt auf Port {Ist}, eingerichtet ist {Soll} — schalte um", ist?.ToString() ?? "(keinen)", soll);
            await SwitchKasseProxyAsync(soll);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Kassen-Proxy-Abgleich beim Start fehlgeschlagen");
        }
    }

    /// <summary>Setzt jeden proxy_pass auf 3030/3040 auf den Port und die Zeitlimits auf <see cref="ProxyZeitlimit"/>.</summary>
    internal static string MitZielport(string inhalt, int port)
    {
        // Guards against files where the replacement would silently change nothing.
        if (!ProxyPass.IsMatch(inhalt))
            throw new InvalidOperationException("Kassen-Proxy: kein proxy_pass auf 127.0.0.1:3030 oder :3040 gefunden.");
        var neu = ProxyPass.Replace(inhalt, m => $"{m.Groups[1].Value}:{port}");
        // For each timeout, existing lines anywhere in the file get the value 600s with their
        // indentation kept; if none exists, the directive is inserted on the line after each
        // matching proxy_pass, e.g. "    proxy_read_timeout 600s;" under a four-space-indented
        // proxy_pass.
        foreach (var direktive in new[] { "proxy_read_timeout", "proxy_send_timeout" })
        {
            // Matches the directive at the start of a line after optional spaces or tabs, up to
            // the next semicolon on the same line.
            var vorhanden = new Regex($@"^([ \t]*){direktive}[ \t]+[^;\n]*;", RegexOptions.Multiline);
            neu = vorhanden.IsMatch(neu)
                ? vorhanden.Replace(neu, m => $"{m.Groups[1].Value}{direktive} {ProxyZeitlimit};")
                : Regex.Replace(neu, @"^([ \t]*)(proxy_pass[ \t]+https?://(?:127\.0\.0\.1|localhost):(?:3030|3040)\b[^;\n]*;)",
                    m => $"{m.Groups[1].Value}{m.Groups[2].Value}\n{m.Groups[1].Value}{direktive} {ProxyZeitlimit};", RegexOptions.Multiline);
        }
        // A second call on its own output returns the same text, which lets SwitchKasseProxyAsync
        // detect "no change".
        return neu;
    }

    /// <summary>Der Frontend-Port, auf den der Proxy zeigt; null ohne passenden proxy_pass.</summary>
    internal static int? ProxyPort(string inhalt) =>
        ProxyPass.Match(inhalt) is { Success: true } m ? int.Parse(m.Groups[2].Value) : null;

    // ----------------------------- Serverstart -----------------------------

    /// <summary>
    /// Prüft beim Start, ob das eingerichtete Frontend antwortet, und startet es sonst neu.
    /// dikasweb mit großer Datenbank, das noch Indizes baut, bleibt in Ruhe. Unter Windows wird
    /// nur der Marker der Erstsynchronisation nachgezogen.
    /// </summary>
    public async Task HeileLokalenServerAsync()
    {
        // All errors are logged and swallowed so the start continues.
        try
        {
            // On Windows there are no units to restart; only the initial-sync marker is updated,
            // with the source "Serverstart".
            if (!_os.IsLinux)
            {
                EnsureWindowsInitialSyncMarker(AppPaths.LicenseFile, WindowsCoreDatabaseFile, AppPaths.WindowsInitialSyncFile, "Serverstart");
                return;
            }
            // Without a licence file no setup was completed, so there is nothing to heal.
            if (!File.Exists(AppPaths.LicenseFile))
            {
                _logger.LogInformation("Lokaler Server: keine Lizenz — nichts zu heilen");
                return;
            }
            if (File.Exists(UmbauDikasweb.MarkePfad))
            {
                _logger.LogInformation("Lokaler Server: der Umbau wird nachgeholt — dort wird die Kasse eingerichtet");
                return;
            }

            // zenrono-next is checked first; if it is set up, dikasweb is not looked at at all.
            if (Eingerichtet(await _os.GetUnitStatusAsync(Next)))
            {
                // 30 attempts before a restart, then up to 60 to give the restarted unit time to
                // answer.
                if (await _os.CheckUrlAsync($"http://127.0.0.1:{NextPort}/healthz", 2000, 30))
                {
                    _logger.LogInformation("Lokaler Server: zenrono-next antwortet");
                    return;
                }
                _logger.LogWarning("Lokaler Server: zenrono-next antwortet nicht — starte neu");
                await _os.SystemdAsync(Next, SystemdAction.Restart);
                var wieder = await _os.CheckUrlAsync($"http://127.0.0.1:{NextPort}/healthz", 2000, 60);
                Geheilt("zenrono-next", wieder);
                return;
            }

            // Neither frontend is active or enabled, so no restart is attempted.
            if (!Eingerichtet(await _os.GetUnitStatusAsync(Web)))
            {
                _logger.LogInformation("Lokaler Server: kein Frontend aktiviert — nichts zu heilen");
                return;
            }
            // The probe uses the configured database name to count documents when HTTP fails.
            var befund = await WebSondierenAsync(_config.CurrentConfig.DatabaseName, 30);
            if (befund == SondierungsErgebnis.Gesund)
            {
                _logger.LogInformation("Lokaler Server: dikasweb antwortet");
                return;
            }
            // A large database still building indices does not answer HTTP yet, and a restart
            // would only start the index build over.
            if (befund == SondierungsErgebnis.StartetIndizesBauenNoch)
            {
                _logger.LogInformation("Lokaler Server: dikasweb baut bei großer Datenbank noch Indizes — kein Eingriff");
                return;
            }
            _logger.LogWarning("Lokaler Server: dikasweb antwortet nicht — starte neu");
            await _os.SystemdAsync(Web, SystemdAction.Restart);
            // After the restart, anything except Fehler counts as healed, including dikasweb still
            // building indices.
            Geheilt("dikasweb", await WebSondierenAsync(_config.CurrentConfig.DatabaseName, 60) != SondierungsErgebnis.Fehler);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Lokaler Server: Heilen fehlgeschlagen");
        }
    }

    /// <summary>
    /// Trägt CouchDB-Local-Key und Admin-Passwort der Einstellungen in die Konfigurationen von
    /// dikasweb und zenrono-next ein, wo sie abweichen, und startet ein laufendes Frontend neu.
    /// </summary>
    public async Task GleicheCouchLocalKeyInWebConfigAbAsync()
    {
        // The config files and systemd units exist only on Linux.
        if (!_os.IsLinux)
            return;
        var cfg = _config.CurrentConfig;
        // Each frontend is handled in its own try, so an error in the dikasweb config does not
        // stop the zenrono-next check.
        foreach (var (frontend, pfad) in new[] { (Web, WebKonfigPfad), (Next, NextKonfigPfad) })
        {
            try
            {
                var konfig = KonfigLesen(pfad);
                if (konfig is null)
                {
                    _logger.LogInformation("CouchDB-Zugang: {Pfad} fehlt — nichts abzugleichen", pfad);
                    continue;
                }
                // A non-blank key in the settings wins; a blank one keeps the file's key, so only
                // the password can differ in that case.
                var schluessel = NullWennLeer(cfg.CouchLocalKey) ?? konfig.CouchLocalKey;
                var passwort = CouchAdminCredentials.PasswordFor(cfg);
                if (konfig.CouchLocalKey == schluessel && konfig.Password == passwort)
                {
                    _logger.LogInformation("CouchDB-Zugang in {Pfad} passt", pfad);
                    continue;
                }

                konfig.CouchLocalKey = schluessel;
                konfig.Password = passwort;
                // A write failure is only logged; the frontend is restarted only after a
                // successful write and only when it is active.
                if (!await _os.SaveWebConfigFileAsync(konfig, pfad))
                {
                    _logger.LogWarning("CouchDB-Zugang in {Pfad} weicht ab, die Datei ist aber nicht schreibbar", pfad);
                    continue;
                }
                _logger.LogInformation("CouchDB-Zugang in {Pfad} an die Einstellungen angeglichen", pfad);
                if ((await _os.GetUnitStatusAsync(frontend))?.Active == true)
                    await _os.SystemdAsync(frontend, SystemdAction.Restart);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "CouchDB-Zugang in {Pfad} nicht abgeglichen", pfad);
            }
        }
    }

    /// <summary>
    /// dikaszvt (EC-Terminal) gehört zu dikasweb: Paket sicherstellen, aktivieren, starten. Für
    /// andere Frontends nichts zu tun. false mit einer Fehlerzeile, wenn es nicht läuft.
    /// </summary>
    public async Task<bool> DikaszvtSicherstellenAsync(string frontend)
    {
        // Returns true when the terminal is not needed, so callers treat "not required" like
        // "ready".
        if (!_os.IsLinux || frontend != Web)
            return true;
        try
        {
            // A non-zero exit from "pacman -Qi" means the package is not installed, which leads to
            // a lock check and install.
            if ((await _os.RunProgAsync(Pacman, ["-Qi", Zvt])).ExitCode != 0)
            {
                if (!await _os.EnsurePacmanDbUnlockedAsync(z => _logger.LogInformation("dikaszvt: {Zeile}", z)))
                {
                    _logger.LogError("dikaszvt nicht installiert: ein anderer pacman-Lauf hält die Paket-Datenbank");
                    return false;
                }
                // "-Sy" refreshes the package lists before installing, and "--noconfirm" keeps
                // pacman from waiting for input.
                var install = await _os.RunProgAsync(Sudo, ["pacman", "-Sy", Zvt, "--noconfirm"]);
                if (install.ExitCode != 0)
                {
                    // Prefers stderr for the log and falls back to stdout when stderr is blank.
                    _logger.LogError("dikaszvt nicht installiert: {Fehler}", string.IsNullOrWhiteSpace(install.Error) ? install.Output.Trim() : install.Error.Trim());
                    return false;
                }
            }
            // Enable and start run even when the package was already installed, which brings back
            // a stopped or disabled terminal.
            await _os.SystemdAsync(Zvt, SystemdAction.Enable);
            await _os.SystemdAsync(Zvt, SystemdAction.Start);
            var zustand = await _os.GetUnitStatusAsync(Zvt);
            if (zustand?.Active != true)
            {
                _logger.LogError("dikaszvt läuft nach dem Start nicht (Zustand {Zustand})", zustand?.Zustand ?? "unbekannt");
                return false;
            }
            _logger.LogInformation("dikaszvt (EC-Terminal) bereit");
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "dikaszvt nicht eingerichtet");
            return false;
        }
    }

    /// <summary>
    /// Windows: liegen Lizenz und eine nicht leere Kern-Datenbank vor, ist die Erstsynchronisation
    /// durch — der Marker wird (falls er fehlt) geschrieben. true, wenn der Marker danach liegt.
    /// </summary>
    public static bool EnsureWindowsInitialSyncMarker(string licenseFile, string coreDatabaseFile, string markerFile, string quelle)
    {
        // An existing marker returns true at once, without checking licence or database again.
        try
        {
            if (File.Exists(markerFile))
                return true;
            // An empty database file counts as "not synced yet", same as a missing one.
            if (!File.Exists(licenseFile) || !File.Exists(coreDatabaseFile) || new FileInfo(coreDatabaseFile).Length == 0)
                return false;
            File.WriteAllText(markerFile, $"{DateTime.UtcNow:O} {quelle}: Lizenz und Kern-Datenbank liegen vor\n");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and permission errors become false; any other exception reaches the caller.
            return false;
        }
    }

    // ----------------------------- Hilfen -----------------------------

    private static string Systempfad(string relativ) => Path.Combine(SystemWurzel, relativ);

    /// <summary>
    /// A null unit or a failed query counts as not set up; otherwise either active or enabled is
    /// enough.
    /// </summary>
    private static bool Eingerichtet(SystemDUnit? unit) => unit is { AbfrageGeglueckt: true } && (unit.Active || unit.Enabled);

    /// <summary>
    /// Turns blank values into null so the ?? chains skip them.
    /// </summary>
    private static string? NullWennLeer(string? wert) => string.IsNullOrWhiteSpace(wert) ? null : wert;

    /// <summary>
    /// 32 random bytes from the cryptographic generator, Base64-encoded to a 44-character string.
    /// </summary>
    private static string NeuesGeheimnis() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Only logs the result of a restart; nothing is retried.
    /// </summary>
    private void Geheilt(string frontend, bool ok)
    {
        if (ok)
            _logger.LogInformation("Lokaler Server: {Frontend} nach dem Neustart wieder da", frontend);
        else
            _logger.LogError("Lokaler Server: {Frontend} antwortet auch nach dem Neustart nicht", frontend);
    }

    /// <summary>Die Einstellungen eines lizenzierten lokalen Servers.</summary>
    private void ConfigFuerLizenz(SystemLicense license, string licenseKey, string frontend) =>
        _config.Update(c =>
        {
            c.DatabaseName = license.OnlineName;
            if (!string.IsNullOrWhiteSpace(licenseKey))
                c.LicenseKey = licenseKey;
            if (!string.IsNullOrWhiteSpace(license.CouchLocalKey))
                c.CouchLocalKey = license.CouchLocalKey;
            c.ServerService = frontend;
            c.IsLocalServer = true;
            c.IsTargetServer = false;
            c.TargetServerUrl = "https://127.0.0.1";
        });

    /// <summary>
    /// A failing local-auth setup throws and stops the setup; the security step runs only with an
    /// online name and reports how many databases it covered.
    /// </summary>
    private async Task CouchZugangAsync(SystemLicense license, Action<string> melde)
    {
        if (!string.IsNullOrWhiteSpace(license.CouchLocalKey))
        {
            melde("Richte die lokale CouchDB-Anmeldung ein...");
            if (!await _couch.EnsureCouchLocalAuthAsync(license.CouchLocalKey))
                throw new InvalidOperationException("Die lokale CouchDB-Anmeldung (local.ini) ließ sich nicht einrichten.");
        }
        if (!string.IsNullOrWhiteSpace(license.OnlineName))
            melde($"Zugriffsrechte für {await _couch.EnsureLocalDbSecurityAsync(license.OnlineName)} Datenbank(en) gesetzt.");
    }

    /// <summary>
    /// Schreibt die Konfiguration eines Frontends für die Lizenz; Init- und JWT-Schlüssel einer
    /// vorhandenen Konfiguration derselben Datenbank bleiben.
    /// </summary>
    private async Task KonfigSchreibenAsync(string pfad, SystemLicense license, string? initKey)
    {
        // The existing file is reused only for the same database. Example: switching the licence
        // from A to B gives a new JWT secret, and the init key comes from the argument or the
        // settings.
        var cfg = _config.CurrentConfig;
        var bisher = KonfigLesen(pfad);
        if (bisher is not null && bisher.AltDatabase != license.OnlineName)
            bisher = null;
        // Init key order: the argument, then the kept config, then the licence key in the
        // settings; the CouchDB key prefers the licence over the settings.
        var konfig = ZenronoServerConfigFactory.ForLicense(cfg, license.OnlineName,
            NullWennLeer(initKey) ?? bisher?.InitKey ?? NullWennLeer(cfg.LicenseKey),
            bisher?.JwtSecretKey ?? NeuesGeheimnis(),
            NullWennLeer(license.CouchLocalKey) ?? NullWennLeer(cfg.CouchLocalKey));
        if (!await _os.SaveWebConfigFileAsync(konfig, pfad))
            throw new InvalidOperationException($"Die Konfiguration {pfad} ließ sich nicht schreiben.");
    }

    /// <summary>
    /// A missing file or invalid JSON gives null, so callers write a fresh config; other read
    /// errors propagate.
    /// </summary>
    private ZenronoServerConfig? KonfigLesen(string pfad)
    {
        if (!File.Exists(pfad))
            return null;
        try
        {
            return JsonSerializer.Deserialize<ZenronoServerConfig>(File.ReadAllText(pfad), Json);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "{Pfad} ist kein gültiges JSON", pfad);
            return null;
        }
    }

    /// <summary>
    /// Restart rather than Start, so a dikasweb that is already running loads the newly written
    /// config.
    /// </summary>
    private async Task WebStartenAsync(string onlineName, Action<string> melde, CancellationToken abbruch)
    {
        melde("Starte dikasweb...");
        await _os.SystemdAsync(Web, SystemdAction.Enable);
        await _os.SystemdAsync(Web, SystemdAction.Restart);
        switch (await WebSondierenAsync(onlineName, 60, abbruch))
        {
            case SondierungsErgebnis.Gesund:
                melde($"dikasweb antwortet auf Port {WebPort}.");
                break;
            case SondierungsErgebnis.StartetIndizesBauenNoch:
                melde("dikasweb läuft und baut bei der großen Datenbank noch Indizes auf — die Kasse ist bald bereit.");
                break;
            default:
                throw new InvalidOperationException($"dikasweb antwortet nach dem Start nicht auf Port {WebPort}.");
        }
    }

    /// <summary>
    /// Runs up to versuche HTTP attempts; the document count is read only when HTTP failed while
    /// the unit is active. A count error leaves 0, and DikaswebStartProbe.Bewerte then decides the
    /// verdict.
    /// </summary>
    private async Task<SondierungsErgebnis> WebSondierenAsync(string? onlineName, int versuche, CancellationToken abbruch = default)
    {
        var httpOk = await _os.CheckUrlAsync($"http://127.0.0.1:{WebPort}", 2000, versuche, abbruch);
        var aktiv = (await _os.GetUnitStatusAsync(Web))?.Active == true;
        long dokumente = 0;
        if (!httpOk && aktiv && !string.IsNullOrWhiteSpace(onlineName))
        {
            try
            {
                // The main database is the online name plus "_maindb".
                dokumente = await _couch.GetLocalDocCountAsync(onlineName + "_maindb");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug(ex, "Dokumentzahl von {Db} nicht lesbar", onlineName + "_maindb");
            }
        }
        return DikaswebStartProbe.Bewerte(httpOk, aktiv, dokumente);
    }

    /// <summary>Vor dem Start von zenrono-next: Classic und dikaszvt anhalten, soweit eingerichtet.</summary>
    private async Task ClassicAnhaltenAsync(Action<string> melde)
    {
        // dikasweb first, then dikaszvt; units not set up are skipped, and disabling keeps the
        // stopped ones from starting again at boot.
        foreach (var unit in new[] { Web, Zvt })
        {
            if (!Eingerichtet(await _os.GetUnitStatusAsync(unit)))
                continue;
            melde($"Stoppe {unit}...");
            await _os.SystemdAsync(unit, SystemdAction.Stop);
            await _os.SystemdAsync(unit, SystemdAction.Disable);
        }
    }

    /// <summary>Das Kunden-VPN der Lizenz; ohne VPN läuft die Kasse trotzdem.</summary>
    private async Task VpnEinrichtenAsync(SystemLicense license, Action<string> melde, CancellationToken abbruch)
    {
        // VPN errors become a note to the subscriber and a warning log; cancellation still ends
        // the setup.
        try
        {
            await _os.SetupVpn(license).ForEachAsync(melde, abbruch);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Kunden-VPN nicht eingerichtet");
            melde($"Hinweis: Kunden-VPN nicht eingerichtet ({ex.Message}).");
        }
    }

    /// <summary>Die Lizenz als Datei; sie trägt Schlüssel, darum nur für den Dienstbenutzer lesbar.</summary>
    private static async Task LizenzSpeichernAsync(SystemLicense license)
    {
        // The licence is written as indented JSON; on Linux the mode is then set to owner
        // read/write only.
        await File.WriteAllTextAsync(AppPaths.LicenseFile, JsonSerializer.Serialize(license, new JsonSerializerOptions { WriteIndented = true }));
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(AppPaths.LicenseFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    private async Task DropinSchreibenAsync(string pfad, string inhalt)
    {
        // The folder is created with "mkdir -p" through sudo, so an existing folder is fine; the
        // file is then written as root.
        var ordner = await _os.RunProgAsync(Sudo, ["mkdir", "-p", "--", NextDropinOrdner]);
        if (ordner.ExitCode != 0)
            throw new InvalidOperationException($"{NextDropinOrdner} nicht anlegbar: {ordner.Error.Trim()}");
        if (!await _os.WriteFileAsRootAsync(pfad, inhalt))
            throw new InvalidOperationException($"{pfad} nicht schreibbar.");
        await SystemdNeuLadenAsync();
    }

    /// <summary>Lässt systemd die Drop-ins neu lesen; scheitert das, bleibt es bei einer Warnung.</summary>
    private async Task SystemdNeuLadenAsync()
    {
        // A failed daemon-reload is only logged, so callers continue even though systemd may still
        // use the old drop-ins.
        var neu = await _os.RunProgAsync(Sudo, ["systemctl", "daemon-reload"]);
        if (neu.ExitCode != 0)
            _logger.LogWarning("systemctl daemon-reload fehlgeschlagen ({Exit}): {Fehler}", neu.ExitCode, neu.Error.Trim());
    }
}
