/*
 * Runs the usbip command-line tool to list, attach and detach remote USB devices, and on Linux
 * only to export this host's own devices. Each action picks the program from IsLinux ("sudo usbip"
 * or plain "usbip" on Linux, "usbip.exe" elsewhere), runs it through IOsToolsService, and turns
 * the exit code and stderr into a RestResponse. Every action returns HTTP 200, so callers must
 * read IsOk and Message to tell success from failure. Text output is turned into models by
 * ParseRemoteDevices and ParsePorts. A successful attach or detach also adds or removes the
 * server/bus pair in the configuration obtained from IConfigService.
 */
using Microsoft.AspNetCore.Mvc;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services;

using System.Text.RegularExpressions;

namespace PrisaVan.Controllers;

[ApiController]
[Route("rest/usbip")]
public class UsbIpController : ControllerBase
{
    private readonly ILogger<UsbIpController> _logger;
    /// <summary>
    /// Every external program goes through this service, and its IsLinux flag decides both the
    /// command names and whether the export endpoints run at all.
    /// </summary>
    private readonly IOsToolsService _osToolsService;
    /// <summary>
    /// CurrentConfig is changed in place by SaveConnection and RemoveConnection and then written
    /// back with Save.
    /// </summary>
    private readonly IConfigService _configService;

    public UsbIpController(ILogger<UsbIpController> logger, IOsToolsService osToolsService, IConfigService configService)
    {
        _logger = logger;
        _osToolsService = osToolsService;
        _configService = configService;
    }

    /// <summary>
    /// Geräte an einem Remote-Host abfragen.
    /// </summary>
    [HttpGet("list/{server}")]
    public async Task<ActionResult<RestResponse<List<UsbIpDevice>>>> ListRemote(string server)
    {
        // Data starts as an empty list, so a failed call still returns a non-null list alongside
        // IsOk false.
        var response = new RestResponse<List<UsbIpDevice>> { Data = [] };

        try
        {
            ProcessResult result;
            if (_osToolsService.IsLinux)
            {
                // Listing a remote host runs without sudo, unlike attach and detach below.
                result = await _osToolsService.RunProgAsync("usbip", ["list", "-r", server]);
            }
            else
            {
                result = await _osToolsService.RunProgAsync("usbip.exe", ["list", "-r", server]);
            }

            // On a non-zero exit the trimmed stderr text becomes the message, with a fixed
            // fallback when stderr is empty; IsOk stays false.
            if (result.ExitCode != 0)
            {
                response.Message = !string.IsNullOrEmpty(result.Error) ? result.Error.Trim() : "Verbindung fehlgeschlagen";
                return Ok(response);
            }

            response.Data = ParseRemoteDevices(result.Output);
            response.IsOk = true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler bei usbip list -r {Server}", server);
            response.Message = ex.Message;
        }

        return Ok(response);
    }

    /// <summary>
    /// Aktuelle USB/IP-Verbindungen abfragen.
    /// </summary>
    [HttpGet("port")]
    public async Task<ActionResult<RestResponse<List<UsbIpPort>>>> ListPorts()
    {
        var response = new RestResponse<List<UsbIpPort>> { Data = [] };

        try
        {
            ProcessResult result;
            if (_osToolsService.IsLinux)
            {
                result = await _osToolsService.RunProgAsync("usbip", ["port"]);
            }
            else
            {
                result = await _osToolsService.RunProgAsync("usbip.exe", ["port"]);
            }

            // The exit code is not checked here, so the output is parsed even after a failed run.
            // A run that prints nothing yields IsOk true with an empty list.
            response.Data = ParsePorts(result.Output);
            response.IsOk = true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler bei usbip port");
            response.Message = ex.Message;
        }

        return Ok(response);
    }

