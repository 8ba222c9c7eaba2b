using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PrisaVan.Models
{
    /// <summary>
    /// Der TLS-Anker: der SHA-256-Fingerabdruck des CA-Zertifikats samt dessen PEM.
    /// </summary>
    public sealed class TlsAnkerInfo
    {
        /// <summary><c>^[0-9a-f]{64}$</c> — SHA-256 über die DER-Bytes des Anbieters.</summary>
        public const string Sha256Muster = "^[0-9a-f]{64}$";

        /// <summary>
        /// Liest das CA-Zertifikat aus dem PEM-Text; der Fingerabdruck wird über <c>RawData</c> gebildet.
        /// Leere Eingabe ergibt null.
        /// </summary>
        public static TlsAnkerInfo? Aus(string? caPem)
        {
            // Blank or whitespace-only PEM gives null before any parsing; text that is not a valid
            // certificate throws.
            if (string.IsNullOrWhiteSpace(caPem)) return null;
            // Only the first certificate in the PEM is read, and it is disposed once hash and PEM
            // are taken.
            using var ca = X509Certificate2.CreateFromPem(caPem.AsSpan());
            return new TlsAnkerInfo
            {
                CaSha256 = Convert.ToHexString(SHA256.HashData(ca.RawData)).ToLowerInvariant(),
                CaPem = ca.ExportCertificatePem(),
            };
        }

        /// <summary><c>^[0-9a-f]{64}$</c> — SHA-256 der CA-DER-Bytes.</summary>
        public string CaSha256 { get; set; } = string.Empty;

        /// <summary>Das CA-Zertifikat als PEM.</summary>
        public string CaPem { get; set; } = string.Empty;
    }
}
