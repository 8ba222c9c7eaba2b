/*
 * Drives the hardware test in three ways: over the running program's REST routes, directly with a
 * one-second run, and through the SMART output parsers. It also runs the auto-install path, which
 * must report an abort to the test machine instead of restarting. An Empfaenger plays the test
 * machine and records each report the code sends. All tests share one ProgrammFixture through the
 * "Programm" collection.
 */
using System.Net.Http.Json;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services;

namespace PrisaVan.Tests;

[Collection("Programm")]
public class HwTestTests(ProgrammFixture programm)
{
    [Fact]
    public async Task Testmodus_startet_zaehlt_die_Restzeit_und_endet_auf_Stop()
    {
        var client = programm.Client();
        // Posts with an empty body and reads a RestResponse, assuming every route answers with a
        // JSON body.
        async Task<RestResponse> Post(string route) =>
            (await (await client.PostAsync("/rest/hwtest/" + route, null)).Content.ReadFromJsonAsync<RestResponse>())!;

        // A duration of zero is refused.
        Assert.False((await Post("start/0")).IsOk);
        // The status below expects 120 remaining minutes, so the number in the route counts hours.
        Assert.True((await Post("start/2")).IsOk);
        var laeuft = await client.GetFromJsonAsync<HwTestStatus>("/rest/hwtest/status");
        // A second start during a run is refused with this message.
        Assert.Equal("Der Hardwaretest läuft bereits.", (await Post("start/1")).Message);
        Assert.True((await Post("stop")).IsOk);
        var aus = await client.GetFromJsonAsync<HwTestStatus>("/rest/hwtest/status");

        Assert.Equal((true, "last", 120), (laeuft!.Laeuft, laeuft.Phase, laeuft.RestMin));
        // Stop sets the phase to abgebrochen and clears the remaining time.
        Assert.Equal((false, "abgebrochen", (int?)null), (aus!.Laeuft, aus.Phase, aus.RestMin));
        // With nothing running, a second stop fails.
        Assert.False((await Post("stop")).IsOk);
    }

    [Fact]
    public async Task Kurzer_Lauf_faellt_das_Urteil_und_schickt_den_Bericht()
    {
        using var pruefstand = new Empfaenger();
        // The stub command line points hwtest_server at the local receiver and sets the order
        // A-17, so no real kernel command line is read.
        var dienst = new HwTestService(programm.Fabrik.Services.GetRequiredService<IOsToolsService>(), NullLogger<HwTestService>.Instance,
            cmdlineLeser: () => $"quiet hwtest_server={pruefstand.Url} hwtest_auftrag=A-17");

        Assert.True((await dienst.StartenAsync(TimeSpan.FromSeconds(1))).IsOk);
        // Waits up to 60 s for the first request, which is the report.
        var bericht = await pruefstand.Naechste();
        var status = await dienst.StatusAsync();
        // Polls the status at most 50 times, 100 ms apart (about 5 s), until the run no longer
        // reports running.
        for (var i = 0; status.Laeuft && i < 50; i++, await Task.Delay(100)) status = await dienst.StatusAsync();

        // The report goes to /hwtest/<order>/ergebnis.
        Assert.Equal("/hwtest/A-17/ergebnis", bericht.Pfad);
        Assert.Contains("\"urteil\":\"bestanden\"", bericht.Inhalt);
        Assert.Equal((false, "fertig", "bestanden", "gesendet", "A-17"), (status.Laeuft, status.Phase, status.Urteil, status.Versand, status.Auftrag));
    }

    /// <summary>
    /// The first two rows are running tests: 90% remaining, and 28% completed read as 100 − 28 =
    /// 72. The last two rows have no remaining value, and their findings are the FAILED overall
    /// verdict plus the failed log entry, or the aborted entry alone.
    /// </summary>
    [Theory]
    [InlineData("Self-test execution status:      ( 249)\tSelf-test routine in progress...\n\t\t\t\t\t90% of test remaining.\n", 90, "")]
    [InlineData("Self-test status: Extended self-test in progress (28% completed)\n", 72, "")]
    [InlineData("SMART overall-health self-assessment test result: FAILED!\n# 1  Extended offline    Completed: read failure       90%      4711         123456\n",
        null, "SMART-Gesamturteil /dev/sda: FAILED|SMART-Selbsttest /dev/sda: Completed: read failure")]
    [InlineData("Num  Test_Description  Status                       Power_on_Hours\n 0   Extended          Aborted by host                        4711\n", null, "SMART-Selbsttest /dev/sda: Aborted by host")]
    public void Smart_Selbsttest_Stand_und_Befunde(string ausgabe, int? rest, string befunde)
    {
        Assert.Equal(rest, HwTestService.SelbsttestRest(ausgabe));
        // Findings are checked only when no self-test is running, joined with "|".
        if (rest is null) Assert.Equal(befunde, string.Join("|", HwTestService.SmartBefunde("/dev/sda", ausgabe)));
    }

    /// <summary>Einstellungen eines Rettungssystems mit Auto-Installation (ohne tty1).</summary>
    public class Rettung : DispatchProxy
    {
        /// <summary>
        /// Answers true for exactly the two getters IsAutoInstall and IsRescueSystem; every other
        /// member gets false.
        /// </summary>
        protected override object? Invoke(MethodInfo? m, object?[]? a) => m!.Name is "get_IsAutoInstall" or "get_IsRescueSystem";
    }

    [Fact]
    public async Task Auto_Installation_meldet_den_Abbruch_an_die_Testmaschine_und_startet_nicht_neu()
    {
        using var pruefstand = new Empfaenger();
        var (os, werkzeuge) = OsAntworten.Neu();
        // lsblk lists no block devices, so no install drive can be found; every other tool returns
        // empty output.
        werkzeuge.Ausgabe = a => a.StartsWith("lsblk") ? """{"blockdevices":[]}""" : "";
        var install = new SystemInstallService(NullLogger<SystemInstallService>.Instance, os);
        // A real SystemInstallService runs on the same fake tools and gets the proxy configuration
        // and installer=auto.
        await new AutoInstallService(NullLogger<AutoInstallService>.Instance, DispatchProxy.Create<IConfigService, Rettung>(), os, install,
            cmdlineLeser: () => $"installer=auto hwtest_server={pruefstand.Url} hwtest_auftrag=B9").StartAsync(default);
        var meldung = await pruefstand.Naechste();

        // The abort goes to /hwtest/<order>/installation.
        Assert.Equal("/hwtest/B9/installation", meldung.Pfad);
        Assert.Contains("\"erfolg\":false", meldung.Inhalt);
        Assert.Contains("Fehler: Kein Installationslaufwerk gefunden", meldung.Inhalt);
        // The text reaches FehlerDatei through the fake root write.
        Assert.StartsWith("Installation abgebrochen, kein Neustart: Kein Installationslaufwerk", werkzeuge.Geschrieben[AutoInstallService.FehlerDatei]);
        // No recorded tool call may contain neustart or reboot.
        Assert.DoesNotContain(werkzeuge.Aufrufe, a => a.Contains("neustart") || a.Contains("reboot"));
    }
}
