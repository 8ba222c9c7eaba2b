using System.Formats.Asn1;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services;

namespace PrisaVan.Tests;

/// <summary>
/// Die lokale PKI: gegen den Kern-Platzhalter (stubs/Gegenstellen, im Testprozess auf
/// 127.0.0.1:3040) und die Regeln darunter. In der Sammlung „Programm“, weil sie den Port belegt.
/// </summary>
[Collection("Programm")]
public class LocalPkiTests(ProgrammFixture programm)
{
    /// <summary>
    /// The first half runs before the stub is started, so the unreachable core shows up in ensure,
    /// in /zertifikat and in /installcerts. The second half repeats the calls with the stub running
    /// and checks the issued files, the status and every download format against one another.
    /// </summary>
    [Fact]
    public async Task Ensure_ohne_Kern_nennt_den_Grund_mit_Kern_stehen_CA_Zertifikat_und_Seiten_bereit()
    {
        var client = programm.Client();
        // Without a core, ensure reports not ready and puts the core address into the error text.
        // The certificate page then falls back to plain text, and the install page links no
        // downloads.
        var ohne = await (await client.PostAsync("/rest/local-pki/ensure", null)).Content.ReadFromJsonAsync<LocalPkiStatus>();
        Assert.False(ohne!.Ready);
        Assert.Contains("127.0.0.1:3040", ohne.Error);
        Assert.Equal("text/plain", (await client.GetAsync("/zertifikat")).Content.Headers.ContentType!.MediaType);
        Assert.DoesNotContain("/installcerts/", await client.GetStringAsync("/installcerts"));

        // await using stops and disposes the stub when the test ends, which frees port 3040 for
        // the next test in the collection.
        await using var kern = await KernStarten();
        var s = (await (await client.PostAsync("/rest/local-pki/ensure", null)).Content.ReadFromJsonAsync<LocalPkiStatus>())!;
        Assert.True(s.Ready, s.Error);
        // The status route must report the same server fingerprint that ensure returned, so the
        // result of ensure is what later status requests see.
        Assert.Equal(s.ServerFingerprintSha256, (await client.GetFromJsonAsync<LocalPkiStatus>("/rest/local-pki/status"))!.ServerFingerprintSha256);

        // Die Fingerabdrücke des Status sind die der geschriebenen Dateien, die Namen die des Zertifikats.
        var tls = Path.Combine(programm.Ordner, "daten", "tls", "current");
        using var server = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(tls, "server.crt")));
        Assert.Equal(s.ServerFingerprintSha256, LocalPkiService.Fingerabdruck(server));
        var san = new X509SubjectAlternativeNameExtension(server.Extensions["2.5.29.17"]!.RawData);
        Assert.Equal(s.SubjectAlternativeNames.Order(), san.EnumerateDnsNames().Concat(san.EnumerateIPAddresses().Select(ip => ip.ToString())).Order());
        Assert.Contains(s.PrimaryAddress, s.SubjectAlternativeNames);

        // The well-known CA download must carry a CA basic constraint. It must also equal ca.crt
        // on disk, which is expected to be the PEM text followed by exactly one newline.
        using var ca = X509Certificate2.CreateFromPem(await client.GetStringAsync("/.well-known/zenrono-local-ca.crt"));
        Assert.Equal(s.CaFingerprintSha256, LocalPkiService.Fingerabdruck(ca));
        Assert.True(ca.Extensions.OfType<X509BasicConstraintsExtension>().Single().CertificateAuthority);
        Assert.Equal(File.ReadAllText(Path.Combine(tls, "ca.crt")), ca.ExportCertificatePem() + "\n");

        // The page shows the first 8 bytes of the CA fingerprint as uppercase hex pairs joined by
        // colons. For example, a fingerprint starting "0a1b2c3d4e5f6a7b" appears as
        // "0A:1B:2C:3D:4E:5F:6A:7B".
        Assert.Contains(string.Join(":", s.CaFingerprintSha256!.Chunk(2).Take(8).Select(p => new string(p).ToUpperInvariant())), await client.GetStringAsync("/zertifikat"));
        Assert.StartsWith("<svg", await client.GetStringAsync("/zertifikat/qr.svg"));
        // The mobileconfig route must return exactly the bytes that ZertifikatPaket.MobileConfig
        // builds from the CA PEM and the site id, so the route and the ZIP package contain the
        // same profile.
        Assert.Equal(ZertifikatPaket.MobileConfig(ca.ExportCertificatePem(), s.SiteId),
            await client.GetByteArrayAsync("/.well-known/zenrono-local-ca.mobileconfig"));
        var seite = await client.GetStringAsync("/installcerts");
        // Each listed download must be linked from the page and served with its own media type.
        foreach (var (datei, typ) in new[]
                 {
                     ("zenrono-local-ca.crt", "application/x-x509-ca-cert"), ("zenrono-local-ca.cer", "application/pkix-cert"),
                     ("zenrono-local-ca.mobileconfig", "application/x-apple-aspen-config"),
                     ("zenrono-ca-installieren.cmd", "application/octet-stream"), ("zenrono-zertifikate.zip", "application/zip"),
                 })
        {
            Assert.Contains($"/installcerts/{datei}", seite);
            Assert.Equal(typ, (await client.GetAsync($"/installcerts/{datei}")).Content.Headers.ContentType!.MediaType);
        }
        // Requesting server.key under /installcerts must return 404, so the private key cannot be
        // fetched through the download path.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/installcerts/server.key")).StatusCode);
    }

    /// <summary>
    /// The background service sets up the certificates on start, and a later ensure issues a new
    /// certificate only when it finds a reason.
    /// </summary>
    [Fact]
    public async Task Hintergrunddienst_richtet_beim_Start_ein_und_erneuert_nur_mit_Grund()
    {
        await using var kern = await KernStarten();
        var ordner = Directory.CreateTempSubdirectory("pki-").FullName;
        var dienst = Dienst(ordner);
        await dienst.StartAsync(default);
        // Polls for up to 100 × 100 ms, about ten seconds, until the background start reports
        // ready.
        for (var i = 0; i < 100 && !dienst.Status.Ready; i++)
            await Task.Delay(100);
        // The service is stopped before the checks, so every later certificate comes only from the
        // explicit EnsureNowAsync calls.
        await dienst.StopAsync(default);
        Assert.True(dienst.Status.Ready, dienst.Status.Error);

        var erstes = dienst.Status.ServerFingerprintSha256;
        // A second ensure with nothing changed must keep the same server certificate.
        Assert.Equal(erstes, (await dienst.EnsureNowAsync(default)).ServerFingerprintSha256);

        // Andere Namen in den Metadaten: der nächste Abgleich stellt ein neues Zertifikat aus.
        var datei = Path.Combine(ordner, "current", "metadata.json");
        // Replacing "localhost" with "alt.local" in the stored metadata makes the recorded names
        // differ from the wanted names. The next ensure must then issue a new certificate whose
        // names include localhost again.
        File.WriteAllText(datei, File.ReadAllText(datei).Replace("\"localhost\"", "\"alt.local\""));
        var neu = await dienst.EnsureNowAsync(default);
        Assert.True(neu.Ready, neu.Error);
        Assert.NotEqual(erstes, neu.ServerFingerprintSha256);
        Assert.Contains("localhost", neu.SubjectAlternativeNames);
    }

    /// <summary>
    /// Backs up a classic CA and imports it as the site CA. A second box with its own classic CA
    /// then finds the site CA already stored in the same stub instance.
    /// </summary>
    [Fact]
    public async Task Classic_CA_wird_gesichert_und_uebernommen_eine_vorhandene_Standort_CA_gewinnt()
    {
        await using var kern = await KernStarten();
        var ordner = Directory.CreateTempSubdirectory("pki-").FullName;
        using var classic = ClassicAnlegen(ordner);
        var dienst = Dienst(ordner);

        // Preparing the migration copies the classic key into classic-sicherung before anything is
        // imported.
        await dienst.PrepareClassicMigrationAsync(default);
        Assert.True(File.Exists(Path.Combine(ordner, "classic-sicherung", "ca.key")));
        // This box is the first one for the stub, so the classic CA is imported unchanged and
        // becomes the status CA.
        var ergebnis = await dienst.ImportClassicIntoNextAsync(default);
        Assert.True(ergebnis is { Imported: true, CaChanged: false });
        Assert.True(dienst.Status.Ready, dienst.Status.Error);
        Assert.Equal(LocalPkiService.Fingerabdruck(classic), dienst.Status.CaFingerprintSha256);

        // Eine zweite Box mit eigener Classic-CA: die Standort-CA im Kern bleibt, der Wechsel will Zustimmung.
        var zweiter = Directory.CreateTempSubdirectory("pki-").FullName;
        using var andere = ClassicAnlegen(zweiter);
        var dienst2 = Dienst(zweiter);
        // The second import is refused and reported as a CA change. The status keeps the first
        // box's CA and flags that switching needs confirmation.
        Assert.True(await dienst2.ImportClassicIntoNextAsync(default) is { Imported: false, CaChanged: true });
        Assert.True(dienst2.Status.CaChangeRequiresConfirmation);
        Assert.Equal(LocalPkiService.Fingerabdruck(classic), dienst2.Status.CaFingerprintSha256);
    }

    /// <summary>
    /// A classic ca.key that does not belong to ca.crt must make the preparation throw and must
    /// leave no backup folder behind. No core stub is started for this test.
    /// </summary>
    [Fact]
    public async Task Classic_CA_mit_fremdem_Schluessel_wird_nicht_gesichert()
    {
        var ordner = Directory.CreateTempSubdirectory("pki-").FullName;
        using var classic = ClassicAnlegen(ordner);
        using var fremd = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        File.WriteAllText(Path.Combine(ordner, "classic", "ca.key"), fremd.ExportPkcs8PrivateKeyPem());

        await Assert.ThrowsAsync<InvalidOperationException>(() => Dienst(ordner).PrepareClassicMigrationAsync(default));
        Assert.False(Directory.Exists(Path.Combine(ordner, "classic-sicherung")));
    }

    [Theory]
    [InlineData("keine Metadaten", true)]
    [InlineData("Dateien passen nicht", true)]
    [InlineData("90 Tage, noch 31", false)]
    [InlineData("90 Tage, noch 29", true)]
    [InlineData("9 Tage, noch 4", false)]
    [InlineData("9 Tage, noch 2", true)]
    [InlineData("andere CA", true)]
    [InlineData("gleiche CA mit Doppelpunkten", false)]
    [InlineData("neue Generation", true)]
    [InlineData("andere Namen", true)]
    [InlineData("Kern nicht erreichbar", false)]
    public void Erneuerungsentscheidung(string fall, bool erneuern)
    {
        // A fixed "now" makes every expiry date below exact.
        var jetzt = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        var namen = new LocalPkiNames("box.local", ["box.local", "localhost"], [IPAddress.Loopback], []);
        // The SHA-256 of the single byte 1, as lowercase hex, serves as the matching CA
        // fingerprint.
        var fp = Convert.ToHexStringLower(SHA256.HashData([1]));
        // laufzeit is the server certificate's total lifetime in days, and rest is the number of
        // days left. The cases bracket the renewal boundary: 31 and 29 days left out of 90, 4 and
        // 2 left out of 9. Every other case uses 90 days with 31 left, which needs no renewal on
        // its own.
        var (laufzeit, rest) = fall switch
        {
            "90 Tage, noch 29" => (90, 29), "9 Tage, noch 4" => (9, 4), "9 Tage, noch 2" => (9, 2), _ => (90, 31),
        };
        // The metadata matches the wanted names except in the "andere Namen" case, where localhost
        // is missing.
        var meta = new LocalPkiMetadata
        {
            GenerationId = "g1", CaFingerprintSha256 = fp, PrimaryAddress = "box.local",
            SubjectAlternativeNames = fall == "andere Namen" ? ["box.local"] : namen.All,
            ServerExpiresAtUtc = jetzt.AddDays(rest),
        };
        // The core's CA fingerprint is a different hash, the same hash written in uppercase with
        // colons, or the same hash unchanged. The colon form must count as equal and must not
        // cause a renewal.
        var kernFp = fall switch
        {
            "andere CA" => Convert.ToHexStringLower(SHA256.HashData([2])),
            "gleiche CA mit Doppelpunkten" => string.Join(":", fp.Chunk(2).Select(p => new string(p).ToUpperInvariant())),
            _ => fp,
        };
        var kern = new CoreLocalPkiStatus(true, "s", fall == "neue Generation" ? "g2" : "g1", "generated", kernFp, false, null, true);

        // The issue date is passed as now + rest − laufzeit, so "90 Tage, noch 29" means issued 61
        // days ago. A non-null result is a renewal reason. An unreachable core is modelled by null
        // core status and null names, and it must not cause a renewal on its own.
        var grund = LocalPkiService.ErneuerungsGrund(
            fall == "keine Metadaten" ? null : meta,
            fall == "Dateien passen nicht" ? "server.crt passt nicht zu den Metadaten" : null,
            jetzt.AddDays(rest - laufzeit),
            fall == "Kern nicht erreichbar" ? null : kern,
            fall == "Kern nicht erreichbar" ? null : namen,
            jetzt);

        Assert.Equal(erneuern, grund is not null);
    }

    [Theory]
    [InlineData("kasse1", true, false, false)]
    [InlineData("kasse1.local", true, true, true)]
    [InlineData("zenrono", true, true, false)]
    [InlineData("xlocal", true, false, false)]
    [InlineData("example.com", false, false, false)]
    [InlineData("192.168.1.5", true, true, true)]
    [InlineData("8.8.8.8", false, false, false)]
    public void Namen_fuer_die_Standort_CA(string name, bool unbeschraenkt, bool beschraenktOhneCa, bool nurLocalCa)
    {
        // An IP address goes into the address list and, as text, into the last list. Any other
        // name goes into the DNS list.
        var namen = IPAddress.TryParse(name, out var ip)
            ? new LocalPkiNames("box.local", [], [ip], [name])
            : new LocalPkiNames("box.local", [name], [], []);
        // This CA carries a name constraint that permits only the DNS subtree "local".
        using var ca = Ca("Nur local", nurDns: "local");

        Assert.Equal(unbeschraenkt, LocalPkiNamePolicy.FuerStandortCa(namen, false, null).All.Contains(name));
        Assert.Equal(beschraenktOhneCa, LocalPkiNamePolicy.FuerStandortCa(namen, true, null).All.Contains(name));
        Assert.Equal(nurLocalCa, LocalPkiNamePolicy.FuerStandortCa(namen, true, ca).All.Contains(name));
    }

    [Fact]
    public void Pakete_tragen_dieselbe_CA_in_jedem_Format()
    {
        using var ca = Ca("Paket");
        var pem = ca.ExportCertificatePem();
        // Der must turn the PEM back into the certificate's exact DER bytes.
        Assert.Equal(ca.RawData, ZertifikatPaket.Der(pem));

        // A site name containing & and < checks XML escaping: the profile has to parse and give
        // the name back unchanged inside the display name.
        var profil = XDocument.Parse(Encoding.UTF8.GetString(ZertifikatPaket.MobileConfig(pem, "Café & <Bar>")));
        Assert.Equal(Convert.ToBase64String(ca.RawData), profil.Descendants("data").Single().Value);
        var texte = profil.Descendants("string").Select(e => e.Value).ToList();
        Assert.Contains("com.apple.security.root", texte);
        Assert.Contains("ZenroNo-Standort-CA Café & <Bar>", texte);
        // Dieselbe CA ergibt dasselbe Profil, eine andere CA eine andere Kennung (Profile stehen nebeneinander).
        Assert.Equal(ZertifikatPaket.MobileConfig(pem, "x"), ZertifikatPaket.MobileConfig(pem, "x"));
        using var andere = Ca("Andere");
        // Reads the string value that follows the last PayloadIdentifier key, since plist keys and
        // their values are sibling elements.
        static string Kennung(string p) => XDocument.Parse(Encoding.UTF8.GetString(ZertifikatPaket.MobileConfig(p, "x")))
            .Descendants("key").Last(k => k.Value == "PayloadIdentifier").ElementsAfterSelf().First().Value;
        Assert.NotEqual(Kennung(pem), Kennung(andere.ExportCertificatePem()));

        // The ZIP must contain exactly these four entries, and its .cer entry must hold the raw
        // DER bytes.
        using var zip = new ZipArchive(new MemoryStream(ZertifikatPaket.Zip(pem, "x")));
        Assert.Equal(["zenrono-ca-installieren.cmd", "zenrono-local-ca.cer", "zenrono-local-ca.crt", "zenrono-local-ca.mobileconfig"],
            zip.Entries.Select(e => e.FullName).Order());
        using var cer = new MemoryStream();
        zip.GetEntry("zenrono-local-ca.cer")!.Open().CopyTo(cer);
        Assert.Equal(ca.RawData, cer.ToArray());

        // The install script must be pure ASCII with CRLF line endings only. It must find the .cer
        // file next to itself via %~dp0, the script's own drive and folder in batch syntax.
        var skript = ZertifikatPaket.WindowsSkript();
        Assert.All(skript, c => Assert.True(c < 128));
        Assert.DoesNotContain("\n", skript.Replace("\r\n", ""));
        Assert.Contains("\"CER=%~dp0zenrono-local-ca.cer\"", skript);
    }

    private static async Task<WebApplication> KernStarten()
    {
        // Builds the core stub on the fixed core address with warning-level logging, so callers
        // receive an already started application.
        var kern = Gegenstellen.Programm.Bauen(["--urls", "http://127.0.0.1:3040", "--Logging:LogLevel:Default=Warning"]);
        await kern.StartAsync();
        return kern;
    }

    /// <summary>
    /// Builds a separate service over the given TLS folder, sharing configuration and core client
    /// with the program under test.
    /// </summary>
    private LocalPkiService Dienst(string tlsOrdner) => new(
        programm.Fabrik.Services.GetRequiredService<IConfigService>(),
        programm.Fabrik.Services.GetRequiredService<LocalPkiCoreClient>(),
        NullLogger<LocalPkiService>.Instance, tlsOrdner);

    /// <summary>
    /// Writes a fresh self-signed CA and its PKCS#8 key as PEM into classic inside the TLS folder
    /// and returns the certificate for later fingerprint comparisons.
    /// </summary>
    private static X509Certificate2 ClassicAnlegen(string tlsOrdner)
    {
        using var schluessel = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var ca = Ca("Classic", schluessel: schluessel);
        var ordner = Directory.CreateDirectory(Path.Combine(tlsOrdner, "classic")).FullName;
        File.WriteAllText(Path.Combine(ordner, "ca.crt"), ca.ExportCertificatePem());
        File.WriteAllText(Path.Combine(ordner, "ca.key"), schluessel.ExportPkcs8PrivateKeyPem());
        return ca;
    }

    private static X509Certificate2 Ca(string name, string? nurDns = null, ECDsa? schluessel = null)
    {
        // A key is created and disposed here only when the caller passes none.
        using var eigener = schluessel is null ? ECDsa.Create(ECCurve.NamedCurves.nistP256) : null;
        var anfrage = new CertificateRequest($"CN={name}", schluessel ?? eigener!, HashAlgorithmName.SHA256);
        // Marks the certificate as a CA with no path length limit, and the extension is critical.
        anfrage.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        if (nurDns is not null)
        {
            var w = new AsnWriter(AsnEncodingRules.DER);
            using (w.PushSequence())
            using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0)))
            using (w.PushSequence())
                w.WriteCharacterString(UniversalTagNumber.IA5String, nurDns, new Asn1Tag(TagClass.ContextSpecific, 2));
            anfrage.CertificateExtensions.Add(new X509Extension("2.5.29.30", w.Encode(), true));
        }
        // Validity starts one day in the past, so the certificate is valid right away even with
        // small clock differences, and lasts five years.
        return anfrage.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
    }
}
