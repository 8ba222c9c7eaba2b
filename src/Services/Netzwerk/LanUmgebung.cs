/*
 * Implements ILanUmgebung against the running Linux system. Card data comes from .NET
 * NetworkInformation and sysfs, DNS from systemd-networkd's state under /run, and .network files
 * are read directly from Verzeichnis. Writes, removals and the apply script go through
 * IOsToolsService as root. Each of these checks the file or interface name first, so only plain
 * names reach paths and sudo arguments. Expected failures are logged and reported as false or an
 * empty list rather than thrown.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using PrisaVan.Interfaces;

namespace PrisaVan.Services.Netzwerk;

/// <summary>
/// Die echte Umgebung. Gelesen wird aus dem Betriebssystem, geschrieben nur unter
/// /etc/systemd/network, und nur als root.
/// </summary>
public sealed class LanUmgebung : ILanUmgebung
{
    public const string Verzeichnis = "/etc/systemd/network";

    /// <summary>Skript, das networkctl reload und reconfigure ausführt.</summary>
    public const string AnwendenSkript = "/opt/prisavan/scripts/lan-anwenden.sh";

    // Nur schlichte .network-Namen; Sicherungskopien (*~, *.bak) und Pfadbestandteile werden abgewiesen.
    private static readonly Regex DateinameMuster = new(@"^[A-Za-z0-9][A-Za-z0-9._-]*\.network$", RegexOptions.Compiled);

    private readonly IOsToolsService _os;
    private readonly ILogger<LanUmgebung> _logger;

    public LanUmgebung(IOsToolsService os, ILogger<LanUmgebung> logger)
    {
        _os = os;
        _logger = logger;
    }

    /// <summary>
    /// Null means changes are possible; otherwise the text gives the reason. AendernAsync checks
    /// this before every change.
    /// </summary>
    public string? NichtVerfuegbarGrund
    {
        get
        {
            if (!_os.IsLinux) return "Die Netzwerkeinstellung gibt es nur auf der ZenroNo-Box (Linux).";
            return Directory.Exists(Verzeichnis)
                ? null
                : "systemd-networkd ist auf diesem System nicht eingerichtet (/etc/systemd/network fehlt).";
        }
    }

    public IReadOnlyList<LanSchnittstelle> Schnittstellen()
    {
        var karten = new List<LanSchnittstelle>();
        NetworkInterface[] alle;
        // If the list itself cannot be read, an empty list is returned and the dialog shows no
        // cards.
        try { alle = NetzAdressen.Quelle().ToArray(); }
        catch (Exception ex) when (ex is NetworkInformationException or ArgumentException)
        {
            _logger.LogError(ex, "LAN-Dialog: Schnittstellen nicht lesbar");
            return karten;
        }
        foreach (var nic in alle)
        {
            // Each card has its own try block, so one unreadable card is skipped and logged while
            // the others are still listed.
            try
            {
                var ip = nic.GetIPProperties();
                var adressen = ip.UnicastAddresses
                    .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork)   // nur IPv4
                    .Select(u => $"{u.Address}/{u.PrefixLength}").ToList();
                var gateway = ip.GatewayAddresses.Select(g => g.Address)
                    .FirstOrDefault(g => g.AddressFamily == AddressFamily.InterNetwork)?.ToString();
                var mac = nic.GetPhysicalAddress().GetAddressBytes();
                // Six bytes become lower-case colon pairs, for example 00:1a:2b:3c:4d:5e. Any
                // other length gives an empty string.
                var macText = mac.Length == 6 ? string.Join(':', mac.Select(b => b.ToString("x2"))) : "";
                karten.Add(new LanSchnittstelle(nic.Name, macText, IstKabel(nic.Name), adressen, gateway));
            }
            catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException or ArgumentException)
            {
                _logger.LogWarning(ex, "LAN-Dialog: Schnittstelle {Name} nicht lesbar", nic.Name);
            }
        }
        return karten;
    }

    /// <summary>Kabelkarte laut sysfs: Gerät vorhanden, kein WLAN, Typ Ethernet.</summary>
    private static bool IstKabel(string name)
    {
        // The name is checked first because it becomes part of a sysfs path.
        if (!LanValidierung.IstSchnittstellenName(name)) return false;
        var p = Path.Combine("/sys/class/net", name);
        try
        {
            // A card counts as wired only if it has a backing device directory, has no wireless
            // directory, and its type file reads 1, the kernel's Ethernet link type.
            return Directory.Exists(Path.Combine(p, "device"))
                   && !Directory.Exists(Path.Combine(p, "wireless"))
                   && File.Exists(Path.Combine(p, "type")) && File.ReadAllText(Path.Combine(p, "type")).Trim() == "1";
        }
        catch (IOException) { return false; }
    }

    public async Task<IReadOnlyList<string>> DnsAsync(string schnittstelle)
    {
        if (!LanValidierung.IstSchnittstellenName(schnittstelle)) return Array.Empty<string>();
        try
        {
            // The kernel ifindex names the per-link state file that systemd-networkd keeps under
            // /run/systemd/netif/links.
            var index = (await File.ReadAllTextAsync(Path.Combine("/sys/class/net", schnittstelle, "ifindex"))).Trim();
            var datei = Path.Combine("/run/systemd/netif/links", index);
            if (!File.Exists(datei)) return Array.Empty<string>();
            // Only the first DNS= line counts. Its space-separated entries are filtered to IPv4,
            // so IPv6 servers are dropped.
            foreach (var zeile in await File.ReadAllLinesAsync(datei))
                if (zeile.StartsWith("DNS=", StringComparison.Ordinal))
                    return zeile[4..].Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Where(LanValidierung.IstIpv4).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(ex, "LAN-Dialog: DNS fuer {Schnittstelle} nicht lesbar", schnittstelle);
        }
        return Array.Empty<string>();
    }

    public IReadOnlyList<LanNetzDatei> Dateien()
    {
        var dateien = new List<LanNetzDatei>();
        if (!Directory.Exists(Verzeichnis)) return dateien;
        // Only the top level of Verzeichnis is searched. Unreadable files are left out, so
        // planning works only on what could be read.
        foreach (var pfad in Directory.GetFiles(Verzeichnis, "*.network"))
        {
            try { dateien.Add(new LanNetzDatei(Path.GetFileName(pfad), File.ReadAllText(pfad))); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "LAN-Dialog: {Pfad} nicht lesbar — fehlt in der Auswertung", pfad);
            }
        }
        return dateien;
    }

    public async Task<bool> SchreibeAsync(string dateiname, string inhalt)
    {
        // A name outside DateinameMuster is refused before any disk access, which keeps writes
        // inside Verzeichnis.
        if (!DateinameMuster.IsMatch(dateiname)) return false;
        var ok = await _os.WriteFileAsRootAsync(Path.Combine(Verzeichnis, dateiname), inhalt);
        if (!ok) _logger.LogError("LAN-Dialog: {Datei} konnte nicht geschrieben werden", dateiname);
        return ok;
    }

    public async Task<bool> LoescheAsync(string dateiname)
    {
        if (!DateinameMuster.IsMatch(dateiname)) return false;
        // With -f, a missing file counts as success, and -- keeps the path from being read as an
        // option.
        var res = await _os.RunProgAsync("sudo", ["rm", "-f", "--", Path.Combine(Verzeichnis, dateiname)]);
        if (res.ExitCode != 0)
            _logger.LogError("LAN-Dialog: {Datei} konnte nicht entfernt werden (Exit {Exit}): {Fehler}",
                dateiname, res.ExitCode, res.Error);
        return res.ExitCode == 0;
    }

    public async Task<bool> AnwendenAsync(string schnittstelle)
    {
        if (!LanValidierung.IstSchnittstellenName(schnittstelle)) return false;
        // The script gets the interface name as its only argument, and only its exit code decides
        // success.
        var res = await _os.RunProgAsync("sudo", [AnwendenSkript, schnittstelle]);
        if (res.ExitCode != 0)
        {
            _logger.LogError("LAN-Dialog: networkctl fuer {Schnittstelle} gescheitert (Exit {Exit}): {Ausgabe} {Fehler}",
                schnittstelle, res.ExitCode, res.Output, res.Error);
            return false;
        }
        _logger.LogInformation("LAN-Dialog: networkctl reload + reconfigure {Schnittstelle} ausgefuehrt", schnittstelle);
        return true;
    }
}
