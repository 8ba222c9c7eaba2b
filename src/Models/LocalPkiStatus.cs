/*
 * Immutable value record describing local PKI state: readiness, identifiers, SHA-256 fingerprints
 * and UTC expiry times for the CA and server certificates, addresses, renewal and rollover flags,
 * and an optional error text.
 */
namespace PrisaVan.Models;

public sealed record LocalPkiStatus(
    bool Ready,
    string Mode,
    string SiteId,
    string GenerationId,
    string Origin,
    string? CaFingerprintSha256,
    string? ServerFingerprintSha256,
    DateTime? CaExpiresAtUtc,
    DateTime? ServerExpiresAtUtc,
    string? PrimaryAddress,
    IReadOnlyList<string> SubjectAlternativeNames,
    string? LanAddress,
    bool RenewalDue,
    bool CaRolloverWarning,
    bool CaChangeRequiresConfirmation,
    string? Error);
