/*
 * Immutable PKI results: the local CA status, a signed certificate with its CA and expiry, and an
 * import outcome that carries the resulting status. NameConstrained defaults to false.
 */
namespace PrisaVan.Models;

public sealed record CoreLocalPkiStatus(
    bool Exists,
    string? SiteId,
    string? GenerationId,
    string? Origin,
    string? CaFingerprintSha256,
    bool RolloverWarning,
    DateTime? CaExpiresAtUtc,
    bool NameConstrained = false);

public sealed record CoreSignedCertificate(
    string CertificatePem,
    string CaCertificatePem,
    string FingerprintSha256,
    DateTime ExpiresAtUtc,
    string GenerationId);

public sealed record CoreImportResult(
    bool Imported,
    bool CaChanged,
    CoreLocalPkiStatus Status);
