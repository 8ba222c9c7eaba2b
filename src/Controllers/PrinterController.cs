/*
 * Exposes an HTTP API under rest/printer for finding, listing, adding, removing, renaming,
 * default-setting and test-printing printers, and for printing a base64 PDF. On Linux each action
 * runs CUPS command-line tools (lpstat, lpadmin, lpinfo, lp, ipptool) and avahi-browse through
 * _osTools and parses their text output. Most management endpoints first call
 * EnsureCupsVerwaltungAsync, which runs EnsureCupsAsync itself, and they stop with its reason
 * string when it returns non-null. On Windows only the list (from _windowsDrucker) and the PDF
 * print (through _sumatra, for loopback senders only) do real work; the other endpoints answer
 * with NurLinuxSuche or NurLinuxVerwaltung. Failures come back as HTTP 200 with IsOk false and a
 * German message, except the 403 for a non-local Windows print.
 */
using System.Text.RegularExpressions;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Middleware;
using PrisaVan.Services;
using PrisaVan.Services.WindowsDrucker;
using Microsoft.AspNetCore.Mvc;

namespace PrisaVan.Controllers;

/// <summary>
/// Every route is relative to rest/printer. [ApiController] makes ASP.NET Core answer model-binding
/// failures with 400 before an action runs.
/// </summary>
[ApiController]
[Route("rest/printer")]
public class PrinterController : ControllerBase
{
    private readonly ILogger<PrinterController> _logger;
    /// <summary>
    /// Runs every external program and reports IsLinux, which is where each action splits into its
    /// platform behavior.
    /// </summary>
    private readonly IOsToolsService _osTools;
    /// <summary>
    /// Supplies the background cache of discovered services that Discover reads before it falls
    /// back to a direct browse.
    /// </summary>
    private readonly IAvahiService _avahiService;
    /// <summary>
    /// Used only by ListPrinters on Windows; its Verfuegbar flag decides whether
    /// InstallierteDrucker is called at all.
    /// </summary>
    private readonly IWindowsDruckSchreiber _windowsDrucker;
    /// <summary>
    /// Used only by PrintPdf on Windows, to print the decoded PDF bytes.
    /// </summary>
    private readonly SumatraPdfDruck _sumatra;

    /// <summary>
    /// Wie oft und in welchem Takt vor der CUPS-Installation auf einen fremden pacman-Lauf
    /// gewartet wird.
    /// </summary>
    internal const int CupsSperrVersuche = 6;
    /// <summary>
    /// CupsSperrVersuche and this interval are passed as versuche and takt to
    /// PacmanSperre.PacmanSperreAbwartenAsync before a CUPS install. Because this is a settable
    /// instance property, the interval can be changed for each controller instance.
    /// </summary>
    internal TimeSpan CupsSperrTakt { get; set; } = TimeSpan.FromSeconds(5);

    public PrinterController(
        ILogger<PrinterController> logger,
        IOsToolsService osTools,
        IAvahiService avahiService,
        IWindowsDruckSchreiber windowsDrucker,
        SumatraPdfDruck sumatra)
    {
        _logger = logger;
        _osTools = osTools;
        _avahiService = avahiService;
        _windowsDrucker = windowsDrucker;
        _sumatra = sumatra;
    }

    // --- Hilfsmethoden ---

    const string NurLinuxSuche =
        "Die Druckersuche im Netz gibt es unter Windows nicht - den Drucker bitte in Windows einrichten, " +
        "er erscheint dann in der Auswahl.";

    /// <summary>
    /// Returned by install-cups, add, remove, setdefault, testprint and rename when not on Linux.
    /// NurLinuxSuche above plays the same role for discover and discoverip.
    /// </summary>
    const string NurLinuxVerwaltung =
        "Unter Windows werden Drucker in Windows selbst eingerichtet, entfernt, umbenannt und als Standard gesetzt; " +
        "die Testseite druckt Windows (Druckereigenschaften). Hier geht das nur auf der Linux-Box.";

    /// <summary>
    /// Stellt sicher, dass CUPS installiert, aktiv und gestartet ist (Linux).
    /// </summary>
    private async Task EnsureCupsAsync()
    {
        // There is no CUPS on Windows, so this returns at once and touches nothing.
        if (!_osTools.IsLinux) return;

        // Only an inactive cups unit triggers work. With an active unit the method returns right
        // away, so the package check and enable/start run only while the service is down.
        var unit = await _osTools.GetUnitStatusAsync("cups");
        if (!unit.Active)
        {
            // pacman -Q exits non-zero when the package is not installed; only then is an install
            // attempted.
            var pkg = await _osTools.RunProgAsync("/usr/bin/pacman", new[] { "-Q", "cups" });
            if (pkg.ExitCode != 0)
            {
                // -S ist ein Schreibvorgang auf der Pacman-Datenbank: einen fremden pacman-Lauf
                // kurz abwarten, bei Timeout beim nächsten Aufruf erneut versuchen.
                var frei = await PacmanSperre.PacmanSperreAbwartenAsync(
                    _osTools, takt: CupsSperrTakt, versuche: CupsSperrVersuche);
                // When the lock stays held, the install is skipped and so are enable and start.
                // Nothing is marked, so the next call to EnsureCupsAsync starts again from the
                // top.
                if (!frei)
                {
                    _logger.LogWarning("CUPS nicht installiert und ein anderer pacman-Lauf hält die Paket-Datenbank — " +
                                       "Installation beim nächsten Aufruf des Druckerdialogs");
                    return;
                }
                _logger.LogInformation("CUPS nicht installiert, installiere...");
                // The exit code of the install is not checked; enable and start follow in either
                // case.
                await _osTools.RunProgAsync("/usr/bin/sudo", new[] { "pacman", "-S", "--noconfirm", "cups", "cups-filters" });
            }
            // Enable makes cups start at boot, and start brings it up now. Both also run when the
            // package was already present but the unit was inactive.
            await _osTools.SystemdAsync("cups", SystemdAction.Enable);
            await _osTools.SystemdAsync("cups", SystemdAction.Start);
            _logger.LogInformation("CUPS aktiviert und gestartet");
        }
    }

