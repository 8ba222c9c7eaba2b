/*
 * Tests the migration to zenrono-next and the trial run with stubs started on ports 3090, 3070 and
 * 3040, plus fake services built by Attrappe.Neu. The fakes record the called method names in
 * _aufrufe and return canned values. A restart is simulated by building a new orchestrator on the
 * same state file in the test's temporary folder. The license server is either the program's stub,
 * reached through an environment variable, or the Lic handler, which answers by the last URL
 * segment. NachHier reroutes cloud requests to the stub on 3070.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services;

namespace PrisaVan.Tests;

/// <summary>Migration auf zenrono-next und Probelauf: die Routen des Programms, die Schritte mit einer
/// Lizenz des Tests, die Ablehnung des Lizenzserver-Platzhalters, das Fortsetzen nach einem Neustart und
/// das Aufraeumen nach einem Neustart der Box. Die Cloud-Migration beantwortet der Platzhalter.</summary>
[Collection("Programm")]
public sealed class MigrationTests(ProgrammFixture programm) : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own state folder.
    /// </summary>
    private readonly string _ordner = Directory.CreateTempSubdirectory("migration-").FullName;
    private readonly List<string> _aufrufe = new();
    /// <summary>
    /// Collects the delays requested through Warten, which is replaced so the tests never actually
    /// sleep.
    /// </summary>
    private readonly List<TimeSpan> _gewartet = new();
    private readonly SystemLicense _lizenz = new() { OnlineName = "mig1", DatabaseName = "mig1", SyncLink = "sync", DBUrl = "http://127.0.0.1:5984", SingleDb = true };
    private WebApplication? _gegenstellen;
    /// <summary>
    /// The first db-config request is throttled: _drossel-- &gt; 0 is true once, going from 1 to 0,
    /// and false after that.
    /// </summary>
    private int _drossel = 1;

    public async Task InitializeAsync()
    {
        // Points license-server lookups at the stub before the stubs start. DisposeAsync clears
        // the variable again.
        Environment.SetEnvironmentVariable("PRISAVAN_LICENSE_SERVER_URL", Gegenstellen.Lizenzserver.Adresse);
        _gegenstellen = Gegenstellen.Programm.Bauen(["--urls", "http://127.0.0.1:3090;http://127.0.0.1:3070;http://127.0.0.1:3040", "--Logging:LogLevel:Default=Warning"]);
        await _gegenstellen.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _gegenstellen!.StopAsync();
        Environment.SetEnvironmentVariable("PRISAVAN_LICENSE_SERVER_URL", null);
        Directory.Delete(_ordner, true);
    }

    [Fact]
    public async Task Routen_starten_die_Migration_die_am_Preflight_haelt_und_den_Probelauf_sperrt()
    {
        // The real program's DatabaseName is set to mig1 for this test and restored in finally.
        var cfg = programm.Fabrik.Services.GetRequiredService<IConfigService>();
        var vorher = cfg.CurrentConfig.DatabaseName;
        cfg.Update(c => c.DatabaseName = "mig1");
        var client = programm.Client();
        try
        {
            Assert.True((await Antwort(client.PostAsync("/rest/system/migration/start", null))).IsOk);
            MigrationState? z = null;
            // Polls the status for up to 200 × 100 ms until the phase is Failed. The delay sits in
            // the loop's iterator.
            for (var i = 0; i < 200 && z?.Status != MigrationPhase.Failed; i++, await Task.Delay(100))
                z = (await client.GetFromJsonAsync<RestResponse<MigrationState>>("/rest/system/migration/status"))!.Data;
            // Hier ist zenrono-next nicht installiert: der Preflight haelt, bevor er den Lizenzserver fragt.
            Assert.Equal((MigrationStep.Preflight, "mig1"), (z!.Step, z.OnlineName));
            Assert.Contains("zenrono-next ist auf diesem System nicht installiert", z.Error);
            // A store built with the default path must hold the same error the route reported, so
            // the failure is persisted.
            Assert.Equal(z.Error, new MigrationStateStore(NullLogger<MigrationStateStore>.Instance).Load().Error);
            var probelauf = await Antwort(client.PostAsync("/rest/system/testmigration/start", null));
            // While a real migration state exists, starting a trial run must be refused with this
            // message.
            Assert.Equal((false, "Es läuft bereits eine echte Migration — ein Probelauf ist erst danach möglich."), (probelauf.IsOk, probelauf.Message));
        }
        finally
        {
            // Deleting the default state file keeps later tests from seeing a pending migration.
            File.Delete(AppPaths.MigrationStateFile);
            cfg.Update(c => c.DatabaseName = vorher);
        }
    }

    [Fact]
    public async Task Migration_haelt_an_der_Ablehnung_und_setzt_nach_Neustarts_bis_zum_Ende_fort()
    {
        // Preflight mit Lizenz; der Lizenzserver drosselt einmal und nennt seine Wartezeit.
        var preflight = await Migration(new Lic(a => Lizenz(a))).Start().ToList();
        Assert.Contains("Preflight: Cloud-DB-Server laut Lizenzserver: http://127.0.0.1:5984", preflight);
        Assert.Equal([TimeSpan.FromSeconds(7)], _gewartet);
        var z = Zustand();
        Assert.Equal((MigrationStep.AwaitingConfirmation, MigrationPhase.AwaitingConfirmation), (z.Step, z.Status));

        // Neustart, dann hinter dem Platzhalter, der ablehnt: Schritt 5 scheitert, der Rueckweg laeuft.
        var fehler = await Assert.ThrowsAsync<InvalidOperationException>(async () => await Migration(new HttpClientHandler()).Resume().ToList());
        Assert.Contains("lic switch-to-next fehlgeschlagen (LICENSE_NOT_FOUND", fehler.Message);
        z = Zustand();
        Assert.Equal((MigrationStep.Freeze, MigrationPhase.Failed), (z.Step, z.Status));
        Assert.Equal(fehler.Message, z.Error);
        Assert.Equal(["RemoveAllReplicationsForTenant", "ReplicateForZenronoNext"], _aufrufe.Where(a => a.Contains("Replica")));

        // Neustart mit Lizenz: weiter ab Schritt 5 (ohne neuen Freeze) bis zum Ende.
        _aufrufe.Clear();
        // Resuming with the Lic handler continues to the end without another freeze, so no
        // replications are removed again. The local database is dropped twice, created once and
        // then reconfigured, in that order.
        var rest = await Migration(new Lic(a => Lizenz(a))).Resume().ToList();
        Assert.Equal("Migration abgeschlossen — zenrono-next ist aktiv.", rest[^1]);
        Assert.DoesNotContain("RemoveAllReplicationsForTenant", _aufrufe);
        Assert.Equal(["DropLocalDatabaseAsync", "DropLocalDatabaseAsync", "CreateLocalDatabaseAsync", "ReconfigureForZenronoNext"],
            _aufrufe.Where(a => a is "DropLocalDatabaseAsync" or "CreateLocalDatabaseAsync" or "ReconfigureForZenronoNext"));
        z = Zustand();
        // The cloud stub reports the migration as Completed with no legacy documents remaining.
        Assert.Equal((MigrationStep.Done, MigrationPhase.Completed, "Completed", 0), (z.Step, z.Status, z.CloudMigrationState, z.CloudLegacyDocsRemaining));
        // Resuming a finished migration only reports that it is already done.
        Assert.Contains("Migration bereits abgeschlossen.", await Migration(new Lic(a => Lizenz(a))).Resume().ToList());
    }

    [Fact]
    public async Task Zweiter_Start_waehrend_des_Laufs_wird_abgewiesen()
    {
        // drin signals that the license handler has been entered, and frei holds the handler
        // there. Together they keep the first run in progress while the second Start is tried on
        // the same orchestrator.
        var drin = new TaskCompletionSource();
        var frei = new TaskCompletionSource();
        var mo = Migration(new Lic(async a => { drin.TrySetResult(); await frei.Task; return Lizenz(a); }));
        // ToTask subscribes immediately, so the first run starts before the test waits on drin.
        var erster = mo.Start().ToList().ToTask();
        await drin.Task;
        var zweiter = await Assert.ThrowsAsync<InvalidOperationException>(async () => await mo.Start().ToList());
        Assert.Equal("Migration läuft bereits.", zweiter.Message);
        frei.SetResult();
        // After being released, the first run still ends at awaiting confirmation.
        await erster;
        Assert.Equal(MigrationPhase.AwaitingConfirmation, Zustand().Status);
    }

    [Theory]
    [InlineData("boot-a", TestPhase.Active)]
    [InlineData("boot-b", TestPhase.Prepared)]
    [InlineData(null, TestPhase.Prepared)]
    public async Task Probelauf_misst_schaltet_um_und_wird_nach_einem_Neustart_der_Box_zurueckgebaut(string? bootNachher, TestPhase phase)
    {
        // The file stands for the box's boot identifier. The trial run records the boot id that is
        // current when it switches over.
        var bootDatei = Path.Combine(_ordner, "boot_id");
        File.WriteAllText(bootDatei, "boot-a\n");
        var store = new TestMigrationStateStore(NullLogger<TestMigrationStateStore>.Instance, Path.Combine(_ordner, "probelauf.json"));
        var to = new TestMigrationOrchestrator(NullLogger<TestMigrationOrchestrator>.Instance, Couch(),
            new LocalMigrationClient(NullLogger<LocalMigrationClient>.Instance), Zenrono(), store, Store(),
            Attrappe.Neu<IConfigService>((_, _) => new AppConfig { DatabaseName = "mig1" }), Os(linux: true),
            pollInterval: TimeSpan.Zero, boot: new BootKennung(bootDatei));

        var zeilen = await to.Start().ToList();
        // The progress line comes from the fake active task: the index is 40 % built, and since no
        // total is known, no remaining time is given.
        Assert.Contains("Fortschritt: Index-Aufbau läuft (_design/kasse 40 % laut CouchDB); Restzeit nicht abschätzbar (Gesamtmenge unbekannt).", zeilen);
        var z = store.Load();
        Assert.Equal((TestPhase.Active, TestStep.Umgeschaltet, "boot-a", "mig1test_maindb", true), (z.Phase, z.Step, z.AktivSeitBoot, z.TestDbName, z.AufraeumenUebersprungen));
        // The Zenrono fake records the method name plus its first int argument, so switching the
        // proxy to 3040 appears as SwitchKasseProxyAsync3040.
        Assert.Contains("SwitchKasseProxyAsync3040", _aufrufe);

        // Simulates the next boot. The same id keeps the trial active. A different or missing id
        // must roll back to Prepared and switch the proxy back to 3030.
        if (bootNachher is null) File.Delete(bootDatei); else File.WriteAllText(bootDatei, bootNachher);
        await new TestMigrationBootCleanup(NullLogger<TestMigrationBootCleanup>.Instance, to, Zenrono(), new BootKennung(bootDatei)).StartAsync(default);
        Assert.Equal(phase, store.Load().Phase);
        Assert.Equal(phase == TestPhase.Prepared, _aufrufe.Contains("SwitchKasseProxyAsync3030"));
        // Eine aktive Testkopie wird nicht geloescht, eine zurueckgebaute schon.
        var verwerfen = await Record.ExceptionAsync(async () => await to.Discard().ToList());
        Assert.Equal(phase == TestPhase.Active, verwerfen is InvalidOperationException);
        Assert.Equal(phase == TestPhase.Active ? TestPhase.Active : TestPhase.Ready, store.Load().Phase);
    }

    private MigrationState Zustand() => Store().Load();

    private MigrationStateStore Store() => new(NullLogger<MigrationStateStore>.Instance, Path.Combine(_ordner, "migration.json"));

    /// <summary>Die Migration wie nach einem Programmstart: neuer Orchestrator auf derselben Zustandsdatei.</summary>
    private MigrationOrchestrator Migration(HttpMessageHandler lizenzserver) => new(NullLogger<MigrationOrchestrator>.Instance,
        Attrappe.Neu<IConfigService>((_, _) => new AppConfig { DatabaseName = "mig1" }), Couch(), Zenrono(), Os(linux: false),
        new LicMigrationClient(NullLogger<LicMigrationClient>.Instance, new HttpClient(lizenzserver)),
        new CloudMigrationClient(NullLogger<CloudMigrationClient>.Instance, new HttpClient(new NachHier { InnerHandler = new HttpClientHandler() })),
        Store(), TimeSpan.FromMilliseconds(1), TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(1), TimeSpan.FromSeconds(5))
    {
        // The replaced Warten records the requested delay and returns at once.
        Warten = (dauer, _) => { _gewartet.Add(dauer); return Task.CompletedTask; },
    };

    /// <summary>
    /// Responses are chosen by the last URL segment. db-config is throttled once and then names the
    /// DB server, pre-migration-backup reports maindb as triggered, and every other call reports
    /// migratedToNext.
    /// </summary>
    private HttpResponseMessage Lizenz(string aufruf) => aufruf switch
    {
        "db-config" when _drossel-- > 0 => new(HttpStatusCode.TooManyRequests) { Headers = { RetryAfter = new(TimeSpan.FromSeconds(7)) } },
        "db-config" => Json("{\"success\":true,\"data\":{\"dbServer\":\"http://127.0.0.1:5984\"}}"),
        "pre-migration-backup" => Json("{\"success\":true,\"data\":{\"triggered\":[\"maindb\"]}}"),
        _ => Json("{\"success\":true,\"data\":{\"migratedToNext\":true}}"),
    };

    private static HttpResponseMessage Json(string json) => new(HttpStatusCode.OK) { Content = new StringContent(json, null, "application/json") };

    private static async Task<RestResponse> Antwort(Task<HttpResponseMessage> anfrage) =>
        (await (await anfrage).Content.ReadFromJsonAsync<RestResponse>())!;

    /// <summary>CouchDB mit einem Mandanten von 40 Dokumenten, in dem ein Index aufgebaut wird.</summary>
    private ICouchDbService Couch() => Attrappe.Neu<ICouchDbService>((m, _) =>
    {
        _aufrufe.Add(m.Name);
        return m.Name switch
        {
            "GetLocalLicenseAsync" => Task.FromResult(_lizenz),
            "ConvertLicense" => new SyncJob(),
            "GetLocalDbInfoAsync" => Task.FromResult(new LocalDbInfo(40, 0, "1")),
            "GetActiveTasksAsync" => Task.FromResult<IReadOnlyList<CouchTask>>([new("indexer", "shards/0/mig1test_maindb.1", "_design/kasse", 40)]),
            "FindReplicatorDocsMentioningAsync" => Task.FromResult(new List<string>()),
            "GetLocalDocumentAsync" => Task.FromResult<Dictionary<string, object>>(null!),
            _ => Leer(m.ReturnType),
        };
    });

    private IZenronoService Zenrono() => Attrappe.Neu<IZenronoService>((m, a) =>
    {
        // as int? yields null for a missing or non-int first argument, and the name is then
        // recorded with nothing appended.
        _aufrufe.Add(m.Name + (a.FirstOrDefault() as int?));
        return Leer(m.ReturnType);
    });

    /// <summary>pacman kennt dikasnext aktuell; sudo, systemd und healthz gelingen.</summary>
    private static IOsToolsService Os(bool linux) => Attrappe.Neu<IOsToolsService>((m, _) => m.Name switch
    {
        "get_IsLinux" => linux,
        "UpgradeApp" => Observable.Return("quit 0"),
        "RunProgAsync" => Task.FromResult(new ProcessResult { Output = "Version : 3.0-1\n" }),
        "GetUnitStatusAsync" => Task.FromResult<SystemDUnit?>(new SystemDUnit { AbfrageGeglueckt = true }),
        _ => Task.FromResult(true),
    });

    /// <summary>
    /// Gives a default per return type: Task&lt;long&gt; 40, Task&lt;bool&gt; true, Task&lt;int&gt;
    /// 0, IObservable&lt;string&gt; "ok", a completed Task, and null for anything else.
    /// </summary>
    private static object? Leer(Type t) =>
        t == typeof(Task<long>) ? Task.FromResult(40L) : t == typeof(Task<bool>) ? Task.FromResult(true)
        : t == typeof(Task<int>) ? Task.FromResult(0) : t == typeof(IObservable<string>) ? Observable.Return("ok")
        : t == typeof(Task) ? Task.CompletedTask : null;

    private sealed class Lic(Func<string, Task<HttpResponseMessage>> antwort) : HttpMessageHandler
    {
        public Lic(Func<string, HttpResponseMessage> antwort) : this(a => Task.FromResult(antwort(a))) { }
        /// <summary>
        /// Dispatches on the last path segment, so a request to .../lic/db-config is answered as
        /// "db-config".
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct) => antwort(r.RequestUri!.Segments[^1]);
    }

    /// <summary>Die Cloud-Instanz des Mandanten (https://mig1.next.zenrono.de) ist der Platzhalter auf 3070.</summary>
    private sealed class NachHier : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            r.Headers.Host = r.RequestUri!.Host;
            r.RequestUri = new UriBuilder(r.RequestUri) { Scheme = "http", Host = "127.0.0.1", Port = 3070 }.Uri;
            return base.SendAsync(r, ct);
        }
    }
}
