// Platzhalter fuer die lokale PKI des Kerns (zenrono-next): eine Standort-CA je Kern, im Speicher, mit
// .NETs CertificateRequest erzeugt und auf lokale Namen und private Netze beschraenkt. Sie signiert die
// CSRs, die sie bekommt, wirklich und kann eine Classic-CA samt Schluessel uebernehmen.
using System.Formats.Asn1;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Gegenstellen;

public sealed class KernPki
{
    private const string NameConstraintsOid = "2.5.29.30";
    private const string SubjectAltNameOid = "2.5.29.17";
    private static readonly TimeSpan CaLaufzeit = TimeSpan.FromDays(3650);
    private static readonly TimeSpan ServerLaufzeit = TimeSpan.FromDays(90);
    private static readonly TimeSpan RolloverVorlauf = TimeSpan.FromDays(365);

    // Was eine neu erzeugte Standort-CA erlaubt: lokale Namen, private Netze, Loopback, Link-Local, ULA.
    private static readonly string[] DnsErlaubt = ["local", "localhost", "zenrono"];
    private static readonly (IPAddress Netz, int Praefix)[] NetzeErlaubt =
    [
        (IPAddress.Parse("10.0.0.0"), 8), (IPAddress.Parse("172.16.0.0"), 12), (IPAddress.Parse("192.168.0.0"), 16),
        (IPAddress.Parse("127.0.0.0"), 8), (IPAddress.Parse("169.254.0.0"), 16), (IPAddress.Parse("::1"), 128),
        (IPAddress.Parse("fc00::"), 7),
    ];

    private readonly Lock _sperre = new();
    private X509Certificate2? _ca;
    private string? _siteId;
    private string _generation = string.Empty;
    private string _herkunft = string.Empty;

    public object Sicherstellen(string? siteId)
    {
        if (string.IsNullOrWhiteSpace(siteId)) throw new ArgumentException("SiteId fehlt.");
        lock (_sperre)
        {
            PruefeStandort(siteId);
            if (_ca is null) Uebernehmen(NeueCa(siteId), siteId, "generated");
            return Stand();
        }
    }

    public object Signieren(string? csrPem)
    {
        if (string.IsNullOrWhiteSpace(csrPem)) throw new ArgumentException("CsrPem fehlt.");
        CertificateRequest csr;
        try
        {
            // Die Signatur des CSR wird beim Laden geprueft; die Erweiterungen werden gelesen, um den
            // subjectAltName zu uebernehmen.
            csr = CertificateRequest.LoadSigningRequestPem(csrPem, HashAlgorithmName.SHA256,
                CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
        }
        catch (CryptographicException ex)
        {
            throw new ArgumentException($"CSR nicht lesbar: {ex.Message}");
        }
        var sanRoh = csr.CertificateExtensions.FirstOrDefault(e => e.Oid?.Value == SubjectAltNameOid)
            ?? throw new ArgumentException("Der CSR enthaelt keinen subjectAltName.");
        var san = new X509SubjectAlternativeNameExtension(sanRoh.RawData, sanRoh.Critical);

        lock (_sperre)
        {
            var ca = _ca ?? throw new InvalidOperationException("Noch keine Standort-CA — zuerst local-pki/ensure.");
            if (ca.Extensions[NameConstraintsOid] is not null)
            {
                var namen = san.EnumerateDnsNames().Concat(san.EnumerateIPAddresses().Select(ip => ip.ToString()));
                foreach (var name in namen.Where(n => !Erlaubt(n)))
                    throw new ArgumentException($"{name} liegt ausserhalb der Namensbeschraenkung der Standort-CA.");
            }

            var anfrage = new CertificateRequest(csr.SubjectName, csr.PublicKey, HashAlgorithmName.SHA256);
            anfrage.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            anfrage.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            anfrage.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            anfrage.CertificateExtensions.Add(san);
            anfrage.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(anfrage.PublicKey, false));
            // Eine Classic-CA ohne eigene Schluesselkennung wird ueber Aussteller und Seriennummer benannt.
            var mitKennung = ca.Extensions.OfType<X509SubjectKeyIdentifierExtension>().Any();
            anfrage.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, mitKennung, !mitKennung));

