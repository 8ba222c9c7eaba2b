/*
 * Fetches a register server's offered CA file over HTTPS, accepting any TLS certificate during the
 * handshake and only copying what was presented, so that the judgement happens afterwards on those
 * copies. After the request it chooses the site CA: first a self-signed CA certificate sent in the
 * handshake that chains the server certificate, otherwise the PEM served at the well-known path.
 * From that choice it fills the result with the CA's PEM and hash, the site name, whether the CA
 * issues the server certificate, the host match and the time validity. Connection failures and
 * timeouts become a result carrying only an error text, unless the caller's own token was
 * cancelled, in which case the exception propagates.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace PrisaVan.Services.Zielserver;

/// <summary>
/// Fragt einen Kassen-Server über https ab, ohne seinem Zertifikat vorab zu vertrauen: Serverzertifikat
/// und mitgesandte Zertifikate werden beim Handshake nur festgehalten und erst danach gegen die
/// Standort-CA geprüft. Standort-CA ist die im Handshake mitgesandte Wurzel, sonst die unter
/// <c>/.well-known/zenrono-local-ca.crt</c> angebotene.
/// </summary>
public sealed class ZielserverAbruf : IZielserverAbruf
{
    /// <summary>Hier bietet ein Kassen-Server seine Standort-CA zum Laden an.</summary>
    internal const string CaPfad = "/.well-known/zenrono-local-ca.crt";

    /// <summary>
    /// Verbindungsfrist bounds only the TCP connect through ConnectTimeout. Antwortfrist bounds the
    /// whole exchange, including the body read, through the linked token set up in AbrufenAsync.
    /// </summary>
    private static readonly TimeSpan Verbindungsfrist = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan Antwortfrist = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The cap on the CA response body is 64 × 1024 = 65536 bytes. Anything beyond that is never
    /// read.
    /// </summary>
    private const int MaxCaBytes = 64 * 1024;

    private readonly ILogger<ZielserverAbruf> _logger;

    public ZielserverAbruf(ILogger<ZielserverAbruf> logger)
    {
        _logger = logger;
    }

    public async Task<ZielserverAbrufErgebnis> AbrufenAsync(Uri adresse, CancellationToken ct)
    {
        // The validation callback fills these during the handshake. With no TLS handshake, for
        // example for an http address, server stays null and gesandt stays empty.
        X509Certificate2? server = null;
        var gesandt = new List<X509Certificate2>();
        // A new handler per call means a fresh connection, so the callback runs for this request.
        // With redirects off, the certificate captured is the one from the host that was asked,
        // since a redirect cannot move the request elsewhere.
        using var handler = new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            ConnectTimeout = Verbindungsfrist,
            SslOptions = new SslClientAuthenticationOptions
            {
                // Jedes Zertifikat wird angenommen und nur kopiert; geprüft wird nach dem Abruf.
                RemoteCertificateValidationCallback = (_, zertifikat, kette, _) =>
                {
                    // Only the first callback records anything. The certificates are rebuilt from
                    // their raw bytes into objects this method owns, and the finally block
                    // disposes them.
                    if (zertifikat != null && server == null)
                    {
                        server = X509CertificateLoader.LoadCertificate(zertifikat.GetRawCertData());
                        // Collects the platform-built chain elements and the chain's extra store.
                        // The same certificate can appear in both, and ?? [] covers a missing
                        // chain.
                        var mit = (kette?.ChainElements.Select(e => e.Certificate) ?? [])
                            .Concat(kette?.ChainPolicy.ExtraStore ?? []);
                        foreach (var z in mit)
                        {
                            // Duplicates are detected by comparing DER bytes, so each certificate
                            // is stored once. The server certificate itself usually lands here
                            // too, which is why the CA search removes it again.
                            if (!gesandt.Any(g => g.RawData.AsSpan().SequenceEqual(z.RawData)))
                                gesandt.Add(X509CertificateLoader.LoadCertificate(z.RawData));
                        }
                    }
                    // The handshake never fails because of the certificate. The verdict is carried
                    // only by the result fields computed after the request.
                    return true;
                }
            }
        };
        // With the client timeout infinite, the linked token is the only deadline.
        using var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        // The token fires when the caller cancels or after Antwortfrist (10 s), whichever comes
        // first.
        using var frist = CancellationTokenSource.CreateLinkedTokenSource(ct);
        frist.CancelAfter(Antwortfrist);

        // Stays null for a non-success status or an empty body path, and the CA can then only come
        // from the handshake.
        string? angeboten = null;
        try
        {
            using var antwort = await client.GetAsync(new Uri(adresse, CaPfad), HttpCompletionOption.ResponseHeadersRead, frist.Token);
            if (antwort.IsSuccessStatusCode)
                angeboten = await LeseTextAsync(antwort, frist.Token);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && ex is HttpRequestException or IOException or OperationCanceledException)
        {
            // Reached only when the caller's token is not cancelled, so an expired Antwortfrist
            // arrives here as an OperationCanceledException. Exception types other than the three
            // filtered ones propagate.
            var ursache = Ursache(ex);
            _logger.LogWarning("Kassen-Server {Adresse} nicht erreichbar: {Ursache}", adresse, ursache);
            return new ZielserverAbrufErgebnis { Fehler = ursache };
        }

        try
        {
            // No captured certificate (for example plain http) still counts as answered, just
            // without a CA.
            if (server == null)
                return new ZielserverAbrufErgebnis { Beantwortet = true };

            // Every captured certificate except the server's own, used both as CA candidates and
            // as intermediates for chain building.
            var zwischen = gesandt.Where(g => !g.RawData.AsSpan().SequenceEqual(server.RawData)).ToList();
            // A sent candidate must carry the CA flag, have identical subject and issuer bytes,
            // and actually chain the server certificate. The served PEM is the fallback, and for
            // it VonCaAusgestellt is still computed and may be false.
            var ca = zwischen.FirstOrDefault(g => IstCa(g) && IstSelbstSigniert(g) && StelltAus(g, server, zwischen))
                     ?? LeseCa(angeboten);
            if (ca == null)
            {
                _logger.LogInformation("Kassen-Server {Adresse} antwortet ohne Standort-CA", adresse);
                return new ZielserverAbrufErgebnis { Beantwortet = true };
            }

            // Local time, matching the local-time NotBefore and NotAfter values it is compared
            // with.
            var jetzt = DateTime.Now;
            // CaSha256 is the lowercase hex of the SHA-256 over the DER bytes, 64 characters long.
            // The host check uses the IDN (punycode) form of the host. The time check covers only
            // the server certificate and the CA, not the intermediates.
            var ergebnis = new ZielserverAbrufErgebnis
            {
                Beantwortet = true,
                CaPem = ca.ExportCertificatePem(),
                CaSha256 = Convert.ToHexStringLower(ca.GetCertHash(HashAlgorithmName.SHA256)),
                Standort = StandortAus(ca),
                VonCaAusgestellt = StelltAus(ca, server, zwischen),
                GiltFuerHost = server.MatchesHostname(adresse.IdnHost),
                ZeitlichGueltig = new[] { server, ca }.All(z => z.NotBefore <= jetzt && jetzt <= z.NotAfter)
            };
            _logger.LogInformation(
                "Kassen-Server {Adresse} abgefragt: Standort {Standort}, CA {Kurz}, ausgestellt {Von}, Host {Host}, gueltig {Zeit}",
                adresse, ergebnis.Standort, ZielserverRegeln.Kurz(ergebnis.CaSha256), ergebnis.VonCaAusgestellt,
                ergebnis.GiltFuerHost, ergebnis.ZeitlichGueltig);
            return ergebnis;
        }
        finally
        {
            // Frees the copies made in the callback. This runs for every return of the evaluation
            // block.
            server?.Dispose();
            gesandt.ForEach(g => g.Dispose());
        }
    }

    /// <summary>Liest höchstens <see cref="MaxCaBytes"/> der Antwort als Text.</summary>
    private static async Task<string> LeseTextAsync(HttpResponseMessage antwort, CancellationToken ct)
    {
        // Reads into a fixed buffer until it is full or the stream ends, so a body of 100000 bytes
        // yields only its first 65536. ASCII decoding matches PEM text.
        await using var strom = await antwort.Content.ReadAsStreamAsync(ct);
        var puffer = new byte[MaxCaBytes];
        var gelesen = 0;
        int n;
        while (gelesen < puffer.Length && (n = await strom.ReadAsync(puffer.AsMemory(gelesen), ct)) > 0)
            gelesen += n;
        return Encoding.ASCII.GetString(puffer, 0, gelesen);
    }

    /// <summary>Das angebotene CA-Zertifikat (PEM); null, wenn die Antwort keines oder kein CA-Zertifikat enthält.</summary>
    private static X509Certificate2? LeseCa(string? pem)
    {
        // A body without the PEM marker, for example HTML or DER bytes, is rejected without
        // attempting a parse.
        if (string.IsNullOrWhiteSpace(pem) || !pem.Contains("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal))
            return null;
        try
        {
            // A malformed PEM throws CryptographicException, which becomes null. A certificate
            // that parses but lacks the CA flag is disposed and rejected.
            var ca = X509Certificate2.CreateFromPem(pem);
            if (IstCa(ca))
                return ca;
            ca.Dispose();
            return null;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>Das Serverzertifikat führt (über die mitgesandten Zwischenzertifikate) zu dieser CA; Zeiten zählen hier nicht.</summary>
    internal static bool StelltAus(X509Certificate2 ca, X509Certificate2 server, List<X509Certificate2> zwischen)
    {
        // Builds the server's chain with this CA as the sole trust anchor and the handshake
        // certificates as helpers. Revocation, downloads and validity times are left out, so only
        // the issuing structure counts. Build alone could end at another anchor-like path, so the
        // last element must also be byte-equal to the CA. For server ← intermediate ← CA, the
        // elements are [server, intermediate, CA] and [^1] is the CA, giving true.
        using var kette = new X509Chain();
        kette.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        kette.ChainPolicy.CustomTrustStore.Add(ca);
        kette.ChainPolicy.ExtraStore.AddRange(zwischen.ToArray());
        kette.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        kette.ChainPolicy.DisableCertificateDownloads = true;
        kette.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
        return kette.Build(server)
               && kette.ChainElements[^1].Certificate.RawData.AsSpan().SequenceEqual(ca.RawData);
    }

    /// <summary>
    /// True only when a basic-constraints extension is present with the CA flag set. A certificate
    /// without that extension is not a CA here.
    /// </summary>
    private static bool IstCa(X509Certificate2 z) =>
        z.Extensions.OfType<X509BasicConstraintsExtension>().Any(b => b.CertificateAuthority);

    /// <summary>
    /// A byte comparison of the subject and issuer names only. The signature is not checked.
    /// </summary>
    private static bool IstSelbstSigniert(X509Certificate2 z) =>
        z.SubjectName.RawData.AsSpan().SequenceEqual(z.IssuerName.RawData);

    /// <summary>Der Standort: die Organisation (O) im Namen der CA, sonst ihr einfacher Name (CN).</summary>
    private static string? StandortAus(X509Certificate2 ca)
    {
        var organisation = ca.SubjectName.EnumerateRelativeDistinguishedNames()
            .FirstOrDefault(r => !r.HasMultipleElements && r.GetSingleElementType().Value == "2.5.4.10")
            ?.GetSingleElementValue();
        var standort = string.IsNullOrWhiteSpace(organisation)
            ? ca.GetNameInfo(X509NameType.SimpleName, forIssuer: false)
            : organisation;
        return string.IsNullOrWhiteSpace(standort) ? null : standort.Trim();
    }

    /// <summary>Die Ursache in einer Zeile: abgelehnt, nicht auflösbar, kein TLS oder Zeitüberschreitung.</summary>
    private static string Ursache(Exception ex) => ex switch
    {
        OperationCanceledException => $"keine Antwort innerhalb von {Antwortfrist.TotalSeconds:0} s",
        HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError } h =>
            "keine TLS-Verbindung möglich (" + (h.InnerException?.Message ?? h.Message) + ")",
        _ => ex.Message
    };
}
