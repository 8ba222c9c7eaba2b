/*
 * IppDrucker is a class fixture that starts ippeveprinter on port 631 and waits until the port
 * accepts connections. DruckerTests drives the running program's /rest/printer and
 * /rest/windows-printer routes against real CUPS, using a local TCP listener as the device behind
 * a queue. DruckRegelnTests builds PrinterService, the controllers and the parsers directly inside
 * a temporary root with fake device files. Its tests check port opening, job forwarding, status
 * replies, post-write waits, Avahi URIs and Windows printer validation. Some DruckerTests tests
 * add queues to the shared CUPS and remove them again in finally blocks.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services;

namespace PrisaVan.Tests;

/// <summary>
/// Ein IPP-Drucker auf 127.0.0.1:631 (ippeveprinter, meldet sich auch ueber Avahi). Das cupsd der
/// Box hoert dafuer nur auf seinem Socket (so startet es .ci/run).
/// </summary>
public sealed class IppDrucker : IDisposable
{
    private readonly Process _prozess;
    /// <summary>
    /// Per-fixture spool directory, deleted in Dispose.
    /// </summary>
    private readonly string _spool = Directory.CreateTempSubdirectory("druck-ipp-").FullName;

    public IppDrucker()
    {
        // Serves on port 631 with make "Kasse", model "Bon80" and the name "Bon", which the
        // discovery tests look for.
        _prozess = Process.Start(new ProcessStartInfo("/usr/sbin/ippeveprinter",
            ["-p", "631", "-n", "localhost", "-M", "Kasse", "-m", "Bon80", "-d", _spool, "Bon"])
            { RedirectStandardError = true, RedirectStandardOutput = true })!;
        // Both redirected streams are drained asynchronously so the printer process never blocks
        // on a full pipe.
        _prozess.BeginErrorReadLine();
        _prozess.BeginOutputReadLine();
        // Tries up to 50 times, 100 ms apart (about 5 s). If the port never answers, the
        // constructor still returns and the tests fail later.
        for (var i = 0; i < 50; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", 631); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
    }

    public void Dispose()
    {
        // Waits for the exit before deleting the spool so the process no longer writes into it.
        _prozess.Kill();
        _prozess.WaitForExit();
        Directory.Delete(_spool, true);
    }
}

/// <summary>Die CUPS-Routen gegen das laufende Programm mit echtem cupsd.</summary>
[Collection("Programm")]
public sealed class DruckerTests(ProgrammFixture programm) : IClassFixture<IppDrucker>
{
    private readonly HttpClient _http = programm.Client();

    /// <summary>
    /// list and discover are GET requests, everything else is POSTed with an empty JSON object by
    /// default. HTTP errors fail the test here, while the outcome of the operation is reported in
    /// IsOk.
    /// </summary>
    private async Task<RestResponse<T>> Rufe<T>(string pfad, object? body = null)
    {
        var antwort = pfad is "list" or "discover"
            ? await _http.GetAsync("/rest/printer/" + pfad)
            : await _http.PostAsJsonAsync("/rest/printer/" + pfad, body ?? new { });
        antwort.EnsureSuccessStatusCode();
        return (await antwort.Content.ReadFromJsonAsync<RestResponse<T>>())!;
    }

    private async Task<CupsConfiguredPrinter?> Eintrag(string name) =>
        (await Rufe<List<CupsConfiguredPrinter>>("list")).Data!.SingleOrDefault(d => d.Name == name);

    [Fact]
    public async Task CupsDruckerEinrichtenDruckenUmbenennenEntfernen()
    {
        // Das Geraet hinter der Warteschlange: ein eigener TCP-Empfaenger.
        var geraet = new TcpListener(IPAddress.Loopback, 0);
        geraet.Start();
        var empfangen = new StringBuilder();
        // Accepts one connection per job and reads it to its end. The loop ends only when the
        // listener is stopped, which makes the accept call throw.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var c = await geraet.AcceptTcpClientAsync();
                var text = await new StreamReader(c.GetStream()).ReadToEndAsync();
                lock (empfangen) empfangen.Append(text);
            }
        });
        var uri = $"socket://127.0.0.1:{((IPEndPoint)geraet.LocalEndpoint).Port}";
        try
        {
            Assert.True((await Rufe<object>("add", new { name = "DruckTest", uri })).IsOk);
            Assert.True((await Rufe<object>("setdefault/DruckTest")).IsOk);
            var eintrag = await Eintrag("DruckTest");
            // A freshly added queue set as default is reported as ready.
            Assert.Equal((uri, true, "Bereit"), (eintrag!.Uri, eintrag.IsDefault, eintrag.Status));

            Assert.True((await Rufe<object>("testprint/DruckTest")).IsOk);
            var pdf = Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF-1.4\n%%EOF\n"));
            Assert.True((await Rufe<object>("print", new { name = "DruckTest", pdfBase64 = pdf })).IsOk);
            // Polls for up to 10 s until the PDF bytes have arrived behind the test print.
            for (var i = 0; i < 100 && !Text().Contains("%PDF-1.4"); i++) await Task.Delay(100);
            Assert.Contains("PrisaVan Testdruck", Text());
            Assert.Contains("%PDF-1.4", Text());

            // Einen Namen mit Leerzeichen weist lpadmin ab: der Drucker bleibt unter altem Namen, samt Standard.
            Assert.False((await Rufe<object>("rename", new { oldName = "DruckTest", newName = "Druck Test" })).IsOk);
            // The failed rename must leave the queue, its URI and the default flag untouched.
            eintrag = await Eintrag("DruckTest");
            Assert.Equal((uri, true), (eintrag!.Uri, eintrag.IsDefault));

            // After a valid rename the old name is gone and the default moves to the new one.
            Assert.True((await Rufe<object>("rename", new { oldName = "DruckTest", newName = "DruckTest2" })).IsOk);
            Assert.Null(await Eintrag("DruckTest"));
            Assert.True((await Eintrag("DruckTest2"))!.IsDefault);

            // lpstat -p meldet "printer X disabled since ..." - die Liste zeigt das als Deaktiviert.
            Process.Start("/usr/sbin/cupsdisable", "DruckTest2").WaitForExit();
            // After cupsdisable the list status must read Deaktiviert.
            Assert.Equal("Deaktiviert", (await Eintrag("DruckTest2"))!.Status);
        }
        finally
        {
            // This result is ignored because the name may already be gone after the rename. The
            // second removal must succeed.
            await Rufe<object>("remove/DruckTest");
            Assert.True((await Rufe<object>("remove/DruckTest2")).IsOk);
            geraet.Stop();
        }
        // Checked after finally so the cleanup itself is verified.
        Assert.Null(await Eintrag("DruckTest2"));

        // Reads the shared buffer under the same lock the receiver loop writes with.
        string Text() { lock (empfangen) return empfangen.ToString(); }
    }

    [Fact]
    public async Task UmbenennenLaesstDenStandardBeiEinemNamenDerImStandardSteckt()
    {
        try
        {
            // "bon" is a prefix of "bon2". Renaming "bon" must leave the default on "bon2". The
            // URI is never contacted.
            foreach (var name in new[] { "bon", "bon2" })
                Assert.True((await Rufe<object>("add", new { name, uri = "socket://127.0.0.9:9100" })).IsOk);
            Assert.True((await Rufe<object>("setdefault/bon2")).IsOk);

            Assert.True((await Rufe<object>("rename", new { oldName = "bon", newName = "bon3" })).IsOk);
            Assert.False((await Eintrag("bon3"))!.IsDefault);
            Assert.True((await Eintrag("bon2"))!.IsDefault);
        }
        finally
        {
            // Removes all three names, ignoring results, since some may not exist.
            foreach (var name in new[] { "bon", "bon2", "bon3" })
                await Rufe<object>("remove/" + name);
        }
    }

    [Theory]
    [InlineData("127.0.0.1", "ipp://127.0.0.1:631/ipp/print", "Kasse Bon80")]
    [InlineData("127.0.0.9", "socket://127.0.0.9:9100", "Netzwerkdrucker (RAW)")]
    public async Task DruckerPerIpSuchen(string ip, string uri, string modell)
    {
        var gefunden = (await Rufe<DiscoveredPrinter>("discoverip", new { ip })).Data!;
        Assert.Equal((uri, modell, "manual"), (gefunden.Uri, gefunden.MakeModel, gefunden.Source));
    }

    [Fact]
    public async Task DruckerUeberAvahiFinden()
    {
        var avahi = programm.Fabrik.Services.GetRequiredService<IAvahiService>();
        DiscoveredPrinter? bon = null;
        // Refreshes and polls up to 20 times, 500 ms apart (about 10 s), until the fixture printer
        // announced as "Bon" shows up.
        for (var i = 0; i < 20 && bon == null; i++)
        {
            await avahi.RefreshAsync();
            bon = (await Rufe<List<DiscoveredPrinter>>("discover")).Data!.FirstOrDefault(d => d.MakeModel == "Bon");
            if (bon == null) await Task.Delay(500);
        }
        Assert.Equal("avahi", bon!.Source);
        // The URI must be built from the announced address.
        Assert.StartsWith($"ipp://{bon.Address}:", bon.Uri);
    }

    [Fact]
    public async Task WindowsDruckerEinstellungenUnterLinux()
    {
        var config = programm.Fabrik.Services.GetRequiredService<IConfigService>();
        // A JSON round trip makes a deep copy, so CurrentConfig changes only through TrySave.
        var cfg = System.Text.Json.JsonSerializer.Deserialize<AppConfig>(
            System.Text.Json.JsonSerializer.Serialize(config.CurrentConfig))!;
        cfg.WindowsPrinters = [new() { Kennung = "win-a1", Name = "Bondrucker" }];
        Assert.True(config.TrySave(cfg));

        // Under Linux no installed Windows printers are listed, while the saved settings are still
        // returned.
        Assert.Equal("[]", await _http.GetStringAsync("/rest/windows-printer/list"));
        Assert.Contains("\"Kennung\":\"win-a1\"", await _http.GetStringAsync("/rest/windows-printer/config"));
        // Ohne Windows-Spooler (NichtWindowsDruckSchreiber) gibt es nichts zu speichern.
        var put = await _http.PutAsJsonAsync("/rest/windows-printer/config", cfg.WindowsPrinters);
        // Without a spooler the PUT answers 404.
        Assert.Equal(HttpStatusCode.NotFound, put.StatusCode);
    }
}

public sealed class DruckRegelnTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own temporary root.
    /// </summary>
    private readonly string _wurzel = Directory.CreateTempSubdirectory("druck-bruecke-").FullName;

    public void Dispose() => Directory.Delete(_wurzel, true);

    [Fact]
    public async Task BrueckeOeffnetNurMitGeraetUndLeitetAuftragWeiter()
    {
        // Only lp1 exists under dev/usb of the root. With that file present, port 9101 opens and
        // 9100 stays closed.
        var lp1 = Path.Combine(Directory.CreateDirectory(Path.Combine(_wurzel, "dev", "usb")).FullName, "lp1");
        File.WriteAllText(lp1, "");
        using var config = new ConfigService(NullLogger<ConfigService>.Instance, Path.Combine(_wurzel, "prisavan.json"));
        var signal = new DruckGeraeteSignal();
        using var bruecke = new PrinterService(NullLogger<PrinterService>.Instance, config, _wurzel, signal);
        Assert.True(bruecke.IstOffen(9101));
        Assert.False(bruecke.IstOffen(9100));

        // The job bytes end up in the device file unchanged, and the client gets "OK" back.
        Assert.Equal("OK", await SendeAsync(9101, "Bon 1\n"));
        Assert.Equal("Bon 1\n", File.ReadAllText(lp1));

        // Druck-Server aus: zu; wieder an: auf; Geraet weg und gemeldet: zu.
        Schalte(config, false);
        // A config change closes and reopens the port asynchronously, hence the polling.
        await Warte(() => !bruecke.IstOffen(9101));
        Schalte(config, true);
        await Warte(() => bruecke.IstOffen(9101));
        File.Delete(lp1);
        // After the device file is gone, reporting through the signal closes the port with no
        // wait, as the assertion that follows it shows.
        signal.Melden();
        Assert.False(bruecke.IstOffen(9101));
    }

    [Fact]
    public async Task AvahiDruckerBekommenDieUriIhresDiensttyps()
    {
        static AvahiServiceInfo Dienst(string typ, string adresse, int port, params string[] txt) =>
            new() { Name = typ, Type = typ, Address = adresse, Port = port, Txt = [.. txt] };
        // The Avahi double returns three services with different types. The OS double claims Linux
        // and an active unit, and answers every other call with an empty process result.
        var avahi = Attrappe.Neu<IAvahiService>((_, _) => new List<AvahiServiceInfo>
        {
            Dienst("_ipp._tcp", "10.0.0.1", 631), Dienst("_printer._tcp", "10.0.0.2", 515, "rp=lager"),
            Dienst("_pdl-datastream._tcp", "10.0.0.3", 9100),
        });
        var os = Attrappe.Neu<IOsToolsService>((m, _) => m.Name switch
        {
            "get_IsLinux" => true,
            "GetUnitStatusAsync" => Task.FromResult<SystemDUnit?>(new() { Active = true }),
            _ => Task.FromResult(new ProcessResult()),
        });
        // The last two dependencies are null, since Discover does not reach them here.
        var antwort = (await new PrisaVan.Controllers.PrinterController(NullLogger<PrisaVan.Controllers.PrinterController>.Instance,
            os, avahi, null!, null!).Discover()).Result as Microsoft.AspNetCore.Mvc.OkObjectResult;
        // The URI follows the service type: IPP gets /ipp/print, LPD gets the rp queue as its
        // path, and pdl-datastream becomes a raw socket URI.
        Assert.Equal(["ipp://10.0.0.1:631/ipp/print", "lpd://10.0.0.2:515/lager", "socket://10.0.0.3:9100"],
            ((RestResponse<List<DiscoveredPrinter>>)antwort!.Value!).Data!.Select(d => d.Uri));
    }

    [Fact]
    public void StatusabfrageBekommtDieAntwortAuchNachEinerUnbeantworteten()
    {
        using var drucker = new Pty();
        // The bridge finds the pty end under dev/usb/lp1 through a symlink.
        File.CreateSymbolicLink(Path.Combine(Directory.CreateDirectory(Path.Combine(_wurzel, "dev", "usb")).FullName, "lp1"), drucker.Anlage);
        using var config = new ConfigService(NullLogger<ConfigService>.Instance, Path.Combine(_wurzel, "prisavan.json"));
        using var bruecke = new PrinterService(NullLogger<PrinterService>.Instance, config, _wurzel, new DruckGeraeteSignal());
        // The 5 s receive timeout makes a missing reply fail the test instead of hanging it.
        using var kasse = new TcpClient("127.0.0.1", 9101) { ReceiveTimeout = 5000 };
        var strom = kasse.GetStream();
        var antwort = new byte[1];

        // Die erste Abfrage beantwortet der Drucker nicht: die Kasse bekommt den Vorgabestatus.
        strom.Write([0x10, 0x04, 1]);
        // The request reaches the device unchanged, as the next line checks. With no device reply,
        // the client still receives the default byte 0x16.
        strom.ReadExactly(antwort);
        Assert.Equal([0x10, 0x04, 1], drucker.Lies(3));
        Assert.Equal(0x16, antwort[0]);

        // The second request must get the device's actual reply 0x12, not be swallowed by the
        // earlier unanswered one.
        strom.Write([0x10, 0x04, 1]);
        drucker.Lies(3);
        drucker.Gegenstelle.Write([0x12]);
        strom.ReadExactly(antwort);
        Assert.Equal(0x12, antwort[0]);
    }

    [Theory]
    [InlineData(0, 0, 0)]
    [InlineData(1, 0, 150)]
    [InlineData(1024, 0, 150)]
    [InlineData(1025, 0, 200)]
    [InlineData(int.MaxValue, 0, 5000)]
    // 960 Bytes bei 9600 Bit/s: 1000 ms Leitung, 300 ms davon im Schreiben vergangen.
    [InlineData(960, 9600, 700 + 150)]
    public async Task NachlaufFolgtLeitungUndAuftragsgroesse(int bytes, int baud, int erwartet)
    {
        // -1 marks a wait that never happened. The 0-byte case expects an explicit wait of 0.
        var gewartet = -1;
        // The writer does nothing and the wait only records its milliseconds. Small jobs up to
        // 1024 bytes wait 150 ms, 1025 bytes wait 200 ms, and the largest is capped at 5000 ms.
        // With a baud rate, each byte counts as 10 bits, so 960 × 10 / 9600 = 1000 ms, minus 300
        // already elapsed, plus 150, gives 850.
        await PrinterService.SchreibenMitNachlaufAsync("gerät", bytes, baud, () => Task.CompletedTask,
            ms => { gewartet = ms; return Task.CompletedTask; }, bereitsVergangenMs: 300);
        Assert.Equal(erwartet, gewartet);
    }

    [Fact]
    public void AvahiAusgabeWirdJeDienstGelesen()
    {
        // Lines starting with "+" are ignored. IPv6 and loopback entries are dropped, which leaves
        // two services. The octal-free decimal escapes in the name decode to "Büro Drucker", and
        // quoted TXT entries keep the semicolon inside them.
        var dienste = AvahiService.Auswerten("""
            +;eth0;IPv6;B\195\188ro\032Drucker;_ipp._tcp;local
            =;eth0;IPv6;B\195\188ro\032Drucker;_ipp._tcp;local;box.local;fe80::1%eth0;631;"rp=ipp/print"
            =;eth0;IPv4;B\195\188ro\032Drucker;_ipp._tcp;local;box.local;10.1.2.3;631;"rp=ipp/print" "ty=A;B"
            =;lo;IPv4;B\195\188ro\032Drucker;_ipp._tcp;local;box.local;127.0.0.1;631;
            =;eth0;IPv4;Kasse;_zenrono._tcp;local;kasse.local;10.1.2.4;3000;"tse=ok"
            """);
        Assert.Equal(2, dienste.Count);
        var drucker = dienste[0];
        Assert.Equal(("Büro Drucker", "10.1.2.3", 631), (drucker.Name, drucker.Address, drucker.Port));
        Assert.Equal(["rp=ipp/print", "ty=A;B"], drucker.Txt);
        // A service without a tse entry is reported as "none".
        Assert.Equal(("none", "ok"), (drucker.TseLevel, dienste[1].TseLevel));
    }

    [Theory]
    [InlineData("win-a1", " Bondrucker ", 200)]
    [InlineData("Win-A1", "Bondrucker", 400)]
    public void WindowsDruckerListeWirdGeprueftUndGespeichert(string kennung, string name, int status)
    {
        var datei = Path.Combine(_wurzel, "prisavan.json");
        using var config = new ConfigService(NullLogger<ConfigService>.Instance, datei);
        var controller = new Controllers.WindowsPrinterController(config, new Spooler(),
            NullLogger<Controllers.WindowsPrinterController>.Instance);
        var antwort = (Microsoft.AspNetCore.Mvc.ObjectResult)controller.SchreibeKonfiguration(
            [new() { Kennung = kennung, Name = name }]);
        Assert.Equal(status, antwort.StatusCode);
        Assert.Equal(status == 200, File.ReadAllText(datei).Contains("\"Name\": \"Bondrucker\""));
    }

    /// <summary>
    /// Reports the spooler as available with no printers. Any print call throws, so the test proves
    /// nothing is printed.
    /// </summary>
    private sealed class Spooler : PrisaVan.Services.WindowsDrucker.IWindowsDruckSchreiber
    {
        public bool Verfuegbar => true;
        public IReadOnlyList<string> InstallierteDrucker() => [];
        public PrisaVan.Services.WindowsDrucker.WindowsDruckErgebnis Schreibe(string d, byte[] b, string n) => throw new NotSupportedException();
    }

    private static async Task<string> SendeAsync(int port, string auftrag)
    {
        using var client = new TcpClient("127.0.0.1", port);
        var strom = client.GetStream();
        await strom.WriteAsync(Encoding.ASCII.GetBytes(auftrag));
        // Half-closes the sending side so the bridge sees the job end, then reads the reply until
        // the bridge closes.
        client.Client.Shutdown(SocketShutdown.Send);
        return await new StreamReader(strom).ReadToEndAsync();
    }

    private static void Schalte(ConfigService config, bool an)
    {
        // Deep copy through JSON, toggles only PrintServer, and requires the save to succeed.
        var neu = System.Text.Json.JsonSerializer.Deserialize<AppConfig>(
            System.Text.Json.JsonSerializer.Serialize(config.CurrentConfig))!;
        neu.PrintServer = an;
        Assert.True(config.TrySave(neu));
    }

    private static async Task Warte(Func<bool> bedingung)
    {
        // Polls up to 50 times, 100 ms apart (about 5 s), then asserts once more.
        for (var i = 0; i < 50 && !bedingung(); i++) await Task.Delay(100);
        Assert.True(bedingung());
    }
}
