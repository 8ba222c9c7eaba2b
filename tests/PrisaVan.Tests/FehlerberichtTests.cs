/*
 * Covers error reporting: a critical log entry anywhere in the app lands in a file-backed outbox,
 * the outbox caps its size and survives a restart, a sender posts batches to a license server, and
 * a planner spaces out retries. The first test runs against the shared program from
 * ProgrammFixture. The others build their own outbox on a private file and point the sender at an
 * in-test HTTP listener through an environment variable, which Dispose clears again. Each send
 * takes one batch of events that share a version, and the outbox only drops events once the send
 * counts as done.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services;
using Zenrono.Api.Contracts.V1.Requests.Telemetry;

namespace PrisaVan.Tests;

/// <summary>Fehlerberichte: Ausgangskorb, Versand an den Lizenzserver, Zeitplan.</summary>
[Collection("Programm")]
public sealed class FehlerberichtTests(ProgrammFixture programm) : IDisposable
{
    /// <summary>
    /// Each test instance gets its own outbox file in a fresh temporary folder, so these tests
    /// never see each other's events.
    /// </summary>
    private readonly string _datei = Path.Combine(Directory.CreateTempSubdirectory("outbox-").FullName, "error-outbox.jsonl");

    [Fact]
    public void Ein_Fehler_irgendwo_im_Programm_landet_im_Ausgangskorb()
    {
        var text = "Testfehler " + Guid.NewGuid();
        // A logger with an arbitrary category shows the outbox is fed through the logging pipeline
        // rather than by explicit calls.
        programm.Fabrik.Services.GetRequiredService<ILoggerFactory>().CreateLogger("PrisaVan.Irgendwo")
            .LogCritical(new IOException("kaputt"), "{Text}", text);

        // The GUID in the message picks this test's event out of whatever else the shared program
        // has logged.
        var evt = programm.Fabrik.Services.GetRequiredService<IErrorOutbox>().TryPeekBatch(2000).Single(e => e.Message == text);
        // Critical is stored as Fatal, and the logger category is kept unchanged.
        Assert.Equal(("Fatal", "PrisaVan.Irgendwo"), (evt.Level, evt.Category));
        Assert.Contains("kaputt", evt.Exception);
        Assert.Contains(text, File.ReadAllText(Path.Combine(programm.Ordner, "daten", "error-outbox.jsonl")));
    }

    [Fact]
    public void Korb_haelt_hoechstens_2000_Ereignisse_und_5_MiB_und_ueberlebt_den_Neustart()
    {
        var korb = Korb("1.0");
        // Events 0 to 2000 go in, which is 2001 entries. The cap of 2000 drops the oldest, so
        // event 0 is gone and the head is 1.
        for (var i = 0; i <= 2000; i++) korb.Enqueue(Ereignis(i));
        Assert.Equal((2000, "1"), (korb.Count, korb.TryPeekBatch(1)[0].Message));
        // Removing 1998 events from the head leaves 1999 and 2000. A second outbox opened on the
        // same file must read exactly those, which shows removal is persisted.
        korb.RemoveBatch(1998);
        Assert.Equal(["1999", "2000"], Korb("1.0").TryPeekBatch().Select(e => e.Message));

        var lang = new string('x', 8000);
        // 700 events of about 8000 bytes would come to roughly 5.6 MB, which is over the 5 MiB
        // limit. The outbox therefore trims older entries and keeps between 2 and 500.
        for (var i = 0; i < 700; i++) korb.Enqueue(Ereignis(i, lang));
        Assert.InRange(korb.Count, 2, 500);
        Assert.True(new FileInfo(_datei).Length < 5 * 1024 * 1024);
    }

    [Fact]
    public async Task Sender_postet_je_Versionslauf_einen_Stapel_und_der_Korb_gibt_ihn_frei()
    {
        // Each event carries the version its outbox was created with. Two events under 1.0 and one
        // under 2.0 must therefore go out as two separate batches.
        var alt = Korb("1.0");
        alt.Enqueue(Ereignis(1));
        alt.Enqueue(Ereignis(2));
        var korb = Korb("2.0");
        korb.Enqueue(Ereignis(3));
        using var server = new Lizenzserver(200);

        // Each SendOnceAsync posts one batch, the older version first, so two calls empty the
        // outbox.
        Assert.True(await Sender(korb).SendOnceAsync());
        Assert.True(await Sender(korb).SendOnceAsync());

        Assert.Equal(0, korb.Count);
        // Each recorded entry is the request path, the version, and the event messages in order.
        Assert.Equal(["/api/v1/telemetry/appliance-errors 1.0 1,2", "/api/v1/telemetry/appliance-errors 2.0 3"], server.Stapel);
        // After both batches are accepted, the file is empty as well, not only the in-memory
        // count.
        Assert.Empty(File.ReadAllText(_datei).Trim());
    }

    /// <summary>
    /// A 400 is treated as success and discards the batch. A 503, or status 0 where nothing
    /// listens, reports failure and keeps the event for a later run.
    /// </summary>
    [Theory]
    [InlineData(400, true, 0)]
    [InlineData(503, false, 1)]
    [InlineData(0, false, 1)]
    public async Task Nur_Annahme_oder_400_leeren_den_Korb_sonst_bleibt_der_Stapel(int status, bool erfolg, int bleibt)
    {
        var korb = Korb(null);
        korb.Enqueue(Ereignis(1));
        using var server = new Lizenzserver(status);

        Assert.Equal(erfolg, await Sender(korb).SendOnceAsync());
        Assert.Equal(bleibt, korb.Count);
    }

    /// <summary>
    /// The delay is 60 s doubled per failure beyond the first: 0 and 1 give 60, 2 gives 120, 4
    /// gives 480. Five failures would give 960 but are capped at 900, and int.MaxValue must hit the
    /// cap without overflowing.
    /// </summary>
    [Theory]
    [InlineData(0, 60)]
    [InlineData(1, 60)]
    [InlineData(2, 120)]
    [InlineData(4, 480)]
    [InlineData(5, 900)]
    [InlineData(int.MaxValue, 900)]
    public void Wartezeit_verdoppelt_sich_je_Fehlschlag_bis_15_Minuten(int fehlschlaege, int sekunden) =>
        Assert.Equal(TimeSpan.FromSeconds(sekunden),
            ErrorReportSchedulePlanner.BackoffDelay(fehlschlaege, TimeSpan.FromSeconds(60), TimeSpan.FromMinutes(15)));

    [Fact]
    public void Streuung_ist_je_Box_fest_und_hoechstens_20_Prozent()
    {
        var basis = TimeSpan.FromSeconds(60);
        // Three failures give a base delay of 240 s. A spread of 20 percent either way gives the
        // allowed range of 192 to 288 s.
        var boxen = Enumerable.Range(0, 50).Select(i => ErrorReportSchedulePlanner.NextDelay(3, basis, TimeSpan.FromMinutes(15), $"box-{i}")).ToList();

        Assert.All(boxen, d => Assert.InRange(d.TotalSeconds, 192, 288));
        // More than 40 distinct values among 50 boxes shows the spread depends on the box id.
        // Recomputing box-7 shows the value is fixed for a given id.
        Assert.True(boxen.Distinct().Count() > 40);
        Assert.Equal(boxen[7], ErrorReportSchedulePlanner.NextDelay(3, basis, TimeSpan.FromMinutes(15), "box-7"));
        // A spread fraction of 1.0 is rejected as out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => ErrorReportSchedulePlanner.JitteredInterval(basis, "box", 1.0));
    }

    public void Dispose() => Environment.SetEnvironmentVariable("PRISAVAN_LICENSE_SERVER_URL", null);

    private ErrorOutbox Korb(string? version) => new(NullLogger<ErrorOutbox>.Instance, _datei, version);

    private static ApplianceErrorEvent Ereignis(int i, string text = "") => new() { Level = "Error", Message = $"{i}{text}" };

    /// <summary>
    /// The sender gets stubbed config and OS services returning a fixed config and the text 9.9.
    /// Its DatabaseName is the onlineName the listener filters on.
    /// </summary>
    private static ErrorReportSenderService Sender(IErrorOutbox korb) => new(NullLogger<ErrorReportSenderService>.Instance, korb,
        Attrappe.Neu<IConfigService>((_, _) => new AppConfig { DatabaseName = "sendetest", SystemId = "box-1" }),
        Attrappe.Neu<IOsToolsService>((_, _) => "9.9"));

    /// <summary>Der Lizenzserver dieses Tests: nimmt Stapel an und antwortet mit festem Status (0: keiner horcht).</summary>
    private sealed class Lizenzserver : IDisposable
    {
        private readonly HttpListener _horcher = new();
        public List<string> Stapel { get; } = new();

        public Lizenzserver(int status)
        {
            // Binding to port 0 gets a free port from the OS, which is released again so the
            // HttpListener can take it. With status 0 nothing listens there, so the send cannot
            // connect.
            var frei = new TcpListener(IPAddress.Loopback, 0);
            frei.Start();
            var adresse = $"http://127.0.0.1:{((IPEndPoint)frei.LocalEndpoint).Port}";
            frei.Stop();
            Environment.SetEnvironmentVariable("PRISAVAN_LICENSE_SERVER_URL", adresse);
            if (status == 0) return;
            _horcher.Prefixes.Add(adresse + "/");
            _horcher.Start();
            _ = Task.Run(async () =>
            {
                while (_horcher.IsListening)
                {
                    var k = await _horcher.GetContextAsync();
                    var body = await JsonDocument.ParseAsync(k.Request.InputStream);
                    var r = body.RootElement;
                    // Auch der Sender des Programms kann hier ankommen: nur die eigenen Stapel zaehlen.
                    if (r.GetProperty("onlineName").GetString() == "sendetest")
                        lock (Stapel) Stapel.Add($"{k.Request.Url!.AbsolutePath} {r.GetProperty("version")} "
                            + string.Join(',', r.GetProperty("events").EnumerateArray().Select(e => e.GetProperty("message").GetString())));
                    // The status is set only after the batch has been recorded, so the sender sees
                    // its answer after the test can already read the entry.
                    k.Response.StatusCode = status;
                    k.Response.Close();
                }
            });
        }

        /// <summary>
        /// Stops only while listening, because with status 0 the listener was never started.
        /// </summary>
        public void Dispose() { if (_horcher.IsListening) _horcher.Stop(); }
    }
}
