using PrisaVan.Interfaces;
using PrisaVan.Models;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

/// <summary>
/// Verwaltet die UFW-Firewall (Portfreigaben, LAN-Beschraenkung, Druck-Ports nur im LAN).
/// </summary>
public class UfwService : IUfwService
{
    /// <summary>Private (RFC 1918) Netze fuer die geteilten Druck-Ports.</summary>
    internal static readonly string[] LanNetze = ["10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16"];

    /// <summary>Die Basisports. Ohne sie ist man ausgesperrt.</summary>
    internal static readonly string[] BasisPorts = ["22", "80", "443"];

    private readonly ILogger<UfwService> _logger;
    private readonly IConfigService _configService;
    private readonly IOsToolsService _osTools;

    private AppConfig? _lastConfig;

    /// <summary>Sperrt das Ruecksetzen des UFW, damit zwei Durchlaeufe sich nicht in die Quere kommen.</summary>
    private readonly SemaphoreSlim _updateSperre = new(1, 1);

    /// <summary>
    /// Taktgeber. Uebersteuerbar (siehe <see cref="SetzeUhr"/>), damit ein Test die Uhr vorgeben kann.
    /// </summary>
    private Func<DateTimeOffset> _uhr = () => DateTimeOffset.Now;

    /// <summary>
    /// Verzoegerung. Auch sie ist uebersteuerbar (siehe <see cref="SetzeVerzoegerung"/>), damit ein Test
    /// nicht in Echtzeit warten muss.
    /// </summary>
    private Func<TimeSpan, Task> _verzoegerung = Task.Delay;

    /// <summary>
    /// Wann der UFW letztes Mal zurueckgesetzt wurde. Hoechstens ein Reset je Sekunde
    /// (siehe <see cref="WarteBisNaechsteSekundeAsync"/>).
    /// </summary>
    private DateTimeOffset? _letzterReset;

    /// <summary>
    /// Liefert, ob ein Druckgeraet an der Box haengt. Standard ist <see cref="DruckGeraete.Vorhanden"/>;
    /// uebersteuerbar, damit der UFW pruefbar bleibt.
    /// </summary>
    private readonly Func<bool> _druckerVorhanden;

    /// <summary>Der Stand, nach dem der UFW zuletzt aufgebaut wurde.</summary>
    private bool? _druckerStand;

    internal void SetzeUhr(Func<DateTimeOffset> uhr) => _uhr = uhr;

    internal void SetzeVerzoegerung(Func<TimeSpan, Task> verzoegerung) => _verzoegerung = verzoegerung;

    public UfwService(ILogger<UfwService> logger, IConfigService configService, IOsToolsService osTools,
        Func<bool>? druckerVorhanden = null, DruckGeraeteSignal? signal = null)
    {
        _logger = logger;
        _configService = configService;
        _osTools = osTools;
        _druckerVorhanden = druckerVorhanden ?? DruckGeraete.Vorhanden;
        if (_osTools.IsLinux && !_configService.IsIso)
        {
            // Not awaited: the constructor returns at once and all errors are logged inside
            // InitializeAsync. Only on Linux and outside the ISO build.
            _ = InitializeAsync();
        }

        // Steckt ein Druckgeraet um oder ab, legt der UFW die Druck-Freigaben neu. Nur wenn ein Signal
        // uebergeben wurde.
        if (signal is not null)
        {
            // Fire-and-forget; DruckerNachschauAsync catches its own exceptions so nothing escapes
            // unobserved.
            signal.Geaendert += () => _ = DruckerNachschauAsync();
        }
    }

    internal async Task DruckerNachschauAsync()
    {
        try
        {
            // Nur neu aufbauen, wenn sich der Druckgeraete-Stand seit dem letzten Aufbau geaendert hat.
            if (_druckerStand is not null && _druckerStand == _druckerVorhanden())
            {
                return;
            }

            _logger.LogInformation("Druckgeraete-Stand geaendert — Firewall wird neu aufgebaut");
            await UpdateUfwAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim UFW Update nach Druckgeraete-Wechsel");
        }
    }

