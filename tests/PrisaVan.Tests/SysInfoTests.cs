/*
 * Tests for the system info. The running program's SignalR hub pushes a redacted snapshot after a
 * setting changes. Unit tests cover redacting secrets, the display key kept on disk, when a
 * second-screen URL exists, the ttyd port probe, reading the hardware watchdog from sysfs, and the
 * boot-splash sequence. Fakes built with Attrappe.Neu answer interface calls by method name, so
 * each test decides which OS and config calls succeed and what they return.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services;
using PrisaVan.Services.Platform;

namespace PrisaVan.Tests;

/// <summary>Die Systeminfo ueber den Hub des laufenden Programms.</summary>
[Collection("Programm")]
public class SysInfoHubTests(ProgrammFixture programm)
{
    [Fact]
    public async Task Hub_sendet_die_Systeminfo_geschwaerzt_und_neu_nach_einer_Einstellung()
    {
        // An unbounded channel keeps every pushed update, so none are lost while the test waits.
        var post = Channel.CreateUnbounded<JsonElement>();
        await using var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(programm.Fabrik.Server.BaseAddress, "hubs/sysinfo"), o =>
            {
                // Sends the hub's HTTP traffic into the in-memory test server, with long polling
                // as the only transport.
                o.HttpMessageHandlerFactory = _ => programm.Fabrik.Server.CreateHandler();
                o.Transports = HttpTransportType.LongPolling;
                o.Headers["X-Test-Absender"] = "127.0.0.1";
            }).Build();
        hub.On<JsonElement>("SysInfoUpdated", info => post.Writer.TryWrite(info));
        await hub.StartAsync();

        var config = programm.Fabrik.Services.GetRequiredService<IConfigService>();
        // A unique path makes the wanted update recognisable among earlier pushes.
        var pfad = "/opt/sumatra-" + Guid.NewGuid().ToString("N");
        config.Update(c => c.SumatraPfad = pfad);
        using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        JsonElement info;
        // Reads updates until one carries the new path. The 60-second token ends the wait with an
        // exception if that update never comes.
        do info = await post.Reader.ReadAsync(frist.Token);
        while (info.GetProperty("AppConfig").GetProperty("SumatraPfad").GetString() != pfad);

        var cfg = info.GetProperty("AppConfig");
        // The pushed copy has the admin password null and the local key empty, while the live
        // config still holds "admin", so redaction works on a copy.
        Assert.Equal(JsonValueKind.Null, cfg.GetProperty("CouchAdminPassword").ValueKind);
        Assert.Equal("", cfg.GetProperty("CouchLocalKey").GetString());
        Assert.Equal("admin", config.CurrentConfig.CouchAdminPassword);
        // The display key is 16 upper-case hex characters.
        Assert.Matches("^[0-9A-F]{16}$", info.GetProperty("DisplayKey").GetString());
        Assert.False(info.GetProperty("TtydEnabled").GetBoolean());
        // Resets the setting, since the running program is shared with other tests.
        config.Update(c => c.SumatraPfad = string.Empty);
    }
}

public class SysInfoTests
{
    [Fact]
    public void Schwaerzen_leert_jedes_Geheimnis_in_einer_Kopie()
    {
        // Every secret field gets its own value, so its absence in the serialized copy can be
        // checked one by one.
        var cfg = new AppConfig
        {
            LicenseKey = "123456789", CouchAdminPassword = "pw", PendingCouchAdminPassword = "pw2",
            CouchLocalKey = "k", HardwareAgentMasterSecret = "m", AgentDeviceToken = "t", DatabaseName = "wirt",
            DeviceBridge = new() { Secret = "s", AllowFrom = ["10.0.0.2"] },
            Schankanlagen = [new() { Name = "Theke", SystemPasswort = "sp" }],
        };

        var aus = AppConfigGeheimnisse.Geschwaerzt(cfg);

        var text = JsonSerializer.Serialize(aus);
        // The leading quotes make the checks match JSON string values rather than letters inside
        // property names. "\"pw" covers both "pw" and "pw2".
        foreach (var geheim in new[] { "123456789", "\"pw", "\"k\"", "\"m\"", "\"t\"", "\"s\"", "\"sp\"" })
            Assert.DoesNotContain(geheim, text);
        // Non-secret values and list entries survive redaction.
        Assert.Equal(("wirt", "10.0.0.2", "Theke"), (aus.DatabaseName, aus.DeviceBridge.AllowFrom[0], aus.Schankanlagen[0].Name));
        // The original object keeps its secrets.
        Assert.Equal(("pw", "s", "sp"), (cfg.CouchAdminPassword, cfg.DeviceBridge.Secret, cfg.Schankanlagen[0].SystemPasswort));
    }

    [Fact]
    public void DisplayKey_bleibt_ueber_Neustarts_und_ein_ungueltiger_wird_ersetzt()
    {
        var datei = Path.Combine(Directory.CreateTempSubdirectory("anzeige-").FullName, "displaykey");
        // A four-character key is invalid, so the first coordinator must replace and save it. A
        // second instance must read the same key back.
        File.WriteAllText(datei, "kurz");

        var erster = Anzeige(new AppConfig(), false, datei).DisplayKey;

        Assert.NotEqual("kurz", erster);
        Assert.Equal(erster, File.ReadAllText(datei));
        Assert.Equal(erster, Anzeige(new AppConfig(), false, datei).DisplayKey);
    }

    [Theory]
    [InlineData(false, true, "https://kasse.example/", false, "https://kasse.example/admin/display")]
    [InlineData(false, true, null, true, "https://127.0.0.1/admin/display")]
    [InlineData(false, true, null, false, null)]
    [InlineData(false, false, "https://kasse.example", false, null)]
    [InlineData(true, true, "https://kasse.example", false, null)]
    public void Zweiter_Bildschirm_nur_eingerichtet_mit_Monitor_und_nicht_unter_Windows(
        bool windows, bool monitor, string? ziel, bool lokal, string? url)
    {
        var anzeige = Anzeige(new AppConfig { TargetServerUrl = ziel, IsLocalServer = lokal }, windows, null);
        anzeige.SecondMonitorPresent = monitor;

        Assert.Equal(url != null, anzeige.IsEnabled());
        // When enabled, the URL carries the display key as a query parameter.
        Assert.Equal(url == null ? null : $"{url}?displayKey={anzeige.DisplayKey}", anzeige.SecondDisplayUrl());
    }

    [Fact]
    public async Task Ttyd_gilt_als_laufend_wenn_sein_Port_annimmt()
    {
        // The probe must first report false, then true once a loopback listener accepts on
        // TtydProbe.Port.
        var probe = new TtydProbe();
        Assert.False(await probe.IsRunningAsync());
        using var ttyd = new TcpListener(IPAddress.Loopback, TtydProbe.Port);
        ttyd.Start();
        Assert.True(await probe.IsRunningAsync());
    }

    [Fact]
    public void Hardware_Watchdog_aus_sysfs_samt_Neustart_durch_ihn()
    {
        // A missing device directory gives state "fehlt" and not configured.
        var ordner = Directory.CreateTempSubdirectory("watchdog-").FullName;
        var geraet = Path.Combine(ordner, "watchdog0");
        var dropIn = Path.Combine(ordner, "watchdog.conf");
        var fehlt = HardwareWatchdogInfo.Lies(geraet, dropIn);
        Assert.Equal(("fehlt", false), (fehlt.Zustand, fehlt.Eingerichtet));

        Directory.CreateDirectory(geraet);
        // The files mimic sysfs entries with trailing newlines. The test expects bootstatus 32 to
        // be reported as a restart by the watchdog.
        foreach (var (datei, inhalt) in new[] { ("identity", "iTCO_wdt\n"), ("timeout", "30\n"), ("bootstatus", "32\n"), ("state", "active\n") })
            File.WriteAllText(Path.Combine(geraet, datei), inhalt);
        // The drop-in setting RuntimeWatchdogSec is what makes Eingerichtet true.
        File.WriteAllText(dropIn, "[Manager]\nRuntimeWatchdogSec=30\n");
        var info = HardwareWatchdogInfo.Lies(geraet, dropIn);

        Assert.Equal(("aktiv", "iTCO_wdt", (int?)30, true, (bool?)true), (info.Zustand, info.Geraet, info.TimeoutSek, info.Eingerichtet, info.NeustartDurchWatchdog));
    }

    /// <summary>
    /// The calls expected when no splash is shown: query the system state, mask plymouth-quit, quit
    /// plymouth, and stop the unit.
    /// </summary>
    private const string OhneSplash = "systemctl is-system-running|Mask plymouth-quit.service|sudo plymouth quit|Stop plymouth-quit.service";

    /// <summary>
    /// Cases: a system already running shows no splash. A system still starting with the marker
    /// present shows none either. Still starting without the marker, the ping fails, so plymouthd
    /// is started and the splash shown; after the UI URL check it quits while keeping the splash,
    /// then quits fully.
    /// </summary>
    [Theory]
    [InlineData("running\n", false, OhneSplash)]
    [InlineData("starting\n", true, OhneSplash)]
    [InlineData("starting\n", false, "systemctl is-system-running|sudo plymouth --ping|sudo plymouthd --mode=boot --pid-file=/run/plymouth/pid --attach-to-session"
        + "|sudo plymouth --show-splash|Mask plymouth-quit.service|http://127.0.0.1/|sudo plymouth quit --retain-splash|sudo plymouth quit|Stop plymouth-quit.service")]
    public async Task Bootsplash_nur_beim_Systemstart_bis_die_Oberflaeche_steht(string systemd, bool markeDa, string erwartet)
    {
        var aufrufe = new List<string>();
        var os = Attrappe.Neu<IOsToolsService>((m, a) =>
        {
            // Turns each call into one comparable line: program and arguments with "/usr/bin/"
            // removed, the systemd action before the unit, or the checked URL.
            var zeile = m.Name switch
            {
                "RunProgAsync" => ($"{a[0]} " + string.Join(' ', (string[])a[1]!)).Replace("/usr/bin/", ""),
                "SystemdAsync" => $"{a[1]} {a[0]}",
                "CheckUrlAsync" => (string)a[0]!,
                _ => null,
            };
            // Calls mentioning system-update are left out. The lock guards the list against calls
            // from the service's own task.
            if (zeile != null && !zeile.Contains("system-update")) lock (aufrufe) aufrufe.Add(zeile);
            return m.Name switch
            {
                "get_IsLinux" => true,
                // plymouth fehlt: --ping antwortet nicht.
                "RunProgAsync" => Task.FromResult(new ProcessResult { ExitCode = zeile!.EndsWith("--ping") ? 1 : 0, Output = zeile.StartsWith("systemctl") ? systemd : "" }),
                "SystemdAsync" or "CheckUrlAsync" => Task.FromResult(true),
                _ => null,
            };
        });
        var ordner = Directory.CreateTempSubdirectory("plymouth-").FullName;
        var marke = Path.Combine(ordner, "bootsplash-gezeigt");
        if (markeDa) File.WriteAllText(marke, "");
        // Zero delays and files in a temporary folder let the run finish fast without touching the
        // machine's own marker or key.
        var dienst = new PlymouthService(NullLogger<PlymouthService>.Instance, os,
            Attrappe.Neu<IConfigService>((m, _) => m.Name == "get_IsAutoInstall" ? false : null),
            new HostingEnvironment { EnvironmentName = "Production" })
        {
            BootMarke = marke, DisplayKeyDatei = Path.Combine(ordner, "displaykey"),
            UiReadyVerzoegerung = TimeSpan.Zero, RetainSplashVerzoegerung = TimeSpan.Zero,
        };
        // The UI is reported ready before start, so the service can finish its sequence.
        dienst.NotifyUiReady();

        await dienst.StartAsync(default);
        await dienst.ExecuteTask!.WaitAsync(TimeSpan.FromSeconds(20));
        await dienst.StopAsync(default);

        Assert.Equal(erwartet.Split('|'), aufrufe);
        // The marker exists afterwards only if it already did or the splash was shown.
        Assert.Equal(markeDa || erwartet.Contains("show-splash"), File.Exists(marke));
    }

    /// <summary>
    /// Builds a display coordinator whose config fake returns cfg for any call.
    /// </summary>
    private static DisplayCoordinator Anzeige(AppConfig cfg, bool windows, string? datei) =>
        new(NullLogger<DisplayCoordinator>.Instance, Attrappe.Neu<IConfigService>((_, _) => cfg), windows, datei);
}
