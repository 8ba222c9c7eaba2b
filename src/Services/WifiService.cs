using System.Globalization;
using System.Text.RegularExpressions;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services.Netzwerk;

namespace PrisaVan.Services;

/// <summary>
/// WLAN der Box. systemd-networkd meldet selbst an keinem WLAN an; Suche und Anmeldung übernimmt iwd,
/// bedient über iwctl (als root über sudo, wie die übrigen Netzwerkbefehle). iwd merkt sich ein
/// verbundenes Netz unter /var/lib/iwd und verbindet nach einem Neustart von selbst wieder.
/// Welche WLAN-Geräte es gibt, sagt der Kernel (sysfs), wie beim LAN-Dialog.
/// </summary>
public class WifiService : IWifiService
{
    private const string SysNetz = "/sys/class/net";

    /// <summary>Höchstlaufzeit eines iwctl-Aufrufs; eine Anmeldung wartet auf ihr Ergebnis.</summary>
    private static readonly TimeSpan Zeitlimit = TimeSpan.FromSeconds(60);

    /// <summary>Die Farbfolgen, mit denen iwctl seine Tabellen ausgibt.</summary>
    private static readonly Regex Steuerfolge = new(@"\x1B\[[0-9;]*[A-Za-z]", RegexOptions.Compiled);

    /// <summary>iwctl zeigt WEP-Netze mit diesem Zusatz; der Wert hat selbst ein Leerzeichen.</summary>
    private const string WepNichtUnterstuetzt = "wep (unsupported)";

    /// <summary>Zeilenanfang einer Netzzeile: Rand (2), Verbunden-Marke "> " (2), Trenner (2).</summary>
    private const int NameBeginn = 6;

    private readonly IOsToolsService _os;
    private readonly ILogger<WifiService> _logger;

    /// <summary>Wartezeit zwischen dem Anstoßen der Suche und dem Abholen der Netze.</summary>
    internal TimeSpan SuchDauer { get; set; } = TimeSpan.FromSeconds(3);

    public WifiService(IOsToolsService os, ILogger<WifiService> logger)
    {
        _os = os;
        _logger = logger;
    }

