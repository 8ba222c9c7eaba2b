/*
 * Builds a SystemInfo snapshot of the appliance by polling the OS tools service, configuration,
 * display, terminal and TSE probes, plus optional callbacks and stores. GetSystemInfoAsync fills
 * one result object in a single pass, and any optional dependency that was not supplied leaves its
 * field null or empty. The isFull flag forces the costly work: rereading package versions,
 * measuring disk space again, reading system status and probing the TSE. Instance fields cache the
 * disk-space figure for a minute and record whether versions were read, so these savings only take
 * effect when one instance is reused across calls.
 */
using PrisaVan.Models;
using PrisaVan.Interfaces;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using PrisaVan.Services;
using PrisaVan.Services.AutoUpdate;
using PrisaVan.Services.HardwareAgent;
using PrisaVan.Services.Platform;
using PrisaVan.Services.Netzwerk;
using PrisaVan.Services.Replikation;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PrisaVan.Services;

public class SystemInfoService : ISystemInfoService
{
    private readonly IConfigService _configService;
    private readonly IOsToolsService _osToolsService;
    private readonly INfcReader? _nfcPcscdService;
    private readonly INfcReader? _nfcBaltechService;
    private readonly ILocalTseProbe _localTseProbe;
    private readonly IDisplayCoordinator _displayCoordinator;
    private readonly ITtydProbe _ttydProbe;
    private readonly IDienstZustandProbe? _dienstZustandProbe;
    private readonly ReplikationsWaechterStatus? _replikationsWaechter;
    private readonly AutoUpdateZustandStore? _autoUpdateZustandStore;
    private readonly Func<bool> _istBetaKanal;
    private readonly Func<string?> _basisStandPaket;
    private readonly Func<string?>? _standortCaPem;
    private readonly Func<IHardwareAgentSteuerung?>? _hardwareAgent;
    private readonly Func<IReadOnlyList<string>>? _faehigkeiten;
    private readonly Func<HardwareWatchdogInfo?>? _hardwareWatchdog;
    private readonly ILogger<SystemInfoService>? _logger;
    /// <summary>
    /// Last measured free space, returned unchanged until the one-minute window expires or isFull
    /// is set.
    /// </summary>
    private double _lastFreeSpace;
    /// <summary>
    /// Starts at MinValue so the first call always measures disk space.
    /// </summary>
    private DateTime _freeSpaceMeasuredUtc = DateTime.MinValue;
    /// <summary>
    /// On Linux, versions are read on the first call and afterwards only when isFull is requested.
    /// </summary>
    private bool _versionenGelesen;

    public SystemInfoService(IConfigService configService,
                             IOsToolsService osToolsService,
                             IEnumerable<INfcReader> nfcReaders,
                             ILocalTseProbe localTseProbe,
                             IDisplayCoordinator displayCoordinator,
                             ITtydProbe ttydProbe,
                             AutoUpdateZustandStore? autoUpdateZustandStore = null,
                             Func<bool>? istBetaKanal = null,
                             Func<string?>? basisStandPaket = null,
                             Func<string?>? standortCaPem = null,
                             ILogger<SystemInfoService>? logger = null,
                             Func<IHardwareAgentSteuerung?>? hardwareAgent = null,
                             IDienstZustandProbe? dienstZustandProbe = null,
                             ReplikationsWaechterStatus? replikationsWaechter = null,
                             Func<IReadOnlyList<string>>? faehigkeiten = null,
                             Func<HardwareWatchdogInfo?>? hardwareWatchdog = null)
    {
        _faehigkeiten = faehigkeiten;
        _hardwareWatchdog = hardwareWatchdog;
        _dienstZustandProbe = dienstZustandProbe;
        _replikationsWaechter = replikationsWaechter;
        _hardwareAgent = hardwareAgent;
        _standortCaPem = standortCaPem;
        _logger = logger;
        _configService = configService;
        _osToolsService = osToolsService;
        _localTseProbe = localTseProbe;
        _displayCoordinator = displayCoordinator;
        _ttydProbe = ttydProbe;
        _autoUpdateZustandStore = autoUpdateZustandStore;
        _istBetaKanal = istBetaKanal ?? ChannelEndpoints.IsBetaChannel;
        // The default reads the file again on every update-status query rather than once at
        // construction.
        _basisStandPaket = basisStandPaket ?? (() => BasisStandQuelle.Lies("/opt/prisavan/basis-stand.txt"));
        // The sequence is enumerated once; only the first reader of each concrete type is kept, so
        // a missing type leaves its field null and other reader types are ignored.
        var readers = nfcReaders.ToList();
        _nfcPcscdService = readers.OfType<NfcPcscdService>().FirstOrDefault();
        _nfcBaltechService = readers.OfType<NfcBaltechService>().FirstOrDefault();
    }

