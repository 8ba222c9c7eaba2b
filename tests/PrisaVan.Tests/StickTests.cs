/*
 * Tests for writing the installer to a USB stick: the REST routes when no stick is present, the
 * ISO download with its free-space and content checks, and how the status combines a status file
 * with the state of a systemd unit. The download tests use a local HTTP server and a temporary
 * folder, so nothing touches real devices.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging.Abstractions;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services;

namespace PrisaVan.Tests;

[Collection("Programm")]
public class StickTests(ProgrammFixture programm)
{
    [Fact]
    public async Task Ohne_Stick_listet_geraete_keinen_und_start_schreibt_nichts()
    {
        var client = programm.Client();
        var geraete = await client.GetAsync("/rest/stick/geraete");
        // The identifier names a device that is not present, so start must answer with IsOk false.
        var start = await client.PostAsJsonAsync("/rest/stick/start", new { Kennung = "/dev/sdz|X|16000000000" });

        Assert.Equal(HttpStatusCode.OK, geraete.StatusCode);
        Assert.DoesNotContain(await geraete.Content.ReadFromJsonAsync<List<StickGeraet>>() ?? [], g => g.Waehlbar);
        Assert.Equal("keiner", (await client.GetFromJsonAsync<StickStatus>("/rest/stick/status"))!.Phase);
        Assert.False((await start.Content.ReadFromJsonAsync<RestResponse>())!.IsOk);
    }

    [Fact]
    public async Task Iso_wird_nur_mit_genug_Platz_vollstaendig_geladen_und_geprueft()
    {
        // Writes the ISO 9660 identifier "CD001" at offset 32769 so the content check accepts the
        // file. The all-zero buffer served as kaputt.iso has no identifier and must be rejected.
        var iso = new byte[40_000];
        "CD001"u8.CopyTo(iso.AsSpan(32769));
        // The server returns bytes by path and null for unknown paths; the test expects that to
        // reach the fetcher as HTTP 404.
        using var server = new Empfaenger(p => p == "/iso/zenrono.iso" ? iso : p == "/kaputt.iso" ? new byte[40_000] : null);
        var ordner = Directory.CreateTempSubdirectory("iso-").FullName;
        // Builds a fetcher for one file, with a free-space function that always returns the given
        // number.
        IsoBeschaffer Beschaffer(string datei, long frei) => new(new HttpClient(), ordner, _ => frei, server.Url + datei);
        var phasen = new List<string>();

        // 40,000 bytes free is exactly the file size but less than size plus Reserve, so the
        // download is refused. With Reserve + 40,000 free it succeeds.
        var knapp = await Assert.ThrowsAsync<StickFehler>(() => Beschaffer("iso/zenrono.iso", 40_000).BeschaffenAsync((_, _) => { }, default));
        var kaputt = await Assert.ThrowsAsync<StickFehler>(() => Beschaffer("kaputt.iso", 1L << 40).BeschaffenAsync((_, _) => { }, default));
        var fehlt = await Assert.ThrowsAsync<StickFehler>(() => Beschaffer("weg.iso", 1L << 40).GroesseErmittelnAsync(default));
        var geladen = await Beschaffer("iso/zenrono.iso", IsoBeschaffer.Reserve + 40_000).BeschaffenAsync((p, n) => phasen.Add($"{p} {n}"), default);

        Assert.StartsWith("Zu wenig Speicherplatz für die Installations-ISO", knapp.Message);
        Assert.Equal("Die geladene Datei ist keine Installations-ISO.", kaputt.Message);
        Assert.Equal("Die Installations-ISO ist nicht abrufbar (HTTP 404).", fehlt.Message);
        Assert.Equal(new BeschaffteIso(Path.Combine(ordner, "zenrono.iso"), 40_000), geladen);
        Assert.Equal(iso, File.ReadAllBytes(geladen.Pfad));
        // Only the final file remains, so no partial download is left in the folder.
        Assert.Single(Directory.GetFiles(ordner));
        // Intermediate download percentages vary, so of "laden" only 0 and 100 are kept. Both
        // phases must report 0 and then 100, in this order.
        Assert.Equal(["laden 0", "laden 100", "pruefen 0", "pruefen 100"], phasen.Where(p => !p.StartsWith("laden") || p is "laden 0" or "laden 100"));
    }

    /// <summary>
    /// Cases: a finished file counts whatever the unit does. An unfinished phase with a running
    /// unit is reported as is. An unfinished phase after the unit stopped becomes an error, with
    /// OhneAbschluss for "kontrolle" and Unterbrochen for "start". Unreadable JSON while the unit
    /// runs is reported as writing at 0 with a hint.
    /// </summary>
    [Theory]
    [InlineData("fertig", false, "fertig|100|")]
    [InlineData("kontrolle", true, "kontrolle|40|")]
    [InlineData("kontrolle", false, "fehler|0|" + UsbStickService.OhneAbschluss)]
    [InlineData("start", false, "fehler|0|" + UsbStickService.Unterbrochen)]
    [InlineData("{kaputt", true, "schreiben|0||" + UsbStickService.StatusGeradeUnlesbar)]
    public async Task Status_folgt_Statusdatei_und_Unit(string phase, bool unitAktiv, string erwartet)
    {
        var pfad = Path.Combine(Directory.CreateTempSubdirectory("stick-").FullName, "status.json");
        // Either the raw broken text or a status at 40 percent for the given phase.
        File.WriteAllText(pfad, phase.StartsWith('{') ? phase : $"{{\"phase\":\"{phase}\",\"prozent\":40,\"auftrag\":\"a1\"}}");
        var (os, werkzeuge) = OsAntworten.Neu();
        werkzeuge.Unit = new SystemDUnit { AbfrageGeglueckt = true, Active = unitAktiv };

        var st = await new UsbStickService(os, null!, NullLogger<UsbStickService>.Instance, pfad).StatusAsync();

        Assert.StartsWith(erwartet, $"{st.Phase}|{st.Prozent}|{st.Fehler}|{st.Hinweis}");
    }
}
