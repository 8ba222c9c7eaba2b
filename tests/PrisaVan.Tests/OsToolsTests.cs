/*
 * Runs OsToolsService against the real /bin/sh, checking output, error stream, exit code and
 * environment. It also checks that a time limit ends the whole process tree, and that the
 * PacmanStrom observable emits lines as they arrive and then a final "quit <code>" line. Further
 * tests check PacmanVersion.Vergleiche ordering and equality, and one USB/IP route through the
 * running program.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reactive.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using PrisaVan.Services;
using PrisaVan.Services.AutoUpdate;

namespace PrisaVan.Tests;

public class OsToolsTests
{
    private readonly OsToolsService _os = new(NullLogger<OsToolsService>.Instance);

    [Fact]
    public async Task Programm_liefert_Ausgabe_Fehlerausgabe_Exitcode_und_sieht_die_Umgebung()
    {
        // Writes to stdout and stderr and exits with 3, so all three fields are checked at once.
        // GRUSS reaches the shell only through the dictionary.
        var ergebnis = await _os.RunProgAsync("/bin/sh", ["-c", "echo \"$GRUSS\"; echo kaputt >&2; exit 3"],
            new Dictionary<string, string> { ["GRUSS"] = "hallo" });

        Assert.Equal((3, "hallo\n", "kaputt\n"), (ergebnis.ExitCode, ergebnis.Output, ergebnis.Error));
    }

    [Fact]
    public async Task Zeitlimit_beendet_den_ganzen_Prozessbaum_und_behaelt_die_Ausgabe()
    {
        var uhr = Stopwatch.StartNew();
        // Das Kind haelt die Ausgabe offen: ohne Baum-Ende liefe der Lauf bis in die Nachfrist.
        var ergebnis = await _os.RunProgAsync("/bin/sh", ["-c", "sleep 30 & echo $!; wait"], zeitlimit: TimeSpan.FromSeconds(1));

        // The child prints its PID and the shell waits on it. Finishing in under four seconds with
        // a one-second limit means the tree was ended, not just the shell.
        Assert.True(uhr.Elapsed < TimeSpan.FromSeconds(4), uhr.Elapsed.ToString());
        Assert.Equal(OsToolsService.ZeitlimitExitCode, ergebnis.ExitCode);
        Assert.Contains("Zeitlimit", ergebnis.Error);
        var kind = $"/proc/{ergebnis.Output.Trim()}/stat";
        // The sleep child must be gone or a zombie. The third field of /proc/<pid>/stat is the
        // state letter, and Z marks a zombie.
        Assert.True(!File.Exists(kind) || File.ReadAllText(kind).Split(' ')[2] == "Z", "sleep lebt noch");
    }

    [Fact]
    public async Task Pacman_Strom_liefert_Zeilen_sobald_sie_kommen_und_zuletzt_quit()
    {
        var zeilen = new List<(string Zeile, TimeSpan Zeit)>();
        var uhr = Stopwatch.StartNew();
        // The callback passes each line on through melde and returns the exit code, which becomes
        // the trailing quit line.
        await _os.PacmanStrom(null, [], false, async melde =>
                (await _os.LaufAsync("/bin/sh", ["-c", "echo eins; sleep 1; echo zwei >&2; exit 3"], null, null, melde)).ExitCode)
            .ForEachAsync(z => zeilen.Add((z, uhr.Elapsed)));

        var eins = zeilen.Single(z => z.Zeile == "eins");
        var zwei = zeilen.Single(z => z.Zeile == "zwei");
        // More than 800 ms between the two lines shows that "eins" was delivered during the
        // one-second sleep, not buffered until the process exited.
        Assert.True(zwei.Zeit - eins.Zeit > TimeSpan.FromMilliseconds(800), "eins kam erst mit dem Ende");
        Assert.Equal("quit 3", zeilen[^1].Zeile);
    }

    [Fact]
    public async Task Pacman_Strom_meldet_ein_nicht_startbares_Programm_ueber_OnError()
    {
        var strom = _os.PacmanStrom(null, [], false, async melde =>
            (await _os.LaufAsync("/gibt/es/nicht", null, null, null, melde)).ExitCode);

        // A missing executable surfaces as Win32Exception through OnError once the observable is
        // collected.
        await Assert.ThrowsAsync<Win32Exception>(async () => await strom.ToList());
    }

    [Theory]
    [InlineData("1.0a 1.0b 1.0beta 1.0p 1.0pre 1.0rc 1.0 1.0.a 1.0.1")]
    [InlineData("1 1.0 1.1 1.1.1 1.2 1.9 1.10 2.0 3.0.0 10")]
    [InlineData("1.7-6 2.0-1 1:001 1:3.6-1 2:1.0-1")]
    [InlineData("1.5-1 1.5-2 1.5-10 1.5.1 1..5")]
    public void Pacman_Versionen_aufsteigend(string kette)
    {
        // Every pair in a row is compared both ways, so each row must be strictly ascending and
        // the comparison antisymmetric.
        var versionen = kette.Split(' ');
        for (var i = 0; i < versionen.Length; i++)
            for (var j = i + 1; j < versionen.Length; j++)
                Assert.True(PacmanVersion.Vergleiche(versionen[i], versionen[j]) == -1
                            && PacmanVersion.Vergleiche(versionen[j], versionen[i]) == 1,
                    $"{versionen[i]} < {versionen[j]}");
    }

    /// <summary>
    /// Equal pairs: a release suffix on one side only, leading zeros, an explicit epoch 0, and "_"
    /// as a separator.
    /// </summary>
    [Theory]
    [InlineData("2.0", "2.0-13")]
    [InlineData("1.001", "1.1")]
    [InlineData("0:1.0", "1.0")]
    [InlineData("1_0", "1.0")]
    public void Pacman_Versionen_gleich(string a, string b) => Assert.Equal(0, PacmanVersion.Vergleiche(a, b));
}

/// <summary>Die USB/IP-Routen durch das laufende Programm, mit Debians usbip (.ci/run).</summary>
[Collection("Programm")]
public class UsbIpRoutenTests(ProgrammFixture programm)
{
    [Fact]
    public async Task Liste_eines_Servers_meldet_den_Fehler_von_usbip()
    {
        // Asking the loopback host for its device list must come back with IsOk false and the host
        // named in Message.
        var antwort = JsonDocument.Parse(await programm.Client().GetStringAsync("/rest/usbip/list/127.0.0.1")).RootElement;

        Assert.False(antwort.GetProperty("IsOk").GetBoolean());
        Assert.Contains("127.0.0.1", antwort.GetProperty("Message").GetString());
    }
}