    /// <summary>
    /// Skript, das lpadmin als SystemGroup in /etc/cups/cups-files.conf einträgt.
    /// </summary>
    internal const string CupsSystemGroupSkript = "/opt/prisavan/scripts/cups-systemgroup.sh";

    /// <summary>
    /// Stellt sicher, dass der Dienst Drucker verwalten darf: CUPS muss laufen und lpadmin als
    /// SystemGroup eingetragen sein. Gibt NULL zurueck, wenn Verwaltung moeglich ist, sonst einen
    /// Klartext-Grund fuer die Meldung an den Nutzer.
    /// </summary>
    private async Task<string?> EnsureCupsVerwaltungAsync()
    {
        // EnsureCupsAsync returns no result. Only the script's exit code and output below decide
        // whether management is possible.
        await EnsureCupsAsync();
        // The script runs under sudo and signals through its trimmed stdout. 'fehlt' means the
        // config file is missing, and 'geaendert' means the entry was just added. Any other output
        // with exit 0 counts as already in place.
        var pruef = await _osTools.RunProgAsync("/usr/bin/sudo", new[] { CupsSystemGroupSkript });
        var ausgabe = pruef.Output.Trim();
        // Success needs both exit 0 and an output other than 'fehlt'. For example, exit 0 with
        // output 'fehlt' still takes the failure path.
        if (pruef.ExitCode == 0 && ausgabe != "fehlt")
        {
            if (ausgabe == "geaendert")
                _logger.LogInformation("CUPS: lpadmin als SystemGroup eingetragen, cups neu gestartet");
            return null;
        }
        // cups-files.conf fehlt oder der Eintrag liess sich nicht bilden — beides fest melden.
        var grund = ausgabe == "fehlt"
            ? "/etc/cups/cups-files.conf fehlt (CUPS nicht installiert?)"
            : string.IsNullOrWhiteSpace(pruef.Error) ? $"Exit {pruef.ExitCode}" : pruef.Error.Trim();
        // The reason is chosen in this order: the 'fehlt' text first, then trimmed stderr, then
        // the bare exit code. For example, exit 3 with empty stderr gives 'Exit 3'. The same
        // reason goes to the log and into the user message.
        _logger.LogError("CUPS-Verwaltungsrecht nicht herstellbar ({Skript}, Exit {Code}): {Grund}",
            CupsSystemGroupSkript, pruef.ExitCode, grund);
        // Callers put this string straight into their IsOk=false response.
        return "Drucker koennen nicht verwaltet werden: lpadmin konnte nicht als SystemGroup in " +
               "/etc/cups/cups-files.conf eingetragen werden (" + grund + ")";
    }

    /// <summary>
    /// On Linux this reports one of three states: not-installed when pacman -Q fails, otherwise
    /// active or inactive from the systemd unit. Unlike the other endpoints it never installs or
    /// starts CUPS.
    /// </summary>
    [HttpGet("cups-status")]
    public async Task<ActionResult<RestResponse>> GetCupsStatus()
    {
        // Windows-Dienst: es gibt kein CUPS — die Druckerliste kommt vom Spooler,
        // daher gilt der Status als „active".
        if (!_osTools.IsLinux)
            return Ok(new RestResponse { IsOk = true, Message = "active" });

        var pkg = await _osTools.RunProgAsync("/usr/bin/pacman", new[] { "-Q", "cups" });
        if (pkg.ExitCode != 0)
            return Ok(new RestResponse { IsOk = false, Message = "not-installed" });

        var unit = await _osTools.GetUnitStatusAsync("cups");
        return Ok(new RestResponse { IsOk = unit.Active, Message = unit.Active ? "active" : "inactive" });
    }

    /// <summary>
    /// This goes through EnsureCupsVerwaltungAsync, so besides installing and starting CUPS it also
    /// sets up the lpadmin SystemGroup. The success message is returned only when that call returns
    /// null.
    /// </summary>
    [HttpPost("install-cups")]
    public async Task<ActionResult<RestResponse>> InstallCups()
    {
        if (!_osTools.IsLinux)
            return Ok(new RestResponse { IsOk = false, Message = NurLinuxVerwaltung });

        var verwaltung = await EnsureCupsVerwaltungAsync();
        if (verwaltung != null)
            return Ok(new RestResponse { IsOk = false, Message = verwaltung });

        return Ok(new RestResponse { IsOk = true, Message = "CUPS installiert und gestartet" });
    }

    /// <summary>
    /// Passt einen String auf CUPS-Druckernamen an: nur a-z A-Z 0-9 -, max 15 Zeichen.
    /// Entfernt oder ersetzt ungültige Zeichen, kürzt auf max 15 Zeichen.
    /// Stellt sicher, dass der Name eindeutig ist (Anhang -1, -2 wenn nötig).
    /// </summary>
    private static string SanitizePrinterName(string name, IEnumerable<string> existingNames)
    {
        // Ungültige Zeichen durch Bindestrich ersetzen
        var sanitized = Regex.Replace(name, @"[^a-zA-Z0-9\-]", "-");
        // Mehrere Bindestriche zusammenfassen
        sanitized = Regex.Replace(sanitized, @"-+", "-").Trim('-');

        // Example: 'Office Printer 2nd Floor' becomes 'Office-Printer-2nd-Floor' (24 characters).
        // The cut below takes the first 15, 'Office-Printer-', and drops the trailing dash,
        // leaving 'Office-Printer'. Input made only of invalid characters, such as '###',
        // collapses to nothing after trimming and falls back to 'Drucker'.
        if (string.IsNullOrEmpty(sanitized))
            sanitized = "Drucker";

        // Auf 15 Zeichen kürzen
        if (sanitized.Length > 15)
            sanitized = sanitized[..15].TrimEnd('-');

        // Eindeutigkeit gegen bestehende Drucker prüfen
        var existing = existingNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The comparison ignores case, so 'Drucker' collides with an existing 'drucker'. Without a
        // collision the name is returned unchanged.
        if (!existing.Contains(sanitized))
            return sanitized;

        // Anhang -1, -2, etc.
        for (int i = 1; i < 100; i++)
        {
            // Suffixes count up from 1. When base, dash and number exceed 15 characters, the base
            // is cut so that the whole fits in 15, keeping at least one base character.
            var candidate = $"{sanitized}-{i}";
            // Example: base 'Office-Printer' (14) with i=1 gives 'Office-Printer-1' (16). It is
            // rebuilt from the first 15-1-1=13 characters plus '-1', giving 'Office-Printe-1' (15
            // characters).
            if (candidate.Length > 15)
                candidate = $"{sanitized[..Math.Max(1, 15 - i.ToString().Length - 1)]}-{i}";
            // The first free candidate wins. After 99 taken candidates the loop ends, and the
            // fallback appends four hex characters from a new GUID.
            if (!existing.Contains(candidate))
                return candidate;
        }

        // Fallback: mit Zufallsstring
        return $"{sanitized}-{Guid.NewGuid().ToString("N")[..4]}";
    }

