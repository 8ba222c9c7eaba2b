/*
 * Serves the rest/system HTTP endpoints that start and watch long system actions on the device: OS
 * installation, frontend install and switching, app updates and downgrades, Wi-Fi, the pacman
 * repository channel, auto-update status and data migrations. Each starting endpoint sets a static
 * busy flag, subscribes to an observable or starts a background task, and answers without waiting
 * for the work to end. Every message from that work goes through AddLog into one shared static
 * protocol string and an optional percentage. Clients read these through installstatus or
 * statuscomplete, and each action clears the busy flag in its completion, error or finally path.
 * ASP.NET Core creates a controller per request by default, so the state shared between requests
 * lives in static fields.
 */
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services;
using PrisaVan.Services.AutoUpdate;
using PrisaVan.Services.Install;
using PrisaVan.Services.Update;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using
    System.Diagnostics;
using System.IO;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;


namespace PrisaVan.Controllers
{
    [ApiController]
    [Route("rest/system")]
    public class SystemController : ControllerBase
    {
        /// <summary>
        /// Injected services. Each request gets a new controller holding them, while the progress
        /// state below is static and outlives the request.
        /// </summary>
        private readonly ILogger<SystemController> _logger;
        private readonly IOsToolsService _osToolsService;
        private readonly IConfigService _configService;
        private readonly ISystemInstallService _systemInstallService;
        private readonly IWifiService _wifiService;
        private readonly IZenronoService _zenronoService;
        private readonly ICouchDbService _couchDbService;
        private readonly IMigrationOrchestrator _migrationOrchestrator;
        private readonly ITestMigrationOrchestrator _testMigrationOrchestrator;
        private readonly AutoUpdateZustandStore _autoUpdateZustandStore;

        /// <summary>
        /// Shared busy flag for all long actions. A starter sets it, and only that action's
        /// completion, error or finally path resets it, so other starters refuse or report "already
        /// running" until then. installstatus reports its inverse and statuscomplete polls it.
        /// </summary>
        private static bool _isRunning = false;
        /// <summary>
        /// Protocol text shown to clients. Most starters reset it to empty before they begin.
        /// </summary>
        private static string _systemInstallStatus = "";
        /// <summary>
        /// Lock used only in AddLog, around the read-modify-write of the protocol string.
        /// </summary>
        private static readonly object _protokollSperre = new();
        /// <summary>
        /// Last percentage taken from a #PROGRESS: message; null means there is no value to show.
        /// Only the two system-install endpoints reset it, so other actions may still show an
        /// earlier value.
        /// </summary>
        private static int? _rsyncProgress = null;
        /// <summary>
        /// Read-only view of the busy flag for other code in the same assembly.
        /// </summary>
        internal static bool IstBeschaeftigt => _isRunning;
        /// <summary>Abfragetakt beim Warten auf die pacman-Sperre — in Produktion der
        /// PacmanSperre-Standardtakt, in den Tests kurz.</summary>
        internal TimeSpan PacmanSperrTakt { get; set; } = PacmanSperre.TaktStandard;

        public SystemController(
            ILogger<SystemController> logger,
            IOsToolsService osToolsService,
            IConfigService configService,
            ISystemInstallService systemInstallService,
            IWifiService wifiService,
            IZenronoService zenronoService,
            ICouchDbService couchDbService,
            IMigrationOrchestrator migrationOrchestrator,
            ITestMigrationOrchestrator testMigrationOrchestrator,
            AutoUpdateZustandStore autoUpdateZustandStore)
        {
            _logger = logger;
            _osToolsService = osToolsService;
            _configService = configService;
            _systemInstallService = systemInstallService;
            _wifiService = wifiService;
            _zenronoService = zenronoService;
            _couchDbService = couchDbService;
            _migrationOrchestrator = migrationOrchestrator;
            _testMigrationOrchestrator = testMigrationOrchestrator;
            _autoUpdateZustandStore = autoUpdateZustandStore;
        }

        /// <summary>
        /// {i915} acts as a flag: exactly "1" passes support = true to the install service, and any
        /// other text passes false. When busy, it answers IsOk true with an "already running"
        /// message, so the caller can go on polling installstatus.
        /// </summary>
        [HttpGet("installsystem/{i915}")]
        public ActionResult<RestResponse> InstallSystem(string i915)
        {
            if (_isRunning)
                return Ok(new RestResponse { IsOk = true, Message = "Installation läuft bereits" });

            // Protocol and percentage are reset so the new run starts from empty. The flag is set
            // before subscribing, so a second request arriving meanwhile is turned away.
            _systemInstallStatus = "";
            _rsyncProgress = null;
            var support = i915 == "1";
            _isRunning = true;

            // Each emitted line goes to AddLog. Both the error path and the completion path add a
            // final line and clear the flag, which is what installstatus and statuscomplete wait
            // for.
            _systemInstallService.InstallSystem(force: false, support).Subscribe(
            AddLog,
            error => { AddLog($"ERROR: {error.Message}"); _isRunning = false; },
            () => { AddLog("Installation abgeschlossen"); _isRunning = false; }
            );

            return Ok(new RestResponse { IsOk = true, Message = "Starte System Installation" });
        }

        /// <summary>
        /// Same flow as InstallSystem. The only differences are force: true passed to the install
        /// service and the start message.
        /// </summary>
        [HttpGet("forceinstallsystem/{i915}")]
        public ActionResult<RestResponse> ForceInstallSystem(string i915)
        {
            if (_isRunning)
                return Ok(new RestResponse { IsOk = true, Message = "Installation läuft bereits" });

            _systemInstallStatus = "";
            _rsyncProgress = null;
            var support = i915 == "1";
            _isRunning = true;

            _systemInstallService.InstallSystem(force: true, support).Subscribe(
            AddLog,
            error => { AddLog($"ERROR: {error.Message}"); _isRunning = false; },
            () => { AddLog("Installation abgeschlossen"); _isRunning = false; }
            );

            return Ok(new RestResponse { IsOk = true, Message = "Starte System Installation (force)" });
        }

        [HttpGet("installinfo")]
        public ActionResult<InstallDriveInfo> GetInstallInfo()
        {
            // Returns the install service's drive information unchanged. There is no busy check,
            // so this can be called while an install runs.
            return Ok(_systemInstallService.GetInstallInfo());
        }

        /// <summary>
        /// Startet eine Cloud-Demo im gewählten Modus (Standard: gastro)
        /// und gibt die Demo-URL zurück.
        /// </summary>
        [HttpGet("starttest")]
        [HttpGet("starttest/{mode}")]
        public ActionResult<RestResponse> StartTest(string? mode = null)
        {
            // Unlike the install endpoints, a busy state here answers IsOk false.
            if (_isRunning)
                return Ok(new RestResponse { IsOk = false, Message = "Eine andere Systemaktion läuft bereits" });

            // The mode is lower-cased and must be one of these four; null or any other text falls
            // back to gastro. Example: "Club" becomes "club", and "test" becomes "gastro".
            var erlaubt = new[] { "basic", "gastro", "delivery", "club" };
            var modus = mode != null && erlaubt.Contains(mode.ToLowerInvariant())
                ? mode.ToLowerInvariant() : "gastro";
            // Cut to 24 characters: "box-" is 4, the eight MMddHHmm digits bring it to 12, and the
            // dash to 13. That leaves room for the first 11 of the 32 hex digits of the dashless
            // Guid.
            var boxId = $"box-{DateTime.UtcNow:MMddHHmm}-{Guid.NewGuid():N}"[..24];
            // This URL is returned as Message right after the demo start is subscribed, so the
            // client receives it before the demo reports ready.
            var demoUrl = ChannelEndpoints.BuildDemoBaseUrl(modus, boxId);
            _systemInstallStatus = "";
            _isRunning = true;
            AddLog("Starte Cloud-Demo (Modus: " + modus + ")...");
            // Errors go to the logger with the exception and also into the protocol. Both end
            // paths clear the busy flag.
            _zenronoService.StartCloudDemo(demoUrl).Subscribe(
                msg => AddLog(msg),
                err => { _logger.LogError(err, "Demo start failed"); AddLog($"ERROR: {err.Message}"); _isRunning = false; },
                () => { AddLog("Demo bereit"); _isRunning = false; });

            return Ok(new RestResponse { IsOk = true, Message = demoUrl });
        }

