/*
 * Hosts the real program in a WebApplicationFactory shared by all Programm tests. The fixture
 * prepares a temp data folder, a minimal web UI, a private hosts file and a log collector, then
 * starts the host once. A startup filter lets each client choose its sender address through a test
 * header, which the access tests use to appear as local or foreign callers. The tests check health
 * logging, the background services per role, the completed settings file, the static-file
 * fallback, and origin and CORS rules.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Tests;

/// <summary>
/// Startet das Programm so, wie Program.cs es aufbaut (Testserver statt Kestrel), mit eigenem
/// Datenordner und eigener Web-Oberflaeche.
/// </summary>
public sealed class ProgrammFixture : IDisposable
{
    /// <summary>
    /// The program writes everything below this temp folder. Dispose removes it and ignores IO
    /// errors.
    /// </summary>
    public string Ordner { get; } = Directory.CreateTempSubdirectory("prisavan-programm-").FullName;
    public WebApplicationFactory<Program> Fabrik { get; }
    public List<string> Protokoll { get; } = new();
    public string Hosts => Path.Combine(Ordner, "hosts");
    /// <summary>
    /// Saved before the constructor changes the working directory, so Dispose can restore it.
    /// </summary>
    private readonly string _altesVerzeichnis = Directory.GetCurrentDirectory();

    public ProgrammFixture()
    {
        // Set before the factory is created below, and cleared again in Dispose.
        Environment.SetEnvironmentVariable("PRISAVAN_DATA_DIR", Path.Combine(Ordner, "daten"));
        // Der CouchDB-Platzhalter behaelt sein Admin-Passwort ueber Testlaeufe: es steht hier ausdruecklich
        // (wie nach einer Rotation), damit die Admin-Rotation beim Start es nicht fuer spaetere Laeufe dreht.
        Directory.CreateDirectory(Path.Combine(Ordner, "daten"));
        // Seeds prisavan.json with only the password. Fehlende_Einstellungen checks that startup
        // added the rest.
        File.WriteAllText(Path.Combine(Ordner, "daten", "prisavan.json"), "{\"CouchAdminPassword\":\"admin\"}");
        // Program.cs sucht die Web-Oberflaeche unter ../web/dist/browser, wenn /opt/prisavan/web fehlt.
        var web = Directory.CreateDirectory(Path.Combine(Ordner, "web", "dist", "browser")).FullName;
        File.WriteAllText(Path.Combine(web, "index.html"), "<html>Kassen-Box</html>");
        File.WriteAllText(Path.Combine(web, "app.js"), "console.log('app');");
        var start = Directory.CreateDirectory(Path.Combine(Ordner, "start")).FullName;
        File.WriteAllText(Hosts, "127.0.0.1\tlocalhost\n");
        // With start as the working directory, the relative lookup ../web/dist/browser resolves to
        // the folder created above.
        Directory.SetCurrentDirectory(start);

        Fabrik = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
        {
            b.UseContentRoot(start);
            // Debug level plus Sammler sends every log line, including request logs, into
            // Protokoll.
            b.ConfigureLogging(l => l.SetMinimumLevel(LogLevel.Debug).AddProvider(new Sammler(Protokoll)));
            // The startup filter's middleware runs ahead of the program's pipeline, so the sender
            // address is set before any route checks it.
            b.ConfigureServices(s => s.AddSingleton<IStartupFilter, AdresseAusKopf>()
                // Die Host-Einträge gehen in eine eigene hosts-Datei, nicht in die der Maschine.
                .AddSingleton(sp => new PrisaVan.Services.HostEintraegeDienst(
                    sp.GetRequiredService<ILogger<PrisaVan.Services.HostEintraegeDienst>>(),
                    sp.GetRequiredService<PrisaVan.Interfaces.IConfigService>(),
                    sp.GetRequiredService<PrisaVan.Interfaces.IOsToolsService>(), Hosts)));
            // ufw nur mitschreiben, nicht die Testmaschine sperren.
            b.ConfigureServices(UfwMitschrift.Einsetzen);
        });
        // Creating and dropping one client starts the host now, so startup work such as completing
        // prisavan.json happens before any test.
        Fabrik.CreateClient().Dispose();
    }

    /// <summary>
    /// A null sender sends no header, so the middleware leaves RemoteIpAddress as the test server
    /// set it.
    /// </summary>
    public HttpClient Client(string? absender = "127.0.0.1")
    {
        var client = Fabrik.CreateClient();
        if (absender != null)
            client.DefaultRequestHeaders.Add("X-Test-Absender", absender);
        return client;
    }

    /// <summary>
    /// Disposes the host before restoring the working directory and environment. Deleting the
    /// folder ignores IOException so leftover handles do not fail the run.
    /// </summary>
    public void Dispose()
    {
        Fabrik.Dispose();
        Directory.SetCurrentDirectory(_altesVerzeichnis);
        Environment.SetEnvironmentVariable("PRISAVAN_DATA_DIR", null);
        try { Directory.Delete(Ordner, true); } catch (IOException) { }
    }

    /// <summary>Der Testserver kennt keine Gegenstelle: die Absenderadresse kommt aus einem Testkopf.</summary>
    private sealed class AdresseAusKopf : IStartupFilter
    {
        /// <summary>
        /// Registered before next(app), so it precedes everything the program adds. A missing or
        /// unparsable header leaves RemoteIpAddress untouched.
        /// </summary>
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((ctx, weiter) =>
            {
                if (IPAddress.TryParse(ctx.Request.Headers["X-Test-Absender"].ToString(), out var adresse))
                    ctx.Connection.RemoteIpAddress = adresse;
                return weiter(ctx);
            });
            next(app);
        };
    }

    /// <summary>
    /// Every logger writes its formatted message into the same list. The writer locks because
    /// requests log from several threads, and readers lock too.
    /// </summary>
    private sealed class Sammler(List<string> zeilen) : ILoggerProvider
    {
        public ILogger CreateLogger(string kategorie) => new Schreiber(zeilen);
        public void Dispose() { }

        private sealed class Schreiber(List<string> zeilen) : ILogger
        {
            public IDisposable? BeginScope<T>(T state) where T : notnull => null;
            public bool IsEnabled(LogLevel level) => true;
            public void Log<T>(LogLevel level, EventId id, T state, Exception? ex, Func<T, Exception?, string> format)
            {
                lock (zeilen) zeilen.Add(format(state, ex));
            }
        }
    }
}

/// <summary>
/// All classes of the collection share one ProgrammFixture and, with parallelization off, run one
/// at a time. The fixture changes process-wide state such as the working directory and environment
/// variables.
/// </summary>
[CollectionDefinition("Programm", DisableParallelization = true)]
public class ProgrammSammlung : ICollectionFixture<ProgrammFixture> { }

[Collection("Programm")]
public class ProgrammTests(ProgrammFixture programm)
{
    [Fact]
    public async Task Healthz_antwortet_und_wird_protokolliert()
    {
        var antwort = await programm.Client().GetAsync("/healthz");

        Assert.Equal(HttpStatusCode.OK, antwort.StatusCode);
        Assert.Contains("Healthy", await antwort.Content.ReadAsStringAsync());
        // Locked like the writer, since a request log line may be added while the assertion reads.
        lock (programm.Protokoll)
            Assert.Contains(programm.Protokoll, z => z.StartsWith("GET /healthz responded 200 in"));
    }

    [Fact]
    public void Beide_Rollen_starten_ihre_Hintergrunddienste()
    {
        // Collects the concrete type of every registered hosted service.
        static HashSet<Type> Gestartet(WebApplicationFactory<Program> fabrik) =>
            fabrik.Services.GetServices<Microsoft.Extensions.Hosting.IHostedService>().Select(d => d.GetType()).ToHashSet();

        // Every hosted service the server host started must appear in the server role's list.
        Assert.Superset(PrisaVan.Services.Hintergrunddienste.Fuer(PrisaVan.Models.AppRolle.Server).ToHashSet(),
            Gestartet(programm.Fabrik));

        // Saved so finally can restore the server data folder for the rest of the collection.
        var server = Environment.GetEnvironmentVariable("PRISAVAN_DATA_DIR");
        var client = Directory.CreateDirectory(Path.Combine(programm.Ordner, "client")).FullName;
        File.WriteAllText(Path.Combine(client, "prisavan.json"), "{\"Role\":\"client\",\"CouchAdminPassword\":\"admin\"}");
        Environment.SetEnvironmentVariable("PRISAVAN_DATA_DIR", client);
        try
        {
            // A second host derived from the fixture reads the client-role settings when it
            // starts, and creating a client starts it.
            using var clientFabrik = programm.Fabrik.WithWebHostBuilder(_ => { });
            clientFabrik.CreateClient().Dispose();
            var dienste = Gestartet(clientFabrik);
            Assert.Superset(PrisaVan.Services.Hintergrunddienste.Fuer(PrisaVan.Models.AppRolle.Client).ToHashSet(), dienste);
            // The client role must not start LocalPkiService.
            Assert.DoesNotContain(typeof(PrisaVan.Services.LocalPkiService), dienste);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PRISAVAN_DATA_DIR", server);
        }
    }

    [Fact]
    public void Fehlende_Einstellungen_werden_im_Datenordner_angelegt()
    {
        var datei = Path.Combine(programm.Ordner, "daten", "prisavan.json");
        Assert.True(File.Exists(datei));
        // Startup added SystemId to the file that held only the password.
        Assert.Contains("\"SystemId\"", File.ReadAllText(datei));
    }

    [Fact]
    public async Task Web_Oberflaeche_mit_index_html_als_Rueckfall()
    {
        var client = programm.Client();

        // Existing files are served as they are. An unknown path such as a client-side route falls
        // back to index.html.
        Assert.Equal("console.log('app');", await client.GetStringAsync("/app.js"));
        var rueckfall = await client.GetAsync("/einstellungen/drucker");
        Assert.Equal(HttpStatusCode.OK, rueckfall.StatusCode);
        Assert.Equal("<html>Kassen-Box</html>", await rueckfall.Content.ReadAsStringAsync());
        var index = await client.GetAsync("/index.html");
        // index.html must be sent with no-cache, no-store and must-revalidate.
        Assert.True(index.Headers.CacheControl is { NoCache: true, NoStore: true, MustRevalidate: true });
    }

    [Fact]
    public async Task Destruktive_Route_nur_von_dieser_Maschine_und_eigener_Herkunft()
    {
        var leer = new StringContent("{}", Encoding.UTF8, "application/json");

        // A sender outside this machine is refused with 403 and a text naming the support tunnel.
        var fremdesNetz = await programm.Client("203.0.113.7").PostAsync("/rest/update/channel", leer);
        Assert.Equal(HttpStatusCode.Forbidden, fremdesNetz.StatusCode);
        Assert.Contains("Support-Tunnel", await fremdesNetz.Content.ReadAsStringAsync());

        var fremdeSeite = programm.Client();
        // A local sender with a foreign Origin header is refused with the code FREMDE_HERKUNFT.
        fremdeSeite.DefaultRequestHeaders.Add("Origin", "https://boese.example");
        var abgewiesen = await fremdeSeite.PostAsync("/rest/update/channel", leer);
        Assert.Equal(HttpStatusCode.Forbidden, abgewiesen.StatusCode);
        Assert.Contains("FREMDE_HERKUNFT", await abgewiesen.Content.ReadAsStringAsync());

        var eigene = await programm.Client().PostAsync("/rest/update/channel", leer);
        // A local sender without Origin passes both checks. Only "not 403" is asserted, not the
        // route's own answer to an empty body.
        Assert.NotEqual(HttpStatusCode.Forbidden, eigene.StatusCode);
    }

    [Fact]
    public async Task Cors_gibt_nur_eine_nicht_fremde_Herkunft_frei()
    {
        async Task<string?> Vorabfrage(string origin)
        {
            // Sends a preflight OPTIONS request and returns the Access-Control-Allow-Origin value,
            // or null if the header is absent.
            var anfrage = new HttpRequestMessage(HttpMethod.Options, "/healthz");
            anfrage.Headers.Add("Origin", origin);
            anfrage.Headers.Add("Access-Control-Request-Method", "GET");
            var antwort = await programm.Client().SendAsync(anfrage);
            return antwort.Headers.TryGetValues("Access-Control-Allow-Origin", out var werte) ? werte.Single() : null;
        }

        // A local development origin is echoed back; a foreign origin gets no header.
        Assert.Equal("http://localhost:4200", await Vorabfrage("http://localhost:4200"));
        Assert.Null(await Vorabfrage("https://boese.example"));
    }
}