            var ab = DateTimeOffset.UtcNow.AddMinutes(-5);
            var caEnde = new DateTimeOffset(ca.NotAfter.ToUniversalTime());
            var bis = caEnde < ab + ServerLaufzeit ? caEnde : ab + ServerLaufzeit;
            var seriennummer = RandomNumberGenerator.GetBytes(16);
            seriennummer[0] &= 0x7F;
            using var zertifikat = anfrage.Create(ca.SubjectName, Unterzeichner(ca), ab, bis, seriennummer);
            return new
            {
                CertificatePem = zertifikat.ExportCertificatePem(),
                CaCertificatePem = ca.ExportCertificatePem(),
                FingerprintSha256 = Fingerabdruck(zertifikat),
                ExpiresAtUtc = zertifikat.NotAfter.ToUniversalTime(),
                GenerationId = _generation,
            };
        }
    }

    /// <summary>
    /// Uebernimmt eine Classic-CA, wenn der Kern noch keine hat, oder ersetzt die genannte Generation.
    /// Sonst gewinnt die vorhandene Standort-CA (CaChanged, wenn sie eine andere ist).
    /// </summary>
    public object ClassicUebernehmen(string? siteId, string? caPem, string? schluesselPem, bool ersetzen, string? ersetzeGeneration)
    {
        if (string.IsNullOrWhiteSpace(siteId) || string.IsNullOrWhiteSpace(caPem) || string.IsNullOrWhiteSpace(schluesselPem))
            throw new ArgumentException("SiteId, CaCertificatePem und CaPrivateKeyPem sind noetig.");
        X509Certificate2 classic;
        try
        {
            classic = X509Certificate2.CreateFromPem(caPem, schluesselPem);
        }
        catch (CryptographicException ex)
        {
            throw new ArgumentException($"Classic-CA oder Schluessel nicht lesbar: {ex.Message}");
        }
        if (classic.Extensions.OfType<X509BasicConstraintsExtension>().FirstOrDefault() is not { CertificateAuthority: true })
            throw new ArgumentException("Das uebergebene Zertifikat ist keine CA.");

        lock (_sperre)
        {
            PruefeStandort(siteId);
            var gleich = _ca is not null && Fingerabdruck(_ca) == Fingerabdruck(classic);
            var uebernehmen = _ca is null || (!gleich && ersetzen && ersetzeGeneration == _generation);
            if (uebernehmen) Uebernehmen(classic, siteId, "classic-import");
            return new { Imported = uebernehmen, CaChanged = !uebernehmen && !gleich, Status = Stand() };
        }
    }

    private void PruefeStandort(string siteId)
    {
        if (_siteId is not null && _siteId != siteId)
            throw new InvalidOperationException($"Dieser Kern fuehrt die PKI des Standorts {_siteId}, nicht {siteId}.");
    }

    private void Uebernehmen(X509Certificate2 ca, string siteId, string herkunft)
    {
        _ca = ca;
        _siteId = siteId;
        _herkunft = herkunft;
        _generation = Guid.NewGuid().ToString("N");
    }

    private object Stand() => new
    {
        Exists = _ca is not null,
        SiteId = _siteId,
        GenerationId = _generation,
        Origin = _herkunft,
        CaFingerprintSha256 = _ca is null ? null : Fingerabdruck(_ca),
        RolloverWarning = _ca is not null && _ca.NotAfter.ToUniversalTime() - DateTime.UtcNow < RolloverVorlauf,
        CaExpiresAtUtc = _ca?.NotAfter.ToUniversalTime(),
        NameConstrained = _ca?.Extensions[NameConstraintsOid] is not null,
    };

    private static X509Certificate2 NeueCa(string siteId)
    {
        using var schluessel = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var name = new X500DistinguishedNameBuilder();
        name.AddOrganizationName("ZenroNo");
        name.AddCommonName($"ZenroNo Standort-CA {siteId}");
        var anfrage = new CertificateRequest(name.Build(), schluessel, HashAlgorithmName.SHA256);
        anfrage.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        anfrage.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        anfrage.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(anfrage.PublicKey, false));
        anfrage.CertificateExtensions.Add(new X509Extension(NameConstraintsOid, Namensbeschraenkung(), true));
        var jetzt = DateTimeOffset.UtcNow;
        return anfrage.CreateSelfSigned(jetzt.AddMinutes(-5), jetzt + CaLaufzeit);
    }

    // NameConstraints ::= SEQUENCE { permittedSubtrees [0] SEQUENCE OF SEQUENCE { base GeneralName } }
    // mit dNSName [2] und iPAddress [7] (Adresse gefolgt von der Maske).
    private static byte[] Namensbeschraenkung()
    {
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
        using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0)))
        {
            foreach (var dns in DnsErlaubt)
                using (w.PushSequence())
                    w.WriteCharacterString(UniversalTagNumber.IA5String, dns, new Asn1Tag(TagClass.ContextSpecific, 2));
            foreach (var (netz, praefix) in NetzeErlaubt)
                using (w.PushSequence())
                    w.WriteOctetString([.. netz.GetAddressBytes(), .. Maske(netz.GetAddressBytes().Length, praefix)],
                        new Asn1Tag(TagClass.ContextSpecific, 7));
        }
        return w.Encode();
    }

    private static byte[] Maske(int laenge, int praefix) =>
        Enumerable.Range(0, laenge).Select(i => (byte)(0xFF << (8 - Math.Clamp(praefix - i * 8, 0, 8)))).ToArray();

    private static bool Erlaubt(string name)
    {
        if (IPAddress.TryParse(name, out var ip))
            return NetzeErlaubt.Any(n => n.Netz.AddressFamily == ip.AddressFamily
                && ip.GetAddressBytes().Zip(n.Netz.GetAddressBytes(), Maske(ip.GetAddressBytes().Length, n.Praefix))
                    .All(t => (t.First & t.Third) == (t.Second & t.Third)));
        return DnsErlaubt.Any(d => name.Equals(d, StringComparison.OrdinalIgnoreCase)
            || name.EndsWith("." + d, StringComparison.OrdinalIgnoreCase));
    }

    private static X509SignatureGenerator Unterzeichner(X509Certificate2 ca) =>
        ca.GetECDsaPrivateKey() is { } ec
            ? X509SignatureGenerator.CreateForECDsa(ec)
            : X509SignatureGenerator.CreateForRSA(
                ca.GetRSAPrivateKey() ?? throw new InvalidOperationException("Die Standort-CA hat keinen Schluessel."),
                RSASignaturePadding.Pkcs1);

    private static string Fingerabdruck(X509Certificate2 zertifikat) =>
        Convert.ToHexStringLower(SHA256.HashData(zertifikat.RawData));
}
