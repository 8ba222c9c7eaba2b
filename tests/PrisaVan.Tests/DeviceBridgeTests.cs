/*
 * Integration tests run against the program of the shared "Programm" collection fixture, driving
 * the device bridge through its HTTP configuration and pairing routes, its websocket tunnel and
 * the recorded ufw commands. BrueckenRegelnTests checks message parsing, alias resolution, secret
 * choice and derivation, and the secret comparison directly, without a server. The integration
 * tests share the fixture's configuration, so each one first posts the bridge settings it relies
 * on. Einstellen and Kopplung wrap the HTTP routes, while Verbinden and Wechsel open the websocket
 * and exchange single frames.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services.DeviceBridge;
using Zenrono.Api.Contracts.V1.HardwareAgent;

namespace PrisaVan.Tests;

/// <summary>Die Geraete-Bruecke im Programm: Routen, Tunnel (socat-pty-Paar als Geraet), Kopplung.</summary>
[Collection("Programm")]
public class DeviceBridgeTests(ProgrammFixture programm)
{
    private const string Geheimnis = "TestGeheimnis-0123456789";

    /// <summary>
    /// Resolves services from the fixture's application container, so a test sees the same
    /// singletons the running program uses.
    /// </summary>
    private T Dienst<T>() where T : notnull => programm.Fabrik.Services.GetRequiredService<T>();

    /// <summary>
    /// Polls every 100 ms for up to about 20 s, then asserts once more, so a timeout fails the test
    /// instead of hanging.
    /// </summary>
    private static async Task Bis(Func<bool> erfuellt)
    {
        for (var uhr = Stopwatch.StartNew(); !erfuellt() && uhr.Elapsed.TotalSeconds < 20;) await Task.Delay(100);
        Assert.True(erfuellt());
    }

    /// <summary>
    /// Sends exactly one AllowFrom entry, which is "" by default, and one alias-to-device mapping.
    /// Only the status code is returned.
    /// </summary>
    private async Task<HttpStatusCode> Einstellen(bool an, string? geheimnis, string alias = "schank1", string geraet = "ttyUSB0", string erlaubt = "") =>
        (await programm.Client().PostAsJsonAsync("/devicebridge-api/config", new
        {
            Enabled = an, Secret = geheimnis, AllowFrom = new[] { erlaubt }, Devices = new[] { new { Alias = alias, Device = geraet } },
        })).StatusCode;

    /// <summary>
    /// Posts an empty JSON object when no body is given, and reads the reply as the pairing state.
    /// </summary>
    private async Task<BridgePairingState> Kopplung(string route, object? anfrage = null) =>
        (await (await programm.Client().PostAsJsonAsync($"/devicebridge-api/kopplung/{route}", anfrage ?? new { }))
            .Content.ReadFromJsonAsync<BridgePairingState>())!;

    [Fact]
    public async Task Routen_verlangen_ein_Geheimnis_und_die_Firewall_folgt_der_Einstellung()
    {
        var client = programm.Client();
        // The generated secret must be 24 characters from the base64url alphabet, wrapped in a
        // one-field JSON object.
        var erzeugt = await (await client.PostAsync("/devicebridge-api/secret/generate", null)).Content.ReadAsStringAsync();
        Assert.Matches("^{\"Geheimnis\":\"[A-Za-z0-9_-]{24}\"}$", erzeugt);
        Assert.Equal(HttpStatusCode.BadRequest, await Einstellen(true, null));
        Assert.Equal(HttpStatusCode.BadRequest, await Einstellen(false, null, alias: "COM1"));

        // Erst nach dem Abo des UfwService (gut 4 s nach dem Start) zaehlt eine Aenderung.
        await Bis(() => !((PrisaVan.Services.UfwService)Dienst<IUfwService>()).NeedsUpdate(Dienst<IConfigService>().CurrentConfig));
        // The recorder's list is cleared under its own lock, so only the commands caused by the
        // next change are checked.
        var mitschrift = Dienst<UfwMitschrift>();
        lock (mitschrift.Befehle) mitschrift.Befehle.Clear();
        Assert.Equal(HttpStatusCode.OK, await Einstellen(true, Geheimnis, erlaubt: " 127.0.0.2 "));

        // Status reveals only whether a secret is set, not the secret itself. The ports route
        // returns a JSON array.
        Assert.Contains("\"GeheimnisGesetzt\":true", await client.GetStringAsync("/devicebridge-api/status"));
        Assert.StartsWith("[", await client.GetStringAsync("/devicebridge-api/ports"));
        Assert.Contains("\"Regeln\":[", await client.GetStringAsync("/devicebridge-api/ufw"));
        // Die Aenderung baut die Firewall neu: 3000 fuer den erlaubten Server.
        await Bis(() => mitschrift.Kopie().Contains("allow from 127.0.0.2 to any port 3000 proto tcp"));
    }

    [Fact]
    public async Task Tunnel_oeffnet_freigegebenes_Geraet_schreibt_liest_pingt_und_schliesst()
    {
        // socat links two pseudo terminals: pty[0] becomes the bridged device, and pty[1] acts as
        // the hardware end. With -d -d it logs each path to stderr.
        using var socat = Process.Start(new ProcessStartInfo("socat", "-d -d pty,raw,echo=0 pty,raw,echo=0") { RedirectStandardError = true })!;
        try
        {
            var pty = new List<string>();
            // Reads stderr until two "PTY is" lines have appeared. If socat ends early, the null
            // line turns into EndOfStreamException.
            while (pty.Count < 2)
                if (Regex.Match(await socat.StandardError.ReadLineAsync() ?? throw new EndOfStreamException(), @"PTY is (\S+)") is { Success: true } m)
                    pty.Add(m.Groups[1].Value);
            Assert.Equal(HttpStatusCode.OK, await Einstellen(true, Geheimnis, geraet: pty[0]));

            // With the wrong secret the websocket handshake is refused, which the test client
            // raises as InvalidOperationException.
            await Assert.ThrowsAnyAsync<InvalidOperationException>(() => Verbinden("falsch"));
            using var ws = await Verbinden(Geheimnis);
            // schank2 is not configured, so opening it gives denied. The opened frame then echoes
            // the alias and the real port path.
            Assert.Contains("\"code\":\"denied\"", await Wechsel(ws, """{"op":"open","v":1,"dev":"schank2"}"""));
            Assert.Equal($$"""{"op":"opened","dev":"schank1","port":"{{pty[0]}}"}""", await Wechsel(ws, """{"op":"open","v":1,"dev":"schank1","baud":19200}"""));
            // A second connection cannot open an alias that the first connection holds. It is
            // disposed straight after the check.
            using (var zweite = await Verbinden(Geheimnis))
                Assert.Contains("\"code\":\"busy\"", await Wechsel(zweite, """{"op":"open","v":1,"dev":"schank1"}"""));

            // A buffer size of 1 keeps the stream from holding bytes back.
            using var geraet = new FileStream(pty[1], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            // The base64 payload must arrive at the far pty as the five bytes asserted below. The
            // 10 s wait stops a lost write from hanging the test.
            await Senden(ws, """{"op":"write","data":"SEFMTE8="}""");
            var empfangen = new byte[5];
            await geraet.ReadExactlyAsync(empfangen).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("HALLO", Encoding.ASCII.GetString(empfangen));
            await geraet.WriteAsync("ANTWORT"u8.ToArray());
            // Je Stueck ein data-Rahmen.
            var daten = new List<byte>();
            // The device's 7 bytes may arrive over several data frames, so frames are decoded and
            // collected until all 7 have arrived.
            while (daten.Count < 7)
                daten.AddRange(JsonDocument.Parse(await Wechsel(ws)).RootElement.GetProperty("data").GetBytesFromBase64());
            Assert.Equal("ANTWORT", Encoding.ASCII.GetString([.. daten]));
            // A ping is answered with a pong. A client close is answered with a closed frame that
            // carries its reason.
            Assert.Equal("""{"op":"pong"}""", await Wechsel(ws, """{"op":"ping"}"""));
            Assert.Equal("""{"op":"closed","reason":"close vom Server"}""", await Wechsel(ws, """{"op":"close"}"""));
        }
        finally { socat.Kill(); }
    }

    [Fact]
    public async Task Kopplung_beim_Kassenserver_speichert_das_Ergebnis_und_oeffnet_die_Firewall()
    {
        // The bridge must be on with a known secret, because the pairing hands that secret to the
        // server.
        Assert.Equal(HttpStatusCode.OK, await Einstellen(true, Geheimnis));

        // Starts the Gegenstellen server on the local HTTPS port. Its in-memory pairing store,
        // fetched below, lets the test act as the person at the server.
        await using var server = Gegenstellen.Programm.Bauen(["--urls", "https://127.0.0.1:443"]);
        await server.StartAsync();
        var kopplungen = server.Services.GetRequiredService<Gegenstellen.Kassenserver.Kopplungen>().Alle;
        var mitschrift = Dienst<UfwMitschrift>();
        // Only firewall commands issued by this pairing are checked.
        lock (mitschrift.Befehle) mitschrift.Befehle.Clear();

        // Starting a pairing already adds the firewall rule for the trimmed server address, before
        // any confirmation.
        var stand = await Kopplung("start", new { ServerAddress = " 127.0.0.1 " });
        Assert.Equal("pending", stand.Status);
        Assert.Contains("allow from 127.0.0.1 to any port 3000 proto tcp", mitschrift.Kopie());
        // Confirms directly in the store instead of through the confirm route.
        kopplungen[stand.PairingId].Status = "confirmed";
        // Following up on a confirmed pairing completes it. That must store this side's secret on
        // the server and append the server address as the last AllowFrom entry.
        Assert.Equal("gekoppelt", (await Kopplung("nachfassen")).Status);
        Assert.Equal(Geheimnis, kopplungen[stand.PairingId].Geheimnis);
        var bruecke = Dienst<IConfigService>().CurrentConfig.DeviceBridge;
        Assert.Equal(("gekoppelt", "127.0.0.1"), (bruecke.Pairing!.Status, bruecke.AllowFrom[^1]));
    }

    [Fact]
    public async Task Kopplung_erreicht_einen_fremden_Server_nur_mit_einem_Zertifikat_der_bestaetigten_Standort_CA()
    {
        Assert.Equal(HttpStatusCode.OK, await Einstellen(true, Geheimnis));
        // The first non-loopback IPv4 address of the machine, so the target is a foreign server
        // rather than 127.0.0.1.
        var ip = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
            .First(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
        var ca = TestKasse.Ca("Filiale Ost");
        // A TestKasse serving a certificate issued by the "Filiale Ost" CA on that address.
        using var kasse = new TestKasse(TestKasse.Server(ca, ip), an: ip);
        var config = Dienst<IConfigService>();
        try
        {
            // Ohne bestaetigte Standort-CA bricht schon der TLS-Aufbau ab; die Anfrage erreicht den Server nie.
            Assert.DoesNotContain("404", (await Kopplung("start", new { ServerAddress = kasse.Adresse })).Fehler);
            // Pins the host together with the CA PEM. After that, TLS succeeds and the server's
            // 404 comes through as the error. The pin is removed in finally so later tests in the
            // collection do not inherit it.
            config.Update(c => c.ZielserverPin = new() { Host = kasse.Adresse, CaPem = ca.ExportCertificatePem() });
            Assert.Equal("Server antwortete mit 404.", (await Kopplung("start", new { ServerAddress = kasse.Adresse })).Fehler);
        }
        finally { config.Update(c => c.ZielserverPin = null); }
    }

    private async Task<WebSocket> Verbinden(string geheimnis)
    {
        // The websocket goes through the fixture's in-memory test server, carrying the secret in
        // the bridge's header.
        var client = programm.Fabrik.Server.CreateWebSocketClient();
        client.ConfigureRequest = r => r.Headers[BridgeEndpoint.SecretHeader] = geheimnis;
        return await client.ConnectAsync(new Uri("ws://localhost/devicebridge"), default);
    }

    private static Task Senden(WebSocket ws, string text) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default);

    /// <summary>
    /// Optionally sends a frame, then reads one receive of up to 4096 bytes within 10 s. A longer
    /// message would be cut at that size.
    /// </summary>
    private static async Task<string> Wechsel(WebSocket ws, string? text = null)
    {
        if (text != null) await Senden(ws, text);
        var puffer = new byte[4096];
        var r = await ws.ReceiveAsync(puffer, default).WaitAsync(TimeSpan.FromSeconds(10));
        return Encoding.UTF8.GetString(puffer, 0, r.Count);
    }
}

public class BrueckenRegelnTests
{
    [Theory]
    [InlineData("""{"op":"open","v":1,"dev":"s1"}""", "")]
    [InlineData("""{"op":"open","dev":"s1"}""", "missing:v")]
    [InlineData("""{"op":"open","v":2,"dev":"s1"}""", "badversion")]
    [InlineData("""{"op":"PING"}""", "unknownop")]
    [InlineData("""{"op":"write"}""", "missing:data")]
    [InlineData("""{"op":"write","data":"%%"}""", "badmsg")]
    public void Rahmen_werden_gelesen_oder_mit_Grund_abgewiesen(string json, string code)
    {
        // TryParse must succeed exactly when no error code is expected, and the code names the
        // missing field or the rejection. A bare open gets the defaults 9600, 8, N, 1.
        Assert.Equal(code == "", BridgeMessage.TryParse(json, out var msg, out var fehler));
        Assert.Equal(code, fehler);
        if (code == "") Assert.Equal((BridgeOp.Open, 9600, 8, "N", 1), (msg.Op, msg.Baud, msg.Bits, msg.Parity, msg.Stop));
    }

    [Theory]
    [InlineData("schank1", true, "/dev/ttyUSB0")]
    [InlineData("Schank1", true, "")]  // gross/klein zaehlt
    [InlineData("schank2", true, "")]  // Schankanlage belegt es
    [InlineData("COM1", true, "")]
    [InlineData("schank1", false, "")]  // Bruecke aus
    public void Nur_freigegebene_Namen_fuehren_auf_ein_Geraet(string alias, bool an, string port)
    {
        // The Schankanlage uses ttyUSB1, and the alias schank2 points at /dev/ttyUSB1. That case
        // is denied, which shows the bare and the /dev/ name are treated as the same device. A
        // failed lookup gives an empty port and "denied".
        var config = new AppConfig { Schankanlagen = [new SchankConfig { ComDevice = "ttyUSB1" }] };
        config.DeviceBridge.Enabled = an;
        foreach (var (a, g) in new[] { ("schank1", "ttyUSB0"), ("schank2", "/dev/ttyUSB1"), ("COM1", "ttyUSB0") })
            config.DeviceBridge.Devices.Add(new() { Alias = a, Device = g });
        Assert.Equal(port != "", DeviceRegistry.Resolve(config, alias, out var p, out var fehler));
        Assert.Equal((port, port == "" ? "denied" : ""), (p, fehler));
    }

    [Theory]
    [InlineData(" eigenes ", "master", "mitte", "eigenes")]
    [InlineData(null, " master ", "mitte", "abgeleitet")]
    [InlineData(" ", "master", " ", null)]
    public void Geheimnis_von_Hand_vor_Ableitung_aus_Master_und_Datenbank(string? eigenes, string? master, string? db, string? erwartet)
    {
        var config = new AppConfig { DeviceBridge = new() { Secret = eigenes }, HardwareAgentMasterSecret = master, DatabaseName = db };
        // The service is built with null for its first dependency, since Geheimnis needs only the
        // config.
        var geheimnis = new DeviceBridgeService(null!, NullLogger<DeviceBridgeService>.Instance).Geheimnis(config);
        // A set secret wins after trimming. Otherwise the secret is derived from the trimmed
        // master and database name, so " master " and "mitte" derive like "master" and "mitte".
        // With a blank secret and a blank database name the result is null.
        Assert.Equal(erwartet == "abgeleitet" ? HardwareAgentSecret.Derive("master", "mitte") : erwartet, geheimnis);
    }

    [Fact]
    public void Ableitung_ist_HMAC_SHA256_als_Base64url()
    {
        // RFC 4231, Testfall 2.
        Assert.Equal("W9uPNd7rdR0jIGSeDKI4u8zLBacaNyaOgqlCrTDxVHL", HardwareAgentSecret.Derive("Jefe", "what do ya want for nothing?"));
    }

    [Theory]
    [InlineData("abc", "abc", true)]
    [InlineData("", "", false)]
    [InlineData("abc", "", false)]
    public void Geheimnisvergleich_laesst_nie_ein_leeres_Geheimnis_zu(string erwartet, string geliefert, bool stimmt) =>
        Assert.Equal(stimmt, BridgeEndpoint.GeheimnisStimmt(erwartet, geliefert));
}
