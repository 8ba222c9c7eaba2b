// Platzhalter fuer den Weg durchs Internet zur Cloud: ein HTTPS-Proxy (CONNECT), nur wenn
// AgentCloud:Zugang eine Adresse nennt (z. B. 127.0.0.1:3128). PrisaVan nimmt als Cloud nur
// https://<name>:443 mit oeffentlichem DNS-Namen an (AgentCloudUrlPruefung); mit HTTPS_PROXY auf diesen
// Proxy gestartet, loest es den Namen nicht selbst auf, sondern fragt hier nach. Der Proxy nimmt nur
// Namen unter *.zenrono.de an Port 443 an, beendet TLS mit einem Zertifikat fuer den Namen aus einer
// eigenen CA (ihr PEM steht in AgentCloud:CaDatei, fuer SSL_CERT_FILE des Aufrufers) und reicht den
// Strom an den Hub-Platzhalter (AgentCloud.Adresse) weiter. Nichts verlaesst diesen Rechner.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Gegenstellen;

public sealed class CloudZugang(IConfiguration konfiguration, ILogger<CloudZugang> logger) : BackgroundService
{
    public const string CloudNamen = ".zenrono.de";

    protected override async Task ExecuteAsync(CancellationToken stopp)
    {
        if (konfiguration["AgentCloud:Zugang"] is not { Length: > 0 } adresse) return;
        using var caSchluessel = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caAnfrage = new CertificateRequest("CN=Gegenstellen Cloud-CA", caSchluessel, HashAlgorithmName.SHA256);
        caAnfrage.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caAnfrage.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caAnfrage.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caAnfrage.PublicKey, false));
        using var ca = caAnfrage.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        var caDatei = konfiguration["AgentCloud:CaDatei"] ?? "cloud-ca.pem";
        await File.WriteAllTextAsync(caDatei, ca.ExportCertificatePem(), stopp);

        var lauscher = new TcpListener(IPEndPoint.Parse(adresse));
        lauscher.Start();
        logger.LogInformation("Cloud-Zugang (CONNECT-Proxy) auf {Adresse}, CA in {Datei}.", adresse, caDatei);
        try
        {
            while (!stopp.IsCancellationRequested)
                _ = BedieneAsync(await lauscher.AcceptTcpClientAsync(stopp), ca, stopp);
        }
        catch (OperationCanceledException) { }
        finally { lauscher.Stop(); }
    }

    private async Task BedieneAsync(TcpClient client, X509Certificate2 ca, CancellationToken ct)
    {
        using var _ = client;
        try
        {
            var strom = client.GetStream();
            var kopf = await KopfAsync(strom, ct);
            var teile = kopf.Split("\r\n")[0].Split(' ');
            var host = teile.Length == 3 && teile[0] == "CONNECT" && teile[1].EndsWith(":443", StringComparison.Ordinal) ? teile[1][..^4].ToLowerInvariant() : null;
            if (host is null || !host.EndsWith(CloudNamen, StringComparison.Ordinal))
            {
                logger.LogWarning("Cloud-Zugang: {Zeile} abgewiesen.", kopf.Split("\r\n")[0]);
                await strom.WriteAsync("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n"u8.ToArray(), ct);
                return;
            }
            await strom.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray(), ct);
            await using var tls = new SslStream(strom);
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = Zertifikat(host, ca) }, ct);
            using var ziel = new TcpClient();
            // Unlike a standard CONNECT tunnel, which relays the still-encrypted bytes to the host
            // named in the request, this proxy always connects to the loopback port taken from
            // AgentCloud.Adresse and forwards the stream there over plain TCP, after TLS has
            // already been ended.
            await ziel.ConnectAsync(IPAddress.Loopback, new Uri(AgentCloud.Adresse).Port, ct);
            var zielStrom = ziel.GetStream();
            await Task.WhenAny(tls.CopyToAsync(zielStrom, ct), zielStrom.CopyToAsync(tls, ct));
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or System.Security.Authentication.AuthenticationException)
        {
            logger.LogDebug(ex, "Cloud-Zugang: Verbindung beendet.");
        }
    }

    private static async Task<string> KopfAsync(NetworkStream strom, CancellationToken ct)
    {
        var kopf = new StringBuilder();
        var zeichen = new byte[1];
        while (kopf.Length < 8192 && !kopf.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            if (await strom.ReadAsync(zeichen, ct) == 0) break;
            kopf.Append((char)zeichen[0]);
        }
        return kopf.ToString();
    }

    /// <summary>Ein Serverzertifikat fuer den Namen, von der eigenen CA ausgestellt.</summary>
    private static X509Certificate2 Zertifikat(string host, X509Certificate2 ca)
    {
        var schluessel = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var anfrage = new CertificateRequest($"CN={host}", schluessel, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(host);
        anfrage.CertificateExtensions.Add(san.Build());
        anfrage.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        anfrage.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        anfrage.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        using var ohneSchluessel = anfrage.Create(ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddDays(30), RandomNumberGenerator.GetBytes(12));
        return ohneSchluessel.CopyWithPrivateKey(schluessel);
    }
}