    /// <summary>
    /// Merges network printers from avahi with USB printers from lpinfo into one list. Each half
    /// has its own try/catch, so a failure in one still returns the other's entries with IsOk true.
    /// </summary>
    [HttpGet("discover")]
    public async Task<ActionResult<RestResponse<List<DiscoveredPrinter>>>> Discover()
    {
        var printers = new List<DiscoveredPrinter>();

        if (!_osTools.IsLinux)
            return Ok(new RestResponse<List<DiscoveredPrinter>>
            {
                IsOk = false,
                Message = NurLinuxSuche,
            });

        // The management check runs here but does not stop discovery. Network printers are still
        // listed; only the USB search depends on its result.
        var verwaltung = await EnsureCupsVerwaltungAsync();
        // Holds the single warning shown to the user; only the USB half sets it.
        string? einUndAusHinweis = null;

        // Erst den Hintergrund-Cache von AvahiService lesen, bei leerem Cache direkt suchen
        try
        {
            // Only services whose type starts with _ipp, _printer or _pdl are kept. existingNames
            // holds these filtered service records.
            var allServices = _avahiService.GetDiscoveredServers();
            var existingNames = allServices
                .Where(s => s.Type.StartsWith("_ipp") || s.Type.StartsWith("_printer") || s.Type.StartsWith("_pdl"))
                .ToList();

            // An empty filtered cache triggers a direct browse. That browse asks only for _ipp and
            // _ipp-tls, so LPD and raw services can only come from the cache.
            if (existingNames.Count == 0)
            {
                // Cache ist leer - direkte Suche starten
                _logger.LogInformation("Keine Drucker im Avahi-Cache, starte direkte Suche...");
                existingNames = await DiscoverPrintersViaAvahiAsync();
            }

            foreach (var svc in existingNames)
            {
                // An entry whose address was already added is skipped. A printer announced under
                // several service types therefore appears once, with the scheme of whichever entry
                // came first.
                if (printers.Any(p => p.Address == svc.Address)) continue;

                // _ipp-tls gets ipps and the other IPP types ipp, both with /ipp/print; an LPD service
                // (_printer) gets lpd with the queue from its TXT entry rp, a raw service (_pdl) socket.
                var (scheme, pfad) = svc.Type.StartsWith("_printer")
                    ? ("lpd", "/" + (svc.Txt.FirstOrDefault(t => t.StartsWith("rp=", StringComparison.OrdinalIgnoreCase))?[3..] ?? ""))
                    : svc.Type.StartsWith("_pdl") ? ("socket", "")
                    : (svc.Type.Contains("_ipp-tls") ? "ipps" : "ipp", "/ipp/print");
                // Example: an _printer service with TXT 'rp=queue1' gets lpd and the path
                // '/queue1'; without an rp entry the path is just '/'. The address is taken raw
                // here and cleaned below.
                var addr = svc.Address;

                // Everything after '%', an IPv6 zone id, is dropped. The shortened address is the
                // one stored in Address and used in the URI.
                if (addr.Contains('%'))
                    addr = addr.Split('%')[0];

                var addrForUri = addr.Contains(':') ? $"[{addr}]" : addr;

                // The name is made unique only against printers already in this list, not against
                // queues configured in CUPS. MakeModel keeps the raw service name.
                printers.Add(new DiscoveredPrinter
                {
                    Name = SanitizePrinterName(svc.Name, printers.Select(p => p.Name)),
                    Uri = $"{scheme}://{addrForUri}:{svc.Port}{pfad}",
                    Address = addr,
                    Source = "avahi",
                    MakeModel = svc.Name,
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Avahi-Druckersuche fehlgeschlagen");
        }

        // USB-Drucker suchen — nur wenn die Verwaltung moeglich ist, sonst deren Grund melden
        try
        {
            // When management is not possible, lpinfo is not run. A synthetic result with exit -1
            // and the reason as Error takes the else branch, which turns the reason into the user
            // hint.
            var result = verwaltung == null
                ? await _osTools.RunProgAsync("/usr/bin/lpinfo", ["-v"])
                : new ProcessResult { ExitCode = -1, Error = verwaltung };
            if (result.ExitCode == 0)
            {
                // lpinfo -v prints one 'class uri' pair per line. Splitting at the first space
                // into at most two parts keeps the URI whole, and lines without a space are
                // skipped.
                var lines = result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    var parts = line.Split(' ', 2, StringSplitOptions.TrimEntries);
                    if (parts.Length < 2) continue;

                    var uri = parts[1];
                    if (uri.StartsWith("usb://"))
                    {
                        var makeAndModel = uri.Replace("usb://", "").Split('?')[0].Replace("/", " ");
                        printers.Add(new DiscoveredPrinter
                        {
                            Name = SanitizePrinterName(makeAndModel, printers.Select(p => p.Name)),
                            Uri = uri,
                            Address = "",
                            Source = "usb",
                            MakeModel = makeAndModel,
                        });
                    }
                }
            }
            else
            {
                // The log line is written only for a real lpinfo failure. The synthetic result was
                // already logged by EnsureCupsVerwaltungAsync.
                if (verwaltung == null)
                    _logger.LogWarning("lpinfo fehlgeschlagen (Exit {Code}): {Error}", result.ExitCode, result.Error);
                einUndAusHinweis = "USB-Drucker konnten nicht gesucht werden: " + result.Error.Trim();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "USB-Druckersuche fehlgeschlagen");
            einUndAusHinweis = "USB-Drucker konnten nicht gesucht werden: " + ex.Message;
        }

        // IsOk is true even when both searches failed. Message stays empty unless the USB half set
        // a hint.
        return Ok(new RestResponse<List<DiscoveredPrinter>>
        {
            IsOk = true,
            Data = printers,
            Message = einUndAusHinweis ?? string.Empty,
        });
    }

    /// <summary>
    /// Probes one address taken from the body key 'ip'. It asks IPP on port 631 through ipptool. If
    /// that fails for any reason, it returns a raw socket printer on port 9100 without probing it.
    /// </summary>
    [HttpPost("discoverip")]
    public async Task<ActionResult<RestResponse<DiscoveredPrinter>>> DiscoverByIp([FromBody] Dictionary<string, string> body)
    {
        // A missing or blank 'ip' key is rejected before the platform check, so Windows callers
        // also get this message for empty input.
        if (!body.TryGetValue("ip", out var ip) || string.IsNullOrWhiteSpace(ip))
            return Ok(new RestResponse { IsOk = false, Message = "IP-Adresse fehlt" });

        ip = ip.Trim();

        if (!_osTools.IsLinux)
            return Ok(new RestResponse<DiscoveredPrinter>
            {
                IsOk = false,
                Message = NurLinuxSuche,
            });

        // Only CUPS itself is ensured; the lpadmin group check is not run because this action
        // creates no queue.
        await EnsureCupsAsync();

        // IPP prüfen (Port 631)
        var ippUri = $"ipp://{ip}:631/ipp/print";
        // ipptool runs the get-printer-attributes test verbosely; exit 0 means the printer
        // answered the IPP request.
        var result = await _osTools.RunProgAsync("/usr/bin/ipptool", ["-tv", ippUri, "get-printer-attributes.test"]);

        if (result.ExitCode == 0)
        {
            var makeModel = "Netzwerkdrucker";
            // Only the first line containing printer-make-and-model is used. The text after its
            // first '=' loses surrounding spaces and quotes. A line without '=' leaves the default
            // 'Netzwerkdrucker'.
            foreach (var line in result.Output.Split('\n'))
            {
                if (line.Contains("printer-make-and-model"))
                {
                    var parts = line.Split('=', 2);
                    if (parts.Length > 1)
                        makeModel = parts[1].Trim().Trim('"');
                    break;
                }
            }

            // The name is sanitized against an empty list, so no suffix is ever added here.
            return Ok(new RestResponse<DiscoveredPrinter>
            {
                IsOk = true,
                Data = new DiscoveredPrinter
                {
                    Name = SanitizePrinterName(makeModel, Array.Empty<string>()),
                    Uri = ippUri,
                    Address = ip,
                    Source = "manual",
                    MakeModel = makeModel,
                },
            });
        }

        // Fallback: RAW (Port 9100)
        var socketUri = $"socket://{ip}:9100";
        return Ok(new RestResponse<DiscoveredPrinter>
        {
            IsOk = true,
            Data = new DiscoveredPrinter
            {
                Name = SanitizePrinterName("Drucker-" + ip.Split('.').Last(), Array.Empty<string>()),
                Uri = socketUri,
                Address = ip,
                Source = "manual",
                MakeModel = "Netzwerkdrucker (RAW)",
            },
        });
    }

    /// <summary>
    /// Builds the list of configured printers. On Windows the names come from _windowsDrucker, with
    /// a 'windows:' pseudo-URI and a fixed 'Bereit' status. On Linux three lpstat calls are joined
    /// by printer name.
    /// </summary>
    [HttpGet("list")]
    public async Task<ActionResult<RestResponse<List<CupsConfiguredPrinter>>>> ListPrinters()
    {
        if (!_osTools.IsLinux)
        {
            // Windows-Dienst: die Druckerliste kommt vom Windows-Spooler.
            if (!_windowsDrucker.Verfuegbar)
                return Ok(new RestResponse<List<CupsConfiguredPrinter>>
                {
                    IsOk = false,
                    Message = "Druckerliste gibt es nur unter Linux (CUPS) und Windows.",
                });
            // Any exception while reading the Windows printer list becomes IsOk false with a
            // general message; the details go only to the log.
            try
            {
                return Ok(new RestResponse<List<CupsConfiguredPrinter>>
                {
                    IsOk = true,
                    Data = _windowsDrucker.InstallierteDrucker().Select(n => new CupsConfiguredPrinter
                    {
                        Name = n,
                        Uri = "windows:" + n,
                        Status = "Bereit",
                    }).ToList(),
                });
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Windows-Druckerliste nicht lesbar.");
                return Ok(new RestResponse<List<CupsConfiguredPrinter>>
                {
                    IsOk = false,
                    Message = "Die Windows-Druckerliste ist nicht lesbar.",
                });
            }
        }

        // Listing only needs a running CUPS, so the lpadmin group check is not run.
        await EnsureCupsAsync();

        var printers = new List<CupsConfiguredPrinter>();

        // Alle konfigurierten Drucker mit URI holen (LC_ALL=C damit "device for" nicht übersetzt wird)
        // Nach Name dedupen (IPv4/IPv6-Doppelmeldung)
        var cEnv = new Dictionary<string, string> { ["LC_ALL"] = "C" };
        // Keys compare without regard to case, so repeated lpstat lines for the same queue
        // collapse into one entry and the later URI wins.
        var uriMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var lpstatResult = await _osTools.RunProgAsync("/usr/bin/lpstat", ["-v"], env: cEnv);
        if (lpstatResult.ExitCode == 0)
        {
            foreach (var line in lpstatResult.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var match = Regex.Match(line, @"device for (.+?):\s+(.+)");
                if (match.Success)
                    uriMap[match.Groups[1].Value] = match.Groups[2].Value.Trim();
            }
        }
        _logger.LogDebug("lpstat -v: {Count} Drucker gefunden", uriMap.Count);

        // Standard-Drucker holen
        var defaultPrinter = "";
        // In the C locale lpstat -d prints 'system default destination: NAME'. With no default the
        // regex does not match, defaultPrinter stays empty, and no entry is marked IsDefault.
        var defaultResult = await _osTools.RunProgAsync("/usr/bin/lpstat", ["-d"], env: cEnv);
        if (defaultResult.ExitCode == 0)
        {
            var match = Regex.Match(defaultResult.Output, @"destination:\s+(.+)");
            if (match.Success)
                defaultPrinter = match.Groups[1].Value.Trim();
        }

        // Status jedes Druckers holen (bereit/deaktiviert)
        var statusMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var statusResult = await _osTools.RunProgAsync("/usr/bin/lpstat", ["-p"], env: cEnv);
        if (statusResult.ExitCode == 0)
        {
            var lines = statusResult.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                // The name runs up to the first space, then an optional 'is ' is skipped. For
                // example, 'printer lab is idle.  enabled since ...' gives name 'lab' and a rest
                // starting with 'idle', and 'printer lab disabled since ...' gives a rest starting
                // with 'disabled'.
                var match = Regex.Match(line, @"printer (.+?) (?:is )?(.+)");
                if (match.Success)
                {
                    var printerName = match.Groups[1].Value;
                    var rawStatus = match.Groups[2].Value.TrimEnd('.');
                    // The checks run in order: idle, then printing, then disabled. Any other text
                    // is passed through untranslated.
                    var status = rawStatus.Contains("idle") ? "Bereit" :
                                 rawStatus.Contains("printing") ? "Druckt" :
                                 rawStatus.Contains("disabled") ? "Deaktiviert" : rawStatus;
                    statusMap[printerName] = status;
                }
            }
        }

        // Only queues reported by lpstat -v are returned. A name that appears only in the status
        // output is dropped, and a queue without a status line gets 'Unbekannt'.
        foreach (var (name, uri) in uriMap)
        {
            printers.Add(new CupsConfiguredPrinter
            {
                Name = name,
                Uri = uri,
                IsDefault = name.Equals(defaultPrinter, StringComparison.OrdinalIgnoreCase),
                Status = statusMap.GetValueOrDefault(name, "Unbekannt"),
                MakeModel = "",
            });
        }

        return Ok(new RestResponse<List<CupsConfiguredPrinter>>
        {
            IsOk = true,
            Data = printers,
        });
    }

    /// <summary>
    /// Creates a raw CUPS queue, enables it, lets it accept jobs and makes it the default, then
    /// polls lpstat until the queue appears. Only a failed lpadmin -p ends with IsOk false; the
    /// later steps only log or add a hint.
    /// </summary>
    [HttpPost("add")]
    public async Task<ActionResult<RestResponse>> AddPrinter([FromBody] AddPrinterRequest request)
    {
        // Name and URI are checked before the platform check.
        if (string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(request.Uri))
            return Ok(new RestResponse { IsOk = false, Message = "Name und URI erforderlich" });

        if (!_osTools.IsLinux)
            return Ok(new RestResponse { IsOk = false, Message = NurLinuxVerwaltung });

        var verwaltung = await EnsureCupsVerwaltungAsync();
        if (verwaltung != null)
            return Ok(new RestResponse { IsOk = false, Message = verwaltung });

        // -m raw installs no driver, so jobs reach the device unchanged; -E enables the queue and
        // has it accept jobs.
        var result = await _osTools.RunProgAsync("/usr/sbin/lpadmin", [
            "-p", request.Name,
            "-v", request.Uri,
            "-m", "raw",
            "-E",
        ]);

        if (result.ExitCode != 0)
        {
            _logger.LogWarning("lpadmin fehlgeschlagen (Exit {Code}): {Error}", result.ExitCode, result.Error);
            return Ok(new RestResponse { IsOk = false, Message = "Fehler: " + result.Error });
        }

        // cupsenable and then cupsaccept repeat what -E asks for. Their failures are only logged
        // and do not change the response.
        var enable = await _osTools.RunProgAsync("/usr/sbin/cupsenable", [request.Name]);
        if (enable.ExitCode != 0)
            _logger.LogWarning("cupsenable {Name} fehlgeschlagen (Exit {Code}): {Error}", request.Name, enable.ExitCode, enable.Error);

        var accept = await _osTools.RunProgAsync("/usr/sbin/cupsaccept", [request.Name]);
        if (accept.ExitCode != 0)
            _logger.LogWarning("cupsaccept {Name} fehlgeschlagen (Exit {Code}): {Error}", request.Name, accept.ExitCode, accept.Error);

        // Standard-Drucker setzen. Fehlschlag → Hinweis in der Erfolgsmeldung
        // (IsOk bleibt true, der Drucker steht ja — nur der Standard fehlt).
        var standardHinweis = string.Empty;
        // Every added printer becomes the system default and replaces any earlier default.
        var setDefault = await _osTools.RunProgAsync("/usr/sbin/lpadmin", ["-d", request.Name]);
        if (setDefault.ExitCode != 0)
        {
            _logger.LogWarning("lpadmin -d {Name} fehlgeschlagen (Exit {Code}): {Error}",
                request.Name, setDefault.ExitCode, setDefault.Error);
            standardHinweis = " (nicht als Standard gesetzt: " + setDefault.Error.Trim() + ")";
        }

        // Verifikation: prüfen ob Drucker tatsächlich in CUPS registriert ist
        // Mit Retry, da lpadmin manchmal kurz braucht um sich in CUPS zu registrieren
        for (int i = 0; i < 5; i++)
        {
            // Each check waits 500 ms first, so the delays alone add up to between 0.5 and 2.5
            // seconds over the five attempts.
            await Task.Delay(500);
            var verify = await _osTools.RunProgAsync("/usr/bin/lpstat", ["-p", request.Name]);
            // A check passes with exit 0 and the name in the output, and the first pass returns at
            // once.
            if (verify.ExitCode == 0 && verify.Output.Contains(request.Name))
            {
                _logger.LogInformation("Drucker '{Name}' hinzugefügt und verifiziert", request.Name);
                return Ok(new RestResponse { IsOk = true, Message = "Drucker '" + request.Name + "' hinzugefügt" + standardHinweis });
            }
            _logger.LogDebug("Drucker '{Name}' noch nicht in lpstat sichtbar, Versuch {Attempt}/5", request.Name, i + 1);
        }
        // Nach 5 Versuchen trotzdem Erfolg melden - lpadmin wurde ausgeführt ohne Fehler
        _logger.LogWarning("Drucker '{Name}' hinzugefügt aber nicht in lpstat verifiziert", request.Name);
        return Ok(new RestResponse { IsOk = true, Message = "Drucker '" + request.Name + "' hinzugefügt" + standardHinweis });
    }

    /// <summary>
    /// Deletes the queue named in the route with lpadmin -x after the management check; lpadmin's
    /// stderr becomes the error text.
    /// </summary>
    [HttpPost("remove/{name}")]
    public async Task<ActionResult<RestResponse>> RemovePrinter(string name)
    {
        if (!_osTools.IsLinux)
            return Ok(new RestResponse { IsOk = false, Message = NurLinuxVerwaltung });

        var verwaltung = await EnsureCupsVerwaltungAsync();
        if (verwaltung != null)
            return Ok(new RestResponse { IsOk = false, Message = verwaltung });

        var result = await _osTools.RunProgAsync("/usr/sbin/lpadmin", ["-x", name]);

        if (result.ExitCode != 0)
            return Ok(new RestResponse { IsOk = false, Message = "Fehler: " + result.Error });

        _logger.LogInformation("Drucker '{Name}' entfernt", name);
        return Ok(new RestResponse { IsOk = true, Message = $"Drucker '{name}' entfernt" });
    }

    /// <summary>
    /// Makes the queue named in the route the system default with lpadmin -d after the management
    /// check; a failure returns lpadmin's stderr.
    /// </summary>
    [HttpPost("setdefault/{name}")]
    public async Task<ActionResult<RestResponse>> SetDefault(string name)
    {
        if (!_osTools.IsLinux)
            return Ok(new RestResponse { IsOk = false, Message = NurLinuxVerwaltung });

        var verwaltung = await EnsureCupsVerwaltungAsync();
        if (verwaltung != null)
            return Ok(new RestResponse { IsOk = false, Message = verwaltung });

        var result = await _osTools.RunProgAsync("/usr/sbin/lpadmin", ["-d", name]);

        if (result.ExitCode != 0)
            return Ok(new RestResponse { IsOk = false, Message = "Fehler: " + result.Error });

        _logger.LogInformation("Standard-Drucker: '{Name}'", name);
        return Ok(new RestResponse { IsOk = true, Message = $"'{name}' ist jetzt Standard-Drucker" });
    }

    /// <summary>
    /// Prints a plain-text page through lp. It ensures CUPS is running but skips the management
    /// check.
    /// </summary>
    [HttpPost("testprint/{name}")]
    public async Task<ActionResult<RestResponse>> TestPrint(string name)
    {
        if (!_osTools.IsLinux)
            return Ok(new RestResponse { IsOk = false, Message = NurLinuxVerwaltung });

        await EnsureCupsAsync();

        // Testseite drucken
        var hostname = Environment.MachineName;
        // Local time as day.month.year hours:minutes:seconds.
        var datum = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");

        // The raw string literal removes the indentation of its closing quotes from every line, so
        // the page text starts at column one.
        var testText = $"""
            ================================
            PrisaVan Testdruck
            ================================

            Drucker: {name}
            Hostname: {hostname}
            Datum: {datum}

            Wenn Sie diese Seite lesen
            können, funktioniert der Drucker.

            ================================
            """;

        // GetTempFileName creates an empty file with a unique name that is then overwritten. The
        // finally block deletes it whether lp succeeds, fails or throws, and a failed delete is
        // ignored.
        var tempFile = Path.GetTempFileName();
        await System.IO.File.WriteAllTextAsync(tempFile, testText);

        try
        {
            var result = await _osTools.RunProgAsync("/usr/bin/lp", ["-d", name, tempFile]);

            if (result.ExitCode != 0)
                return Ok(new RestResponse { IsOk = false, Message = "Fehler: " + result.Error });

            _logger.LogInformation("Testseite an '{Name}' gesendet", name);
            return Ok(new RestResponse { IsOk = true, Message = $"Testseite an '{name}' gesendet" });
        }
        finally
        {
            try { System.IO.File.Delete(tempFile); } catch { }
        }
    }

    /// <summary>
    /// Prints a base64 PDF. On Windows it goes through _sumatra after a loopback check. On Linux it
    /// is written to a temp file and passed to lp, where a blank Name means the CUPS default
    /// destination.
    /// </summary>
    [HttpPost("print")]
    public async Task<ActionResult<RestResponse>> PrintPdf([FromBody] PrintPdfRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.PdfBase64))
            return Ok(new RestResponse { IsOk = false, Message = "Kein PDF übergeben" });