        /// <summary>
        /// There are two routes, with or without a chosen frontend. The key length decides what is
        /// installed; a chosen frontend only adds a warning when it disagrees. The dikasnext path
        /// just starts the server. The dikasweb path chains a CouchDB check, a database sync and
        /// the server start, and rolls dikasweb back on any failure.
        /// </summary>
        [HttpGet("installapp/{key}")]
        [HttpGet("installapp/{frontend}/{key}")]
        public async Task<ActionResult<RestResponse>> InstallApp(string key, string? frontend = null)
        {
            _systemInstallStatus = "";
            var response = new RestResponse { IsOk = false };

            if (_isRunning)
            {
                return Ok(new RestResponse { IsOk = true, Message = "Installation läuft bereits" });
            }

            try
            {
                // Dashes are removed only for the length check; the license is fetched with
                // cleanKey, which still contains them. Example: "123-456-789" gives "123456789" (9
                // characters) and passes, while "12-34" gives 4 and is refused before the busy
                // flag is touched.
                var cleanKey = key.Trim();
                // Eingabe normalisieren: Bindestriche entfernen
                var digitsOnly = cleanKey.Replace("-", "");
                if (digitsOnly.Length != 9 && digitsOnly.Length != 12)
                {
                    response.Message = "key not valid";
                    return Ok(response);
                }

                // Gewähltes Frontend (dikasnext/dikasweb) prüfen; installiert wird, was die
                // Schlüssellänge vorgibt (9 Stellen = dikasweb, 12 = dikasnext).
                string? wahl = frontend?.Trim().ToLowerInvariant();
                // A chosen frontend other than the two names is refused. A null choice (route
                // without frontend) skips this check and the mismatch check below.
                if (wahl != null && wahl != "dikasnext" && wahl != "dikasweb")
                {
                    response.Message = "Unbekannte DiKAS-Version ausgewählt.";
                    return Ok(response);
                }
                // Example: a 12-character key gives dikasnext. If dikasweb was chosen, only the
                // hint below is logged, and dikasnext is still installed.
                var installServer = InstallZielFuerKey(digitsOnly);
                if (wahl != null && wahl != installServer)
                {
                    _logger.LogWarning("InstallApp: Gewähltes Frontend {Gewaehlt} passt nicht zum Schlüssel ({Laenge} Zeichen) — es wird {Ziel} installiert", wahl, digitsOnly.Length, installServer);
                    AddLog($"Hinweis: Der Schlüssel gehört zu {installServer} — es wird {installServer} installiert, nicht {wahl}.");
                }

                // The flag is set only after validation, so invalid input never blocks other
                // actions. From here on, every exit must clear it; the catch below does this for
                // exceptions thrown before a subscription exists.
                _isRunning = true;

                AddLog("Lade Lizenz: " + key);
                _logger.LogDebug("InstallApp: Loading license for key {Key}", cleanKey);
                // If the lookup throws, the catch resets the flag and returns the exception
                // message with IsOk false.
                var license = await _zenronoService.GetLicenseAsync(cleanKey);
                AddLog("Lizenz gefunden: " + license.OnlineName);
                _logger.LogDebug("InstallApp: License loaded - OnlineName={OnlineName}, DatabaseName={DatabaseName}", license.OnlineName, license.DatabaseName);
                _logger.LogDebug("InstallApp: Selected install server {InstallServer}", installServer);
                // Installationsziel ins Protokoll, damit das Setup die einzurichtende Kasse zeigen kann.
                AddLog("Kassen-Frontend: " + installServer);

                // The dikasnext path has no CouchDB steps. The StartServer error or completion
                // callback clears the flag.
                if (installServer == "dikasnext")
                {
                    // Stehengebliebene Umbau-Markierung einer früheren Installation verwerfen.
                    UmbauMarkeVerwerfen(installServer);
                    // New installation goes to dikas-next only
                    _zenronoService.StartServer(license, cleanKey, installServer).Subscribe(
                        srvMsg => AddLog(srvMsg),
                        srvErr =>
                        {
                            _logger.LogError(srvErr, "InstallApp: DikasNext installation failed");
                            AddLog($"Server ERROR: {srvErr.Message}");
                            _isRunning = false;
                        },
                        () =>
                        {
                            _logger.LogDebug("InstallApp: DikasNext installation completed");
                            AddLog("Installation abgeschlossen");
                            _isRunning = false;
                        }
                    );

                    response.IsOk = true;
                    response.Message = "Installation gestartet";
                    return Ok(response);
                }

                // dikasweb = installs DikasWeb and CouchDB
                // But only if the license does NOT target dikas-next
                // A license created with dikas-next cannot go back to dikasweb
                if (license.IsZenronoNext)
                {
                    // Nothing was started on this path, so the flag is cleared here. The refusal
                    // also goes into the protocol so the setup screen can show it.
                    _isRunning = false;
                    response.Message = "Diese Lizenz ist auf dikas-next umgestellt — eine Classic-Installation (dikasweb) ist nicht mehr möglich. Bitte zurückgehen und „DiKAS installieren“ wählen.";
                    AddLog(response.Message);
                    return Ok(response);
                }

                // Stehengebliebene Umbau-Markierung einer früheren Installation verwerfen.
                UmbauMarkeVerwerfen(installServer);

                // Returns whether dikasweb is installed and running, plus its unit state before
                // this call. webVorher is handed to every error path below so
                // RollbackFrontendAsync can restore that state.
                var (webBereit, webVorher) = await EnsureDikasWebInstalledAndRunningAsync();
                if (!webBereit)
                {
                    // Nothing has been subscribed yet, so the flag is cleared directly.
                    _isRunning = false;
                    response.Message = "DikasWeb konnte nicht installiert/gestartet werden";
                    return Ok(response);
                }

                _logger.LogDebug("InstallApp: Starting CouchDB system check");
                // Run CouchDB system (datadir + redis + couch + conf files)
                _couchDbService.CheckSystem().Subscribe(
                    message =>
                    {
                        AddLog(message);
                    },
                    // On errors, stop and report
                    error =>
                    {
                        ErfassungFehlgeschlagen("CouchDB", error, webVorher);
                    },
                    // Continue to configure database after system is ready
                    () =>
                    {
                        // The job produced from the license is what SyncDatabase works on.
                        var job = _couchDbService.ConvertLicense(license);
                        _couchDbService.SyncDatabase(job).Subscribe(
                            msg =>
                            {
                                AddLog(msg);
                            },
                            err =>
                            {
                                ErfassungFehlgeschlagen("Sync", err, webVorher);
                            },
                            () =>
                            {
                                _zenronoService.StartServer(license, cleanKey, installServer).Subscribe(
                                    srvMsg => AddLog(srvMsg),
                                    srvErr => ErfassungFehlgeschlagen("Server", srvErr, webVorher),
                                    () =>
                                    {
                                        _logger.LogDebug("InstallApp: Installation completed");
                                        AddLog("Installation abgeschlossen");
                                        _isRunning = false;
                                    }
                                );
                            }
                        );
                    }
                );

                // Reported as started as soon as the chain is subscribed; the outcome appears only
                // in the protocol.
                response.IsOk = true;
                response.Message = "Installation gestartet";
            }
            catch (Exception ex)
            {
                // Exceptions thrown before or during subscription land here. The flag is cleared
                // so later actions are not blocked.
                _isRunning = false;
                response.Message = ex.Message;
            }
            return Ok(response);
        }

        /// <summary>
        /// Maps the dash-free key length to the install target: 9 gives dikasweb, 12 gives
        /// dikasnext, and any other length also gives dikasnext. InstallApp refuses other lengths
        /// first, so the default arm is not reached from there.
        /// </summary>
        internal static string InstallZielFuerKey(string schluesselOhneBindestriche) =>
            schluesselOhneBindestriche.Length switch
            {
                9 => "dikasweb",
                12 => "dikasnext",
                _ => "dikasnext"
            };

        /// <summary>
        /// Verwirft eine stehengebliebene Umbau-Markierung vor einer neuen Kasseninstallation.
        /// </summary>
        private void UmbauMarkeVerwerfen(string frontend)
        {
            // AddLog is passed so its messages reach the install protocol, together with a reason
            // text naming the target frontend.
            UmbauDikasweb.MarkeVerwerfen(AddLog, $"Kasse wird als {frontend} installiert");
        }

