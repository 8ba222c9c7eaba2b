using System.IO.Compression;
using System.Net.Http.Json;
using System.Text;
using PrisaVan.Services.Update;

namespace PrisaVan.Tests;

/// <summary>Die Routen des Windows-Update-Agenten (unter Linux) und seine Blockmap.</summary>
[Collection("Programm")]
public class WindowsUpdateTests(ProgrammFixture programm)
{
    [Fact]
    public async Task Routen_des_Agenten_antworten_unter_Linux()
    {
        var client = programm.Client();
        async Task<string> Kanal(string kanal) =>
            await (await client.PostAsJsonAsync("/rest/update/channel", new { Channel = kanal })).Content.ReadAsStringAsync();

        // The channel is trimmed and lowercased; "nightly" is refused; stable is set back for
        // later tests.
        Assert.Contains("\"Message\":\"Kanal auf beta gesetzt\"", await Kanal(" Beta "));
        Assert.Contains("\"Message\":\"beta\"", await client.GetStringAsync("/rest/update/channel"));
        Assert.Contains("\"IsOk\":false", await Kanal("nightly"));
        await Kanal("stable");

        Assert.Contains("Update-Check gestartet", await (await client.PostAsync("/rest/update/check-now", null)).Content.ReadAsStringAsync());
        var status = "";
        // Up to 200 polls of 100 ms, i.e. about 20 s, for the background check.
        for (var i = 0; i < 200 && !status.Contains("\"LastResult\":\"key-unavailable\""); i++, await Task.Delay(100))
            status = await client.GetStringAsync("/rest/update/status");
        // Ohne erreichbaren Update-Server: kein Schluessel, kein Update (fail-closed).
        Assert.Contains("\"Enabled\":true,\"Automatisch\":true,\"Channel\":\"stable\"", status);
        Assert.Contains("\"LastResult\":\"key-unavailable\"", status);
    }

    [Fact]
    public void Blockmap_muss_die_Datei_lueckenlos_abdecken()
    {
        // Builds a gzip blockmap with one file, two checksums and the given chunk sizes.
        static byte[] Gz(string sizes)
        {
            var roh = new MemoryStream();
            using (var gz = new GZipStream(roh, CompressionLevel.Fastest))
                gz.Write(Encoding.UTF8.GetBytes($"{{\"version\":\"2\",\"files\":[{{\"name\":\"file\",\"offset\":0,\"checksums\":[\"a\",\"b\"],\"sizes\":[{sizes}]}}]}}"));
            return roh.ToArray();
        }

        // Offsets are running sums: sizes 100,50 give 0 and 100, and their total 150 must equal
        // the file size. 151 fails the total, a single size of 150 does not match two checksums.
        Assert.Equal([0L, 100L], WindowsBlockmap.Parse(Gz("100,50"), 150)!.Chunks.Select(c => c.Offset));
        Assert.Null(WindowsBlockmap.Parse(Gz("100,50"), 151));
        Assert.Null(WindowsBlockmap.Parse(Gz("150"), 150));
    }
}
