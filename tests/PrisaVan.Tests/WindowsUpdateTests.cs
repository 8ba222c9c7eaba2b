/*
 * Tests for both update paths: the REST routes of the Windows update agent running under Linux,
 * parsing the gzip blockmap, and handling the signing key by the appliance client and the Windows
 * agent. A fake HTTP handler serves key, manifest and signature by path ending, and can time out
 * on one chosen path. That lets tests check that a cached key is kept and that an unreachable feed
 * or key ends as a reported result.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using PrisaVan.Interfaces;
using PrisaVan.Models;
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
        // Posts a channel and returns the raw JSON answer.
        async Task<string> Kanal(string kanal) =>
            await (await client.PostAsJsonAsync("/rest/update/channel", new { Channel = kanal })).Content.ReadAsStringAsync();

        // " Beta " is trimmed and lower-cased, and an unknown channel is refused. The last call
        // restores stable for other tests.
        Assert.Contains("\"Message\":\"Kanal auf beta gesetzt\"", await Kanal(" Beta "));
        Assert.Contains("\"Message\":\"beta\"", await client.GetStringAsync("/rest/update/channel"));
        Assert.Contains("\"IsOk\":false", await Kanal("nightly"));
        await Kanal("stable");

        Assert.Contains("Update-Check gestartet", await (await client.PostAsync("/rest/update/check-now", null)).Content.ReadAsStringAsync());
        var status = "";
        // Polls up to 200 times with 100 ms pauses, about 20 seconds, until the check result
        // appears.
        for (var i = 0; i < 200 && !status.Contains("\"LastResult\":\"key-unavailable\""); i++, await Task.Delay(100))
            status = await client.GetStringAsync("/rest/update/status");
        // Ohne erreichbaren Update-Server: kein Schluessel, kein Update (fail-closed).
        Assert.Contains("\"Enabled\":true,\"Automatisch\":true,\"Channel\":\"stable\"", status);
        Assert.Contains("\"LastResult\":\"key-unavailable\"", status);
    }

    [Fact]
    public void Blockmap_muss_die_Datei_lueckenlos_abdecken()
    {
        // Builds a gzipped blockmap with one file, two checksums and the given chunk sizes.
        static byte[] Gz(string sizes)
        {
            var roh = new MemoryStream();
            using (var gz = new GZipStream(roh, CompressionLevel.Fastest))
                gz.Write(Encoding.UTF8.GetBytes($"{{\"version\":\"2\",\"files\":[{{\"name\":\"file\",\"offset\":0,\"checksums\":[\"a\",\"b\"],\"sizes\":[{sizes}]}}]}}"));
            return roh.ToArray();
        }

        // Sizes 100 and 50 cover 150 bytes, with offsets 0 and 100. The same map against 151 bytes
        // leaves a gap, and one 150-byte size against two checksums does not match; both give
        // null.
        Assert.Equal([0L, 100L], WindowsBlockmap.Parse(Gz("100,50"), 150)!.Chunks.Select(c => c.Offset));
        Assert.Null(WindowsBlockmap.Parse(Gz("100,50"), 151));
        Assert.Null(WindowsBlockmap.Parse(Gz("150"), 150));
    }
}

/// <summary>Der Update-Schluessel beider Update-Wege: gepinnt im Cache, und eine Zeitueberschreitung ist ein Befund.</summary>
public sealed class UpdateSchluesselTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder and keys; Dispose deletes the folder.
    /// </summary>
    private readonly string _ordner = Directory.CreateTempSubdirectory("update-schluessel-").FullName;
    /// <summary>
    /// _gepinnt is the key in the cache, and _fremd signs what the feed serves. A signature would
    /// only verify if the fetched key replaced the cached one.
    /// </summary>
    private readonly RSA _gepinnt = RSA.Create(2048);
    private readonly RSA _fremd = RSA.Create(2048);

    public void Dispose() => Directory.Delete(_ordner, true);

    /// <summary>Der Feed: Schluessel, Manifest und Signatur nach dem Pfadende; ohne Text laeuft die Frist ab.</summary>
    private sealed class Feed(Func<string, string?> antwort) : HttpMessageHandler
    {
        /// <summary>
        /// A path with text gets 200. Null throws TaskCanceledException wrapping TimeoutException,
        /// the form HttpClient uses for a timeout.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage anfrage, CancellationToken ct) =>
            antwort(anfrage.RequestUri!.AbsolutePath) is { } text
                ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(text) })
                : throw new TaskCanceledException("Frist abgelaufen", new TimeoutException());
    }

    /// <summary>
    /// Serves the foreign public key for .pem, a foreign signature over "{}" for .sig, and "{}" for
    /// anything else such as the manifest. The path ending in ausfall times out instead.
    /// </summary>
    private Func<string, string?> FremderFeed(string? ausfall = null) => pfad =>
        ausfall != null && pfad.EndsWith(ausfall) ? null
        : pfad.EndsWith(".pem") ? _fremd.ExportSubjectPublicKeyInfoPem()
        : pfad.EndsWith(".sig") ? Convert.ToBase64String(_fremd.SignData(Encoding.UTF8.GetBytes("{}"),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        : "{}";

    /// <summary>
    /// The last argument is the folder that holds the key cache.
    /// </summary>
    private ApplianceUpdateClient Appliance(Func<string, string?> feed) => new(
        NullLogger<ApplianceUpdateClient>.Instance,
        new ApplianceUpdatePruefung(NullLogger<ApplianceUpdatePruefung>.Instance),
        Attrappe.Neu<IConfigService>((_, _) => new AppConfig
            { ApplianceUpdateFeedUrl = "http://feed.test", UpdatePublicKeyUrl = "http://feed.test/key.pem" }),
        () => new Feed(feed), () => false, _ordner);

    /// <summary>Ein manueller Lauf des Windows-Update-Agenten; gibt sein gemerktes Ergebnis.</summary>
    private async Task<string?> Agent(Func<string, string?> feed)
    {
        // The state store file keeps the agent's result, which is read back after the run.
        var zustand = new UpdateStateStore(NullLogger<UpdateStateStore>.Instance, Path.Combine(_ordner, "state.json"));
        await new WindowsUpdateAgentService(NullLogger<WindowsUpdateAgentService>.Instance, zustand,
            Attrappe.Neu<IConfigService>((_, _) => new AppConfig
                { UpdateFeedUrl = "http://feed.test", UpdatePublicKeyUrl = "http://feed.test/key.pem" }),
            Attrappe.Neu<IOsToolsService>((_, _) => null),
            httpHandlerFactory: () => new Feed(feed), setupInProgress: () => false, updatesDir: _ordner)
            .RunUpdateCycleOnceAsync(manuell: true);
        return zustand.Load().LastResult;
    }

    [Fact]
    public async Task Ein_gespeicherter_Schluessel_wird_nicht_durch_einen_aus_dem_Netz_ersetzt()
    {
        var cache = Path.Combine(_ordner, ApplianceUpdateClient.SchluesselCacheDatei);
        File.WriteAllText(cache, _gepinnt.ExportSubjectPublicKeyInfoPem());

        // The fetched signature fits the fetched key but not the cached one, so a valid result
        // would mean the cache had been overwritten.
        Assert.Equal(ApplianceUpdateBefund.SignaturUngueltig, (await Appliance(FremderFeed()).HoleUndPruefeAsync()).Befund);

        Assert.Equal("signature-invalid", await Agent(FremderFeed()));
        // The cache file is unchanged after both runs.
        Assert.Equal(_gepinnt.ExportSubjectPublicKeyInfoPem(), File.ReadAllText(cache));
    }

    [Fact]
    public async Task Zeitueberschreitung_von_Feed_oder_Schluessel_ist_ein_Befund()
    {
        // A manifest timeout gives the reason "Feed nicht erreichbar", and a key timeout gives
        // KeinSchluessel. The agent stores "feed-unavailable".
        Assert.Equal("Feed nicht erreichbar", (await Appliance(FremderFeed("manifest.json")).HoleUndPruefeAsync()).Grund);
        Assert.Equal(ApplianceUpdateBefund.KeinSchluessel, (await Appliance(FremderFeed(".pem")).HoleUndPruefeAsync()).Befund);
        Assert.Equal("feed-unavailable", await Agent(FremderFeed("manifest.json")));
    }
}