    private async Task InitializeAsync()
    {
        try
        {
            var status = await _osTools.GetUnitStatusAsync("ufw");
            if (!status.Enabled)
            {
                _logger.LogInformation("UFW wird aktiviert");
                await _osTools.SystemdAsync("ufw", SystemdAction.Enable);
            }

            if (!status.Active)
            {
                _logger.LogInformation("UFW wird gestartet");
                await _osTools.SystemdAsync("ufw", SystemdAction.Start);
                await Task.Delay(2000);
            }

            // kurz warten damit UFW bereit ist
            await Task.Delay(2000);

            // Subscribed only after UFW is enabled, started and has had time to come up, so the
            // first config already hits a ready firewall.
            _configService.ConfigObservable.Subscribe(async config =>
            {
                // The first config always triggers a rebuild; afterwards only the fields in
                // NeedsUpdate do. Printer changes come through the signal instead.
                var needsUpdate = _lastConfig is null || NeedsUpdate(config);
                // Stored before the rebuild, so a failed rebuild is not repeated for the same
                // config.
                // Eine Kopie: der Konfigurationsdienst meldet stets dasselbe, an Ort und Stelle geaenderte Objekt.
                _lastConfig = System.Text.Json.JsonSerializer.Deserialize<AppConfig>(System.Text.Json.JsonSerializer.Serialize(config));
                if (needsUpdate)
                {
                    try
                    {
                        await UpdateUfwAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Fehler beim UFW Update");
                    }
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler bei UFW Initialisierung");
        }
    }

    internal bool NeedsUpdate(AppConfig newConfig)
    {
        if (_lastConfig is null)
        {
            return true;
        }

        if (_lastConfig.IsLocalServer != newConfig.IsLocalServer)
        {
            return true;
        }

        if (_lastConfig.AllowVnc != newConfig.AllowVnc)
        {
            return true;
        }

        // Only the count is compared, so changing a bar system's port without changing the count
        // does not rebuild.
        if (_lastConfig.SchankCount != newConfig.SchankCount)
        {
            return true;
        }

        if (BrueckeNeedsUpdate(_lastConfig, newConfig))
        {
            return true;
        }

        if (_lastConfig.DruckportsNurLan != newConfig.DruckportsNurLan)
        {
            return true;
        }

        if (!(_lastConfig.SyncServer ?? []).SequenceEqual(newConfig.SyncServer ?? []))
        {
            return true;
        }

        if (!(_lastConfig.AutoSyncPeers ?? []).Select(p => p.Ip).SequenceEqual((newConfig.AutoSyncPeers ?? []).Select(p => p.Ip)))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Merkt den zuletzt beachteten Stand <em>ohne</em> UFW neu aufzubauen.
    /// </summary>
    internal void SetzeLetztenStand(AppConfig config) => _lastConfig = config;

    /// <summary>
    /// Ob der UFW neu aufzubauen ist, weil sich an der Device-Bridge etwas geaendert hat: Ein/Aus,
    /// erlaubte Clients oder die Geraete (Alias/Device).
    /// </summary>
    public static bool BrueckeNeedsUpdate(AppConfig alt, AppConfig neu)
    {
        var a = alt.DeviceBridge;
        var b = neu.DeviceBridge;

        if (a is null || b is null)
        {
            // True when exactly one side has a DeviceBridge; both null means no change.
            return a is not null || b is not null;
        }

        if (a.Enabled != b.Enabled)
        {
            return true;
        }

        // Order-sensitive: the same clients in a different order still count as a change.
        if (!a.AllowFrom.SequenceEqual(b.AllowFrom))
        {
            return true;
        }

        // Verglichen werden nur Alias und Device.
        if (a.Devices.Count != b.Devices.Count)
        {
            return true;
        }
        for (var i = 0; i < a.Devices.Count; i++)
        {
            // Devices are compared by position, so reordering counts as a change.
            if (a.Devices[i].Alias != b.Devices[i].Alias || a.Devices[i].Device != b.Devices[i].Device)
            {
                return true;
            }
        }

        return false;
    }

    public async Task UpdateUfwAsync()
    {
        // Serialises rebuilds from the config stream and the printer signal; both reset the whole
        // rule set and would otherwise interleave.
        await _updateSperre.WaitAsync();
        try
        {
            await UpdateUfwUnlockedAsync();
        }
        finally
        {
            _updateSperre.Release();
        }
    }

    private async Task UpdateUfwUnlockedAsync()
    {
        var startTime = DateTime.Now;
        _logger.LogInformation("Update UFW");

        // Read at rebuild time rather than taken from the subscription, so the newest config is
        // applied.
        var config = _configService.CurrentConfig;

        // Hoechstens ein Reset je Sekunde.
        await WarteBisNaechsteSekundeAsync();

        // Taken after the wait, so the recorded time lies in the new second and the next run can
        // compare against it.
        var resetZeitpunkt = _uhr();

        if (!await RunUfwAsync(["--force", "reset"]))
        {
            _logger.LogError("UFW konnte nicht zurückgesetzt werden");
            return;
        }
        // Stored only after a successful reset; a failed reset does not delay the next attempt.
        _letzterReset = resetZeitpunkt;

        await RunUfwAsync(["logging", "off"]);

        // Alles ueber das VPN (tun0/tun1) darf rein.
        await RunUfwAsync(["allow", "in", "on", "tun0"]);
        await RunUfwAsync(["allow", "in", "on", "tun1"]);

        // SSH, HTTP/HTTPS.
        var tcpPorts = new List<string> { "22", "80", "443" };

        if (config.AllowVnc)
        {
            _logger.LogInformation("Allow VNC on 5900");
            tcpPorts.Add("5900");
        }

        // Schankanlage-Ports.
        foreach (var schank in config.Schankanlagen ?? [])
        {
            // Port 0 marks a bar system without a TCP port and is left out.
            if (schank.TcpPort != 0)
            {
                _logger.LogInformation("Allow Schank on {Port}", schank.TcpPort);
                tcpPorts.Add(schank.TcpPort.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        // All TCP ports go in as one rule; a single bad port such as an invalid bar-system entry
        // makes the whole rule fail.
        if (!await RunUfwAsync(["allow", string.Join(',', tcpPorts) + "/tcp"]))
        {
            // Scheitert die Sammelregel, wird jeder Port einzeln versucht. Lassen sich die Basisports
            // (SSH/HTTP/HTTPS) nicht freigeben, bleibt die Firewall aus — sonst ist man ausgesperrt.
            _logger.LogError("UFW: Sammelregel {Ports}/tcp abgelehnt — versuche die Ports einzeln", string.Join(',', tcpPorts));
            // Only a failing basis port keeps the firewall off; a rejected VNC or bar-system port
            // is logged by RunUfwAsync and skipped.
            var basisOffen = true;
            foreach (var port in tcpPorts)
            {
                var darf = await RunUfwAsync(["allow", port + "/tcp"]);
                if (!darf && BasisPorts.Contains(port))
                {
                    basisOffen = false;
                }
            }

            if (!basisOffen)
            {
                _logger.LogCritical("UFW: Basisports 22/80/443 nicht freigebbar — Firewall bleibt AUS, damit die Kasse aus LAN/Internet erreichbar bleibt");
                // Returning here leaves the firewall in its reset state without enabling it, so
                // nothing is blocked.
                return;
            }
        }

        // mDNS.
        await RunUfwAsync(["allow", "5353/udp"]);

        var druckerVorhanden = _druckerVorhanden();
        // Recorded on every rebuild that gets this far, so DruckerNachschauAsync can skip signals
        // that do not change the printer state; an early return above leaves the old state in
        // place.
        _druckerStand = druckerVorhanden;

        // Druck-Ports 9100:9112 nur freigeben, wenn ein Druckgeraet an der Box haengt.
        var druckNurLan = druckerVorhanden && config.DruckportsNurLan == true;

        if (druckerVorhanden && !druckNurLan)
        {
            await RunUfwAsync(["allow", "9100:9112/tcp"]);
        }
        else if (!druckerVorhanden)
        {
            _logger.LogInformation("Druckports 9100-9112 bleiben zu: kein Druckgeraet an der Box");
        }

        if (druckNurLan)
        {
            // … oder auf die LAN-Netze beschraenken.
            foreach (var netz in LanNetze)
            {
                await RunUfwAsync(["allow", "from", netz, "to", "any", "port", "9100:9112", "proto", "tcp"]);
            }
        }

        // SyncServer-IPs.
        foreach (var ip in config.SyncServer ?? [])
        {
            // Null or empty entries are skipped so no rule "allow from" without a source is sent.
            if (!string.IsNullOrEmpty(ip))
            {
                _logger.LogInformation("Allow from SyncServer {Server}", ip);
                await RunUfwAsync(["allow", "from", ip]);
            }
        }

        // AutoSyncPeer-IPs: CouchDB (5984) und TSE-API (3040) untereinander.
        foreach (var peer in config.AutoSyncPeers ?? [])
        {
            if (!string.IsNullOrEmpty(peer.Ip))
            {
                _logger.LogInformation("Allow CouchDB 5984 and TSE API 3040 from AutoSyncPeer {Ip}", peer.Ip);
                await RunUfwAsync(["allow", "from", peer.Ip, "to", "any", "port", "5984", "proto", "tcp"]);
                await RunUfwAsync(["allow", "from", peer.Ip, "to", "any", "port", "3040", "proto", "tcp"]);
            }
        }

        // Device-Bridge (TCP 3000) — nur wenn sie eingeschaltet ist, und dann nur fuer die erlaubten Clients.
        if (config.DeviceBridge?.Enabled ?? false)
        {
            foreach (var client in config.DeviceBridge.AllowFrom)
            {
                // Blank client entries are skipped, so an enabled bridge with only blanks opens
                // nothing.
                if (!string.IsNullOrWhiteSpace(client))
                {
                    _logger.LogInformation("Allow DeviceBridge 3000 from {Server}", client);
                    await RunUfwAsync(["allow", "from", client, "to", "any", "port", "3000", "proto", "tcp"]);
                }
            }
        }

        // Set after all allow rules and before enabling, so the deny never takes effect without
        // the exceptions.
        await RunUfwAsync(["default", "deny", "incoming"]);

        var fwOk = await RunUfwAsync(["--force", "enable"]);
        if (!fwOk)
        {
            // One retry after two seconds; the result is not checked here because the status check
            // below covers it.
            await Task.Delay(2000);
            await RunUfwAsync(["--force", "enable"]);
        }

        // Nach dem Aktivieren pruefen, ob die Basisports laut `ufw status` offen sind. Fehlt einer,
        // wird die Firewall ausgeschaltet.
        var status = await _osTools.RunProgAsync("sudo", ["ufw", "status"]);
        // Even after both enable attempts, the box only keeps the firewall on when 22, 80 and 443
        // are visibly open to Anywhere; otherwise it would stay locked out.
        if (!BasisportsOffen(status.Output))
        {
            _logger.LogCritical("UFW: nach dem Aktivieren sind 22/80/443 nicht offen — Firewall wird ausgeschaltet. ufw status: {Status}", status.Output);
            await RunUfwAsync(["--force", "disable"]);
        }

        var elapsed = (DateTime.Now - startTime).TotalMilliseconds;
        _logger.LogInformation("Update UFW fertig in {Elapsed}ms", elapsed);
    }

    /// <summary>
    /// Prüft den Aufbau mit <c>ufw status</c>: offen sind die Basis-Ports genau dann, wenn je Basis-Port
    /// eine ALLOW-Regel ohne Interface mit Quelle Anywhere besteht. Quell-beschränkte Regeln zählen nicht.
    /// </summary>
    internal static bool BasisportsOffen(string status)
    {
        // An inactive firewall yields false here, so the caller disables it after a failed enable
        // as well.
        if (!status.Contains("Status: active"))
        {
            return false;
        }

        var offene = new HashSet<string>();
        foreach (var zeile in status.Split('\n'))
        {
            var teile = zeile.TrimEnd('\r').Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var erlaubt = Array.IndexOf(teile, "ALLOW");
            // Index below 1 means no ALLOW or no port column before it; rows containing "on" are
            // interface rules such as the tun0/tun1 ones and must not count as open ports.
            if (erlaubt < 1 || teile.Contains("on"))
            {
                continue;
            }

            // Nur Regeln mit Quelle Anywhere zaehlen.
            if (!string.Join(' ', teile.Skip(erlaubt + 1)).Replace("IN", "").Trim().StartsWith("Anywhere", StringComparison.Ordinal))
            {
                continue;
            }

            // `ufw status` listet `80/tcp` für tcp und `80` für tcp+udp.
            var port = teile[0];
            if (port.EndsWith("/tcp", StringComparison.Ordinal))
            {
                // The rule token is a comma list like "22,80,443/tcp"; stripping the
                // four-character "/tcp" leaves "22,80,443", which is then split so each port
                // counts on its own.
                port = port[..^4];
            }
            else if (port.Contains('/'))
            {
                // A suffix like "/udp" means the port is not open for TCP, so it cannot satisfy a
                // basis port.
                continue;
            }

            foreach (var p in port.Split(','))
            {
                offene.Add(p);
            }
        }

        return BasisPorts.All(offene.Contains);
    }

    /// <summary>Prüft, ob der UFW aktiv ist.</summary>
    public async Task<bool> IsEnabledAsync()
    {
        // Like the other calls this one runs ufw via sudo.
        var status = await _osTools.RunProgAsync("sudo", ["ufw", "status"]);
        return status.Output.Contains("Status: active");
    }

    /// <summary>
    /// Hoechstens einen Reset je Sekunde (siehe <see cref="_letzterReset"/>): liegt der letzte noch in der
    /// laufenden Sekunde, wird bis zur naechsten vollen Sekunde gewartet.
    /// </summary>
    private async Task WarteBisNaechsteSekundeAsync()
    {
        if (_letzterReset is not { } letzterReset)
        {
            return;
        }

        var jetzt = _uhr();
        var letzteSekunde = letzterReset.ToUnixTimeSeconds();

        // Andere Sekunde: kein Warten noetig.
        if (jetzt.ToUnixTimeSeconds() != letzteSekunde)
        {
            return;
        }

        // Example: last reset at 12.3 s and now 12.7 s gives a wait of 0.3 s up to 13.0 s.
        var naechste = DateTimeOffset.FromUnixTimeSeconds(letzteSekunde + 1);
        var wartezeit = naechste - jetzt;
        // Guards against a clock that is already past the boundary between the two reads.
        if (wartezeit <= TimeSpan.Zero)
        {
            return;
        }

        _logger.LogInformation("UFW-Reset wartet {Wartezeit}ms auf die naechste volle Sekunde (letzter Reset {Letzter})",
            wartezeit.TotalMilliseconds, letzterReset);
        await _verzoegerung(wartezeit);
    }

    /// <summary>
    /// Führt <c>sudo ufw</c> mit den Argumenten über den Systemadapter aus. Meldet der Aufruf einen Fehler,
    /// wird er protokolliert und <c>false</c> geliefert.
    /// </summary>
    private async Task<bool> RunUfwAsync(params string[] args)
    {
        // Runs via sudo; a non-zero exit code is the only failure signal, output text is not
        // inspected.
        var prozess = await _osTools.RunProgAsync("sudo", ["ufw", .. args]);
        if (prozess.ExitCode != 0)
        {
            _logger.LogError("UFW Fehler: {ExitCode} {Output} {Error}", prozess.ExitCode, prozess.Output, prozess.Error);
            return false;
        }
        return true;
    }
}
