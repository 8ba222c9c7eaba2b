/*
 * Drives device hotplug events and TSE handling through the shared program. Udev notifications are
 * posted to its REST endpoint, and the effects are observed through services, the fixture's log
 * lines, or the state of the counterpart stub app that serves the core and till TSE routes. Warte
 * polls for anything that happens in the background instead of sleeping a fixed time. Health
 * grading, the startup device search and the fstab rewrite are tested directly with recording
 * fakes. One Linux-only test formats a real NTFS image and mounts it.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services;

namespace PrisaVan.Tests;

/// <summary>Geräte-Ereignisse (udev) und die TSE: durch das Programm, die TSE-Routen von Kern und
/// Kasse im Platzhalter (stubs/Gegenstellen), der Stick als NTFS-Abbild in einem eigenen Ordner.</summary>
[Collection("Programm")]
public class GeraeteTests(ProgrammFixture programm)
{
    private T Dienst<T>() where T : notnull => programm.Fabrik.Services.GetRequiredService<T>();
    /// <summary>
    /// The fixture's log list is read under a lock on itself, because the running program can
    /// append to it while the test reads.
    /// </summary>
    private bool Geloggt(string anfang) { lock (programm.Protokoll) return programm.Protokoll.Any(z => z.StartsWith(anfang)); }

    /// <summary>
    /// Polls every 100 ms for up to the given number of seconds, then asserts once more. A
    /// condition that never holds therefore fails with an assert instead of hanging.
    /// </summary>
    internal static async Task Warte(Func<bool> bedingung, int sekunden = 15)
    {
        for (var i = 0; i < sekunden * 10 && !bedingung(); i++) await Task.Delay(100);
        Assert.True(bedingung());
    }

    private static async Task<WebApplication> GegenstellenStarten()
    {
        // Starts the stub app on fixed local ports, with its logging reduced to warnings.
        var app = Gegenstellen.Programm.Bauen(["--urls", "http://127.0.0.1:3040;https://127.0.0.1:443", "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        return app;
    }

    private Task<HttpResponseMessage> Udev(string weg, string geraet, string devname = "") =>
        programm.Client().PostAsJsonAsync($"/rest/udev/{weg}", new UdevDevice { Device = geraet, Devname = devname });

    [Fact]
    public async Task Udev_Drucker_weckt_die_Druckbruecke_Baltech_wird_eingeschaltet_und_gestartet()
    {
        var gemeldet = 0;
        // Counts change signals from the print device watcher. Interlocked is used because the
        // handler may run on a different thread from the test.
        Dienst<DruckGeraeteSignal>().Geaendert += () => Interlocked.Increment(ref gemeldet);
        // Both a bare usb/lp0 and a full /dev path count as printer devices, and each must raise
        // exactly one signal.
        Assert.Equal("ok", await (await Udev("remove", "usb/lp0")).Content.ReadAsStringAsync());
        await Warte(() => gemeldet == 1);
        await Udev("add", "/dev/usb/lp1");
        await Warte(() => gemeldet == 2);

        var config = Dienst<IConfigService>();
        // Switching the reader flag off first lets the test see a udev add turn it back on.
        config.Update(c => c.NfcBaltech = false);
        await Udev("add", "Baltech", "/dev/ttyACM0");
        await Warte(() => config.CurrentConfig.NfcBaltech);
        // A second add, in lower case and with the flag now on, must lead to the reader start
        // being logged.
        await Udev("add", "baltech", "/dev/ttyACM0");
        await Warte(() => Geloggt("Start Baltech-Leser"));
        // Restores the flag and stops the reader, so the shared program is left as it was.
        config.Update(c => c.NfcBaltech = false);
        Dienst<NfcBaltechService>().Stop();
    }

    [Fact]
    public async Task Udev_Tse_ohne_einhaengbares_Geraet_wird_nicht_aktiviert_Entfernen_initialisiert_den_Kern_neu()
    {
        await using var gegenstellen = await GegenstellenStarten();
        var tse = gegenstellen.Services.GetRequiredService<Gegenstellen.Tse.Zustand>();

        // A path in the test folder that is not a mountable device makes mounting fail. The TSE is
        // therefore not activated, and the core stub sees no reinitialisation.
        await Udev("add", "TSE", Path.Combine(programm.Ordner, "sdz1"));
        await Warte(() => Geloggt("TSE konnte nicht gemountet werden"));
        Assert.Equal(0, tse.Reinitialisierungen);
        // Removing the TSE still reinitialises the core once, even though activation had failed.
        await Udev("remove", "tse");
        await Warte(() => tse.Reinitialisierungen == 1);
    }

    [Fact, System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public async Task Tse_Stick_wird_in_eigenen_Punkt_eingehaengt_und_bis_gesund_nachgemeldet()
    {
        var ordner = Directory.CreateTempSubdirectory("prisavan-tse-").FullName;
        var bild = Path.Combine(ordner, "tse.img");
        var punkt = Path.Combine(ordner, "mnt");
        // Creates an 8 MiB file and formats it as NTFS, using the label the device search looks
        // for.
        using (var datei = File.Create(bild)) datei.SetLength(8 << 20);
        Assert.Equal(0, Ausfuehren("mkntfs", "-F", "-Q", "-L", "SWISSBIT", bild));
        await using var gegenstellen = await GegenstellenStarten();
        var tse = gegenstellen.Services.GetRequiredService<Gegenstellen.Tse.Zustand>();
        // The core stub fails reinitialisation, so the first grading after plug-in is bad and the
        // follow-up announcements keep running.
        tse.ReinitFehler = "TSE antwortet nicht";
        // Built by hand so the OS tools mount into the test folder, with short timings, and with
        // the other dependencies taken from the shared program.
        var aktivierung = new TseActivationService(Dienst<ILogger<TseActivationService>>(),
            new OsToolsService(Dienst<ILogger<OsToolsService>>(), punkt), Dienst<IAvahiService>(), null,
            TimeSpan.Zero, TimeSpan.Zero, 1, Dienst<ILocalTseProbe>(), TimeSpan.FromMilliseconds(100));
        try
        {
            await aktivierung.OnTsePluggedAsync(bild);
            // The mount table must show the image mounted at the private point through FUSE.
            Assert.Contains($" {punkt} fuseblk ", File.ReadAllText("/proc/self/mounts"));
            // All nine permission bits must be set on the mount point.
            Assert.Equal((UnixFileMode)0x1FF, File.GetUnixFileMode(punkt) & (UnixFileMode)0x1FF); // umask=000
            Assert.Equal(1, tse.Reinitialisierungen);

            // Der Kern meldet einen Fehlschlag: Avahi wird je neuer Stufe angekündigt, bis die TSE gesund ist.
            await Warte(() => Geloggt("TSE-Stufe (Start) -> bad"));
            // Making the stub healthy lets the follow-up loop reach ok and finish. Nachlauf is
            // awaited with a 15 s bound.
            tse.IsAvailable = tse.HasPassedSelfTest = tse.HasValidTime = true;
            await aktivierung.Nachlauf!.WaitAsync(TimeSpan.FromSeconds(15));
            Assert.True(Geloggt("TSE-Stufe bad -> ok"));

            // Clearing the failure before unplugging lets the second reinitialisation succeed,
            // which brings the count to 2.
            tse.ReinitFehler = null;
            await aktivierung.OnTseUnpluggedAsync();
            Assert.Equal(2, tse.Reinitialisierungen);
        }
        finally
        {
            Ausfuehren("umount", punkt);
            Directory.Delete(ordner, true);
        }
    }

    [Fact]
    public async Task Tse_Zustand_der_Kasse_wie_SystemInfo_ihn_zeigt()
    {
        var probe = Dienst<ILocalTseProbe>();
        await using (var gegenstellen = await GegenstellenStarten())
        {
            // The probe reads the till's TSE state from the stub. A cloud TSE whose certificate
            // expires in 30 days grades as soon.
            var tse = gegenstellen.Services.GetRequiredService<Gegenstellen.Tse.Zustand>();
            (tse.IsConfigured, tse.IsAvailable, tse.IsCloudTse) = (true, true, true);
            tse.CertificateExpirationDate = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds();
            var zustand = await probe.GetAsync();
            Assert.Equal("soon", TseHealth.Level(zustand, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        }
        // After the stub is disposed, the probe returns null, which grades as none.
        Assert.Null(await probe.GetAsync());
        Assert.Equal("none", TseHealth.Level(null, 0));
    }

    /// <summary>
    /// Each row grades at now=1000. An unconfigured TSE gives none and an unknown configuration
    /// gives bad. A local TSE without valid time is bad. A cloud TSE with expiry 0 is ok, but
    /// expiry at now is bad. A local TSE is ok with 7776000 s (90 days) left and soon one second
    /// earlier. Only ok and soon count as healthy.
    /// </summary>
    [Theory]
    [InlineData(false, false, false, false, false, 0, "none")]
    [InlineData(null, false, false, false, false, 0, "bad")]
    [InlineData(true, true, false, true, false, 0, "bad")]
    [InlineData(true, true, true, false, false, 0, "ok")]
    [InlineData(true, true, true, false, false, 1000, "bad")]
    [InlineData(true, true, false, true, true, 1000 + 7776000, "ok")]
    [InlineData(true, true, false, true, true, 1000 + 7775999, "soon")]
    public void Tse_Stufen(bool? eingerichtet, bool verfuegbar, bool cloud, bool selbsttest, bool zeit, long ablauf, string stufe)
    {
        var tse = new TseStatus { IsConfigured = eingerichtet, IsAvailable = verfuegbar, IsCloudTse = cloud,
            HasPassedSelfTest = selbsttest, HasValidTime = zeit, CertificateExpirationDate = ablauf };
        Assert.Equal(stufe, TseHealth.Level(tse, 1000));
        Assert.Equal(stufe is "ok" or "soon", TseHealth.IsHealthy(stufe));
    }

    /// <summary>
    /// Each row pairs the device list output with the mount point output. An unmounted sdb1 without
    /// a label is picked. An unmounted partition with the lower-case label is picked over the root
    /// one. A partition that already has a mount point is skipped. A list without a candidate
    /// activates nothing.
    /// </summary>
    [Theory]
    [InlineData("/dev/sdb1 5AFD-8706 \n", "/dev/sdb1\n", "/dev/sdb1")]
    [InlineData("/dev/sda1 1234 root\n/dev/sdc1  swissbit\n", "/dev/sdc1\n", "/dev/sdc1")]
    [InlineData("/dev/sdb1 5AFD-8706 SWISSBIT\n", "/dev/sdb1 /mnt/tse\n", null)]
    [InlineData("/dev/sda1 1234 root\n", "", null)]
    public async Task Tse_Suche_beim_Start(string liste, string punkte, string? aktiviert)
    {
        // A dispatch proxy records OS calls. Commands containing MOUNTPOINT get the mount output,
        // and all others get the device list.
        var os = DispatchProxy.Create<IOsToolsService, WlanTests.OsAufzeichnung>();
        ((WlanTests.OsAufzeichnung)(object)os).Antwort = a => new ProcessResult { Output = a.Contains("MOUNTPOINT") ? punkte : liste };
        var aktivierung = new Aufzeichnung();
        // A separate config file for each expected result keeps the rows apart inside the shared
        // program folder.
        using var config = new ConfigService(NullLogger<ConfigService>.Instance, Path.Combine(programm.Ordner, $"suche-{aktiviert}.json"));
        var suche = new TseMountService(NullLogger<TseMountService>.Instance, os, config, aktivierung, 2, TimeSpan.FromMilliseconds(10));

        // StartAsync begins the search in the background, so the fixed 300 ms wait gives it time
        // to finish before the recorded devices are compared.
        await suche.StartAsync(default);
        await Task.Delay(300);
        Assert.Equal(aktiviert is null ? [] : [aktiviert], aktivierung.Geraete);
    }

    /// <summary>
    /// Records activation calls instead of mounting anything.
    /// </summary>
    private sealed class Aufzeichnung : ITseActivationService
    {
        public List<string> Geraete { get; } = new();
        public Task OnTsePluggedAsync(string devname) { Geraete.Add(devname); return Task.CompletedTask; }
        public Task OnTseUnpluggedAsync() => Task.CompletedTask;
    }

    /// <summary>
    /// The TSE line keeps noauto if present and gets umask=000 in place of the uid, gid, umask and
    /// fmask options, with tabs turned into single spaces. An already correct line, or a file with
    /// only commented or other /mnt lines, returns null, meaning nothing needs to change.
    /// </summary>
    [Theory]
    [InlineData("UUID=5AFD-8706\t/mnt/tse\tvfat\tuid=1000,gid=1000,noauto\t0 0\n", "UUID=5AFD-8706 /mnt/tse vfat noauto,umask=000 0 0\n")]
    [InlineData("/dev/sdb1 /mnt/tse vfat umask=022,fmask=0133 0 0", "/dev/sdb1 /mnt/tse vfat umask=000 0 0")]
    [InlineData("/dev/sdb1 /mnt/tse vfat noauto,umask=000 0 0\n", null)]
    [InlineData("# /dev/sdb1 /mnt/tse vfat uid=1000 0 0\n/dev/sdc1 /mnt/tse2 vfat uid=0 0 0\n", null)]
    public void Tse_fstab_Zeile(string fstab, string? neu) => Assert.Equal(neu, TseFstab.Umstellen(fstab));

    /// <summary>
    /// Runs a tool with its output captured and returns the exit code. The cleanup call ignores
    /// that code.
    /// </summary>
    private static int Ausfuehren(string programm, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(programm, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        p.WaitForExit();
        return p.ExitCode;
    }
}
