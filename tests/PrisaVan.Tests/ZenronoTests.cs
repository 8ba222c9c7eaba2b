using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PrisaVan.Controllers;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services;

namespace PrisaVan.Tests;

/// <summary>Der Kassenserver auf der Box (hinter dem Lizenzserver-Platzhalter, der immer ablehnt);
/// Systempfade (nginx, /opt, systemd) in einem eigenen Ordner.</summary>
[Collection("Programm")]
public sealed class ZenronoTests(ProgrammFixture programm) : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own root folder.
    /// </summary>
    private readonly string _wurzel = Directory.CreateTempSubdirectory("prisavan-zenrono-").FullName;
    private WebApplication? _lizenzserver;
    private string _vorher = "";

    private IServiceProvider Sp => programm.Fabrik.Services;
    private IZenronoService Zenrono => Sp.GetRequiredService<IZenronoService>();
    private AppConfig Cfg => Sp.GetRequiredService<IConfigService>().CurrentConfig;
    private string Kasse => ZenronoService.KasseProxyDatei;

    public async Task InitializeAsync()
    {
        // Static root: every system path of the service lands under _wurzel until DisposeAsync
        // sets it back.
        ZenronoService.SystemWurzel = _wurzel;
        Environment.SetEnvironmentVariable("PRISAVAN_LICENSE_SERVER_URL", Gegenstellen.Lizenzserver.Adresse);
        Environment.SetEnvironmentVariable("PRISAVAN_PACMAN_CONF", Path.Combine(_wurzel, "pacman.conf"));
        foreach (var ordner in new[] { "etc/nginx/conf.d", "opt/dikasweb", "opt/dikasnext" })
            Directory.CreateDirectory(Path.Combine(_wurzel, ordner));
        // The cash register proxy starts on port 3040; several tests check it is still there
        // afterwards.
        File.WriteAllText(Kasse, "server {\n  location / {\n    proxy_pass http://127.0.0.1:3040;\n  }\n}\n");
        // Snapshot of the config so the fields changed by these tests can be restored.
        _vorher = JsonSerializer.Serialize(Cfg);
        _lizenzserver = Gegenstellen.Programm.Bauen(["--urls", Gegenstellen.Lizenzserver.Adresse, "--Logging:LogLevel:Default=Warning"]);
        await _lizenzserver.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _lizenzserver!.StopAsync();
        var alt = JsonSerializer.Deserialize<AppConfig>(_vorher)!;
        // Only the fields these tests change are written back.
        Sp.GetRequiredService<IConfigService>().Update(c =>
        {
            (c.IsLocalServer, c.IsTargetServer, c.TargetServerUrl) = (alt.IsLocalServer, alt.IsTargetServer, alt.TargetServerUrl);
            (c.ServerService, c.DatabaseName, c.LicenseKey) = (alt.ServerService, alt.DatabaseName, alt.LicenseKey);
        });
        ZenronoService.SystemWurzel = "/";
        Environment.SetEnvironmentVariable("PRISAVAN_LICENSE_SERVER_URL", null);
        Environment.SetEnvironmentVariable("PRISAVAN_PACMAN_CONF", null);
        Directory.Delete(_wurzel, true);
    }

    /// <summary>Leer für Install und Migration; Einstellungen der Admin-Rotation im Speicher.</summary>
    public class Leer : DispatchProxy
    {
        public AppConfig Cfg = new();
        /// <summary>
        /// TrySave reports success so the rotation can store; every other member returns null.
        /// </summary>
        protected override object? Invoke(MethodInfo? m, object?[]? a) =>
            m!.Name switch { "get_CurrentConfig" => Cfg, "TrySave" => true, _ => null };
    }

    /// <summary>
    /// Install and migration services are replaced by empty proxies, everything else comes from the
    /// program's container.
    /// </summary>
    private SystemController Controller() => ActivatorUtilities.CreateInstance<SystemController>(Sp,
        DispatchProxy.Create<ISystemInstallService, Leer>(), DispatchProxy.Create<IMigrationOrchestrator, Leer>(),
        DispatchProxy.Create<ITestMigrationOrchestrator, Leer>());

    /// <summary>
    /// Throws a cast error if the action did not return an ObjectResult.
    /// </summary>
    private static T Wert<T>(ActionResult<T> r) => (T)((ObjectResult)r.Result!).Value!;

    private static HttpListener Horcht(int port)
    {
        var l = new HttpListener();
        l.Prefixes.Add($"http://127.0.0.1:{port}/");
        l.Start();
        // Closes every request unanswered so the port counts as answering; after Stop the failing
        // GetContextAsync is swallowed and the loop ends.
        _ = Task.Run(async () =>
        {
            while (l.IsListening)
                try { (await l.GetContextAsync()).Response.Close(); } catch (Exception) { }
        });
        return l;
    }

    [Fact]
    public async Task Lizenz_Routen_enden_an_der_Ablehnung_des_Lizenzservers()
    {
        var c = Controller();

        var pruefung = Wert(await c.CheckLicense("123-456-789"));
        Assert.False(pruefung.IsOk);
        Assert.StartsWith("Zu diesem Schlüssel gibt es keine Lizenz", pruefung.Message);

        var install = Wert(await c.InstallApp("123456789012", "dikasweb"));
        Assert.False(install.IsOk);
        // The key is shortened to its first and last three digits: "123456789012" becomes
        // "123…012".
        Assert.Equal("Zum Schlüssel 123…012 ist keine Lizenz hinterlegt.", install.Message);
        Assert.Contains("Hinweis: Der Schlüssel gehört zu dikasnext", Wert(await c.WaitForComplete()));
        Assert.Contains("Lade Lizenz: 123456789012", Wert(c.GetInstallStatus()).Message);
        Assert.Equal("dikasnext", Wert(await c.GetInstallServer()).Message);
    }

    [Fact]
    public async Task Einrichten_mit_eigener_Lizenz_laeuft_bis_nginx_und_laesst_den_Proxy_stehen()
    {
        // Something must answer on 3030 so the start gets past the dikasweb check.
        using var dikasweb = Horcht(3030);
        var zeilen = new List<string>();
        // The start fails later, but the config and settings written before must remain.
        await Assert.ThrowsAnyAsync<Exception>(() => Zenrono.StartServer(new SystemLicense { OnlineName = "testkasse" },
            "123456789", "dikasweb").ForEachAsync(zeilen.Add));

        Assert.Contains("dikasweb antwortet auf Port 3030.", zeilen);
        var web = JsonSerializer.Deserialize<ZenronoServerConfig>(File.ReadAllText(ZenronoService.WebKonfigPfad))!;
        Assert.Equal(("testkasse", "123456789"), (web.AltDatabase, web.InitKey));
        Assert.True(Cfg is { IsLocalServer: true, DatabaseName: "testkasse", ServerService: "dikasweb" });
        Assert.Contains(":3040;", File.ReadAllText(Kasse));
        Assert.False(File.Exists(AppPaths.LicenseFile));
    }

    [Fact]
    public async Task Umschalten_und_Paketkanal_ueber_SystemController()
    {
        var c = Controller();
        Assert.Equal("dikasweb", Wert(await c.GetSwitchStatus()).Message);
        Assert.True(Wert(c.SwitchNext("web")).IsOk);
        var protokoll = Wert(await c.WaitForComplete());
        // Switching fails here, and the proxy must still point at 3040.
        Assert.Contains("Passe nginx-Config an (Port 3030", protokoll);
        Assert.Contains("ERROR: ", protokoll);
        Assert.Contains(":3040;", File.ReadAllText(Kasse));

        var conf = ChannelEndpoints.PacmanConfPath;
        // Main is active and beta commented out; switching swaps the comment marks.
        File.WriteAllText(conf, "[main]\nSigLevel = Optional\nServer = https://repo.example/main\n#[beta]\n#SigLevel = Optional\n#Server = https://repo.example/beta\n");
        Assert.Equal("main", Wert(c.GetRepoChannel()).Message);
        Assert.True(Wert(await c.SetRepoChannel("beta")).IsOk);
        Assert.Equal("beta", Wert(c.GetRepoChannel()).Message);
        Assert.StartsWith("#[main]", File.ReadAllText(conf));
        Assert.Contains("ZENRONO_LICENSE_SERVER_URL=http://127.0.0.1:3090", File.ReadAllText(ZenronoService.LizenzserverDropin));
    }

    [Fact]
    public async Task CouchDB_Upgrade_endet_mit_Fehler_wenn_pacman_scheitert()
    {
        var c = Controller();
        Assert.True(Wert(c.UpgradeSystem()).IsOk);
        var protokoll = Wert(await c.WaitForComplete());
        Assert.Contains("ERROR: Das Update von CouchDB ist fehlgeschlagen (pacman endete mit Code ", protokoll);
        // A failed CouchDB update must stop before the upgrade is prepared.
        Assert.DoesNotContain("Upgrade von 1.7 vorbereitet", protokoll);
    }

    [Fact]
    public async Task Wlan_Routen_laufen_durch_SystemController()
    {
        var suche = Wert(await Controller().ScanWifi());
        Assert.True(suche.IsOk);
        Assert.Empty(suche.Data!);
    }

    [Fact]
    public void Proxy_Umschaltung_trifft_nur_die_Frontend_Ports_und_hebt_die_Zeitlimits()
    {
        const string alt = "  location / {\n    proxy_pass http://127.0.0.1:3030;\n    proxy_read_timeout 60s;\n  }\n"
                           + "  location /prisavan/ {\n    proxy_pass http://127.0.0.1:3000;\n  }\n";
        // Only the frontend location moves to 3040 and gets 600 s timeouts; 3000 stays. A second
        // call changes nothing, and text without a frontend proxy_pass throws.
        var neu = ZenronoService.MitZielport(alt, 3040);

        Assert.Contains("proxy_pass http://127.0.0.1:3040;\n    proxy_send_timeout 600s;\n    proxy_read_timeout 600s;", neu);
        Assert.Contains("proxy_pass http://127.0.0.1:3000;\n", neu);
        Assert.Equal(neu, ZenronoService.MitZielport(neu, 3040));
        Assert.Throws<InvalidOperationException>(() => ZenronoService.MitZielport("proxy_pass http://127.0.0.1:3000;", 3030));
    }

    [Fact]
    public async Task Startabgleich_lief_beim_Serverstart()
    {
        string[] erwartet = ["Cloud-Demo: ", "Kassen-Proxy-Abgleich: ", "Installationsziel: ", "Lokaler Server: ", "CouchDB-Zugang: "];
        // The startup steps run in the background; poll for up to 5 s.
        for (var i = 0; i < 50 && !erwartet.All(e => Zeilen().Any(z => z.StartsWith(e))); i++)
            await Task.Delay(100);
        Assert.All(erwartet, e => Assert.Contains(Zeilen(), z => z.StartsWith(e)));

        string[] Zeilen() { lock (programm.Protokoll) return [.. programm.Protokoll]; }
    }

    [Fact]
    public async Task Cloud_Demo_gilt_bis_zum_naechsten_Start()
    {
        using var demo = Horcht(3091);
        const string url = "http://127.0.0.1:3091/gastro/box-1";
        var vorher = Cfg.TargetServerUrl;

        await Zenrono.StartCloudDemo(url).LastAsync();
        Assert.Equal((url, true), (Cfg.TargetServerUrl, Cfg.IsTargetServer));

        // The next start resets the target and deletes the demo marker.
        await Zenrono.ResetTransientDemoOnBootAsync();
        Assert.Equal(vorher, Cfg.TargetServerUrl);
        Assert.False(File.Exists(ZenronoService.DemoMerkerPfad));
    }

    [Fact]
    public async Task Probelauf_Dropin_wird_geschrieben_und_zurueckgenommen()
    {
        var zeilen = new List<string>();
        var beobachter = System.Reactive.Observer.Create<string>(zeilen.Add);
        var lizenz = new SystemLicense { OnlineName = "kasse1", CouchLocalKey = "lokal" };

        await Zenrono.WriteZenronoNextTestConfigAsync(lizenz);
        // The test drop-in sets a database prefix; cleanup stays off during the test run.
        await Zenrono.WriteZenronoNextTestOverridesAsync(beobachter, "kasse1test", null, false);
        Assert.True(await Zenrono.IstTestDropinGesetztAsync());
        Assert.Contains("Environment=\"ZENRONO_DATABASE_PREFIX=kasse1test\"", File.ReadAllText(ZenronoService.ProbelaufDropin));
        Assert.Contains("Aufräumen (Alt-Dokumente löschen) bleibt im Probelauf ausgeschaltet.", zeilen);

        // Restoring removes drop-in and test config and writes the normal config with the original
        // database.
        await Zenrono.RestoreZenronoNextOverridesAsync(beobachter, lizenz);
        Assert.False(await Zenrono.IstTestDropinGesetztAsync());
        Assert.False(File.Exists(ZenronoService.NextProbelaufKonfigPfad));
        Assert.Contains("\"AltDatabase\": \"kasse1\"", File.ReadAllText(ZenronoService.NextKonfigPfad));
    }

    [Fact]
    public async Task Umbau_wird_nur_mit_Marke_nachgeholt_und_scheitert_hier_am_Paket()
    {
        var umbau = Sp.GetRequiredService<UmbauDikaswebNachholen>();
        // Without a marker there is nothing to do: success and no status file.
        Sp.GetRequiredService<IConfigService>().Update(c => c.ServerService = null);
        Assert.True(await umbau.EinrichtenAsync(default));
        Assert.False(File.Exists(UmbauVorbereitung.StatusPfad));

        // With a marker the package install fails here, leaving an error file and the status
        // "gestoert".
        File.WriteAllText(UmbauDikasweb.MarkePfad, "{\"AltDatabase\":\"altkasse\",\"JwtSecretKey\":\"j\"}");
        try
        {
            Assert.False(await umbau.EinrichtenAsync(default));
            Assert.Contains("dikasweb nach dem Umbau nicht eingerichtet: Paket dikasweb installieren", File.ReadAllText(UmbauDikasweb.FehlerPfad));
            Assert.Contains("\"Zustand\": \"gestoert\"", File.ReadAllText(UmbauVorbereitung.StatusPfad));

            // Once a server service is set, marker and error file are discarded.
            Sp.GetRequiredService<IConfigService>().Update(c => c.ServerService = "dikasnext");
            Assert.True(await umbau.EinrichtenAsync(default));
            Assert.False(File.Exists(UmbauDikasweb.MarkePfad));
            Assert.False(File.Exists(UmbauDikasweb.FehlerPfad));
        }
        finally
        {
            // Removed even on failure so later tests do not find a leftover marker.
            File.Delete(UmbauDikasweb.MarkePfad);
            File.Delete(UmbauVorbereitung.StatusPfad);
        }
    }

    /// <summary>CouchDB nur mit Anmeldung und Admin-Passwort; null: nicht erreichbar.</summary>
    private sealed class Couch(string? passwort) : HttpMessageHandler
    {
        public string? Passwort = passwort;
        public int Gesetzt;

        /// <summary>
        /// Unreachable when the password is null; a POST checks the password in the JSON body;
        /// other requests need Basic "admin:&lt;password&gt;" and set the new password from the
        /// body, counted in Gesetzt.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage a, CancellationToken ct)
        {
            if (Passwort is null) throw new HttpRequestException("Verbindung abgelehnt");
            if (a.Method == HttpMethod.Post)
                return Antwort((await a.Content!.ReadFromJsonAsync<JsonElement>(ct)).GetProperty("password").GetString() == Passwort);
            if (Encoding.UTF8.GetString(Convert.FromBase64String(a.Headers.Authorization!.Parameter!)) != "admin:" + Passwort)
                return Antwort(false);
            (Passwort, Gesetzt) = (JsonSerializer.Deserialize<string>(await a.Content!.ReadAsStringAsync(ct)), Gesetzt + 1);
            return Antwort(true);
        }

        private static HttpResponseMessage Antwort(bool ok) => new(ok ? HttpStatusCode.OK : HttpStatusCode.Unauthorized);
    }

    /// <summary>
    /// CouchDB still on the old password gets the new one set once; already on the new one, it is
    /// promoted without setting; an unknown password fails; unreachable stays pending.
    /// </summary>
    [Theory]
    [InlineData("admin", RotationOutcome.Promoted, 1)]
    [InlineData("neu-vorbereitet", RotationOutcome.Promoted, 0)]
    [InlineData("fremd", RotationOutcome.Failed, 0)]
    [InlineData(null, RotationOutcome.StillPending, 0)]
    public async Task Admin_Rotation_uebernimmt_erst_was_CouchDB_annimmt(string? couchPasswort, RotationOutcome erwartet, int gesetzt)
    {
        var (couch, einstellungen) = (new Couch(couchPasswort), DispatchProxy.Create<IConfigService, Leer>());
        var cfg = einstellungen.CurrentConfig;
        var rotation = new CouchAdminRotationService(NullLogger<CouchAdminRotationService>.Instance,
            einstellungen, Sp.GetRequiredService<IOsToolsService>(), Zenrono, new HttpClient(couch));
        Assert.True(await rotation.PrepareAsync());
        // A fresh pending password has 32 characters; it is then replaced by a known value.
        Assert.Equal(32, cfg.PendingCouchAdminPassword!.Length);
        cfg.PendingCouchAdminPassword = "neu-vorbereitet";

        Assert.Equal(erwartet, await rotation.PromoteAsync());

        Assert.Equal(gesetzt, couch.Gesetzt);
        var uebernommen = erwartet == RotationOutcome.Promoted;
        (string?, string?) soll = uebernommen ? ("neu-vorbereitet", null) : (null, "neu-vorbereitet");
        Assert.Equal(soll, (cfg.CouchAdminPassword, cfg.PendingCouchAdminPassword));
        // A second PrepareAsync returns false after promotion and true while the pending password
        // is still open.
        Assert.True(await rotation.PrepareAsync() != uebernommen);
    }

    /// <summary>
    /// Network errors, 5xx, timeouts and socket errors count as operating problems; a 403 shows the
    /// server's reason; other errors pass their message through.
    /// </summary>
    public static readonly TheoryData<Exception, bool, string> LizenzFehler = new()
    {
        { new HttpRequestException("Connection refused"), true, "Der Lizenzserver ist nicht erreichbar" },
        { new HttpRequestException("x", null, HttpStatusCode.BadGateway), true, "Der Lizenzserver hat einen Fehler gemeldet (HTTP 502)" },
        { new HttpRequestException("gesperrt", null, HttpStatusCode.Forbidden), false, "Der Lizenzserver hat den Schlüssel abgelehnt: gesperrt" },
        { new TaskCanceledException(), true, "Der Lizenzserver antwortet nicht (Zeitüberschreitung)" },
        { new InvalidOperationException("x", new SocketException()), true, "Der Lizenzserver ist nicht erreichbar" },
        { new InvalidOperationException("Lizenz kaputt"), false, "Lizenz kaputt" },
    };

    [Theory]
    [MemberData(nameof(LizenzFehler))]
    public void Lizenzfehler_werden_fuer_den_Anwender_erklaert(Exception fehler, bool betrieb, string text)
    {
        Assert.Equal(betrieb, LizenzFehlerText.IstBetriebsproblem(fehler));
        Assert.StartsWith(text, LizenzFehlerText.FuerAnwender(fehler));
    }
}
