/*
 * Builds and runs the service host. The app role is read once from the config and
 * installed-version files before any service is registered, and that value decides which
 * role-specific services are registered, which are built at startup and whether the server
 * start-up routine runs. Most services are singletons wired through factories, and many of them
 * read the current configuration through delegates on every call instead of keeping a snapshot.
 * After the build, the pipeline adds request logging, CORS, admin protection and WebSockets. It
 * then serves the Angular build with a fallback to index.html and exposes a health check, a raw
 * device-bridge WebSocket route, the controllers and one SignalR hub.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using PrisaVan.Hubs;
using PrisaVan.Interfaces;
using PrisaVan.Middleware;
using PrisaVan.Models;
using PrisaVan.Services;
using PrisaVan.Services.AutoUpdate;
using PrisaVan.Services.DeviceBridge;
using PrisaVan.Services.HardwareAgent;
using PrisaVan.Services.Netzwerk;
using PrisaVan.Services.Replikation;
using PrisaVan.Services.SystemAus;
using PrisaVan.Services.Update;
using PrisaVan.Services.WindowsDrucker;
using PrisaVan.Services.Zielserver;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public class Program
{
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // On Windows the host runs under the service control manager; elsewhere this call has no
        // effect, so the same binary also runs as a plain console process.
        builder.Host.UseWindowsService();

        AppPaths.EnsureDataDir();
        // The role is a local value captured by the closures below, so changing the role on disk
        // only takes effect after a restart. The warning and the not-recognised flag are kept and
        // logged after Build, because no app logger exists yet at this point.
        var rolle = AppRolleLeser.Lies(
            AppPaths.ConfigFile, AppPaths.ClientInstalledVersionFile,
            out var rollenWarnung, out var rollenNichtErkannt);

        if (OperatingSystem.IsWindows())
        {
            // The event-log setup is kept in separate methods marked as Windows-only so that this
            // OS guard satisfies the platform analyzer.
            EventLogEinrichten(builder);
        }

        // ----------------------------- Services -----------------------------

        builder.Services.AddCors();
        // AddCors only adds its default policy provider if none is registered, so this
        // registration replaces it with the admin-origin provider.
        builder.Services.AddSingleton<Microsoft.AspNetCore.Cors.Infrastructure.ICorsPolicyProvider,
            AdminHerkunftCorsPolicyProvider>();
        builder.Services.AddControllers()
            .AddJsonOptions(options =>
            {
                // Keep exact JSON property names (no camelCase conversion)
                options.JsonSerializerOptions.PropertyNamingPolicy = null;
            });
        builder.Services.AddSignalR()
            .AddJsonProtocol(options =>
            {
                // Keep exact JSON property names — must match Angular client expectations
                options.PayloadSerializerOptions.PropertyNamingPolicy = null;
            });

        // The config service gets the role read at startup, not a value loaded later from
        // configuration.
        builder.Services.AddSingleton<IConfigService>(sp =>
        {
            var logger = sp.GetRequiredService<ILogger<ConfigService>>();
            return new ConfigService(logger, startRolle: rolle);
        });

        builder.Services.AddSingleton<IOsToolsService, OsToolsService>();

        // Shared instance for PlymouthService and IPlymouthService.
        builder.Services.AddSingleton<global::PrisaVan.Services.PlymouthService>();
        // This forwards the interface to the concrete singleton above. Registering the interface
        // with its own implementation type would create a second PlymouthService instance with
        // separate state.
        builder.Services.AddSingleton<PrisaVan.Interfaces.IPlymouthService>(sp =>
            sp.GetRequiredService<global::PrisaVan.Services.PlymouthService>());

        builder.Services.AddSingleton<NfcPcscdService>();
        builder.Services.AddSingleton<NfcBaltechService>();
        builder.Services.AddSingleton<AddimatService>();
        // The reader collection is built by hand, so it holds exactly these three singletons in
        // this fixed order.
        builder.Services.AddSingleton<IEnumerable<INfcReader>>(sp => new INfcReader[]
        {
            sp.GetRequiredService<NfcPcscdService>(),
            sp.GetRequiredService<NfcBaltechService>(),
            sp.GetRequiredService<AddimatService>(),
        });

        builder.Services.AddSingleton<DruckGeraeteSignal>();
        builder.Services.AddSingleton<PrinterService>();
        builder.Services.AddSingleton<PrisaVan.Services.Schank.SchankService>();

        builder.Services.AddSingleton<ISerialLinkFactory, SerialLinkFactory>();
        builder.Services.AddSingleton<DeviceBridgeService>();
        // Pairing-Client separat verdrahtet: ausser einem gueltigen Zertifikat gilt nur eines, das
        // zum Host passt und von der bestaetigten Standort-CA des Kassen-Servers stammt, oder ein
        // Loopback-Ziel.
        builder.Services.AddSingleton<BridgePairingClient>(sp =>
        {
            // The firewall service is resolved here, so constructing the pairing client also
            // constructs the UFW service.
            var cfg = sp.GetRequiredService<IConfigService>();
            var firewall = sp.GetRequiredService<IUfwService>();
            // A certificate is accepted when the loopback rule in TlsPruefung allows it. Otherwise
            // it is accepted only if the sole error is a chain error, a CA PEM is pinned in the
            // current config, and ZielserverAbruf confirms that this CA issued the certificate
            // given the presented chain. With no chain, an empty list is passed. The config is
            // read on each handshake, so a newly pinned CA applies without rebuilding the client.
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (anfrage, zertifikat, kette, fehler) =>
                    TlsPruefung.NurLoopbackDarfAbweichen(anfrage, zertifikat, kette, fehler)
                    || (fehler == SslPolicyErrors.RemoteCertificateChainErrors && zertifikat != null
                        && cfg.CurrentConfig.ZielserverPin?.CaPem is { } caPem
                        && ZielserverAbruf.StelltAus(X509Certificate2.CreateFromPem(caPem), zertifikat,
                            kette?.ChainElements.Select(e => e.Certificate).ToList() ?? [])),
            };
            // A 10-second timeout bounds pairing calls. The handler is owned by this client for
            // the lifetime of the singleton.
            var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
            return new BridgePairingClient(cfg, firewall, http,
                sp.GetRequiredService<ILogger<BridgePairingClient>>(), sp.GetRequiredService<IOsToolsService>());
        });

        builder.Services.AddSingleton<IWifiService, WifiService>();
        builder.Services.AddSingleton<ILanUmgebung, LanUmgebung>();
        // IsLocalServer is passed as a delegate, so each check reads the current config rather
        // than the value at construction time.
        builder.Services.AddSingleton<LanNetzwerkService>(sp =>
            new LanNetzwerkService(
                sp.GetRequiredService<ILogger<LanNetzwerkService>>(),
                sp.GetRequiredService<ILanUmgebung>(),
                TimeProvider.System,
                () => sp.GetRequiredService<PrisaVan.Interfaces.IConfigService>().CurrentConfig.IsLocalServer));

        // CouchDB service
        builder.Services.AddSingleton<ICouchLocalTokenSigner>(sp =>
            new CouchLocalTokenSigner(() => sp.GetRequiredService<IConfigService>().CurrentConfig.CouchLocalKey));

        // The token refresher and admin promoter are looked up lazily with GetService, which
        // yields null if nothing is registered, and they are resolved only when CouchDbService
        // asks for them. The last client has no timeout at all, unlike the 30-second client used
        // for ordinary requests.
        builder.Services.AddSingleton<ICouchDbService>(sp =>
            new CouchDbService(
                sp.GetRequiredService<ILogger<CouchDbService>>(),
                sp.GetRequiredService<IOsToolsService>(),
                new HttpClient { Timeout = TimeSpan.FromSeconds(30) },
                sp.GetRequiredService<ICouchLocalTokenSigner>(),
                () => sp.GetService<ICouchTokenRefresher>(),
                () => sp.GetRequiredService<IConfigService>().CurrentConfig,
                () => sp.GetService<ICouchAdminPromoter>(),
                null,
                null,
                new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan }));

        builder.Services.AddSingleton<IZenronoService, ZenronoService>();

        builder.Services.AddSingleton<PrisaVan.Services.Zielserver.IZielserverAbruf,
            PrisaVan.Services.Zielserver.ZielserverAbruf>();

        // ------------------- v2 local placeholder wiring --------------------
        builder.Services.AddSingleton<ICouchTokenRefresher, CouchTokenRefresher>();

        // The rotation service gets its own 10-second HTTP client instead of sharing one with
        // other services.
        builder.Services.AddSingleton<ICouchAdminRotationService>(sp =>
            new CouchAdminRotationService(
                sp.GetRequiredService<ILogger<CouchAdminRotationService>>(),
                sp.GetRequiredService<IConfigService>(),
                sp.GetRequiredService<IOsToolsService>(),
                sp.GetRequiredService<IZenronoService>(),
                new HttpClient { Timeout = TimeSpan.FromSeconds(10) }));
        // This forwards to the rotation singleton, so the promoter and the rotation service are
        // the same instance.
        builder.Services.AddSingleton<ICouchAdminPromoter>(sp =>
            sp.GetRequiredService<ICouchAdminRotationService>());

        builder.Services.AddSingleton<IMigrationStateStore>(sp =>
            new MigrationStateStore(
                sp.GetRequiredService<ILogger<MigrationStateStore>>()));

        builder.Services.AddSingleton<ILicMigrationClient, LicMigrationClient>();
        builder.Services.AddSingleton<ICloudMigrationClient, CloudMigrationClient>();
        builder.Services.AddSingleton<IMigrationOrchestrator, MigrationOrchestrator>();

        // --- Test-Versetzung ---
        builder.Services.AddSingleton<ITestMigrationStateStore>(sp =>
            new TestMigrationStateStore(
                sp.GetRequiredService<ILogger<TestMigrationStateStore>>()));
        builder.Services.AddSingleton<ILocalMigrationClient, LocalMigrationClient>();
        // The kernel boot-id file changes on every boot, which lets BootKennung tell whether a
        // reboot has happened since a value was stored.
        builder.Services.AddSingleton<IBootKennung>(_ =>
            new BootKennung("/proc/sys/kernel/random/boot_id"));
        builder.Services.AddSingleton<ITestMigrationOrchestrator, TestMigrationOrchestrator>();

        // --- Systeminstallation ---
        builder.Services.AddSingleton<ISystemInstallService, SystemInstallService>();

        builder.Services.AddSingleton<IHwTestService, HwTestService>();

        // Installations-ISO-Quelle: kompletter Download nach /tmp.
        builder.Services.AddSingleton<IIsoBeschaffer>(_ => new IsoBeschaffer(
            new System.Net.Http.HttpClient { Timeout = TimeSpan.FromHours(2) }, "/tmp/zenrono-stick",
            verfuegbarerPlatz: ordner => new DriveInfo(Directory.Exists(ordner) ? ordner : "/tmp").AvailableFreeSpace,
            "https://www.zenrono.example/iso/zenrono.iso"));
        builder.Services.AddSingleton<IUsbStickService, UsbStickService>();

        // Firewall
        builder.Services.AddSingleton<IUfwService, UfwService>();

        // Namensdienst
        builder.Services.AddSingleton<IAvahiService, AvahiService>();
        // This talks to the local PKI core over plain HTTP on the loopback address with a
        // 30-second timeout.
        builder.Services.AddSingleton<LocalPkiCoreClient>(_ =>
            new LocalPkiCoreClient(new HttpClient
            {
                BaseAddress = new Uri("http://127.0.0.1:3040/"),
                Timeout = TimeSpan.FromSeconds(30)
            }));
        builder.Services.AddSingleton<LocalPkiService>();

        // ISystemInfoService — delegates to subsystem services
        builder.Services.AddSingleton<ISystemInfoService>(sp =>
        {
            var cfg = sp.GetRequiredService<IConfigService>();
            var os = sp.GetRequiredService<IOsToolsService>();
            // The NFC readers are taken from the container here rather than from the hand-built
            // list variable above.
            var nfcReaders = sp.GetServices<INfcReader>();
            var tscService = sp.GetRequiredService<PrisaVan.Interfaces.ILocalTseProbe>();
            var display = sp.GetRequiredService<PrisaVan.Interfaces.IDisplayCoordinator>();
            var ttyd = sp.GetRequiredService<PrisaVan.Interfaces.ITtydProbe>();
            var autoUpdateStore = sp.GetRequiredService<PrisaVan.Services.AutoUpdate.AutoUpdateZustandStore>();
            var logger = sp.GetRequiredService<ILogger<SystemInfoService>>();
            var dienstProbe = sp.GetRequiredService<IDienstZustandProbe>();
            var replikationsZustand = sp.GetRequiredService<ReplikationsWaechterStatus>();
            // The two null arguments fill optional positional parameters. The site CA PEM and the
            // hardware agent are wrapped in delegates, so LocalPkiService and the agent are
            // resolved only when system info first needs them.
            return new SystemInfoService(cfg, os, nfcReaders, tscService, display, ttyd, autoUpdateStore,
                null,
                null,
                standortCaPem: () => sp.GetRequiredService<LocalPkiService>().GetCaCertificatePem(),
                logger: logger,
                hardwareAgent: () => sp.GetRequiredService<IHardwareAgentSteuerung>(),
                dienstZustandProbe: dienstProbe,
                replikationsWaechter: replikationsZustand,
                () =>
                {
                    // The capability list is rebuilt on each call. It joins the Windows printer
                    // capabilities for the startup role with the shutdown capabilities derived
                    // from the OS and the current IsLocalServer flag.
                    var drucker = WindowsDruckerFaehigkeit.Fuer(rolle, OperatingSystem.IsWindows());
                    var herunterfahren = HerunterfahrenPlan.Faehigkeiten(
                        OperatingSystem.IsLinux(), OperatingSystem.IsWindows(),
                        sp.GetRequiredService<IConfigService>().CurrentConfig.IsLocalServer);
                    IReadOnlyList<string> faehigkeiten = [.. drucker, .. herunterfahren];
                    return faehigkeiten;
                },
                OperatingSystem.IsLinux()
                    ? () => HardwareWatchdogInfo.Lies(
                        "/sys/class/watchdog/watchdog0",
                        "/etc/systemd/system.conf.d/zenrono-hardware-watchdog.conf",
                        ex => sp.GetRequiredService<ILogger<SystemInfoService>>()
                            .LogWarning(ex, "Hardware-Watchdog: Zustand nicht lesbar ({Art})", ex.GetType().Name))
                    : null);
        });
        // These probes are registered after the factory that uses them, which is fine because the
        // container resolves dependencies at first use, not when they are registered.
        builder.Services.AddSingleton<ILocalTseProbe, LocalTseProbe>();
        builder.Services.AddSingleton<ITtydProbe, TtydProbe>();
        builder.Services.AddSingleton<IDienstZustandProbe, DienstZustandProbe>();

        builder.Services.AddSingleton<ITseActivationService, TseActivationService>();

        // Customer VPN: peer discovery + monitor.
        builder.Services.AddSingleton<IVpnPeerDiscovery, VpnPeerDiscovery>();
        builder.Services.AddSingleton<CustomerVpnMonitorService>(sp => new CustomerVpnMonitorService(
            sp.GetRequiredService<ILogger<CustomerVpnMonitorService>>(),
            sp.GetRequiredService<IOsToolsService>(),
            new HttpClient { Timeout = TimeSpan.FromSeconds(10) }));

        // --------------------------------------------------------------------

        builder.Services.AddSingleton<IDisplayCoordinator, DisplayCoordinator>();

        // Local error outbox and its logger provider.
        builder.Services.AddSingleton<IErrorOutbox, ErrorOutbox>();
        // ILoggingBuilder.Services is the host's service collection, so this adds the error-report
        // provider alongside the default logging providers. It receives the service provider so it
        // can reach the outbox after the build.
        builder.Logging.Services.AddSingleton<ILoggerProvider>(sp => new ErrorReportLoggerProvider(sp));

        // ----------------------------------------------------------------
        // AutoUpdateService & BetriebsruheService & BasisBeimStart
        // ----------------------------------------------------------------
        builder.Services.AddSingleton<PrisaVan.Services.Update.UpdateStateStore>(sp =>
            new PrisaVan.Services.Update.UpdateStateStore(sp.GetRequiredService<ILogger<PrisaVan.Services.Update.UpdateStateStore>>()));

        // ActivatorUtilities supplies the startup role as an extra constructor argument that the
        // container itself cannot provide, and fills the other parameters from the container.
        builder.Services.AddSingleton<PrisaVan.Services.Update.WindowsUpdateAgentService>(sp =>
            ActivatorUtilities.CreateInstance<PrisaVan.Services.Update.WindowsUpdateAgentService>(sp, rolle));

        builder.Services.AddSingleton<AutoUpdateZustandStore>(sp =>
            new AutoUpdateZustandStore(sp.GetRequiredService<ILogger<AutoUpdateZustandStore>>()));

        builder.Services.AddSingleton<IPaketQuelle, PacmanPaketQuelle>();
        builder.Services.AddSingleton<IRuheWaechter, RuheWaechter>();
        builder.Services.AddSingleton<IBetriebsruheClient, BetriebsruheClient>();
        builder.Services.AddSingleton<IBasisBeimStart, BasisBeimStartSkript>();

        // Aktivitäts-Merker und Hinweis.
        builder.Services.AddSingleton<GeraeteAktivitaet>();
        builder.Services.AddSingleton<AnzeigeMeldung>();

        // ClientUpdateRuhe is registered only for the client role, so a required lookup of it
        // fails under any other role.
        if (rolle == AppRolle.Client)
        {
            builder.Services.AddSingleton<ClientUpdateRuhe>();
        }

        builder.Services.AddSingleton<BetriebsruhePruefer>(sp =>
            new BetriebsruhePruefer(
                sp.GetRequiredService<IConfigService>(),
                sp.GetRequiredService<IRuheWaechter>(),
                sp.GetRequiredService<IBetriebsruheClient>()));

        // System-Aus-Positivliste
        builder.Services.AddSingleton<SystemAusPruefung>(sp =>
            new SystemAusPruefung(
                sp.GetRequiredService<IConfigService>(),
                sp.GetRequiredService<BetriebsruhePruefer>(),
                sp.GetRequiredService<IMigrationStateStore>(),
                sp.GetRequiredService<ITestMigrationStateStore>()));

        // The print writer is chosen once by OS. Non-Windows systems get a separate implementation
        // instead of no registration, so dependent services still resolve.
        if (OperatingSystem.IsWindows())
        {
            builder.Services.AddSingleton<IWindowsDruckSchreiber, WinspoolDruckSchreiber>();
        }
        else
        {
            builder.Services.AddSingleton<IWindowsDruckSchreiber, NichtWindowsDruckSchreiber>();
        }
        builder.Services.AddSingleton<IWindowsDruckerCoreClient, WindowsDruckerCoreClient>();
        // The Sumatra path is read from the current config on each call. The base and temp folders
        // are fixed at construction.
        builder.Services.AddSingleton<SumatraPdfDruck>(sp =>
            new SumatraPdfDruck(
                sp.GetRequiredService<IOsToolsService>(),
                sp.GetRequiredService<IWindowsDruckSchreiber>(),
                konfigPfad: () => sp.GetRequiredService<IConfigService>().CurrentConfig.SumatraPfad,
                basis: AppContext.BaseDirectory,
                temp: Path.GetTempPath(),
                logger: sp.GetRequiredService<ILogger<SumatraPdfDruck>>()));

        // Replikations-Wächter: Zustand + Gegenstellen-Probe.
        builder.Services.AddSingleton<ReplikationsWaechterStatus>();
        builder.Services.AddSingleton<IGegenstellenProbe>(sp =>
            new GegenstellenProbe(
                sp.GetRequiredService<ILogger<GegenstellenProbe>>()));

        // Verbindlicher Update-Feed — Client-Seite.
        builder.Services.AddSingleton<IVerbindlicherUpdateFeed, VerbindlicherUpdateFeedClient>();

        builder.Services.AddSingleton<ApplianceUpdatePruefung>();
        builder.Services.AddSingleton<ApplianceUpdateClient>();

        builder.Services.AddSingleton<AgentWhatsApp>(sp =>
            ActivatorUtilities.CreateInstance<AgentWhatsApp>(sp, rolle));

        // The hardware agent brings its own registrations through this extension method.
        builder.Services.AddHardwareAgent();

        builder.Services.AddSingleton<UsbIpService>();

        // Auto-Dienste (Hintergrunddienste.cs).
        Hintergrunddienste.Registriere(builder.Services, rolle);

        builder.WebHost.ConfigureKestrel(options =>
        {
            // Kestrel listens on every interface on this port without a TLS setup here, so the
            // admin UI, API and hub are all served over plain HTTP.
            options.ListenAnyIP(3000);
        });

        // These filters hide framework per-request information logs and keep warnings and errors.
        builder.Logging.AddFilter("Microsoft.AspNetCore.Hosting.Diagnostics", LogLevel.Warning);
        builder.Logging.AddFilter("Microsoft.AspNetCore.Routing.EndpointMiddleware", LogLevel.Warning);
        builder.Logging.AddFilter("Microsoft.AspNetCore.Cors.Infrastructure.CorsService", LogLevel.Warning);
        builder.Logging.AddFilter("Microsoft.AspNetCore.Mvc.Infrastructure", LogLevel.Warning);

        var app = builder.Build();

        app.Logger.LogInformation("prisavan-Rolle: {Rolle}", rolle);
        // An unrecognised role is logged as an error; any other role warning is logged as a
        // warning.
        if (rollenWarnung != null && rollenNichtErkannt)
            app.Logger.LogError("prisavan-Rolle: {Warnung}", rollenWarnung);
        else if (rollenWarnung != null)
            app.Logger.LogWarning("prisavan-Rolle: {Warnung}", rollenWarnung);

        // This static provider is set after Build because it needs the built container, and it
        // reads the update channel from the current config on every call.
        ChannelEndpoints.WindowsChannelProvider = () =>
            app.Services.GetRequiredService<IConfigService>().CurrentConfig.UpdateChannel;

        // Auto-Dienste sofort auflösen (Hintergrunddienste.cs).
        foreach (var typ in Hintergrunddienste.SofortAufloesen(rolle))
        {
            // Resolving a singleton runs its constructor now instead of on first request; the
            // returned instance itself is not needed here.
            _ = app.Services.GetRequiredService(typ);
        }

        // Serverstart: Seed und Abgleich.
        if (Hintergrunddienste.ServerStartabgleich(rolle))
        {
            // The start-up routine runs only after the host reports it has started, and on a pool
            // thread, so a slow step does not delay startup. Each step waits for the one before
            // it.
            app.Lifetime.ApplicationStarted.Register(() =>
            {
                _ = Task.Run(async () =>
                {
                    var zenrono = app.Services.GetRequiredService<IZenronoService>();
                    await zenrono.ResetTransientDemoOnBootAsync();
                    await zenrono.ReconcileKasseProxyAsync();
                    await zenrono.GetInstallServerAsync();
                    await zenrono.HeileLokalenServerAsync();
                    await zenrono.GleicheCouchLocalKeyInWebConfigAbAsync();
                });
            });
        }

        // Middleware order matters: request logging sees every request first, CORS headers are
        // applied before the admin guard runs, and UseWebSockets must come before the
        // device-bridge branch so upgrade requests can be accepted there.
        app.UseRequestLogging();
        app.UseCors();
        app.UseAdminZugriffSchutz();
        app.UseWebSockets();

        var webDir = AppPaths.WebDir;
        if (!Directory.Exists(webDir))
        {
            // If the installed web folder is missing, a build path relative to the working
            // directory is tried. If that is also missing, no static files or SPA fallback are
            // served.
            webDir = Path.Combine(Directory.GetCurrentDirectory(), "..", "web", "dist", "browser");
        }
        app.Logger.LogInformation("Serving static files from: {WebDistPath}", webDir);
        if (Directory.Exists(webDir))
        {
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(webDir),
                RequestPath = "",
                OnPrepareResponse = ctx =>
                {
                    // The entry page and the main and styles bundles are marked as not cacheable
                    // so that browsers load a new build; other files get no extra caching headers.
                    if (ctx.File.Name == "index.html" ||
                        ctx.File.Name.StartsWith("main-") ||
                        ctx.File.Name.StartsWith("styles-"))
                    {
                        ctx.Context.Response.Headers.Append("Cache-Control", "no-cache, no-store, must-revalidate");
                        ctx.Context.Response.Headers.Append("Pragma", "no-cache");
                        ctx.Context.Response.Headers.Append("Expires", "0");
                    }
                }
            });
            // Any route not matched by a file, controller or hub returns index.html, so
            // client-side routes survive a page reload.
            app.MapFallbackToFile("index.html", new StaticFileOptions
            {
                FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(webDir),
            });
        }

        // The health check stays reachable without authorisation and returns the current UTC time.
        app.MapGet("/healthz", () => Results.Ok(new { Status = "Healthy", Timestamp = DateTime.UtcNow })).AllowAnonymous();
        // Device Bridge tunnel: raw WebSocket on its own route, bypassing the
        // JSON/controller pipeline (a byte stream must not be framed as HTTP).
        ((IApplicationBuilder)app).Map("/devicebridge", branch => branch.Run(ctx =>
            BridgeEndpoint.BehandleAsync(
                ctx,
                ctx.RequestServices.GetRequiredService<DeviceBridgeService>(),
                ctx.RequestServices.GetRequiredService<IConfigService>(),
                ctx.RequestServices.GetRequiredService<ISerialLinkFactory>(),
                ctx.RequestServices.GetRequiredService<ILoggerFactory>(),
                10000)));

        app.MapControllers();
        app.MapHub<SysInfoHub>("/hubs/sysinfo");

        // Run blocks until the host shuts down, for example when the Windows service is stopped.
        app.Run();
    }

    /// <summary>
    /// This is called only behind the Windows check in Main; it adds the Event Log provider with a
    /// custom source.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void EventLogEinrichten(WebApplicationBuilder builder)
    {
        builder.Logging.AddEventLog(EventLogSourceNameSetzen);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void EventLogSourceNameSetzen(Microsoft.Extensions.Logging.EventLog.EventLogSettings settings)
    {
        // Entries written through the Event Log provider appear under this source name.
        settings.SourceName = "PrisaVan";
    }
}