    public async Task<SystemInfo> GetSystemInfoAsync(bool isFull)
    {
        var result = new SystemInfo()
        {
            IsArchLinux = _osToolsService.IsLinux,
            HasLicense = HasCompletedLicense(_osToolsService.IsLinux, File.Exists(AppPaths.LicenseFile), File.Exists(AppPaths.WindowsInitialSyncFile) || (!_osToolsService.IsLinux && ZenronoService.EnsureWindowsInitialSyncMarker(AppPaths.LicenseFile, ZenronoService.WindowsCoreDatabaseFile, AppPaths.WindowsInitialSyncFile, "prisavan-Start"))),
            CardReader = _nfcPcscdService?.HaveCardReader == true || _nfcBaltechService?.HaveCardReader == true,
            IsIso = _configService.IsIso,
            AppConfig = AppConfigGeheimnisse.Geschwaerzt(_configService.CurrentConfig),
            ConfigSchreibsperre = _configService.SpeichernGesperrt,
            ConfigSicherung = _configService.DefektSicherung is { } sicherung ? Path.GetFileName(sicherung) : null
        };

        result.Capabilities = (_faehigkeiten?.Invoke() ?? Array.Empty<string>()).ToList();

        // Hardwareagent-Zustand.
        var agent = _hardwareAgent?.Invoke();
        // The agent fields keep their defaults when no callback was given or it returns null.
        if (agent != null)
        {
            result.HardwareAgentConnected = agent.Connected;
            result.HardwareAgentCloudUrl = agent.CloudUrl;
            result.HardwareAgentGesperrt = agent.Gesperrt;
            result.HardwareAgentZustand = agent.Zustand.ToString();
        }

        result.TtydEnabled = await _ttydProbe.IsRunningAsync();
        result.DisplayKey = _displayCoordinator.DisplayKey;
        result.SecondDisplayEnabled = _displayCoordinator.IsEnabled();
        result.Update = LeseUpdateStand();
        // The store is loaded here and again in LeseUpdateStand, so each call reads it twice.
        result.Betriebsruhe = _autoUpdateZustandStore is null ? null : BetriebsruheInfo.Aus(_autoUpdateZustandStore.Load());
        result.TlsAnker = LeseTlsAnker();
        if (_dienstZustandProbe != null)
            result.Dienste = await _dienstZustandProbe.MessAsync();
        result.Replikation = _replikationsWaechter?.Lesen();
        result.Watchdog = LeseWatchdog();

        // Netzschnittstellen + LAN-Indikator.
        foreach (var netz in NetzAdressen.Lesen(_logger))
        {
            if (netz.Status == OperationalStatus.Up
                && netz.Adresse.AddressFamily == AddressFamily.InterNetwork
                && !IPAddress.IsLoopback(netz.Adresse))
            {
                result.IP.Add(new SystemInfoIP { Interface = netz.Schnittstelle, IP = netz.Adresse.ToString(), IsLan = LanNetz.IstLanInterface(netz.Schnittstelle) });
            }
        }

        if (_osToolsService.IsLinux && (!_versionenGelesen || isFull))
        {
            await _osToolsService.ReadVersionsAsync();
            _versionenGelesen = true;
        }

        // Diskplatz wird nur alle 60s (oder fuer den Volltest) frisch gemessen.
        if (isFull || _freeSpaceMeasuredUtc < DateTime.UtcNow.AddMinutes(-1))
        {
            // Example: measured at 10:00:00, a call at 10:00:30 reuses the value, while a call at
            // 10:01:01 measures again because the stored time is now older than one minute.
            _lastFreeSpace = await _osToolsService.GetFreeSpaceAsync();
            _freeSpaceMeasuredUtc = DateTime.UtcNow;
        }
        result.FreeSpace = _lastFreeSpace;

        if (isFull)
            result.Status = _osToolsService.GetSystemStatus();

        // These values come from the most recent ReadVersionsAsync; outside Linux they are never
        // refreshed by this method.
        result.PackageVersion = _osToolsService.PackageVersion;
        result.IsPrisaVan10Installed = _osToolsService.IsPrisaVan10Installed;
        result.ZenronoWebLocalVersion = _osToolsService.ZenronoWebLocalVersion;
        result.ZenronoNextLocalVersion = _osToolsService.ZenronoNextLocalVersion;
        result.ZVTVersion = _osToolsService.ZenronoZVTVersion;

        if (isFull)
        {
            result.Tse = await _localTseProbe.GetAsync();
            // The level is derived from the fresh probe result and the current Unix time in
            // seconds.
            result.TseLevel = TseHealth.Level(result.Tse, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }
        return result;
    }

    private ApplianceUpdateInfo? LeseUpdateStand()
    {
        if (_autoUpdateZustandStore is null)
            return null;

        // Combines the persisted update state with the current channel and the base package read
        // at call time.
        return ApplianceUpdateInfo.Aus(_autoUpdateZustandStore.Load(), _istBetaKanal(), _basisStandPaket());
    }

    private HardwareWatchdogInfo? LeseWatchdog()
    {
        if (_hardwareWatchdog is null)
            return null;
        try
        {
            return _hardwareWatchdog();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogWarning(ex, "Hardware-Watchdog: Zustand nicht ermittelbar ({Art})", ex.GetType().Name);
            return null;
        }
    }

    private TlsAnkerInfo? LeseTlsAnker()
    {
        if (_standortCaPem is null)
            return null;
        try
        {
            return TlsAnkerInfo.Aus(_standortCaPem());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            _logger?.LogWarning(ex, "TLS-Anker: Standort-CA (tls/current/ca.crt) nicht lesbar — vpnadmin prueft diese Box ohne CA-Pinning");
            return null;
        }
    }

    /// <summary>
    /// Linux requires only the license file, while other platforms also need the initial-sync
    /// marker. Example: isLinux=false, license=true, sync=false gives false; isLinux=true,
    /// license=true gives true.
    /// </summary>
    internal static bool HasCompletedLicense(bool isLinux, bool licenseExists, bool windowsInitialSyncExists)
        => licenseExists && (isLinux || windowsInitialSyncExists);
}
