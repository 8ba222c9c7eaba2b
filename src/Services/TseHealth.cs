using PrisaVan.Models;

namespace PrisaVan.Services;

/// <summary>
/// Einstufung der TSE-Gesundheit: <c>none</c>, <c>bad</c>, <c>soon</c> oder
/// <c>ok</c>.
/// </summary>
public static class TseHealth
{
    // Restlaufzeit des Zertifikats unter 90 Tagen gilt als "soon".
    private const long SoonSeconds = 7776000L;

    public static string Level(TseStatus? tse, long nowUnix)
    {
        // "none" needs both unconfigured and unavailable. An unknown IsConfigured (null) that is
        // unavailable falls through to "bad".
        if (tse is null || tse.IsConfigured is false && !tse.IsAvailable)
        {
            return "none";
        }

        // "Verfuegbar" ist Voraussetzung fuer "gesund".
        if (!tse.IsAvailable)
        {
            return "bad";
        }

        // Bei einer Cloud-TSE entfaellt die Pruefung von Selbsttest und Zeit.
        if (!tse.IsCloudTse)
        {
            // A hardware token needs both a passed self-test and valid time. Failing either one is
            // "bad".
            var tokenOk = tse.HasPassedSelfTest && tse.HasValidTime;
            if (!tokenOk)
            {
                return "bad";
            }
        }

        // Ein abgelaufenes Zertifikat ist ungesund.
        if (tse.CertificateExpirationDate > 0 && tse.CertificateExpirationDate <= nowUnix)
        {
            // An expiry exactly at "now" already counts as expired.
            return "bad";
        }

        // Restlaufzeit unter 90 Tagen. Ein Ablaufdatum <= 0 wird nicht
        // verglichen, solche TSEs landen auf "ok".
        if (tse.CertificateExpirationDate > 0
            && tse.CertificateExpirationDate - nowUnix < SoonSeconds)
        {
            // Example: expiry in 30 days is 2,592,000 seconds, below 7,776,000 (90 × 86,400), so
            // the result is "soon".
            return "soon";
        }

        return "ok";
    }

    /// <summary>
    /// Gesund genug - der geteilte Vertrag liegt in
    /// <see cref="Zenrono.Api.Contracts.V1.Responses.Tse.TseHealth"/>.
    /// </summary>
    public static bool IsHealthy(string level) => Zenrono.Api.Contracts.V1.Responses.Tse.TseHealth.IsHealthy(level);

    /// <inheritdoc cref="Zenrono.Api.Contracts.V1.Responses.Tse.TseHealth.RankForOrdering"/>
    public static int RankForOrdering(string level) => Zenrono.Api.Contracts.V1.Responses.Tse.TseHealth.RankForOrdering(level);
}
