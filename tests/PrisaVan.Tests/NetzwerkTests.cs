/*
 * Exercises the LAN and WLAN services. OrdnerUmgebung implements ILanUmgebung over a temporary
 * folder with one fixed interface. It is injected either into the running program through the
 * shared fixture, or straight into LanNetzwerkService together with a clock the test moves by
 * hand. The route test saves a static and a DHCP setting over REST and waits for the program's
 * background service to apply them. The rule tests call the service directly and advance the clock
 * before each TaktAsync. The WLAN tests build WifiService over a DispatchProxy that records every
 * command line and answers with canned iwctl output.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PrisaVan.Interfaces;
using PrisaVan.Services;
using PrisaVan.Services.Netzwerk;

namespace PrisaVan.Tests;

/// <summary>Umgebung des LAN-Dialogs über einem eigenen Ordner statt /etc/systemd/network.</summary>
internal sealed class OrdnerUmgebung : ILanUmgebung, IDisposable
{
    /// <summary>
    /// MAC of the only interface that Schnittstellen reports. EigeneDatei is the file name the
    /// service is expected to derive from it: the MAC with its colons dropped.
    /// </summary>
    public const string Mac = "02:00:00:00:00:09";
    public const string EigeneDatei = "10-dikas-lan-020000000009.network";
    /// <summary>
    /// Each instance creates its own fresh temp subfolder, so tests never share files. Dispose
    /// deletes it recursively.
    /// </summary>
    public string Ordner { get; } = Directory.CreateTempSubdirectory("prisavan-lan-").FullName;
    /// <summary>
    /// These switches let a test make SchreibeAsync or AnwendenAsync report failure.
    /// </summary>
    public bool SchreibenGeht { get; set; } = true;
    public bool AnwendenGeht { get; set; } = true;
    /// <summary>
    /// Holds every interface name passed to AnwendenAsync, in call order. Writes are locked because
    /// the program's background service may call in while a test polls the list.
    /// </summary>
    public List<string> Angewendet { get; } = new();
    public string? NichtVerfuegbarGrund => null;

    /// <summary>
    /// A single interface eth9 with one IPv4 address and a gateway, so requests naming eth9 resolve
    /// to this card.
    /// </summary>
    public IReadOnlyList<LanSchnittstelle> Schnittstellen() =>
        [new("eth9", Mac, true, ["198.51.100.20/24"], "198.51.100.1")];
    /// <summary>
    /// The DNS lookup always returns an empty list, whatever interface is asked for.
    /// </summary>
    public Task<IReadOnlyList<string>> DnsAsync(string s) => Task.FromResult<IReadOnlyList<string>>([]);
    /// <summary>
    /// Reads whatever is in the folder right now, including files a test placed with Lege, so
    /// assertions see exactly what the service left behind.
    /// </summary>
    public IReadOnlyList<LanNetzDatei> Dateien() => Directory.GetFiles(Ordner)
        .Select(p => new LanNetzDatei(Path.GetFileName(p), File.ReadAllText(p))).ToList();
    public string Lies(string name) => File.ReadAllText(Path.Combine(Ordner, name));
    public void Lege(string name, string inhalt) => File.WriteAllText(Path.Combine(Ordner, name), inhalt);

    /// <summary>
    /// Writes only while SchreibenGeht is true and returns that flag. A failed write therefore
    /// leaves any existing file of that name unchanged.
    /// </summary>
    public Task<bool> SchreibeAsync(string name, string inhalt)
    {
        if (SchreibenGeht) Lege(name, inhalt);
        return Task.FromResult(SchreibenGeht);
    }
    /// <summary>
    /// Always reports success. File.Delete does not throw when the file is already missing.
    /// </summary>
    public Task<bool> LoescheAsync(string name)
    {
        File.Delete(Path.Combine(Ordner, name));
        return Task.FromResult(true);
    }
    /// <summary>
    /// Records the call even when AnwendenGeht is false, so a test can tell a failed apply from no
    /// attempt at all.
    /// </summary>
    public Task<bool> AnwendenAsync(string s)
    {
        lock (Angewendet) Angewendet.Add(s);
        return Task.FromResult(AnwendenGeht);
    }
    public void Dispose() => Directory.Delete(Ordner, true);
}

/// <summary>
/// Shares the single ProgrammFixture with the other classes of the Programm collection, which run
/// one at a time.
/// </summary>
[Collection("Programm")]
public class LanRoutenTests(ProgrammFixture programm)
{
    [Fact]
    public async Task Fest_und_Dhcp_ueber_die_Routen_werden_geschrieben_und_im_Takt_angewendet()
    {
        using var umgebung = new OrdnerUmgebung();
        // Derives a host from the shared factory with this umgebung registered as ILanUmgebung, so
        // the REST routes write into the temp folder instead of the system's network directory.
        using var fabrik = programm.Fabrik.WithWebHostBuilder(b =>
            b.ConfigureTestServices(s => s.AddSingleton<ILanUmgebung>(umgebung)));
        var client = fabrik.CreateClient();
        // The test server has no remote address. The fixture's startup filter copies this header
        // into RemoteIpAddress, so the routes see a loopback sender.
        client.DefaultRequestHeaders.Add("X-Test-Absender", "127.0.0.1");

        var fest = await client.PostAsJsonAsync("/rest/netzwerk/lan/fest", new
            { Schnittstelle = "eth9", Adresse = "198.51.100.30", Praefix = 24, Gateway = "198.51.100.1", Dns = new[] { "198.51.100.2" } });
        Assert.Equal(HttpStatusCode.OK, fest.StatusCode);
        // C# strips the raw string's common indentation, and Replace removes carriage returns, so
        // the comparison also holds when this source file has CRLF line endings. The empty last
        // line means the file must end with a newline.
        Assert.Equal($"""
            # Geschrieben vom DiKAS-Netzwerkdialog (Einstellungen -> Netzwerk (LAN)).
            # Sortiert vor 10-uebernommen-*.network und 20-ethernet.network und gilt damit
            # fuer genau diese Netzwerkkarte. Aenderungen bitte ueber den Dialog.
            [Match]
            MACAddress={OrdnerUmgebung.Mac}

            [Network]
            Address=198.51.100.30/24
            Gateway=198.51.100.1
            DNS=198.51.100.2
            LinkLocalAddressing=no
            IPv6AcceptRA=no

            """.Replace("\r", ""), umgebung.Lies(OrdnerUmgebung.EigeneDatei));

        var status = await client.GetFromJsonAsync<LanUebersicht>("/rest/netzwerk/lan/status");
        var karte = Assert.Single(status!.Schnittstellen);
        // Right after saving, the card reports static mode from the dialog's own file with
        // Ausstehend true; the apply step has not run yet.
        Assert.Equal(("fest", OrdnerUmgebung.EigeneDatei, "Dialog", true), (karte.Modus, karte.Datei, karte.Quelle, karte.Ausstehend));

        // Der Hintergrunddienst des Programms wendet die Datei nach der Wartezeit an.
        for (var i = 0; i < 50 && !umgebung.Angewendet.Contains("eth9"); i++) await Task.Delay(100);
        // Fails if the program's background service still has not applied eth9 after the poll
        // above (up to 50 tries of 100 ms, about five seconds).
        Assert.Contains("eth9", umgebung.Angewendet);

        // Prefix 33 exceeds the 32 bits of an IPv4 address. The route answers 400, with the
        // validation message in LanErgebnis.Fehler.
        var falsch = await client.PostAsJsonAsync("/rest/netzwerk/lan/fest", new
            { Schnittstelle = "eth9", Adresse = "198.51.100.30", Praefix = 33, Gateway = "198.51.100.1", Dns = new[] { "198.51.100.2" } });
        Assert.Equal(HttpStatusCode.BadRequest, falsch.StatusCode);
        Assert.Contains("Präfix 33 ist ungültig", (await falsch.Content.ReadFromJsonAsync<LanErgebnis>())!.Fehler);

        // Switching the same card to DHCP overwrites EigeneDatei. The expected fragment uses bare
        // \n, so the service writes LF line endings.
        var dhcp = await client.PostAsJsonAsync("/rest/netzwerk/lan/dhcp", new { Schnittstelle = "eth9" });
        Assert.Equal(HttpStatusCode.OK, dhcp.StatusCode);
        Assert.Contains("[Network]\nDHCP=ipv4\nLinkLocalAddressing=ipv4\nIPv6AcceptRA=no\n\n[DHCPv4]\nRouteMetric=100\n",
            umgebung.Lies(OrdnerUmgebung.EigeneDatei));
        status = await client.GetFromJsonAsync<LanUebersicht>("/rest/netzwerk/lan/status");
        Assert.Equal("DHCP", status!.Schnittstellen[0].Modus);
    }
}

/// <summary>
/// Calls LanNetzwerkService directly, without the web host, so each test moves the clock and
/// triggers every apply pass itself.
/// </summary>
public class LanRegelTests : IDisposable
{
    /// <summary>
    /// A clock that starts at the Unix epoch and moves only when a test adds to Jetzt.
    /// </summary>
    private sealed class Uhr : TimeProvider
    {
        public DateTimeOffset Jetzt = DateTimeOffset.UnixEpoch;
        public override DateTimeOffset GetUtcNow() => Jetzt;
    }

    private readonly OrdnerUmgebung _umgebung = new();
    private readonly Uhr _uhr = new();
    /// <summary>
    /// Builds a new service per call over this test's folder and clock. Tests that call TaktAsync
    /// keep a single instance across their calls.
    /// </summary>
    private LanNetzwerkService Dienst() => new(NullLogger<LanNetzwerkService>.Instance, _umgebung, _uhr, () => false);
    public void Dispose() => _umgebung.Dispose();

    /// <summary>
    /// Template for a minimal network file matching one MAC; string.Format fills {0}.
    /// </summary>
    private const string Dhcp = "[Match]\nMACAddress={0}\n[Network]\nDHCP=yes\n";

    /// <summary>
    /// Each row breaks one rule: an octet over 255, the network address itself, a link-local
    /// address, a gateway outside the subnet, a gateway equal to the address, and an empty gateway.
    /// </summary>
    [Theory]
    [InlineData("198.51.100.300", 24, "198.51.100.1", "keine IPv4-Adresse")]
    [InlineData("198.51.100.0", 24, "198.51.100.1", "das ist die Netzadresse")]
    [InlineData("169.254.3.4", 16, "169.254.0.1", "Link-Local")]
    [InlineData("198.51.100.30", 24, "203.0.113.1", "liegt nicht im Netz 198.51.100.0/24")]
    [InlineData("198.51.100.30", 24, "198.51.100.30", "nicht die eigene Adresse")]
    [InlineData("198.51.100.30", 24, "", "Gateway fehlt")]
    public async Task Falsche_feste_Adresse_wird_mit_dem_Grund_abgewiesen_und_nichts_geschrieben(
        string adresse, int praefix, string gateway, string grund)
    {
        var erg = await Dienst().FestSetzenAsync(new("eth9", adresse, praefix, gateway, ["198.51.100.2"]));

        Assert.Contains(grund, erg.Fehler);
        // The rejection comes before any write, so the folder stays empty.
        Assert.Empty(_umgebung.Dateien());
    }

    [Fact]
    public void Ohne_oder_mit_drei_DNS_Servern_abgewiesen()
    {
        // An entry of only whitespace counts as no server and yields exactly one error. With three
        // entries, the count error comes first in the list.
        Assert.Contains("einen oder zwei DNS-Server", Assert.Single(LanValidierung.Pruefe("198.51.100.30", 24, "198.51.100.1", [" "]).Fehler));
        Assert.Contains("einen oder zwei DNS-Server", LanValidierung.Pruefe("198.51.100.30", 24, "198.51.100.1", ["198.51.100.2", "198.51.100.3", "x"]).Fehler[0]);
    }

    [Fact]
    public async Task Uebernommene_Datei_nur_dieser_Karte_wird_ersetzt()
    {
        // Three files: one taken over for this card's MAC, one for another MAC, and a catch-all
        // matched by name pattern.
        _umgebung.Lege("10-uebernommen-eigene.network", string.Format(Dhcp, OrdnerUmgebung.Mac));
        _umgebung.Lege("10-uebernommen-fremde.network", string.Format(Dhcp, "02:00:00:00:00:77"));
        _umgebung.Lege("20-ethernet.network", "[Match]\nName=eth*\n[Network]\nDHCP=yes\n");

        Assert.Null((await Dienst().DhcpSetzenAsync(new("eth9"))).Fehler);

        // Sorting ordinally makes the check independent of directory order. The dialog file
        // replaced only this card's taken-over file; the other two stay.
        Assert.Equal([OrdnerUmgebung.EigeneDatei, "10-uebernommen-fremde.network", "20-ethernet.network"],
            _umgebung.Dateien().Select(d => d.Dateiname).Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task Vorrangige_fremde_Datei_verhindert_jede_Aenderung()
    {
        // This file name sorts before the dialog's file and matches the card by Name, so the
        // service refuses the change.
        _umgebung.Lege("05-handarbeit.network", "[Match]\nName=eth9\n[Network]\nAddress=198.51.100.9/24\n");

        var erg = await Dienst().DhcpSetzenAsync(new("eth9"));

        Assert.Contains("Die Datei 05-handarbeit.network in /etc/systemd/network gilt vor der Datei des Dialogs", erg.Fehler);
        // Only the hand-written file remains, so nothing was written.
        Assert.Single(_umgebung.Dateien());
    }

    [Fact]
    public async Task Gescheitertes_Schreiben_laesst_die_alte_Datei_stehen_und_wendet_nichts_an()
    {
        _umgebung.Lege("10-uebernommen-eigene.network", string.Format(Dhcp, OrdnerUmgebung.Mac));
        // Writes now fail. The taken-over file must survive, and the later tick must find nothing
        // to apply.
        _umgebung.SchreibenGeht = false;
        var dienst = Dienst();

        var erg = await dienst.DhcpSetzenAsync(new("eth9"));
        // Advances the clock and runs one apply pass; AnwendenAsync must still not be called.
        _uhr.Jetzt += TimeSpan.FromMinutes(1);
        await dienst.TaktAsync();

        Assert.Equal($"Die Einstellung konnte nicht gespeichert werden (Schreiben von {OrdnerUmgebung.EigeneDatei} gescheitert).", erg.Fehler);
        Assert.Equal("10-uebernommen-eigene.network", Assert.Single(_umgebung.Dateien()).Dateiname);
        Assert.Empty(_umgebung.Angewendet);
    }

    [Fact]
    public async Task Anwenden_erst_nach_der_Wartezeit_ein_Fehlschlag_steht_in_der_Uebersicht()
    {
        _umgebung.AnwendenGeht = false;
        var dienst = Dienst();
        await dienst.DhcpSetzenAsync(new("eth9"));

        // One millisecond short of AnwendenNach, the tick must not apply yet.
        _uhr.Jetzt += LanNetzwerkService.AnwendenNach - TimeSpan.FromMilliseconds(1);
        await dienst.TaktAsync();
        Assert.Empty(_umgebung.Angewendet);

        // At exactly AnwendenNach the apply runs. The second tick must not repeat it, since
        // Angewendet holds eth9 only once.
        _uhr.Jetzt += TimeSpan.FromMilliseconds(1);
        await dienst.TaktAsync();
        await dienst.TaktAsync();
        Assert.Equal(["eth9"], _umgebung.Angewendet);
        var ueber = await dienst.UebersichtAsync();
        // A failed apply still clears Ausstehend, and is reported through LetztesErgebnis with Art
        // "fehler".
        Assert.False(ueber.Schnittstellen[0].Ausstehend);
        Assert.Equal("fehler", ueber.LetztesErgebnis!.Art);
        Assert.Contains("gespeichert, konnte aber nicht angewendet werden", ueber.LetztesErgebnis.Text);
    }
}

[Collection("Programm")]
public class WlanTests(ProgrammFixture programm)
{
    /// <summary>Nimmt die Aufrufe an das Betriebssystem auf und antwortet wie iwctl.</summary>
    public class OsAufzeichnung : DispatchProxy
    {
        public List<string> Aufrufe { get; } = new();
        public Func<string, ProcessResult> Antwort { get; set; } = _ => new ProcessResult();

        protected override object? Invoke(MethodInfo? methode, object?[]? args)
        {
            if (methode!.Name == "get_IsLinux") return true;
            // Joins program and arguments with spaces, so tests compare whole command lines.
            // args[0] must be the program and args[1] the argument array.
            var aufruf = string.Join(" ", [(string)args![0]!, .. (string[])args[1]!]);
            Aufrufe.Add(aufruf);
            return Task.FromResult(Antwort(aufruf));
        }
    }

    private static (WifiService, OsAufzeichnung) Dienst()
    {
        var os = DispatchProxy.Create<IOsToolsService, OsAufzeichnung>();
        // SuchDauer is zeroed before any call. The cast recovers the recorder, because
        // DispatchProxy.Create returns it typed as the interface.
        return (new WifiService(os, NullLogger<WifiService>.Instance) { SuchDauer = TimeSpan.Zero }, (OsAufzeichnung)(object)os);
    }

    // So gibt iwctl 2.x/3.x die Tabelle aus (display_table_header/-row, mit Farbfolgen).
    private const string Grau = "\u001b[1;90m", Aus = "\u001b[0m";
    /// <summary>
    /// The table as printed, with ANSI colour codes. The "&gt; " marker flags the connected
    /// network, and signals come in hundredths of dBm: -4800 is expected as -48.
    /// </summary>
    private const string Netze =
        "                               Available networks" + Grau + "                              " + Aus + "\n"
        + Grau + "--------------------------------------------------------------------------------" + Aus + "\n"
        + Grau + "      Network name                      Security            Signal" + Aus + "\n"
        + Grau + "--------------------------------------------------------------------------------" + Aus + "\n"
        + "  " + Grau + "> " + Aus + "  Büro WLAN 5G                     psk                 -4800   \n"
        + "      Gast                              open                -7100   \n"
        + "      Altes Lager                       wep (unsupported)   -8900   \n"
        + "\n";

    [Fact]
    public async Task Diese_Maschine_hat_kein_WLAN_Geraet()
    {
        // Resolves the service from the running program, which finds no wireless device on this
        // machine.
        var wlan = programm.Fabrik.Services.GetRequiredService<IWifiService>();
        Assert.Empty(await wlan.GetDevicesAsync());
    }

    [Fact]
    public async Task Suche_stoesst_iwd_an_und_liest_die_Netztabelle()
    {
        var (dienst, os) = Dienst();
        // Only the get-networks call receives the table; the scan call gets empty output.
        os.Antwort = a => new ProcessResult { Output = a.EndsWith("rssi-dbms") ? Netze : "" };

        var netze = await dienst.ScanWiFiAsync("wlan0");

        // The scan is triggered first, then the table is read, both through sudo.
        Assert.Equal(["sudo iwctl station wlan0 scan", "sudo iwctl station wlan0 get-networks rssi-dbms"], os.Aufrufe);
        Assert.Equal(
            [("Büro WLAN 5G", "psk", -48, true), ("Gast", "open", -71, false), ("Altes Lager", "wep (unsupported)", -89, false)],
            netze.Select(n => (n.Ssid, n.Security, n.Signal, n.Connected)));
        // Cutting the table before its first row and appending the no-networks line must give an
        // empty list.
        Assert.Empty(WifiService.LiesNetze(Netze[..Netze.IndexOf("  " + Grau + ">")] + "No networks available\n\n"));
    }

    /// <summary>
    /// The --passphrase option is added only for a non-empty passphrase. SSID and passphrase keep
    /// their spaces in the joined command line.
    /// </summary>
    [Theory]
    [InlineData("geheim 123", "sudo iwctl --dont-ask --passphrase geheim 123 station wlan0 connect Büro WLAN 5G")]
    [InlineData("", "sudo iwctl --dont-ask station wlan0 connect Büro WLAN 5G")]
    public async Task Verbinden_ruft_iwctl_mit_Passwort_nur_wenn_eines_da_ist(string psk, string aufruf)
    {
        var (dienst, os) = Dienst();

        await dienst.ConnectWiFiAsync("wlan0", "Büro WLAN 5G", psk);

        Assert.Equal(aufruf, Assert.Single(os.Aufrufe));
    }

    [Fact]
    public async Task Gescheiterte_Verbindung_meldet_den_Grund_von_iwctl()
    {
        var (dienst, os) = Dienst();
        // Exit code 1 with coloured output. The message must carry the text with the escape codes
        // removed.
        os.Antwort = _ => new ProcessResult { ExitCode = 1, Output = "\u001b[0;31mOperation failed\u001b[0m\n" };

        var fehler = await Assert.ThrowsAsync<InvalidOperationException>(() => dienst.ConnectWiFiAsync("wlan0", "Gast", "falsch"));
        Assert.Equal("Verbindung mit \"Gast\" gescheitert: Operation failed", fehler.Message);
        // An interface name with a space and a semicolon is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => dienst.ScanWiFiAsync("wlan0 ; reboot"));
    }
}