        // Windows-Dienst: das PDF geht nicht an einen CUPS-Drucker, sondern an SumatraPDF.
        // Nur lokal: der Absender muss dieser Rechner sein, sonst waere der Endpunkt ein
        // Ausdruck-Werkzeug fuer jeden im Netz.
        if (!_osTools.IsLinux)
        {
            // AdminZugriffPolicy.EffektiveAdresse derives the sender from the connection address
            // and the x-real-ip header. Only a loopback result is accepted; anything else,
            // including null, gets 403.
            var absender = HttpContext?.Connection.RemoteIpAddress;
            var ziel = AdminZugriffPolicy.EffektiveAdresse(absender, Request?.Headers["x-real-ip"].ToString());
            if (ziel == null || !System.Net.IPAddress.IsLoopback(ziel))
            {
                _logger.LogWarning("A4-Druck unter Windows abgewiesen: Absender {Adresse} ist nicht dieser Rechner.",
                    ziel?.ToString() ?? "unbekannt");
                return StatusCode(403, new RestResponse
                {
                    IsOk = false,
                    Message = "NUR_LOKAL: A4-Druck ist nur vom eigenen Rechner erlaubt.",
                });
            }

            // Invalid base64 is caught and answered with IsOk false instead of an exception.
            byte[] pdfWin;
            try { pdfWin = Convert.FromBase64String(request.PdfBase64); }
            catch (FormatException) { return Ok(new RestResponse { IsOk = false, Message = "Ungültige PDF-Daten" }); }

            // request.Name is passed on as it is. The result's Code is put before the message only
            // on failure.
            var ergebnis = await _sumatra.DruckeAsync(request.Name, pdfWin);
            if (!ergebnis.Ok)
                _logger.LogWarning("A4-Druck unter Windows fehlgeschlagen ({Code}): {Meldung}", ergebnis.Code, ergebnis.Meldung);
            return Ok(new RestResponse
            {
                IsOk = ergebnis.Ok,
                Message = ergebnis.Ok ? ergebnis.Meldung : ergebnis.Code + ": " + ergebnis.Meldung,
            });
        }