        [HttpGet("checklicense/{key}")]
        public async Task<ActionResult<RestResponse>> CheckLicense(string key)
        {
            // Only checks the key; it touches neither the busy flag nor the protocol. IsOk true
            // with the online name as Message means the license was found.
            var response = new RestResponse { IsOk = false };
            try
            {
                // A null key becomes empty, which fails the length check with 0 characters.
                var cleanKey = (key ?? string.Empty).Trim();
                var digitsOnly = cleanKey.Replace("-", "");
                if (digitsOnly.Length != 9 && digitsOnly.Length != 12)
                {
                    response.Message = "Schlüssel-Format ungültig";
                    return Ok(response);
                }

                var license = await _zenronoService.GetLicenseAsync(cleanKey);
                // A missing license and a blank online name are both reported as not found.
                if (license == null || string.IsNullOrWhiteSpace(license.OnlineName))
                {
                    response.Message = "Lizenz nicht gefunden";
                    return Ok(response);
                }

                response.IsOk = true;
                response.Message = license.OnlineName;
                return Ok(response);
            }
            catch (Exception ex)
            {
                // Betriebsprobleme (Lizenzserver nicht erreichbar) als Warnung protokollieren,
                // alle anderen Fehler nur auf Debug-Ebene.
                if (LizenzFehlerText.IstBetriebsproblem(ex))
                    _logger.LogWarning(ex, "CheckLicense: Lizenzserver nicht erreichbar (Schluessel {Key})", key);
                else
                    _logger.LogDebug(ex, "CheckLicense failed for key {Key}", key);
                // The reply carries the user text LizenzFehlerText builds from the exception, not
                // the raw exception message.
                response.Message = LizenzFehlerText.FuerAnwender(ex);
                return Ok(response);
            }
        }

        /// <summary>Liefert das Installationsziel (DikasWeb-/DikasNext-Server);
        /// im Fehlerfall "dikasnext".</summary>
        [HttpGet("installserver")]
        public async Task<ActionResult<RestResponse>> GetInstallServer()
        {
            try
            {
                var systemart = await _zenronoService.GetInstallServerAsync();
                return Ok(new RestResponse { IsOk = true, Message = systemart });
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "GetInstallServer failed");
                // IsOk false tells the caller that dikasnext here is the fallback value, not a
                // reading from the service.
                return Ok(new RestResponse { IsOk = false, Message = "dikasnext" });
            }
        }

        [HttpGet("installstatus")]
        public ActionResult<RestResponse> GetInstallStatus()
        {
            // IsOk is the inverse of the busy flag: true means no action runs and the protocol is
            // final. Percent is null when no progress value is known.
            return Ok(new RestResponse { IsOk = !_isRunning, Message = _systemInstallStatus, Percent = _rsyncProgress });
        }

        [HttpGet("statuscomplete")]
        public async Task<ActionResult<string>> WaitForComplete()
        {
            // Polls the busy flag every 500 ms and returns the protocol only after it clears. The
            // request stays open for as long as the action runs, with no time limit of its own.
            while (_isRunning)
            {
                await Task.Delay(500);
            }
            return Ok(_systemInstallStatus);
        }

        [HttpGet("upgradesystem")]
        public ActionResult<RestResponse> UpgradeSystem()
        {
            // When busy, it answers IsOk true with an empty message instead of an error.
            if (_isRunning)
                return Ok(new RestResponse { IsOk = true, Message = "" });

            _isRunning = true;
            _systemInstallStatus = "";

            // The CouchDB service's 1.7 preparation. Both end paths clear the flag; only
            // completion writes the "prepared" line.
            _couchDbService.InstallCouch17().Subscribe(
            message =>
            {
                AddLog(message);
            },
            error =>
            {
                AddLog($"ERROR: {error.Message}");
                _isRunning = false;
            },
            () =>
            {
                AddLog("Upgrade von 1.7 vorbereitet");
                _isRunning = false;
            }
            );

            return Ok(new RestResponse { IsOk = true, Message = "Starte System Upgrade" });
        }

        [HttpGet("wifi")]
        public async Task<ActionResult<RestResponse<List<WiFiNetwork>>>> ScanWifi()
        {
            var response = new RestResponse<List<WiFiNetwork>> { Data = new List<WiFiNetwork>() };
            try
            {
                // Only the first device found is scanned, and its name is returned as Message.
                // With no devices, IsOk is still true and Data stays the empty list; an exception
                // gives IsOk false with its message.
                var devices = await _wifiService.GetDevicesAsync();
                if (devices.Count > 0)
                {
                    string deviceName = devices[0].Name;
                    response.Data = await _wifiService.ScanWiFiAsync(deviceName);
                    response.Message = deviceName;
                }
                response.IsOk = true;
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }
            return Ok(response);
        }

        /// <summary>
        /// WLAN-Verbindung herstellen — das Passwort kommt im Anforderungsinhalt (JSON),
        /// nicht im URL.
        /// </summary>
        [HttpPost("wifisave")]
        public async Task<ActionResult<RestResponse>> ConnectWifiPost([FromBody] WifiSaveRequest request)
        {
            // A bound request with a blank device or network name gets 400. A null Psk is passed
            // on as an empty string.
            if (request is null || string.IsNullOrWhiteSpace(request.Device) || string.IsNullOrWhiteSpace(request.Ssid))
                return BadRequest(new RestResponse { IsOk = false, Message = "Geraet und Netzname werden gebraucht." });
            return await VerbindeWlanAsync(request.Device, request.Ssid, request.Psk ?? string.Empty);
        }

        /// <summary>
        /// Veralteter Weg: das Passwort steht im URL-Pfad — auf POST rest/system/wifisave umstellen.
        /// </summary>
        [HttpGet("wifisave/{device}/{ssid}/{psk}")]
        public async Task<ActionResult<RestResponse>> ConnectWifi(string device, string ssid, string psk)
        {
            // The warning is written on every call so remaining users of the path-based route show
            // up in the log. The device name is logged, the password is not.
            _logger.LogWarning("wifisave per GET ist veraltet (WLAN-Passwort im URL-Pfad) — bitte POST rest/system/wifisave verwenden. Geraet: {Device}", device);
            return await VerbindeWlanAsync(device, ssid, psk);
        }

        private async Task<ActionResult<RestResponse>> VerbindeWlanAsync(string device, string ssid, string psk)
        {
            var response = new RestResponse();
            // Off Linux the connection is only simulated: success is reported without calling the
            // Wi-Fi service.
            if (!_osToolsService.IsLinux)
            {
                response.IsOk = true;
                response.Message = "Wird Verbunden...";
                return Ok(response);
            }
            try
            {
                // Any exception from the connect call becomes IsOk false with its message.
                await _wifiService.ConnectWiFiAsync(device, ssid, psk);
                response.IsOk = true;
                response.Message = "Verbunden";
            }
            catch (Exception ex)
            {
                response.IsOk = false;
                response.Message = ex.Message;
            }
            return Ok(response);
        }

        [HttpGet("switchstatus")]
        public async Task<ActionResult<RestResponse>> GetSwitchStatus()
        {
            // Off Linux this always reports dikasweb. On Linux, dikasnext counts as current when
            // its unit is active or merely enabled; otherwise dikasweb is reported without
            // querying its unit.
            if (!_osToolsService.IsLinux)
                return Ok(new RestResponse { IsOk = true, Message = "dikasweb" });

            var dikasnextStatus = await _osToolsService.GetUnitStatusAsync("dikasnext");
            if (dikasnextStatus.Active || dikasnextStatus.Enabled)
                return Ok(new RestResponse { IsOk = true, Message = "dikasnext" });

            return Ok(new RestResponse { IsOk = true, Message = "dikasweb" });
        }

        [HttpPost("switchnext/{direction}")]
        public ActionResult<RestResponse> SwitchNext(string direction)
        {
            var response = new RestResponse { IsOk = false };

            // Accept only "next" or "web"
            if (direction != "next" && direction != "web")
            {
                response.Message = "Ungültige Richtung. Nur 'next' oder 'web' erlaubt.";
                return Ok(response);
            }

            // The direction is checked before the busy flag, so invalid input is refused even
            // while another action runs.
            if (_isRunning)
            {
                response.Message = "Vorgang läuft bereits";
                return Ok(response);
            }

            _systemInstallStatus = "";
            _isRunning = true;
            response.IsOk = true;

            // Off Linux, a background task writes simulated lines, waits one second, writes the
            // end marker and clears the flag.
            if (!_osToolsService.IsLinux)
            {
                Task.Run(async () =>
                {
                    AddLog($"Wechsel zu {(direction == "next" ? "Dikas-Next" : "DikasWeb")} (simuliert)");
                    await Task.Delay(1000);
                    AddLog($"Fertig (Windows-Simulation)");
                    AddLog("\n------ ENDE ------");
                    _isRunning = false;
                });
                return Ok(response);
            }

            // The switch runs in a background task and the request returns right away with IsOk
            // true. On success the end marker follows. Any exception, including one rethrown by
            // SwitchToDikasNext, writes ERROR without the end marker. The finally clears the flag
            // in every case.
            Task.Run(async () =>
            {
                try
                {
                    if (direction == "next")
                    {
                        await SwitchToDikasNext();
                    }
                    else
                    {
                        await SwitchToDikasWeb();
                    }
                    AddLog("\n------ ENDE ------");
                }
                catch (Exception ex)
                {
                    AddLog($"\nERROR: {ex.Message}");
                }
                finally
                {
                    _isRunning = false;
                }
            });

            return Ok(response);
        }