    public Task<List<WiFiDevice>> GetDevicesAsync()
    {
        var geraete = new List<WiFiDevice>();
        if (!_os.IsLinux || !Directory.Exists(SysNetz)) return Task.FromResult(geraete);
        try
        {
            // Die Einträge sind Verweise auf die Geräte; "wireless" haben nur WLAN-Karten.
            foreach (var pfad in Directory.EnumerateFileSystemEntries(SysNetz).OrderBy(p => p, StringComparer.Ordinal))
                if (Directory.Exists(Path.Combine(pfad, "wireless")))
                    geraete.Add(new WiFiDevice { Name = Path.GetFileName(pfad) });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "WLAN: Schnittstellen nicht lesbar");
        }
        return Task.FromResult(geraete);
    }

    public async Task<List<WiFiNetwork>> ScanWiFiAsync(string device)
    {
        PruefeGeraet(device);
        // Die Suche läuft in iwd im Hintergrund; scheitert das Anstoßen (etwa weil schon eine Suche
        // läuft), gelten die Netze der letzten Suche.
        var suche = await IwctlAsync("station", device, "scan");
        if (suche.ExitCode != 0)
            _logger.LogWarning("WLAN: Suche auf {Geraet} nicht angestossen (Exit {Exit}): {Meldung}",
                device, suche.ExitCode, Meldung(suche));
        await Task.Delay(SuchDauer);

        var netze = await IwctlAsync("station", device, "get-networks", "rssi-dbms");
        if (netze.ExitCode != 0)
            throw new InvalidOperationException($"WLAN-Suche auf {device} gescheitert: {Meldung(netze)}");
        var liste = LiesNetze(netze.Output);
        _logger.LogInformation("WLAN: {Anzahl} Netze auf {Geraet} gefunden", liste.Count, device);
        return liste;
    }

    public async Task ConnectWiFiAsync(string device, string ssid, string psk)
    {
        PruefeGeraet(device);
        // --dont-ask: fehlt ein Passwort, bricht iwctl ab, statt auf eine Eingabe zu warten.
        var args = new List<string> { "--dont-ask" };
        if (!string.IsNullOrEmpty(psk)) args.AddRange(["--passphrase", psk]);
        args.AddRange(["station", device, "connect", ssid]);

        var res = await IwctlAsync([.. args]);
        if (res.ExitCode != 0)
        {
            _logger.LogWarning("WLAN: {Geraet} nicht mit {Ssid} verbunden (Exit {Exit}): {Meldung}",
                device, ssid, res.ExitCode, Meldung(res));
            throw new InvalidOperationException($"Verbindung mit \"{ssid}\" gescheitert: {Meldung(res)}");
        }
        _logger.LogInformation("WLAN: {Geraet} mit {Ssid} verbunden", device, ssid);
    }

    private Task<ProcessResult> IwctlAsync(params string[] args)
        => _os.RunProgAsync("sudo", ["iwctl", .. args], zeitlimit: Zeitlimit);

    private static void PruefeGeraet(string device)
    {
        // Der Name geht als Argument an sudo.
        if (!LanValidierung.IstSchnittstellenName(device))
            throw new ArgumentException("Unbekanntes WLAN-Geraet.", nameof(device));
    }

    /// <summary>Was iwctl zu einem Fehler ausgibt, ohne Farbfolgen in einer Zeile.</summary>
    private static string Meldung(ProcessResult res)
    {
        var text = string.Join(" ", Steuerfolge.Replace(res.Output + "\n" + res.Error, "")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        return text.Length > 0 ? text : $"iwctl Exit {res.ExitCode}";
    }

    /// <summary>
    /// Liest die Tabelle von "iwctl station DEV get-networks rssi-dbms": Überschrift, Strichlinie,
    /// Spaltennamen, Strichlinie, dann eine Zeile je Netz bis zur Leerzeile.
    /// </summary>
    internal static List<WiFiNetwork> LiesNetze(string ausgabe)
    {
        var netze = new List<WiFiNetwork>();
        var striche = 0;
        foreach (var roh in Steuerfolge.Replace(ausgabe, "").Split('\n'))
        {
            var zeile = roh.TrimEnd('\r', ' ');
            if (striche < 2)
            {
                if (zeile.Length > 0 && zeile.Trim().All(c => c == '-')) striche++;
                continue;
            }
            if (zeile.Length == 0) break;
            // "No networks available" hat kein Signal und wird übergangen.
            if (LiesNetz(zeile) is { } netz) netze.Add(netz);
        }
        return netze;
    }

    /// <summary>
    /// Eine Netzzeile. Der Netzname kann Leerzeichen enthalten und ist in Bytes aufgefüllt, daher
    /// werden Signal (100 * dBm) und Sicherheit von rechts gelesen.
    /// </summary>
    private static WiFiNetwork? LiesNetz(string zeile)
    {
        var luecke = zeile.LastIndexOf(' ');
        if (luecke < 0 || !int.TryParse(zeile[(luecke + 1)..], NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out var signal))
            return null;
        var rest = zeile[..luecke].TrimEnd();
        var sicherheit = rest.EndsWith(WepNichtUnterstuetzt, StringComparison.Ordinal)
            ? WepNichtUnterstuetzt
            : rest[(rest.LastIndexOf(' ') + 1)..];
        var vorn = rest[..^sicherheit.Length];
        if (vorn.Length <= NameBeginn) return null;
        return new WiFiNetwork
        {
            Ssid = vorn[NameBeginn..].TrimEnd(),
            Security = sicherheit,
            Signal = signal / 100,
            Connected = vorn[2] == '>',
        };
    }
}