        // CUPS is ensured before the PDF is decoded, so even input that fails to decode still
        // starts CUPS when needed.
        await EnsureCupsAsync();

        byte[] pdfBytes;
        try { pdfBytes = Convert.FromBase64String(request.PdfBase64); }
        catch (FormatException) { return Ok(new RestResponse { IsOk = false, Message = "Ungültige PDF-Daten" }); }

        // The GUID in the file name keeps concurrent prints from writing to the same temp file.
        var tempFile = Path.Combine(Path.GetTempPath(), $"dikasprint-{Guid.NewGuid():N}.pdf");
        try
        {
            await System.IO.File.WriteAllBytesAsync(tempFile, pdfBytes);
            // Without a name, lp gets only the file and CUPS picks its default destination;
            // otherwise -d selects the queue.
            var args = string.IsNullOrWhiteSpace(request.Name) ? new[] { tempFile } : new[] { "-d", request.Name, tempFile };
            var result = await _osTools.RunProgAsync("/usr/bin/lp", args);
            if (result.ExitCode != 0)
                return Ok(new RestResponse { IsOk = false, Message = "Fehler: " + result.Error });
            _logger.LogInformation("PDF an '{Name}' gesendet", request.Name ?? "(Standard)");
            return Ok(new RestResponse { IsOk = true, Message = "PDF an '" + (request.Name ?? "Standarddrucker") + "' gesendet" });
        }
        finally
        {
            // The temp PDF is removed on every path out of the try, and a failed delete is
            // ignored.
            try { System.IO.File.Delete(tempFile); } catch { }
        }
    }

    /// <summary>
    /// Renames by removing the queue and recreating it under the new name with the same device URI,
    /// then restoring the default flag. The new queue may get a different driver than the old one.
    /// </summary>
    [HttpPost("rename")]
    public async Task<ActionResult<RestResponse>> RenamePrinter([FromBody] RenamePrinterRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.OldName) || string.IsNullOrWhiteSpace(request.NewName))
            return Ok(new RestResponse { IsOk = false, Message = "Alter und neuer Name erforderlich" });

        if (!_osTools.IsLinux)
            return Ok(new RestResponse { IsOk = false, Message = NurLinuxVerwaltung });

        var verwaltung = await EnsureCupsVerwaltungAsync();
        if (verwaltung != null)
            return Ok(new RestResponse { IsOk = false, Message = verwaltung });

        // Aktuelle URI holen (LC_ALL=C damit „device for" nicht übersetzt wird — sonst scheitert
        // der Regex und das Umbenennen schlägt fehl)
        var cEnv = new Dictionary<string, string> { ["LC_ALL"] = "C" };
        // A non-zero exit from lpstat -v for the old name is taken to mean the queue does not
        // exist.
        var uriResult = await _osTools.RunProgAsync("/usr/bin/lpstat", ["-v", request.OldName], env: cEnv);
        if (uriResult.ExitCode != 0)
            return Ok(new RestResponse { IsOk = false, Message = "Drucker nicht gefunden" });

        // Only the URI group is needed; the line has the same 'device for NAME: URI' shape as in
        // ListPrinters.
        var uriMatch = Regex.Match(uriResult.Output, @"device for .+?:\s+(.+)");
        if (!uriMatch.Success)
            return Ok(new RestResponse { IsOk = false, Message = "URI nicht ermittelbar" });

        var uri = uriMatch.Groups[1].Value.Trim();

        // War der Drucker der Standard?
        var defaultResult = await _osTools.RunProgAsync("/usr/bin/lpstat", ["-d"]);
        // lpstat -d nennt den Standard in jeder Sprache nach dem letzten „: “ seiner Zeile.
        var standardZeile = defaultResult.Output.Trim();
        // Example: 'system default destination: lab' has its last ': ' right before 'lab', so the
        // text after it equals 'lab' and wasDefault is true when OldName is 'lab'. Without ': '
        // the index is -1 and wasDefault is false. The comparison is case-sensitive.
        var standardAb = standardZeile.LastIndexOf(": ", StringComparison.Ordinal);
        bool wasDefault = standardAb >= 0 && standardZeile[(standardAb + 2)..] == request.OldName;

        // Alten Drucker entfernen
        var removeResult = await _osTools.RunProgAsync("/usr/sbin/lpadmin", ["-x", request.OldName]);
        // If removal fails nothing has changed yet, so the action stops here.
        if (removeResult.ExitCode != 0)
        {
            _logger.LogWarning("lpadmin -x {Name} beim Umbenennen fehlgeschlagen (Exit {Code}): {Error}",
                request.OldName, removeResult.ExitCode, removeResult.Error);
            return Ok(new RestResponse { IsOk = false, Message = "Fehler beim Umbenennen: " + removeResult.Error });
        }

        // `-m everywhere` fragt das Gerät per IPP ab und kann bei nicht erreichbaren Geräten
        // lange hängen — daher außen via timeout(1) begrenzen.
        // Bei Fehlschlag: Fallback auf `-m raw`, wie es PrintPdf und TestPrint voraussetzen.
        var addResult = await _osTools.RunProgAsync("/usr/bin/timeout", ["15", "/usr/sbin/lpadmin", "-p", request.NewName, "-v", uri, "-m", "everywhere", "-E"]);
        // timeout exits with 124 when the 15-second limit is hit, and like any lpadmin error that
        // leads to the raw retry. The retry calls lpadmin directly, without a time limit.
        if (addResult.ExitCode != 0)
        {
            _logger.LogWarning("lpadmin -m everywhere fehlgeschlagen beim Umbenennen, Fallback auf raw");
            addResult = await _osTools.RunProgAsync("/usr/sbin/lpadmin", ["-p", request.NewName, "-v", uri, "-m", "raw", "-E"]);
        }

        // The restore always uses -m raw, whatever driver the old queue had. The results of the
        // restore calls are not checked, and the response is IsOk false either way.
        if (addResult.ExitCode != 0)
        {
            // Der alte Drucker ist schon entfernt: unter altem Namen wieder anlegen, sonst ginge er verloren.
            await _osTools.RunProgAsync("/usr/sbin/lpadmin", ["-p", request.OldName, "-v", uri, "-m", "raw", "-E"]);
            if (wasDefault)
                await _osTools.RunProgAsync("/usr/sbin/lpadmin", ["-d", request.OldName]);
            return Ok(new RestResponse { IsOk = false, Message = "Fehler beim Umbenennen: " + addResult.Error });
        }

        // Standard wieder setzen falls nötig
        if (wasDefault)
        {
            // Setting the default on the new name is not checked; the rename is reported as done.
            await _osTools.RunProgAsync("/usr/sbin/lpadmin", ["-d", request.NewName]);
        }

        _logger.LogInformation("Drucker umbenannt: '{Old}' → '{New}'", request.OldName, request.NewName);
        return Ok(new RestResponse { IsOk = true, Message = $"Umbenannt: '{request.OldName}' → '{request.NewName}'" });
    }

    /// <summary>
    /// Direkte Avahi-Suche nach IPP-Druckern (nicht über Cache)
    /// </summary>
    private async Task<List<AvahiServiceInfo>> DiscoverPrintersViaAvahiAsync()
    {
        var result = new List<AvahiServiceInfo>();

        // Only the two IPP types are browsed, each limited to 5 seconds by timeout.
        var printerTypes = new[] { "_ipp._tcp", "_ipp-tls._tcp" };
        foreach (var typ in printerTypes)
        {
            // -r resolves each service, -p gives semicolon-separated output, -t ends after the
            // initial listing, and -k skips the service-type database lookup, so types are printed
            // raw, such as _ipp._tcp.
            var browseResult = await _osTools.RunProgAsync("/usr/bin/timeout", ["5", "avahi-browse", "-rptk", typ, "--no-fail"]);

            // Output is parsed even after a non-zero exit, because timeout ends the browse with a
            // non-zero code while the lines printed so far can still be used.
            if (browseResult.ExitCode == 0 || !string.IsNullOrWhiteSpace(browseResult.Output))
            {
                var lines = browseResult.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    // Only lines starting with '=' are resolved entries that carry address and
                    // port; all other lines are skipped.
                    if (!line.StartsWith('=')) continue;

                    // Fields by index: 0 event, 1 interface, 2 protocol, 3 name, 4 type, 5 domain,
                    // 6 host, 7 address, 8 port. Lines with fewer than nine fields are dropped.
                    var parts = line.Split(';');
                    if (parts.Length < 9) continue;

                    var name = parts[3];
                    var address = parts[7];
                    // A port that does not parse as a number falls back to 631.
                    var port = int.TryParse(parts[8], out var p) ? p : 631;

                    // IPv6-Adressen können eine Zone-ID tragen ("fe80::...%eth0") — entfernen.
                    if (parts[2] == "IPv6" && address.Contains('%'))
                        address = address.Split('%')[0];

                    // Doppelmeldung je Dienst-Name: IPv4 ersetzt einen bestehenden IPv6-Eintrag,
                    // sonst bleibt der erste Eintrag
                    var bestehend = result.FindIndex(r => r.Name == name);
                    if (bestehend >= 0)
                    {
                        if (parts[2] != "IPv4" || !result[bestehend].Address.Contains(':'))
                            continue;
                        result.RemoveAt(bestehend);
                    }

                    // Auch nach Adresse dedupen, sonst steht derselbe Drucker doppelt in der Liste
                    if (!result.Any(r => r.Address == address))
                    {
                        // Type keeps the raw browsed type; Discover maps _ipp._tcp to ipp and
                        // _ipp-tls._tcp to ipps.
                        result.Add(new AvahiServiceInfo
                        {
                            Name = name,
                            Type = parts[4],
                            Address = address,
                            Port = port,
                            Host = parts.Length > 6 ? parts[6] : string.Empty,
                        });
                    }
                }
            }
        }

        _logger.LogInformation("Direkte Avahi-Suche: {Count} Drucker gefunden", result.Count);
        return result;
    }
}