    /// <summary>
    /// USB-Gerät von Remote attachen.
    /// </summary>
    [HttpPost("attach")]
    public async Task<ActionResult<RestResponse>> Attach([FromBody] UsbIpAttachRequest request)
    {
        var response = new RestResponse();

        try
        {
            // vhci-hcd Modul laden
            string? treiberMeldung = null;
            // A failed module load does not stop the attach. Its explained error is kept and only
            // shown if the attach itself also fails.
            if (_osToolsService.IsLinux)
            {
                var modprobe = await _osToolsService.RunProgAsync("sudo", ["modprobe", "vhci-hcd"]);
                if (modprobe.ExitCode != 0)
                {
                    _logger.LogWarning("vhci-hcd Modul konnte nicht geladen werden: {Error}",
                        modprobe.Error?.Trim());

                    // Verständliche Meldung zum Treiberfehler ermitteln
                    treiberMeldung = UsbIpTreiberMeldung.Erklaere(modprobe.Error);
                }
            }

            ProcessResult result;
            if (_osToolsService.IsLinux)
            {
                result = await _osToolsService.RunProgAsync("sudo", ["usbip", "attach", "-r", request.Server, "-b", request.BusId]);
            }
            else
            {
                result = await _osToolsService.RunProgAsync("usbip.exe", ["attach", "-r", request.Server, "-b", request.BusId]);
            }

            if (result.ExitCode == 0)
            {
                response.IsOk = true;
                response.Message = $"Gerät {request.BusId} von {request.Server} verbunden";
                _logger.LogInformation("USB/IP attach: {BusId} von {Server}", request.BusId, request.Server);

                // The pair is stored only after a successful attach, and a null Description is
                // stored as "". SaveConnection skips a pair that is already present.
                SaveConnection(request.Server, request.BusId, request.Description ?? "");
            }
            else
            {
                var fehler = !string.IsNullOrEmpty(result.Error) ? result.Error.Trim() : "Verbindung fehlgeschlagen";
                // When both steps failed the message combines them, e.g. "<driver explanation>
                // (usbip: <stderr>)". Otherwise only the usbip error is shown.
                response.Message = treiberMeldung != null
                    ? treiberMeldung + " (usbip: " + fehler + ")"
                    : fehler;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler bei usbip attach {BusId} von {Server}", request.BusId, request.Server);
            response.Message = ex.Message;
        }

        return Ok(response);
    }

    /// <summary>
    /// USB-Gerät detachen.
    /// </summary>
    [HttpPost("detach/{port}")]
    public async Task<ActionResult<RestResponse>> Detach(string port, [FromBody] UsbIpDetachRequest? request = null)
    {
        var response = new RestResponse();

        try
        {
            ProcessResult result;
            if (_osToolsService.IsLinux)
            {
                result = await _osToolsService.RunProgAsync("sudo", ["usbip", "detach", "-p", port]);
            }
            else
            {
                result = await _osToolsService.RunProgAsync("usbip.exe", ["detach", "-p", port]);
            }

            if (result.ExitCode == 0)
            {
                response.IsOk = true;
                response.Message = $"Gerät an Port {port} getrennt";
                _logger.LogInformation("USB/IP detach: Port {Port}", port);

                // Aus Config entfernen
                if (request is not null && !string.IsNullOrEmpty(request.Server) && !string.IsNullOrEmpty(request.BusId))
                {
                    // The port number alone cannot identify the stored pair, so the entry is
                    // dropped only when the body supplies both Server and BusId. A detach without
                    // a body leaves the saved connection in place.
                    RemoveConnection(request.Server, request.BusId);
                }
            }
            else
            {
                // Failure leaves the configuration untouched.
                response.Message = !string.IsNullOrEmpty(result.Error) ? result.Error.Trim() : "Trennen fehlgeschlagen";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler bei usbip detach Port {Port}", port);
            response.Message = ex.Message;
        }

        return Ok(response);
    }

    // ──────────────────────────────────────────────
    // Freigabe eigener USB-Geräte (usbipd / bind)
    // ──────────────────────────────────────────────

    /// <summary>
    /// Lokale, freigegebene USB-Geräte abfragen (usbip list -l).
    /// </summary>
    [HttpGet("local")]
    public async Task<ActionResult<RestResponse<List<UsbIpLocalDevice>>>> ListLocal()
    {
        var response = new RestResponse<List<UsbIpLocalDevice>> { Data = [] };

        // Export endpoints return before any program runs when not on Linux, with IsOk false and
        // an explanatory message.
        if (!_osToolsService.IsLinux)
        {
            response.Message = "Freigabe nur unter Linux möglich";
            return Ok(response);
        }

        try
        {
            // Loads the host module and brings up the daemon before listing, so both are present
            // when the local query runs.
            await EnsureUsbipdAsync();

            var result = await _osToolsService.RunProgAsync("usbip", ["list", "-l"]);
            // A non-zero exit counts as failure only when it also produced no output. Partial
            // output is still parsed.
            if (result.ExitCode != 0 && string.IsNullOrWhiteSpace(result.Output))
            {
                response.Message = !string.IsNullOrEmpty(result.Error) ? result.Error.Trim() : "Keine lokalen Geräte gefunden";
                return Ok(response);
            }

            // Freigegebene Geräte ermitteln: aus "usbip list -r 127.0.0.1" (lokaler Export wird angezeigt)
            var exported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The export state comes from querying this host as if it were a remote. Any
                // exception is swallowed and the exit code is ignored, so on trouble the set stays
                // empty and every device reports IsExported false.
                var local = await _osToolsService.RunProgAsync("usbip", ["list", "-r", "127.0.0.1"]);
                foreach (var d in ParseRemoteDevices(local.Output))
                    exported.Add(d.BusId);
            }
            catch { /* ignore */ }

            // Root-Hubs (1d6b:) herausfiltern
            var devices = ParseRemoteDevices(result.Output)
                .Select(d => new UsbIpLocalDevice
                {
                    BusId = d.BusId,
                    VendorProduct = d.VendorProduct,
                    Description = d.Description,
                    IsExported = exported.Contains(d.BusId),
                    IsZvt = LooksLikeZvt(d.VendorProduct, d.Description),
                })
                .Where(d => !d.VendorProduct.StartsWith("1d6b", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Each parsed entry is marked exported when its bus id is in the set
            // (case-insensitive). Entries whose VendorProduct starts with "1d6b" are then dropped.
            // An entry with no parenthesised id has an empty VendorProduct and is kept.
            response.Data = devices;
            response.IsOk = true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler bei usbip list -l");
            response.Message = ex.Message;
        }

        return Ok(response);
    }

    /// <summary>
    /// USB-Gerät freigeben (usbip bind).
    /// </summary>
    [HttpPost("share/{busid}")]
    public async Task<ActionResult<RestResponse>> Share(string busid)
    {
        var response = new RestResponse();

        if (!_osToolsService.IsLinux)
        {
            response.Message = "Freigabe nur unter Linux möglich";
            return Ok(response);
        }

        try
        {
            // Share needs the daemon running, so it calls EnsureUsbipdAsync first. Unshare below
            // runs unbind without it.
            await EnsureUsbipdAsync();

            var result = await _osToolsService.RunProgAsync("sudo", ["usbip", "bind", "-b", busid]);
            if (result.ExitCode == 0)
            {
                response.IsOk = true;
                response.Message = $"Gerät {busid} freigegeben";
                _logger.LogInformation("USB/IP bind (Freigabe): {BusId}", busid);
            }
            else
            {
                response.Message = !string.IsNullOrEmpty(result.Error) ? result.Error.Trim() : "Freigabe fehlgeschlagen";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler bei usbip bind {BusId}", busid);
            response.Message = ex.Message;
        }

        return Ok(response);
    }

    /// <summary>
    /// Freigabe eines USB-Geräts wieder aufheben (usbip unbind).
    /// </summary>
    [HttpPost("unshare/{busid}")]
    public async Task<ActionResult<RestResponse>> Unshare(string busid)
    {
        var response = new RestResponse();

        if (!_osToolsService.IsLinux)
        {
            response.Message = "Freigabe nur unter Linux möglich";
            return Ok(response);
        }

        try
        {
            // Unbind runs directly, without loading modules or starting the daemon.
            var result = await _osToolsService.RunProgAsync("sudo", ["usbip", "unbind", "-b", busid]);
            if (result.ExitCode == 0)
            {
                response.IsOk = true;
                response.Message = $"Freigabe von {busid} aufgehoben";
                _logger.LogInformation("USB/IP unbind (Freigabe aufgehoben): {BusId}", busid);
            }
            else
            {
                response.Message = !string.IsNullOrEmpty(result.Error) ? result.Error.Trim() : "Aufheben fehlgeschlagen";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler bei usbip unbind {BusId}", busid);
            response.Message = ex.Message;
        }

        return Ok(response);
    }

    /// <summary>
    /// usbipd-Dienst + Module sicherstellen.
    /// </summary>
    private async Task EnsureUsbipdAsync()
    {
        // usbip-host-Modul für die Freigabe laden
        await _osToolsService.RunProgAsync("sudo", ["modprobe", "usbip-host"]);
        // Both spellings of the module name are tried and neither result is checked, so a failed
        // load here never aborts Share or ListLocal.
        await _osToolsService.RunProgAsync("sudo", ["modprobe", "usbip_host"]);

        // The order is: return if the unit is already active, otherwise try starting it through
        // systemd, and only if that fails launch the daemon directly with -D.
        var unitStatus = await _osToolsService.GetUnitStatusAsync("usbipd");
        if (unitStatus.Active)
        {
            return;
        }

        // A false return or a thrown exception both fall through to the direct start below.
        if (await TryStartUnitAsync("usbipd"))
        {
            return;
        }

        // Fallback: Daemon direkt starten
        await _osToolsService.RunProgAsync("sudo", ["usbipd", "-D"]);
    }

    private async Task<bool> TryStartUnitAsync(string unit)
    {
        try
        {
            // Any exception is turned into false, so the caller's fallback runs instead of the
            // error reaching the endpoint's catch block.
            return await _osToolsService.SystemdAsync(unit, SystemdAction.Start);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Prüft, ob USB-Geräte nach typischen Zahlungs­terminals aussehen (vendor id / description).
    /// </summary>
    private static bool LooksLikeZvt(string vendorProduct, string description)
    {
        // The vendor id is the text before the first colon, trimmed and lowercased; for example
        // "ABCD:1234" gives "abcd". An empty VendorProduct gives "".
        var vid = (vendorProduct.Split(':').FirstOrDefault() ?? "").Trim().ToLowerInvariant();
        // A null description is treated as empty, so only the vendor-id test can match.
        var desc = (description ?? "").ToLowerInvariant();

        // Typische VIDs für Zahlungs­terminals / Payment-Chips
        string[] knownVids = { "11ca", "0b00", "079b", "0e6a", "1264", "0ca6" };
        string[] knownKeywords = { "ingenico", "verifone", "ccv", "castles", "pax", "terminal", "zvt", "payment", "feig", "hypercom", "secpos" };

        // Either test is enough. The keyword test is a plain substring match on the lowercased
        // description, so a short keyword also matches inside a longer word.
        return knownVids.Contains(vid) ||
               knownKeywords.Any(k => desc.Contains(k));
    }

    // ──────────────────────────────────────────────
    // Parser
    // ──────────────────────────────────────────────

    /// <summary>
    /// Parst "usbip list -r host" bzw. "usbip list -l" Ausgabe.
    /// Format: " - busid 1-2 (11ca:f84a)"
    ///         "1-2: Beschreibung (11ca:f84a)"
    /// </summary>
    private static List<UsbIpDevice> ParseRemoteDevices(string output)
    {
        var devices = new List<UsbIpDevice>();
        // Blank or whitespace-only output gives an empty list rather than an error.
        if (string.IsNullOrWhiteSpace(output)) return devices;

        // Splitting on '\n' and trimming '\r' per line handles both LF and CRLF output.
        var lines = output.Split('\n');
        // Holds the most recent device, so a following description line can fill in its
        // Description.
        UsbIpDevice? current = null;

        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd('\r');
            // Header form " - busid 1-2 (abcd:1234)": leading dashes and the word "busid" are
            // stripped, then the text is split at '('. This gives BusId "1-2" and VendorProduct
            // "abcd:1234". Without a '(' VendorProduct stays "".
            if (line.Contains("- busid") || line.Contains("-  busid"))
            {
                // Parse busid und vendor:product
                var afterBusid = line.Trim().TrimStart('-').Trim();
                afterBusid = afterBusid.StartsWith("busid") ? afterBusid[5..].Trim() : afterBusid;
                // z.B. "1-2 (11ca:f84a)"
                var parts = afterBusid.Split('(');
                var busId = parts[0].Trim();
                var vidPid = parts.Length > 1 ? parts[1].TrimEnd(')').Trim() : "";

                current = new UsbIpDevice { BusId = busId, VendorProduct = vidPid };
                devices.Add(current);
            }
            else
            {
                var trimmed = line.Trim();
                // Matches lines such as "1-1.4: Some device (abcd:1234)", giving BusId "1-1.4",
                // Description "Some device" and VendorProduct "abcd:1234". Bus ids with more than
                // one dot level, like "1-1.4.2", do not match and fall to the next branch.
                var match = Regex.Match(trimmed, @"^(\d+-\d+(?:\.\d+)?)\s*:\s*(.+)$");
                if (match.Success)
                {
                    // z.B. "1-2: Beschreibung (11ca:f84a)"
                    var busId = match.Groups[1].Value;
                    var rest = match.Groups[2].Value.Trim();
                    var vidPid = "";
                    var description = rest;
                    var paren = rest.LastIndexOf('(');
                    // A '(' at index 0 is not treated as an id, so the whole rest is kept as the
                    // description.
                    if (paren > 0)
                    {
                        vidPid = rest[(paren + 1)..].TrimEnd(')').Trim();
                        description = rest[..paren].Trim().TrimEnd(':').Trim();
                    }

                    current = new UsbIpDevice { BusId = busId, VendorProduct = vidPid, Description = description };
                    devices.Add(current);
                }
                else if (current is not null && string.IsNullOrEmpty(current.Description) &&
                         !string.IsNullOrWhiteSpace(line) &&
                         !line.Contains("Exportable") &&
                         !line.Contains("====") &&
                         !trimmed.StartsWith("- ") && !trimmed.StartsWith(":"))
                {
                    // A continuation line fills the Description of the last device only while it
                    // is still empty, so the first qualifying line wins. Blank lines, "Exportable"
                    // headers, "====" rules and lines starting with "- " or ":" are skipped.
                    var desc = trimmed;

                    // Beschreibung ohne "(vid:pid)" übernehmen
                    var lastParen = desc.LastIndexOf('(');
                    // The trailing "(vid:pid)" is cut off but not stored, because VendorProduct
                    // was already taken from the busid header.
                    if (lastParen > 0)
                    {
                        current.Description = desc[..lastParen].Trim().TrimEnd(':').Trim();
                    }
                    else
                    {
                        current.Description = desc;
                    }
                }
            }
        }

        return devices;
    }

    /// <summary>
    /// Parst "usbip port" Ausgabe.
    /// Format: "Port 00: ..."
    ///          "          Gerät (000a:3006)"
    ///          "          ... -> usbip://192.168.1.100:3240/1-2"
    /// </summary>
    private static List<UsbIpPort> ParsePorts(string output)
    {
        var ports = new List<UsbIpPort>();
        // Blank output gives an empty list.
        if (string.IsNullOrWhiteSpace(output)) return ports;

        var lines = output.Split('\n');
        UsbIpPort? current = null;

        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd('\r');

            // A line starting with "Port" opens a new entry. The number is the text between "Port"
            // and the first colon, so "Port 00: ..." gives "00". A line without a colon gives "0".
            if (line.TrimStart().StartsWith("Port"))
            {
                // Parse port number
                var trimmed = line.Trim();
                var colon = trimmed.IndexOf(':');
                var portNum = colon > 0 ? trimmed[4..colon].Trim() : "0";
                current = new UsbIpPort { Port = portNum };
                ports.Add(current);
            }
            else if (current is not null && line.Contains("->") && line.Contains("usbip://"))
            {
                var arrow = line.IndexOf("->");
                if (arrow > 0)
                {
                    var url = line[(arrow + 2)..].Trim();
                    current.RemoteUrl = url;

                    // Extrahiere host:port/busid
                    if (url.StartsWith("usbip://"))
                    {
                        var rest = url[8..]; // skip "usbip://"
                        var slash = rest.IndexOf('/');
                        if (slash > 0)
                        {
                            var hostPort = rest[..slash];
                            var colon = hostPort.IndexOf(':');
                            current.Server = colon > 0 ? hostPort[..colon] : hostPort;
                            current.BusId = rest[(slash + 1)..];
                        }
                    }
                }
            }
            else if (current is not null && !string.IsNullOrWhiteSpace(line) &&
                     !line.Contains("Imported") && !line.Contains("===="))
            {
                // Beschreibung / VID:PID
                var desc = line.Trim();
                // Only the first other non-blank line under a port sets Description and
                // VendorProduct. Later lines are ignored, and lines containing "Imported" or
                // "====" never count.
                if (string.IsNullOrEmpty(current.Description))
                {
                    // "Gerät (000a:3006)"
                    var lastParen = desc.LastIndexOf('(');
                    if (lastParen > 0)
                    {
                        current.Description = desc[..lastParen].Trim().TrimEnd(':').Trim();
                        // VendorProduct is the text inside the last parentheses; for example
                        // "Device (abcd:1234)" gives "abcd:1234".
                        current.VendorProduct = desc[(lastParen + 1)..].TrimEnd(')').Trim();
                    }
                    else
                    {
                        current.Description = desc;
                    }
                }
            }
        }

        return ports;
    }

    // ──────────────────────────────────────────────
    // Config-Persistenz
    // ──────────────────────────────────────────────

    private void SaveConnection(string server, string busId, string description)
    {
        var cfg = _configService.CurrentConfig;
        // Duplicates are detected by exact, case-sensitive Server and BusId equality. Save runs
        // only when a new entry was actually added.
        if (!cfg.UsbIpConnections.Any(c => c.Server == server && c.BusId == busId))
        {
            cfg.UsbIpConnections.Add(new UsbIpConnection
            {
                Server = server,
                BusId = busId,
                Description = description
            });
            _configService.Save(cfg);
        }
    }

    private void RemoveConnection(string server, string busId)
    {
        var cfg = _configService.CurrentConfig;
        // Every matching entry is removed, and the configuration is saved only when at least one
        // was found.
        var removed = cfg.UsbIpConnections.RemoveAll(c => c.Server == server && c.BusId == busId);
        if (removed > 0)
        {
            _configService.Save(cfg);
        }
    }
}

/// <summary>
/// Shared result of ParseRemoteDevices for both remote and local listings. VendorProduct holds the
/// "vid:pid" text or "", and Description may be empty.
/// </summary>
public class UsbIpDevice
{
    public string BusId { get; set; } = string.Empty;
    public string VendorProduct { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// ListLocal's view of a local device. IsExported comes from the loopback query and IsZvt from
/// LooksLikeZvt.
/// </summary>
public class UsbIpLocalDevice
{
    public string BusId { get; set; } = string.Empty;
    public string VendorProduct { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsExported { get; set; }
    public bool IsZvt { get; set; }
}

/// <summary>
/// One entry from "usbip port". Port is kept as printed (e.g. "00"), and Server and BusId stay
/// empty when no usbip URL line follows.
/// </summary>
public class UsbIpPort
{
    public string Port { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string VendorProduct { get; set; } = string.Empty;
    public string RemoteUrl { get; set; } = string.Empty;
    public string Server { get; set; } = string.Empty;
    public string BusId { get; set; } = string.Empty;
}

public class UsbIpAttachRequest
{
    public string Server { get; set; } = string.Empty;
    public string BusId { get; set; } = string.Empty;
    /// <summary>
    /// Optional label stored with the connection; null becomes "" in the saved entry.
    /// </summary>
    public string? Description { get; set; }
}

public class UsbIpDetachRequest
{
    /// <summary>
    /// Both Server and BusId must be non-empty for Detach to remove the saved connection.
    /// </summary>
    public string Server { get; set; } = string.Empty;
    public string BusId { get; set; } = string.Empty;
}