        /// <summary>
        /// Merkt die Kassenwahl für die nächste Installation in der config.json (Feld ServerService).
        /// Ein laufendes Frontend wird dadurch nicht umgestellt.
        /// </summary>
        internal Task UebernehmeFrontendWahlAsync(string appname)
        {
            // Only the two frontend names are stored. For any other app, such as prisavan10 or
            // dikaszvt, nothing is written or logged.
            if (appname != "dikasweb" && appname != "dikasnext")
                return Task.CompletedTask;

            // The current config object is changed in place and saved; a running frontend is not
            // touched.
            var cfg = _configService.CurrentConfig;
            cfg.ServerService = appname;
            _configService.Save(cfg);
            AddLog($"Kassen-Frontend gewählt: {appname}");
            AddLog("Die Wahl greift bei der nächsten Installation. Ein laufendes Frontend wird hierdurch nicht umgestellt — dafür „Auf dikas-next umstellen\" verwenden.");
            // The work is synchronous, so an already completed task is returned.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Abschluss eines Update-Laufs. Nur bei einem erfolgreichen pacman-Lauf wird die
        /// Frontend-Wahl übernommen. Der „Ende"-Marker wird immer geschrieben und der
        /// Sperrschalter fällt in jedem Fall.
        /// </summary>
        private async Task AbschlussNachUpdateAsync(string appname, bool erfolgreich)
        {
            try
            {
                // A failed pacman run returns inside the try, so the finally still writes the end
                // marker and clears the flag.
                if (!erfolgreich)
                {
                    _logger.LogWarning("UpdateApp: pacman für {App} fehlgeschlagen — Frontend-Wahl bleibt unverändert", appname);
                    AddLog($"\nERROR: Update von {appname} fehlgeschlagen — die Frontend-Wahl bleibt unverändert.");
                    return;
                }
                await UebernehmeFrontendWahlAsync(appname);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Frontend-Wahl nach Update fehlgeschlagen");
                AddLog($"\nERROR: {ex.Message}");
            }
            finally
            {
                AddLog("\n------ ENDE ------");
                _isRunning = false;
            }
        }

        /// <summary>
        /// Order matters here. Packages are updated and dikasnext installed while dikasweb still
        /// runs. Only after a successful install is nginx moved to 3040 and dikasweb (and dikaszvt)
        /// stopped; then the configuration is rebuilt and dikasnext started. Returns before the
        /// stop leave dikasweb running, and failures after it go through ZurueckAufDikaswebAsync.
        /// </summary>
        private async Task SwitchToDikasNext()
        {
            // 0) Warten, bis kein anderer pacman-Lauf die Paket-Datenbank hält
            if (!await PacmanSperre.PacmanSperreAbwartenAsync(_osToolsService, AddLog, PacmanSperrTakt))
            {
                // Nothing has been changed at this point. The method returns normally, so
                // SwitchNext still writes the end marker after this line.
                AddLog("FEHLER: Ein anderer pacman-Lauf hält die Paket-Datenbank — Wechsel abgebrochen, es wurde nichts verändert. Bitte später erneut versuchen.");
                return;
            }

            // 1) Update archlinux-keyring
            AddLog("Aktualisiere archlinux-keyring...");
            // A failed keyring update is only a warning; the sequence continues.
            var keyringResult = await _osToolsService.RunProgAsync("/usr/bin/sudo", new[] { "pacman", "-Sy", "--noconfirm", "archlinux-keyring" });
            AddLog(keyringResult.Output);
            if (keyringResult.ExitCode != 0)
            {
                AddLog($"Warnung Keyring-Update: {keyringResult.Error}");
            }

            // 2) Full system update BEFORE installing dikasnext
            AddLog("System-Update vor Wechsel...");
            // The full update runs through the script with the longer SyuZeitlimit time limit.
            var updateResult = await _osToolsService.RunProgAsync("/usr/bin/sudo", new[] { "/opt/prisavan/scripts/pacman-abgekoppelt.sh", "-Syu", "--noconfirm" }, zeitlimit: IOsToolsService.SyuZeitlimit);
            AddLog(updateResult.Output);
            // A retry happens once, and only when the failure is a file conflict. Any other
            // failure, or a retry that fails again, produces just the warning below, and the
            // switch still goes on to the install.
            if (updateResult.ExitCode != 0 && PacmanKonflikte.IstDateiKonflikt(updateResult.Error))
            {
                // Dateikonflikte: betroffene Verzeichnisse (PacmanKonflikte.Verzeichnisse) entfernen
                // und das Update wiederholen; verworfene Pfade außerhalb von /usr/ nur melden.
                AddLog("Conflicting files erkannt, entferne betroffene Dateien...");
                // Paths outside /usr/ are only listed. Only the directories returned by
                // PacmanKonflikte.Verzeichnisse are removed with rm -rf before the retry.
                foreach (var verworfen in PacmanKonflikte.Verworfen(updateResult.Error))
                    AddLog($"Übergehe {verworfen}: außerhalb von /usr/ wird nichts gelöscht — hier muss jemand von Hand nachsehen.");
                foreach (var dir in PacmanKonflikte.Verzeichnisse(updateResult.Error))
                {
                    AddLog($"Entferne {dir}...");
                    var rmResult = await _osToolsService.RunProgAsync("/usr/bin/sudo", new[] { "rm", "-rf", dir });
                    if (rmResult.ExitCode != 0)
                        AddLog($"Warnung: Konnte {dir} nicht entfernen: {rmResult.Error}");
                }
                updateResult = await _osToolsService.RunProgAsync("/usr/bin/sudo", new[] { "/opt/prisavan/scripts/pacman-abgekoppelt.sh", "-Syu", "--noconfirm" }, zeitlimit: IOsToolsService.SyuZeitlimit);
                AddLog(updateResult.Output);
            }
            if (updateResult.ExitCode != 0)
            {
                AddLog($"Warnung System-Update: {updateResult.Error}");
            }

            // 3) Install dikasnext
            AddLog("Installiere dikasnext Paket...");
            // This is the only package step whose failure stops the switch. nginx and the services
            // are still unchanged then, so dikasweb keeps serving.
            var installResult = await _osToolsService.RunProgAsync("/usr/bin/sudo", new[] { "pacman", "-Sy", "dikasnext", "--noconfirm" });
            AddLog(installResult.Output);
            if (installResult.ExitCode != 0)
            {
                AddLog($"Fehler bei Installation: {installResult.Error}");
                return;
            }

            // 4) Copy config.json from dikasweb
            if (System.IO.File.Exists("/opt/dikasweb/config.json"))
            {
                // The dikasweb config is copied as root and set to mode 644; a failed copy is only
                // a warning.
                AddLog("Kopiere config.json...");
                var cpResult = await _osToolsService.RunProgAsync("/usr/bin/sudo", new[] { "cp", "/opt/dikasweb/config.json", "/opt/dikasnext/config.json" });
                if (cpResult.ExitCode != 0)
                {
                    AddLog($"Warnung: {cpResult.Error}");
                }
                var chmodResult = await _osToolsService.RunProgAsync("/usr/bin/sudo", new[] { "chmod", "644", "/opt/dikasnext/config.json" });
            }
            else
            {
                AddLog("Keine config.json von dikasweb vorhanden, überspringe Kopieren.");
            }

            // 5) Update nginx config -> switch to port 3040
            AddLog("Passe nginx-Config an (Port 3040, Timeout erhöht)...");
            // nginx is pointed to 3040 before dikasweb stops. On a later failure,
            // ZurueckAufDikaswebAsync points it back to 3030.
            await UpdateNginxProxySettingsAsync(3040);

            // 6) Stop dikasweb (IMPORTANT: before starting dikasnext!)
            AddLog("Stoppe dikasweb...");
            // Stop followed by Disable, so dikasweb also stays off after a reboot.
            await _osToolsService.SystemdAsync("dikasweb", SystemdAction.Stop);
            await _osToolsService.SystemdAsync("dikasweb", SystemdAction.Disable);

            // 7) Stop dikaszvt if running (before starting dikasnext)
            var zvtResult = await _osToolsService.RunProgAsync("/usr/bin/pacman", new[] { "-Q", "dikaszvt" });
            // pacman -Q exits 0 only when dikaszvt is installed. The result is kept so a rollback
            // restarts dikaszvt only if this step stopped it.
            bool zvtGestoppt = zvtResult.ExitCode == 0;
            if (zvtGestoppt)
            {
                AddLog("Stoppe dikaszvt...");
                await _osToolsService.SystemdAsync("dikaszvt", SystemdAction.Stop);
                await _osToolsService.SystemdAsync("dikaszvt", SystemdAction.Disable);
            }

            // 8) Reconfigure for DikasNext BEFORE starting (nginx -> dikasnext, CouchDB datadir, etc.)
            var license = await _couchDbService.GetLocalLicenseAsync(_configService.CurrentConfig.DatabaseName + "_maindb");
            // The local license is read from the database named by the config's DatabaseName plus
            // "_maindb". Without a license the switch is abandoned and dikasweb restored.
            if (license != null)
            {
                // Scheitert die Umstellung, wird dikasweb wieder als aktives Frontend gestartet;
                // der Fehler geht an den Aufrufer (SwitchNext meldet „ERROR: …" im Protokoll).
                try
                {
                    // ForEachAsync awaits the whole observable, so step 9 runs only after the
                    // reconfiguration completes. Each message goes to the protocol.
                    await _zenronoService.ReconfigureForZenronoNext(license)
                        .ForEachAsync(msg => AddLog(msg));
                }
                catch (Exception umstellungsFehler)
                {
                    AddLog($"FEHLER: Umstellung auf dikas-next gescheitert ({umstellungsFehler.Message}) – falle auf dikasweb zurück.");
                    await ZurueckAufDikaswebAsync(zvtGestoppt);
                    throw; // Aufrufer (SwitchNext) meldet den Fehler im Protokoll
                }
            }
            else
            {
                // This path returns normally, so SwitchNext writes the end marker after the error
                // line.
                AddLog("FEHLER: Lizenz nicht gefunden – Wechsel abgebrochen, bleibe bei dikasweb.");
                await ZurueckAufDikaswebAsync(zvtGestoppt);
                return;
            }

            // 9) NOW start dikasnext (after reconfiguration is complete)
            AddLog("Starte dikasnext...");
            // Enable before Start, so dikasnext also comes up after a reboot.
            await _osToolsService.SystemdAsync("dikasnext", SystemdAction.Enable);
            await _osToolsService.SystemdAsync("dikasnext", SystemdAction.Start);

            AddLog("Wechsel zu Dikas-Next abgeschlossen");
        }

        /// <summary>
        /// Macht dikasweb (und ggf. dikaszvt) wieder zum aktiven Frontend und schaltet
        /// nginx zurück auf Port 3030 — nach einer gescheiterten Umstellung.
        /// </summary>
        private async Task ZurueckAufDikaswebAsync(bool zvtGestoppt)
        {
            // Reverses the switch: dikasweb is enabled and started first, dikaszvt only when the
            // switch had stopped it, and then nginx goes back to 3030.
            await _osToolsService.SystemdAsync("dikasweb", SystemdAction.Enable);
            await _osToolsService.SystemdAsync("dikasweb", SystemdAction.Start);
            if (zvtGestoppt)
            {
                await _osToolsService.SystemdAsync("dikaszvt", SystemdAction.Enable);
                await _osToolsService.SystemdAsync("dikaszvt", SystemdAction.Start);
            }
            await UpdateNginxProxySettingsAsync(3030);
        }

        private async Task SwitchToDikasWeb()
        {
            // 1) Update nginx config -> switch to port 3030
            AddLog("Passe nginx-Config an (Port 3030, Timeout erhöht)...");
            // Unlike the way to dikasnext, there is no package work and no pacman lock. nginx
            // moves to 3030 first, then dikasnext is stopped and disabled, then dikasweb is
            // enabled and started.
            await UpdateNginxProxySettingsAsync(3030);

            // 2) Stop dikasnext
            AddLog("Stoppe dikasnext...");
            await _osToolsService.SystemdAsync("dikasnext", SystemdAction.Stop);
            await _osToolsService.SystemdAsync("dikasnext", SystemdAction.Disable);

            // 3) Start dikasweb
            AddLog("Starte dikasweb...");
            await _osToolsService.SystemdAsync("dikasweb", SystemdAction.Enable);
            await _osToolsService.SystemdAsync("dikasweb", SystemdAction.Start);

            // 4) Start dikaszvt if available
            var zvtResult = await _osToolsService.RunProgAsync("/usr/bin/pacman", new[] { "-Q", "dikaszvt" });
            // dikaszvt is started whenever it is installed, whether or not it ran before.
            if (zvtResult.ExitCode == 0)
            {
                AddLog("Starte dikaszvt...");
                await _osToolsService.SystemdAsync("dikaszvt", SystemdAction.Enable);
                await _osToolsService.SystemdAsync("dikaszvt", SystemdAction.Start);
            }

            AddLog("Wechsel zu DikasWeb abgeschlossen");
        }

        private Task<(bool, FrontendZustand)> EnsureDikasWebInstalledAndRunningAsync()
        {
            // Creates a new ZenronoWebBereitstellung per call, reporting through AddLog. The tuple
            // holds the ready result and the unit state before the call.
            return new ZenronoWebBereitstellung(_osToolsService).InstallierenUndStartenAsync(AddLog);
        }

        /// <summary>
        /// Nimmt eine Unit nach gescheiterter Installation auf den Zustand davor zurück
        /// (stoppt sie, wenn sie vorher nicht lief; deaktiviert sie, wenn sie vorher nicht aktiviert war).
        /// </summary>
        private async Task RollbackFrontendAsync(string unit, FrontendZustand vorher)
        {
            // Off Linux there are no units to restore, so nothing is undone.
            if (!_osToolsService.IsLinux)
                return;

            try
            {
                // Example: dikasweb was stopped and disabled, and the install then enabled and
                // started it, so both steps are undone. If it was active and enabled before,
                // nothing changes.
                if (!vorher.WarActive)
                {
                    AddLog($"Nehme {unit} zurück (lief vor der Installation nicht)");
                    await _osToolsService.SystemdAsync(unit, SystemdAction.Stop);
                }
                if (!vorher.WarEnabled)
                {
                    await _osToolsService.SystemdAsync(unit, SystemdAction.Disable);
                }
            }
            catch (Exception ex)
            {
                // A failing rollback is only logged and noted in the protocol, so the caller's
                // abort handling continues.
                _logger.LogWarning(ex, "Rückbau von {Unit} nach gescheiterter Installation fehlgeschlagen", unit);
                AddLog($"Hinweis: {unit} konnte nicht zurückgenommen werden ({ex.Message})");
            }
        }

        /// <summary>
        /// Fehlerpfad einer Erfassung (CouchDB/Sync/Server): der Fehler kommt ins
        /// Installationsprotokoll, dikasweb wird auf den Zustand vor der Erfassung
        /// zurückgenommen, und der Sperrschalter fällt in jedem Fall.
        /// </summary>
        private async void ErfassungFehlgeschlagen(string schritt, Exception fehler, FrontendZustand webVorher)
        {
            // Declared async void so the Rx error callbacks can call it directly. Exceptions from
            // the body are caught and logged, and the finally clears the flag even when the
            // rollback fails.
            try
            {
                _logger.LogError(fehler, "InstallApp: {Schritt} failed", schritt);
                AddLog($"{schritt} ERROR: {InstallFehlerText(fehler)}");
                await RollbackFrontendAsync("dikasweb", webVorher);
                AddLog("Installation ABGEBROCHEN — es wurde keine Kasse eingerichtet.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "InstallApp: Abbruchbehandlung fehlgeschlagen");
            }
            finally
            {
                _isRunning = false;
            }
        }

        /// <summary>
        /// Ergänzt eine abgelehnte Anmeldung an der Cloud-Datenbank (401) um einen
        /// verständlichen Hinweis; andere Meldungen bleiben unverändert.
        /// </summary>
        internal static string InstallFehlerText(Exception fehler)
        {
            // A null Message is treated as empty. Example: a message containing "401", or
            // "unauthorized" in any case, gets the explanatory text in front and keeps the
            // original text at the end; any other message is returned unchanged.
            var meldung = fehler.Message ?? string.Empty;
            if (meldung.Contains("401", StringComparison.Ordinal)
                || meldung.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase))
                return "Die Cloud-Datenbank hat die Zugangsdaten aus der Lizenz abgelehnt (401). Installation abgebrochen — es wurde KEINE Kasse eingerichtet. Bitte die Lizenz prüfen. Ursprüngliche Meldung: " + meldung;
            return meldung;
        }

        /// <summary>
        /// Schaltet den Kassen-Proxy (nginx) auf den Zielport um.
        /// </summary>
        private Task UpdateNginxProxySettingsAsync(int targetPort)
        {
            // The callers here use port 3040 for dikasnext and 3030 for dikasweb.
            return _zenronoService.SwitchKasseProxyAsync(targetPort);
        }

        [HttpGet("fullupdate")]
        public ActionResult<RestResponse> FullUpdate()
        {
            // Busy answers IsOk false.
            if (_isRunning)
                return Ok(new RestResponse { IsOk = false, Message = "Update läuft bereits" });

            _systemInstallStatus = "";
            _isRunning = true;

            // Full system upgrade from the OS tools. Only completion writes the end marker; an
            // error writes ERROR and clears the flag.
            _osToolsService.UpgradeSystem().Subscribe(
                message =>
                {
                    AddLog(message);
                },
                error =>
                {
                    AddLog($"\nERROR: {error.Message}");
                    _isRunning = false;
                },
                () =>
                {
                    AddLog("\n------ ENDE ------");
                    _isRunning = false;
                }
            );

            return Ok(new RestResponse { IsOk = true });
        }

        [HttpGet("updateapp/{appname}")]
        public ActionResult<RestResponse> UpdateApp(string appname)
        {
            var response = new RestResponse { IsOk = false };
            // Any name not in this list is refused before the busy check.
            var validApps = new[] { "dikasweb", "dikasnext", "prisavan", "prisavan10", "dikaszvt", "supportvpn" };
            if (!validApps.Contains(appname))
            {
                response.Message = "Update nur für DikasWeb und PrisaVan möglich";
                return Ok(response);
            }

            // "prisavan" is a frontend marker: PrisaVan can ship under two versions,
            // as "prisavan" or "prisavan10". Resolve to the one actually installed.
            if (appname == "prisavan")
            {
                // prisavan is replaced by the package name the OS tools report, so the checks and
                // the upgrade below see prisavan or prisavan10.
                appname = ResolveInstalledArchPackageName();
                _logger.LogDebug("UpdateApp: resolved manager package to {PackageName}", appname);
            }

            // Validation and name resolution happen before the busy check, so unknown names are
            // refused even while busy.
            if (_isRunning)
            {
                response.Message = "Update läuft bereits";
                return Ok(response);
            }

            _systemInstallStatus = "";
            response.IsOk = true;
            _isRunning = true;

            if (appname == "supportvpn")
            {
                // supportvpn is not a package update. StartSupportVpn runs without being awaited
                // and clears the flag in its own finally.
                StartSupportVpn();
            }
            else
            {
                // Example: neustart is true for prisavan10, dikaszvt and a resolved prisavan, and
                // false for dikasweb and dikasnext. It is passed to UpgradeApp.
                var neustart = appname != "dikasweb" && appname != "dikasnext";
                // A full system upgrade runs first, always for dikasnext and for prisavan10 only
                // while it is not installed yet. Its completion starts the app upgrade.
                bool UpgradeSystemNeeded = appname == "dikasnext"||(appname == "prisavan10" && !_osToolsService.IsPrisaVan10Installed);
                // One PacmanErfolg per run watches every app-upgrade line for the quit code, so
                // AbschlussNachUpdateAsync knows whether to store the frontend choice.
                var erfolg = new PacmanErfolg();
                if (UpgradeSystemNeeded)
                {
                    // If the system upgrade fails, the app upgrade is never started and no end
                    // marker is written.
                    _osToolsService.UpgradeSystem().Subscribe(
                    AddLog,
                    error => { AddLog($"\nERROR: {error.Message}"); _isRunning = false; },
                    () =>
                    {
                        AddLog($"\n=== App-Update ({appname}) ===");
                        _osToolsService.UpgradeApp(appname, neustart).Subscribe(
                        message => { erfolg.Beobachte(message); AddLog(message); },
                        error => { AddLog($"\nERROR: {error.Message}"); _isRunning = false; },
                        async () => await AbschlussNachUpdateAsync(appname, erfolg.Erfolgreich)
                        );
                    }
                    );
                }
                else
                {
                    // Same app-upgrade subscription as in the branch above, without a system
                    // upgrade before it.
                    _osToolsService.UpgradeApp(appname, neustart).Subscribe(
                    message => { erfolg.Beobachte(message); AddLog(message); },
                    error => { AddLog($"\nERROR: {error.Message}"); _isRunning = false; },
                    async () => await AbschlussNachUpdateAsync(appname, erfolg.Erfolgreich)
                    );

                }
            }
            return Ok(response);
        }

        /// <summary>
        /// Wertet die Zeile „quit &lt;code&gt;" eines pacman-Laufs aus; ohne solche Zeile
        /// gilt der Lauf als erfolgreich.
        /// </summary>
        private sealed class PacmanErfolg
        {
            /// <summary>
            /// Set at the first parsable quit line. Later lines are then ignored, so the first code
            /// decides the result.
            /// </summary>
            private bool _gesehen;

            public void Beobachte(string zeile)
            {
                // Only lines that start exactly with "quit " are examined. Whatever follows those
                // five characters is trimmed and parsed.
                if (_gesehen || zeile == null || !zeile.StartsWith("quit ", System.StringComparison.Ordinal))
                    return;
                // Example: "quit 0" gives success and "quit 1" failure. "quit x" does not parse
                // and does not count as seen, so a later valid line can still decide.
                if (int.TryParse(zeile.AsSpan(5).Trim(), out var code))
                {
                    _gesehen = true;
                    Erfolgreich = code == 0;
                }
            }

            /// <summary>
            /// Starts as true, so a run without any quit line counts as successful.
            /// </summary>
            public bool Erfolgreich { get; private set; } = true;
        }

        /// <summary>
        /// Auf diesem Gerät verfügbare Vorversionen der Pakete, auf die zurückgestellt werden kann.
        /// </summary>
        [HttpGet("vorversionen")]
        public async Task<ActionResult<RestResponse<IReadOnlyList<VorversionInfo>>>> Vorversionen()
        {
            try
            {
                // The OS tools' list is returned as is. A failure gives IsOk false with the
                // exception message.
                return Ok(new RestResponse<IReadOnlyList<VorversionInfo>>
                {
                    IsOk = true,
                    Data = await _osToolsService.VorversionenAsync()
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Vorversionen nicht lesbar");
                return Ok(new RestResponse<IReadOnlyList<VorversionInfo>>
                {
                    IsOk = false,
                    Message = ex.Message
                });
            }
        }

        [HttpGet("downgrade/{paket}")]
        public ActionResult<RestResponse> DowngradeApp(string paket)
        {
            // Nur die in UpdateSchutz.VorversionPakete freigegebenen Pakete.
            if (!UpdateSchutz.VorversionPakete.Contains(paket))
                return Ok(new RestResponse { IsOk = false, Message = "Zurück auf die Vorversion nur für dikasnext, prisavan10 und dikasweb" });

            if (_isRunning)
                return Ok(new RestResponse { IsOk = false, Message = "Vorgang läuft bereits" });

            _systemInstallStatus = "";
            _isRunning = true;

            // Unlike the update endpoints, the error path here also writes the end marker.
            _osToolsService.DowngradeApp(paket).Subscribe(
                AddLog,
                error => { AddLog($"\nERROR: {error.Message}"); AddLog("\n------ ENDE ------"); _isRunning = false; },
                () => { AddLog("\n------ ENDE ------"); _isRunning = false; });

            return Ok(new RestResponse { IsOk = true });
        }

        /// <summary>
        /// Pick the arch-manager package actually installed on this machine
        /// ("prisavan" or "prisavan10").
        /// </summary>
        private string ResolveInstalledArchPackageName()
        {
            // Delegates to the ArchPackageName property of the OS tools.
            return _osToolsService.ArchPackageName;
        }

        [HttpPost("migrate")]
        public async Task<ActionResult> RunMigration()
        {
            if (!_osToolsService.IsLinux)
            {
                // Off Linux, a fixed JSON result with zero counts and an empty results list is
                // returned without calling anything.
                return Content("{\"isOk\":true,\"data\":{\"totalMigrated\":0,\"totalSkipped\":0,\"totalErrors\":0,\"results\":[]}}", "application/json");
            }

            try
            {
                // Forward migration trigger to the CouchToSql service
                using var client = new HttpClient();
                // A new HttpClient per request, disposed by the using declaration. The ten-minute
                // timeout bounds how long this request waits for the migration to answer.
                client.Timeout = TimeSpan.FromMinutes(10);

                // The forwarded request always asks for overwrite.
                var content = new StringContent(
                    "{\"overwrite\":true}",
                    Encoding.UTF8,
                    "application/json");

                var response = await client.PostAsync(
                    "http://127.0.0.1/api/v1/couch-to-sql/migrate",
                    content);

                // The body is passed back as JSON whatever the HTTP status code is. Only
                // exceptions, such as a connection failure or the timeout, produce the isOk false
                // object below.
                var body = await response.Content.ReadAsStringAsync();
                return Content(body, "application/json");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Migration request failed");
                return Content(
                    JsonSerializer.Serialize(new { isOk = false, message = ex.Message }),
                    "application/json");
            }
        }

        /// <summary>
        /// The pacman.conf path that SetRepoChannel checks, reads and writes.
        /// </summary>
        private static string PacmanConfPath => ChannelEndpoints.PacmanConfPath;

        /// <summary>Aktueller pacman.conf-Kanal ("main" oder "beta").</summary>
        [HttpGet("repochannel")]
        public ActionResult<RestResponse> GetRepoChannel()
        {
            // Defaults to main, which is what off-Linux callers get with IsOk true. On Linux,
            // ChannelEndpoints.IsPacmanBeta decides.
            var response = new RestResponse { IsOk = false, Message = "main" };
            if (!_osToolsService.IsLinux)
            {
                response.IsOk = true;
                return Ok(response);
            }
            response.Message = ChannelEndpoints.IsPacmanBeta() ? "beta" : "main";
            response.IsOk = true;
            return Ok(response);
        }

        /// <summary>Kanalwechsel main/beta in der pacman.conf (als root geschrieben).</summary>
        [HttpPost("repochannel/{channel}")]
        public async Task<ActionResult<RestResponse>> SetRepoChannel(string channel)
        {
            var response = new RestResponse { IsOk = false };
            // Only the two channel names pass.
            if (channel != "main" && channel != "beta")
            {
                response.Message = "Ungültiger Kanal. Nur 'main' oder 'beta' erlaubt.";
                return Ok(response);
            }

            if (!_osToolsService.IsLinux)
            {
                response.IsOk = true;
                response.Message = $"Kanal auf {channel} gesetzt (simuliert)";
                return Ok(response);
            }

            try
            {
                // A missing pacman.conf is reported without writing anything.
                if (!System.IO.File.Exists(PacmanConfPath))
                {
                    response.Message = "pacman.conf nicht gefunden";
                    return Ok(response);
                }

                var content = System.IO.File.ReadAllText(PacmanConfPath);

                string newContent;
                // For beta, the main block is commented out and the beta block uncommented; for
                // main, the reverse. A block not found in the expected form is left as is, so the
                // text can be written back unchanged and still reported as set.
                if (channel == "beta")
                {
                    // Comment out main section
                    newContent = CommentSection(content, "main");
                    // Uncomment beta section
                    newContent = UncommentSection(newContent, "beta");
                }
                else
                {
                    // Comment out beta section
                    newContent = CommentSection(content, "beta");
                    // Uncomment main section
                    newContent = UncommentSection(newContent, "main");
                }

                // The file is written as root through the OS tools. Only a true result leads to
                // the license server update and the success reply.
                var ok = await _osToolsService.WriteFileAsRootAsync(PacmanConfPath, newContent);
                if (ok)
                {
                    // Lizenzserver-Einstellungen für dikas-next nach dem Kanalwechsel neu übernehmen.
                    await _zenronoService.ApplyLicenseServerToZenronoNextAsync();
                    response.IsOk = true;
                    response.Message = $"Kanal auf {channel} gesetzt";
                }
                else
                {
                    response.Message = "Fehler beim Schreiben der pacman.conf";
                }
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }

            return Ok(response);
        }

        private static string CommentSection(string content, string section)
        {
            // The pattern needs the section header, a SigLevel line and a Server line directly
            // after each other, uncommented and at line starts. Example: "[main]\nSigLevel =
            // X\nServer = Y\n" becomes "#[main]\n#SigLevel = X\n#Server = Y\n". CRLF endings
            // inside the block become LF.
            var pattern = @"^(\[" + section + @"\]\r?\n)(SigLevel\s*=.*\r?\n)(Server\s*=.*\r?\n?)";
            // [main] bzw. [beta] samt SigLevel- und Server-Zeile auskommentieren
            var regex = new Regex(pattern, RegexOptions.Multiline);
            // With no match, the input is returned unchanged.
            if (regex.IsMatch(content))
            {
                return regex.Replace(content, m =>
                {
                    return $"#[{section}]\n#{m.Groups[2].Value.TrimEnd('\r', '\n')}\n#{m.Groups[3].Value.TrimEnd('\r', '\n')}\n";
                });
            }
            return content;
        }

        private static string UncommentSection(string content, string section)
        {
            // Reverse of CommentSection: it matches the three commented lines and drops the
            // leading # from each. The Server line's own line break is outside the match and stays
            // after the replacement.
            var pattern = @"^#\[" + section + @"\]\r?\n#(SigLevel\s*=.*)\r?\n#(Server\s*=.*)";
            var regex = new Regex(pattern, RegexOptions.Multiline);
            if (regex.IsMatch(content))
            {
                return regex.Replace(content, m =>
                {
                    return $"[{section}]\n{m.Groups[1].Value.TrimEnd('\r', '\n')}\n{m.Groups[2].Value.TrimEnd('\r', '\n')}\n";
                });
            }
            return content;
        }

        /// <summary>
        /// Status des lokalen Auto-Updates (gespeicherter Zustand, Update-Fenster, Basis-Stand).
        /// </summary>
        [HttpGet("autoupdate/status")]
        public async Task<ActionResult<RestResponse<AutoUpdateStatus>>> AutoUpdateStatusAbfragen()
        {
            try
            {
                // Because && short-circuits, IstDiscoAsync runs only when a DatabaseName is set. A
                // blank name never queries a database called just "_maindb".
                var orchestratorAktiv = !string.IsNullOrWhiteSpace(_configService.CurrentConfig.DatabaseName)
                    && await _couchDbService.IstDiscoAsync(_configService.CurrentConfig.DatabaseName + "_maindb");
                // Combines the stored auto-update state, that flag, the configured window hour and
                // the base level read from basis-stand.txt into one status object.
                return Ok(new RestResponse<AutoUpdateStatus>
                {
                    IsOk = true,
                    Data = AutoUpdateStatus.Aus(
                        _autoUpdateZustandStore.Load(),
                        orchestratorAktiv,
                        _configService.CurrentConfig.AutoUpdate.FensterStunde,
                        BasisStandQuelle.Lies("/opt/prisavan/basis-stand.txt"))
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Auto-Update-Status nicht ermittelbar");
                // Any failure while building the status gives IsOk false with the exception
                // message.
                return Ok(new RestResponse<AutoUpdateStatus> { IsOk = false, Message = ex.Message });
            }
        }

        private async Task StartSupportVpn()
        {
            // Stops the customer VPN unit first if it is active, then starts the support unit
            // unless it already runs. The finally clears the busy flag even when a systemd call
            // throws.
            try
            {
                var customerUnit = await _osToolsService.GetUnitStatusAsync("openvpn-client@customer");
                if (customerUnit.Active)
                {
                    AddLog("Deaktivere Kunden VPN");
                    await _osToolsService.SystemdAsync("openvpn-client@customer", SystemdAction.Stop);
                }

                var supportUnit = await _osToolsService.GetUnitStatusAsync("openvpn-client@client");
                if (!supportUnit.Active)
                {
                    AddLog("Aktivere Support VPN");
                    await _osToolsService.SystemdAsync("openvpn-client@client", SystemdAction.Start);
                }
                else
                {
                    AddLog("Support VPN wurde schon gestartet");
                }
                AddLog("\n------ ENDE ------");
            }
            finally
            {
                _isRunning = false;
            }
        }

        [HttpPost("migration/start")]
        public ActionResult<RestResponse> StartMigration()
        {
            // The busy check comes before the migration and test-run checks.
            if (_isRunning) return Ok(new RestResponse { IsOk = false, Message = "Ein anderer Vorgang läuft bereits — bitte warten." });

            // Eine Migration verträgt sich weder mit einem laufenden Testlauf noch mit einer
            // laufenden oder angefangenen Migration.
            var migrationsZustand = _migrationOrchestrator.GetState();
            var testZustand = _testMigrationOrchestrator.GetState();
            // A test run that is still preparing or syncing blocks a real migration.
            if (testZustand.Phase == TestPhase.Preparing || testZustand.Phase == TestPhase.Syncing)
                return Ok(new RestResponse { IsOk = false, Message = "Es läuft ein Testlauf — bitte zuerst den Testlauf beenden." });

            if (migrationsZustand.Status == MigrationPhase.Running)
                return Ok(new RestResponse { IsOk = false, Message = "Migration läuft bereits." });

            // Only the Idle or Preflight step allows a fresh start. Any later step means a
            // migration already exists and must be resumed instead.
            if (migrationsZustand.Step != MigrationStep.Idle && migrationsZustand.Step != MigrationStep.Preflight)
                return Ok(new RestResponse { IsOk = false, Message = $"Es existiert bereits eine Migration (Status {migrationsZustand.Status}, Schritt {migrationsZustand.Step}). Bitte fortsetzen oder Support kontaktieren." });

            _systemInstallStatus = "";
            _isRunning = true;

            // Start runs the preflight only. Its completion asks for confirmation in the web UI
            // rather than ending the migration.
            _migrationOrchestrator.Start().Subscribe(
                msg => AddLog(msg),
                err => { AddLog($"ERROR: {err.Message}"); _isRunning = false; },
                () => { AddLog("Preflight abgeschlossen — bitte im Web bestätigen."); _isRunning = false; });

            return Ok(new RestResponse { IsOk = true, Message = "Migration (Preflight) gestartet" });
        }

        [HttpPost("testmigration/start")]
        public ActionResult<RestResponse> StartTestMigration([FromQuery] bool frisch = false, [FromQuery] bool aufraeumen = false)
        {
            // Kein Probelauf, solange eine echte Migration läuft oder begonnen, aber nicht beendet ist.
            var migrationsZustand = _migrationOrchestrator.GetState();
            // Relies on the order of MigrationStep: any step after Idle and before Finished counts
            // as begun, even when the status is neither Running nor Paused.
            var migrationLaeuft = migrationsZustand.Status == MigrationPhase.Running || migrationsZustand.Status == MigrationPhase.Paused;
            var migrationBegonnen = migrationsZustand.Step > MigrationStep.Idle && migrationsZustand.Step < MigrationStep.Finished;
            if (migrationLaeuft || migrationBegonnen)
                return Ok(new RestResponse { IsOk = false, Message = "Es läuft bereits eine echte Migration — ein Probelauf ist erst danach möglich." });

            // The busy check comes after the migration check here, the reverse of StartMigration.
            if (_isRunning) return Ok(new RestResponse { IsOk = false, Message = "Ein anderer Vorgang läuft bereits." });

            // Probelauf-Schritte ins gemeinsame Protokoll.
            StarteMitProtokoll(_testMigrationOrchestrator.Start(frisch, default, aufraeumen), "Probelauf beendet.");
            return Ok(new RestResponse { IsOk = true, Message = "Probelauf gestartet" });
        }

        [HttpPost("testmigration/stop")]
        public ActionResult<RestResponse> StopTestMigration()
        {
            // Stop and discard have no busy check, so they are accepted while another action holds
            // the flag and then take it over.
            StarteMitProtokoll(_testMigrationOrchestrator.Stop(), "Probelauf beendet.");
            return Ok(new RestResponse { IsOk = true, Message = "Probelauf wird beendet" });
        }

        [HttpPost("testmigration/discard")]
        public ActionResult<RestResponse> DiscardTestMigration()
        {
            StarteMitProtokoll(_testMigrationOrchestrator.Discard(), "Testdaten gelöscht.");
            return Ok(new RestResponse { IsOk = true, Message = "Testdaten werden gelöscht" });
        }

        [HttpGet("testmigration/status")]
        public ActionResult<TestMigrationState> GetTestMigrationStatus()
            => Ok(_testMigrationOrchestrator.GetState());

        /// <summary>
        /// Schreibt die Meldungen eines vom Orchestrator gelieferten Vorgangs ins gemeinsame
        /// Installationsprotokoll.
        /// </summary>
        private void StarteMitProtokoll(IObservable<string> vorgang, string abschluss)
        {
            // Sets the flag without checking it and does not clear the protocol, so the new lines
            // follow what is already there. Completion writes the given closing line, and both end
            // paths clear the flag.
            _isRunning = true;

            vorgang.Subscribe(
                AddLog,
                ex => { AddLog("FEHLER: " + ex.Message); _isRunning = false; },
                () => { AddLog(abschluss); _isRunning = false; });
        }

        [HttpPost("migration/resume")]
        public ActionResult<RestResponse> ResumeMigration()
        {
            if (_isRunning) return Ok(new RestResponse { IsOk = false, Message = "Ein anderer Vorgang läuft bereits — bitte warten." });

            var zustand = _migrationOrchestrator.GetState();
            // Resuming needs a migration that has moved past Idle.
            if (zustand.Step == MigrationStep.Idle)
                return Ok(new RestResponse { IsOk = false, Message = "Keine Migration gestartet." });

            _systemInstallStatus = "";
            _isRunning = true;

            // Completion here means the whole migration has ended, not just a step.
            _migrationOrchestrator.Resume().Subscribe(
                msg => AddLog(msg),
                err => { AddLog($"ERROR: {err.Message}"); _isRunning = false; },
                () => { AddLog("Migration abgeschlossen."); _isRunning = false; });

            return Ok(new RestResponse { IsOk = true, Message = "Migration wird fortgesetzt" });
        }

        [HttpGet("migration/status")]
        public ActionResult<RestResponse<MigrationState>> GetMigrationStatus()
        {
            var state = _migrationOrchestrator.GetState();
            // Returns the orchestrator's state without touching the busy flag.
            return Ok(new RestResponse<MigrationState> { IsOk = true, Data = state });
        }

        private void AddLog(string message)
        {

            // Progress messages are neither logged nor added to the protocol. Example:
            // "#PROGRESS:42" sets the percentage to 42, "#PROGRESS:-1" clears it to null, and
            // "#PROGRESS:abc" changes nothing.
            if (message.StartsWith("#PROGRESS:"))
            {
                // Ten is the length of "#PROGRESS:", so only the number remains.
                var progressStr = message.Substring(10);
                if (int.TryParse(progressStr, out int progress))
                {
                    if (progress < 0)
                        _rsyncProgress = null;
                    else
                        _rsyncProgress = progress;
                }
                return;
            }

            // Every other message is logged at information level before it goes into the protocol.
            _logger.LogInformation("{Message}", message);
            // Die Rückrufe kommen aus Worker-Threads — die Sperre verhindert, dass sich
            // zwei Änderungen am Protokoll überschneiden.
            lock (_protokollSperre)
            {
                // Eine Zeile, die mit "#" beginnt, wird beim nächsten Eintrag samt allem
                // Folgenden abgeschnitten.
                int trennerIndex = _systemInstallStatus.IndexOf("\n#", StringComparison.Ordinal);
                // Example: with the protocol "\nA\n#B" and the new message "C", the cut leaves
                // "\nA", and appending gives "\nA\nC". A "#" line therefore stays visible until
                // the next entry replaces it.
                if (trennerIndex > -1)
                    _systemInstallStatus = _systemInstallStatus.Substring(0, trennerIndex);
                // Each entry is prefixed with a newline, so a non-empty protocol always starts
                // with "\n".
                _systemInstallStatus = _systemInstallStatus + "\n" + message;
            }
        }
    }
}
