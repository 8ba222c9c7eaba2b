/*
 * Tests the hardware agent against a stub cloud hub. HubCloud starts the counterpart app with
 * three device tokens and a secret file for the messenger bridge, and offers helpers to read the
 * hub's state and log and to send a command and await its result. Agent connects a hub connection
 * to a command queue. The queue's inner handler first filters repeated print jobs and then calls
 * the real dispatcher, optionally wrapped by the messenger handler. The tests cover connecting,
 * reconnecting and lockout through the hosted service, commands and cancellation against an
 * in-test TCP printer, dispatcher failures, pairing URL checks, rejection of pairing and inbound
 * messages by the program, the messenger round trip, and the Windows printer loop with its
 * duplicate rules.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services;
using PrisaVan.Services.HardwareAgent;
using PrisaVan.Services.WindowsDrucker;
using Zenrono.Api.Contracts.V1.HardwareAgent;
using Zenrono.HardwareAgent.Core;

namespace PrisaVan.Tests;

/// <summary>Hub-Platzhalter der Cloud (127.0.0.1:3070) und WhatsApp-Bruecke (3050) aus stubs/Gegenstellen.</summary>
public sealed class HubCloud : IAsyncLifetime
{
    /// <summary>
    /// Fixed local address of the stub hub. Connections built in these tests are pointed here,
    /// whatever cloud URL is configured.
    /// </summary>
    public const string Adresse = "http://127.0.0.1:3070";
    /// <summary>
    /// Three device tokens, passed to the stub as its accepted token list. Different tests connect
    /// with different entries.
    /// </summary>
    public static readonly string[] T = [.. Enumerable.Range(1, 3).Select(i => $"k{i}.Geraetetoken-00000000{i}")];
    /// <summary>
    /// One secret file is shared: the stub bridge reads its secret from it, and program-side
    /// configs point at the same file, so both sides hold the same value.
    /// </summary>
    public string Geheimnisdatei { get; } = Path.Combine(Directory.CreateTempSubdirectory("agent-cloud-").FullName, "agent.env");
    public HttpClient Http { get; } = new() { BaseAddress = new(Adresse + "/stand-in/agent/") };
    private WebApplication? _app;

    /// <summary>
    /// Writes the secret before starting the stub, which receives the file path and the token list
    /// on its command line.
    /// </summary>
    public Task InitializeAsync()
    {
        File.WriteAllText(Geheimnisdatei, "AGENT_SECRET=wa-geheim\n");
        _app = Gegenstellen.Programm.Bauen(["--urls", Adresse + ";http://127.0.0.1:3050", "--AgentCloud:Tokens=" + string.Join(',', T),
            "--WhatsAppBruecke:GeheimnisDatei=" + Geheimnisdatei, "--Logging:LogLevel:Default=Warning"]);
        return _app.StartAsync();
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();

    /// <summary>
    /// Fetches the stub's whole state document and returns one named part, such as the connection
    /// list or the log.
    /// </summary>
    public async Task<JsonElement> Stand(string teil) => (await Http.GetFromJsonAsync<JsonElement>("")).GetProperty(teil);

    /// <summary>
    /// Filters the stub's log by kind and returns each entry's content as raw JSON text.
    /// </summary>
    public async Task<string[]> Protokoll(string art) => [.. (await Stand("protokoll")).EnumerateArray()
        .Where(p => p.GetProperty("art").GetString() == art).Select(p => p.GetProperty("inhalt").ToString())];

    /// <summary>
    /// Posts a command with an optional correlation id and a 20 s wait to the stub, and returns the
    /// result element from its answer.
    /// </summary>
    public async Task<JsonElement> Befehl(string typ, object nutzlast, string? id = null) =>
        (await (await Http.PostAsJsonAsync("befehle", new { type = typ, correlationId = id, wartenSekunden = 20, payload = JsonSerializer.SerializeToElement(nutzlast) }))
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("ergebnis");
}

[Collection("Programm")]
public class HardwareAgentTests(ProgrammFixture programm, HubCloud cloud) : IClassFixture<HubCloud>
{
    /// <summary>
    /// Per-test folder for config and duplicate files, so filter state never carries over between
    /// tests.
    /// </summary>
    private readonly string _ordner = Directory.CreateTempSubdirectory("agent-").FullName;
    /// <summary>
    /// A bare service provider with logging and the agent core only. It supplies the dispatcher and
    /// listener manager without the full program.
    /// </summary>
    private readonly ServiceProvider _kern = new ServiceCollection().AddLogging().AddHardwareAgent().BuildServiceProvider();
    private static readonly NullLogger L = NullLogger.Instance;

    /// <summary>
    /// Polls up to 200 times at 50 ms, about 10 s, then asserts once more.
    /// </summary>
    private static Task Bis(Func<bool> bedingung) => Bis(() => Task.FromResult(bedingung()));

    private static async Task Bis(Func<Task<bool>> bedingung)
    {
        for (var i = 0; i < 200 && !await bedingung(); i++) await Task.Delay(50);
        Assert.True(await bedingung());
    }

    private ConfigService Konfig(Action<AppConfig> aendern)
    {
        // A private config file in the test folder, so changes never touch the shared program's
        // config.
        var config = new ConfigService(NullLogger<ConfigService>.Instance, Path.Combine(_ordner, "prisavan.json"));
        config.Update(aendern);
        return config;
    }

    /// <summary>Der Agent, verdrahtet wie in HardwareAgentHostedService (mit Abbruch-Weg), am Hub-Platzhalter.</summary>
    private async Task<(AgentHubVerbindung, AgentBefehlsReihe)> Agent(string token, AgentWhatsApp? whatsapp = null)
    {
        // The duplicate filter wraps the dispatcher and persists to a file in the test folder. A
        // repeated print job ID is therefore answered without printing again.
        var innen = new AgentDruckDubletten(L, datei: Path.Combine(_ordner, "d.json")).Umhuelle(_kern.GetRequiredService<HardwareAgentCommandDispatcher>().DispatchAsync);
        // When a messenger handler is given, it wraps the inner chain, and the queue runs
        // whichever handler is outermost.
        var reihe = new AgentBefehlsReihe(whatsapp?.Umhuelle(innen) ?? innen, L);
        // The connection runs commands through the queue and cancels through the queue's
        // Abbrechen. stabilFrist is kept short for the test.
        var hub = new AgentHubVerbindung(new AgentKopplung(HubCloud.Adresse, null, token), reihe.AusfuehrenAsync, _kern.GetRequiredService<LocalZvtDeviceListenerManager>(),
            () => Task.CompletedTask, L, stabilFrist: TimeSpan.FromMilliseconds(200), abbrechen: reihe.Abbrechen);
        // Returns once connected, which the next line asserts.
        await hub.HalteVerbundenAsync(default);
        Assert.True(hub.IsConnected);
        return (hub, reihe);
    }

    [Fact]
    public async Task Cloud_Verbindung_steht_beim_Start_kommt_wieder_und_endet_bei_Sperre()
    {
        // An allowed cloud URL is stored. The factory below swaps it for the stub address, while
        // the agent keeps reporting the configured URL.
        using var config = Konfig(c => { c.AgentCloudUrl = "https://kasse1.next.zenrono.de"; c.AgentDeviceToken = HubCloud.T[0]; });
        // Die gepruefte Cloud-Adresse zeigt auf den Platzhalter; alles andere wie AddHardwareAgent es verdrahtet.
        await using var sp = new ServiceCollection().AddLogging().AddSingleton<IConfigService>(config)
            .AddSingleton<HardwareAgentHostedService.VerbindungsFabrik>(s => (k, aus, sperre, ab) => new AgentHubVerbindung(k with { CloudBaseUrl = HubCloud.Adresse },
                aus, s.GetRequiredService<LocalZvtDeviceListenerManager>(), sperre, L, beiAbweisung: ab, stabilFrist: TimeSpan.FromMilliseconds(200)))
            .AddHardwareAgent().BuildServiceProvider();
        var (agent, dienst) = (sp.GetRequiredService<IHardwareAgentSteuerung>(), sp.GetRequiredService<HardwareAgentHostedService>());
        // Starting the hosted service alone must reach Verbunden.
        await dienst.StartAsync(default);
        await Bis(() => agent.Zustand == AgentZustand.Verbunden);
        Assert.Equal("https://kasse1.next.zenrono.de", agent.CloudUrl);

        // Takes a snapshot of the hub's connection list. After a forced disconnect, the test waits
        // for a non-empty list that differs from it, which means a new connection.
        var erste = (await cloud.Stand("verbindungen")).ToString();
        await cloud.Http.PostAsync("trennen", null);
        await Bis(async () => agent.Connected && (await cloud.Stand("verbindungen")).ToString() is var jetzt && jetzt != "[]" && jetzt != erste);

        // Locking the token on the hub must move the agent to Gesperrt, drop the connection on
        // both sides, and clear the stored device token.
        await cloud.Http.PostAsync("sperren", null);
        await Bis(async () => agent.Zustand == AgentZustand.Gesperrt && !agent.Connected && (await cloud.Stand("verbindungen")).GetArrayLength() == 0);
        Assert.Equal("", config.CurrentConfig.AgentDeviceToken);
        await dienst.StopAsync(default);
    }

    [Fact]
    public async Task Befehle_vom_Hub_drucken_einmal_suchen_und_zahlen()
    {
        // A printer that reads each job to the end and then lets the connection close.
        using var drucker = new Drucker(halten: false);
        var (hub, _) = await Agent(HubCloud.T[1]);
        await using var _ = hub;
        // The same job ID is sent twice. Both calls report success, but the printer receives the
        // data only once.
        var bon = new { Ip = "127.0.0.1", drucker.Port, JobId = "bon-1", Data = Encoding.UTF8.GetBytes("Bon 1\n") };
        Assert.True((await cloud.Befehl("print.job.raw", bon)).GetProperty("success").GetBoolean());
        Assert.True((await cloud.Befehl("print.job.raw", bon)).GetProperty("success").GetBoolean());
        Assert.Equal(new[] { "Bon 1\n" }, drucker.Auftraege);

        var suche = await cloud.Befehl("device.scan", new { Subnet = "127.0.0.0/29", Ports = new[] { drucker.Port } });
        Assert.Equal($"[{{\"Ip\":\"127.0.0.1\",\"Port\":{drucker.Port},\"Kind\":\"unknown\"}}]", suche.GetProperty("resultJson").GetString());

        // Payment fails with a message naming the terminal ID and endpoint. The listen command
        // must still produce a device event carrying that ID in the hub log.
        var terminal = new { Terminal = new { TerminalId = "52500123", Ip = "127.0.0.1", Port = 20007 } };
        var zahlung = JsonSerializer.Deserialize<ZvtPaymentResult>((await cloud.Befehl("zvt.pay", terminal)).GetProperty("resultJson").GetString()!)!;
        Assert.False(zahlung.Success);
        Assert.Contains("Terminal 52500123 (127.0.0.1:20007): kein ZVT-Terminalprotokoll", zahlung.ErrorMessage);
        await cloud.Befehl("zvt.listen", terminal);
        Assert.Contains(await cloud.Protokoll("geraete-ereignis"), e => e.Contains("\"terminalId\":\"52500123\""));
    }

    [Fact]
    public async Task Befehl_am_belegten_Drucker_wartet_und_Abbruch_beendet_laufenden_und_wartenden()
    {
        // A holding printer keeps the first connection open, so the first job never finishes and
        // the second has to wait in the queue.
        using var drucker = new Drucker(halten: true);
        var (hub, _) = await Agent(HubCloud.T[2]);
        await using var __ = hub;
        var laufend = cloud.Befehl("print.job.raw", new { Ip = "127.0.0.1", drucker.Port, JobId = "a", Data = "QQ==" }, "lauf-a");
        await Bis(() => !drucker.Auftraege.IsEmpty);
        var wartend = cloud.Befehl("print.job.raw", new { Ip = "127.0.0.1", drucker.Port, JobId = "b", Data = "Qg==" }, "lauf-b");
        // Gives the second command time to reach the hub queue behind the first.
        await Task.Delay(300);

        // Cancelling the waiting command yields the queue's before-start message. Cancelling the
        // running one ends it with the per-type message, and only one printer connection is ever
        // opened.
        await cloud.Http.PostAsync("befehle/lauf-b/abbrechen", null);
        Assert.Equal(AgentBefehlsReihe.VorDemStartAbgebrochenMeldung, (await wartend).GetProperty("errorMessage").GetString());
        await cloud.Http.PostAsync("befehle/lauf-a/abbrechen", null);
        Assert.Equal("Kommando print.job.raw abgebrochen.", (await laufend).GetProperty("errorMessage").GetString());
        Assert.Equal(1, drucker.Verbindungen);
    }

    [Theory]
    [InlineData("drawer.open", "{}", "Unbekannte Befehlsart")]
    [InlineData("print.job.raw", "{kaputt", "nicht lesbar")]
    [InlineData("print.job.raw", "{\"Data\":\"QQ==\"}", "ohne Druckeradresse")]
    [InlineData("print.job", "{\"Ip\":\"127.0.0.1\",\"Port\":1,\"Data\":\"QQ==\"}", "127.0.0.1:1 nicht erreichbar")]
    [InlineData("device.scan", "{\"Subnet\":\"127.0.0.0/8\"}", "hoechstens 4096")]
    public async Task Verteiler_meldet_Fehlschlag(string typ, string nutzlast, string grund)
    {
        // Calls the dispatcher directly. The rows cover an unknown type, unreadable JSON, a
        // missing printer address, an unreachable port, and a scan subnet above 4096 addresses; a
        // /8 has 16777216.
        var ergebnis = await _kern.GetRequiredService<HardwareAgentCommandDispatcher>()
            .DispatchAsync(new HardwareCommand { CorrelationId = "x", Type = typ, PayloadJson = nutzlast }, default);
        Assert.False(ergebnis.Success);
        Assert.Contains(grund, ergebnis.ErrorMessage);
    }

    [Theory]
    [InlineData("https://A.next.zenrono.de/", "https://a.next.zenrono.de|")]
    [InlineData("http://a.next.zenrono.de", "Nur https://")]
    [InlineData("https://a.next.zenrono.de:8443", "Nur Port 443")]
    [InlineData("https://a.next.zenrono.de/hub", "ohne Pfad")]
    [InlineData("https://a.next.zenrono.de.", "Punkt am Ende")]
    [InlineData("https://demo.test.zenrono.de", "ist verboten")]
    [InlineData("https://kasse.local", "im lokalen Netz")]
    [InlineData("https://zenrono.de", "nicht freigegeben")]
    public void Kopplungsadresse_nur_https_443_freigegeben_und_ohne_Pfad(string url, string erwartet)
    {
        var ok = AgentCloudUrlPruefung.Pruefe(url, new AppConfig().AgentAllowedHosts, out var normalisiert, out var grund);
        // Joins both outcomes into one string so each row needs a single expected fragment. The
        // pipe marks success.
        Assert.Contains(erwartet, ok ? normalisiert + "|" : grund);
    }

    [Fact]
    public async Task Programm_weist_Kopplung_und_WhatsApp_Eingang_ab()
    {
        var client = programm.Client();
        // The program rejects a loopback cloud URL with a 400 and the code URL_NICHT_ERLAUBT.
        var kopplung = await client.PostAsJsonAsync("/rest/agent/pairing", new { cloudUrl = "https://127.0.0.1", deviceToken = HubCloud.T[0] });
        Assert.Equal(HttpStatusCode.BadRequest, kopplung.StatusCode);
        Assert.Contains("URL_NICHT_ERLAUBT", await kopplung.Content.ReadAsStringAsync());

        var config = programm.Fabrik.Services.GetRequiredService<IConfigService>();
        // Points the shared program at the stub's secret file, then resets it to null afterwards
        // so other tests see no secret file.
        config.Update(c => c.WhatsAppGeheimnisDatei = cloud.Geheimnisdatei);
        Task<HttpResponseMessage> Eingang(string geheimnis) => client.SendAsync(new(HttpMethod.Post, "/rest/whatsapp/inbound")
        {
            Headers = { { "X-Agent-Secret", geheimnis } },
            Content = JsonContent.Create(new { customerPhone = "+491701234567", text = "2x Pizza", messageId = "m-1" }),
        });
        // A wrong secret gets 401. The right secret gets 503, because the program has no cloud
        // connection here.
        var (falsch, ohneCloud) = (await Eingang("falsch"), await Eingang("wa-geheim"));
        config.Update(c => c.WhatsAppGeheimnisDatei = null);
        Assert.Equal((HttpStatusCode.Unauthorized, HttpStatusCode.ServiceUnavailable), (falsch.StatusCode, ohneCloud.StatusCode));
        Assert.Contains("Keine Verbindung zur Cloud.", await ohneCloud.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task WhatsApp_koppelt_sendet_holt_ab_und_leitet_Eingang_weiter()
    {
        using var config = Konfig(c => c.WhatsAppGeheimnisDatei = cloud.Geheimnisdatei);
        // The messenger handler gets its own config and duplicate file. Verbindung is set once the
        // hub is connected, so the handler can reach it.
        var whatsapp = new AgentWhatsApp(config, AppRolle.Server, NullLogger<AgentWhatsApp>.Instance, dublettenDatei: Path.Combine(_ordner, "wa.json"));
        var (hub, reihe) = await Agent(HubCloud.T[1], whatsapp);
        await using var _ = hub;
        whatsapp.Verbindung = () => hub;

        // Starting the link returns a QR status. The simulated phone scan on the bridge then lets
        // the send succeed.
        Assert.Contains("\"Status\":\"qr\"", (await cloud.Befehl("whatsapp.link.start", new { })).GetProperty("resultJson").GetString());
        using (var telefon = new HttpClient()) await telefon.PostAsync("http://127.0.0.1:3050/stand-in/whatsapp/scannen", null);
        Assert.True((await cloud.Befehl("whatsapp.send", new { OutboxId = "ob-1", Phone = "+491701234567", Text = "Fertig" })).GetProperty("success").GetBoolean());

        // A message queued on the hub is fetched by one polling round, which reports it back to
        // the hub log as sent.
        await cloud.Http.PostAsJsonAsync("whatsapp", new { outboxId = "ob-2", phone = "+491709876543", text = "Tisch 4" });
        Assert.Equal(1, await whatsapp.RundeAsync(reihe.AusfuehrenAsync, default));
        Assert.Contains("{\"outboxId\":\"ob-2\",\"ausgang\":\"sent\",\"grund\":null}", await cloud.Protokoll("whatsapp-ergebnis"));
        // An inbound message is forwarded through the live hub connection and accepted.
        Assert.True((await whatsapp.LeiteEingangWeiterAsync("+491701234567", "2x Pizza", "m-1", default)).Angenommen);
    }

    [Fact]
    public async Task Windows_Drucker_holt_druckt_einmal_und_meldet_Unbestaetigtes()
    {
        // One configured Windows printer. The queue below supplies the fake core's answers in
        // order, starting with a fetch error that produces no report.
        using var config = Konfig(c => c.WindowsPrinters = [new WindowsPrinterEintrag { Kennung = "win-a1", Name = "Bon" }]);
        // Encodes the text as Base64 unless it is %, which is passed on raw as invalid Base64.
        static AbholAntwort Auftrag(string id, string druckId, string text) =>
            new(AbholArt.Auftrag, new WindowsDruckAuftrag(id, druckId, text == "%" ? text : Convert.ToBase64String(Encoding.UTF8.GetBytes(text))));
        var abholung = new ConcurrentQueue<AbholAntwort>([new(AbholArt.Fehler, Grund: "weg"), Auftrag("a1", "d1", "Bon 1"),
            Auftrag("a2", "d1", "Bon 1"), Auftrag("a3", "d3", "klemmt"), Auftrag("a4", "d4", "%"), Auftrag("a5", "d3", "klemmt"), Auftrag("a6", "d4", "Bon 4")]);
        var (gedruckt, meldungen) = (new ConcurrentQueue<string>(), new ConcurrentQueue<(string, bool, string?)>());
        // The fake core records reports in meldungen and otherwise hands out the next queued
        // answer. Once the queue is empty, it waits until cancelled and then answers Nichts.
        var core = Attrappe.Neu<IWindowsDruckerCoreClient>((m, a) =>
        {
            if (m.Name == "MeldeErgebnisAsync") { meldungen.Enqueue(((string)a[1]!, (bool)a[2]!, (string?)a[3])); return Task.FromResult(true); }
            return abholung.TryDequeue(out var x) ? Task.FromResult(x) : Task.Delay(-1, (CancellationToken)a[2]!).ContinueWith(_ => new AbholAntwort(AbholArt.Nichts));
        });
        // The fake spooler always claims to be available. It returns an uncertain result for
        // klemmt and records everything else as printed.
        var spooler = Attrappe.Neu<IWindowsDruckSchreiber>((m, a) =>
        {
            if (m.Name == "get_Verfuegbar") return true;
            var text = Encoding.UTF8.GetString((byte[])a[1]!);
            if (text == "klemmt") return WindowsDruckErgebnis.Ungewiss("Spooler antwortet nicht");
            gedruckt.Enqueue(text);
            return WindowsDruckErgebnis.Ok;
        });
        // Short timings make the loop poll quickly. The test waits for six reports, one per job,
        // then stops the agent.
        var agent = new AgentWindowsDrucker(config, spooler, core, NullLoggerFactory.Instance, dublettenDatei: Path.Combine(_ordner, "win.json"),
            takt: new(TimeSpan.FromMilliseconds(50), 0, TimeSpan.FromMilliseconds(10), TimeSpan.FromMilliseconds(50), TimeSpan.FromSeconds(5)));
        await agent.StartAsync(default);
        await Bis(() => meldungen.Count == 6);
        await agent.StopAsync(default);

        // Dieselbe DruckId druckt nie zweimal, ein unbestaetigter Druck auch nicht; ein gescheiterter darf erneut.
        Assert.Equal(new[] { "Bon 1", "Bon 4" }, gedruckt);
        // a2 repeats d1 and is reported done without printing. a5 repeats the unconfirmed d3 and
        // is refused without printing. a4 fails on its Base64 data, so a6 can reuse d4 and print.
        Assert.Equal(new (string, bool, string?)[] { ("a1", true, null), ("a2", true, null), ("a3", false, "[unbestaetigt] Spooler antwortet nicht"),
            ("a4", false, "Druckdaten sind kein gueltiges Base64."), ("a5", false, "[unbestaetigt] Druck dieses Auftrags laeuft noch oder endete nicht — bitte am Drucker pruefen."),
            ("a6", true, null) }, meldungen);
    }

    // Ein Netzwerkdrucker des Tests: liest jeden Auftrag bis zum Ende, haelt auf Wunsch die Verbindung.
    private sealed class Drucker : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose a port, and Port reads the chosen one after Start.
        /// </summary>
        private readonly TcpListener _lauscher = new(IPAddress.Loopback, 0);
        private readonly CancellationTokenSource _ende = new();
        public ConcurrentQueue<string> Auftraege { get; } = new();
        public int Verbindungen;
        public int Port => ((IPEndPoint)_lauscher.LocalEndpoint).Port;

        public Drucker(bool halten)
        {
            _lauscher.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    // The accept honours the end token, so Dispose ends this loop.
                    var c = await _lauscher.AcceptTcpClientAsync(_ende.Token);
                    Interlocked.Increment(ref Verbindungen);
                    _ = Task.Run(async () =>
                    {
                        using var _ = c;
                        // Reads until the client closes its side. A connection that sends nothing
                        // records no job.
                        if (await new StreamReader(c.GetStream()).ReadToEndAsync() is { Length: > 0 } text) Auftraege.Enqueue(text);
                        // When holding, the connection stays open until Dispose, so the sender
                        // never sees the job finish.
                        if (halten) await Task.Delay(-1, _ende.Token);
                    });
                }
            });
        }

        /// <summary>
        /// Cancelling first releases the held connections and the pending accept before the
        /// listener stops.
        /// </summary>
        public void Dispose() { _ende.Cancel(); _lauscher.Stop(); }
    }
}
