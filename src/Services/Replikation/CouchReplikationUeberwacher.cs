using System;
using System.Net;

namespace PrisaVan.Services.Replikation;

/// <summary>Eine laufende Couch-Replikation, so wie sie der Agent
///    der Weboberfläche weiterreicht.</summary>
public sealed record ReplikationsJob(
    string DocId, string Zustand, int FehlerAnzahl,
    string Fehler, string Quelle, string Ziel)
{
    /// <summary>Eine Replikation gilt als gestört, wenn ihr Zustand
    ///    "crashing", "error" oder "failed" ist.</summary>
    public bool IstGestoert =>
        Zustand is "crashing" or "error" or "failed";

    /// <summary>Die entfernte Gegenstelle der Replikation: die erste absolute
    ///    http- oder https-Adresse aus Quelle oder Ziel, die nicht auf den
    ///    eigenen Rechner zeigt, gekürzt auf Schema und Authority.
    ///    Gibt es keine solche Adresse, ist das Ergebnis null.</summary>
    public Uri? Gegenstelle()
    {
        // Quelle is checked before Ziel, so when both are remote the source wins.
        foreach (var feld in new[] { Quelle, Ziel })
        {
            if (string.IsNullOrWhiteSpace(feld)) continue;
            if (!Uri.TryCreate(feld, UriKind.Absolute, out var uri)) continue;
            if (uri.Scheme is not ("http" or "https")) continue;
            // IsLoopback covers loopback IP literals, and the name "localhost" is excluded as
            // well, so a local address is never reported as the peer.
            if (uri.IsLoopback || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) continue;
            return new Uri($"{uri.Scheme}://{uri.Authority}/");
        }
        return null;
    }
}

/// <summary>Das Ergebnis einer Erreichbarkeitsprüfung der Gegenstelle.</summary>
public sealed record GegenstellenBefund(bool Erreichbar, string Ursache, string Detail);

/// <summary>Ordnet den Fehlertext einer Replikation einer Ursache zu.</summary>
public static class ReplikationsFehlerDeutung
{
    private static readonly System.Text.RegularExpressions.Regex Dns =
        new("nxdomain", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex Verbindung =
        new("conn_failed|econnrefused|ehostunreach|enetunreach|econnreset|etimedout|timeout|" +
            "sel_conn_closed|connection_closing|\\bclosed\\b|ibrowse",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// \b40[13]\b matches 401 or 403 only as a separate number, not inside 4013 or 1401.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Anmeldung =
        new("unauthorized|forbidden|\\b40[13]\\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Liefert die Ursache zum Fehlertext: "dns", "verbindung",
    ///    "anmeldung" oder sonst "sonstig"; bei leerem Text null.
    ///    Geprüft wird in dieser Reihenfolge, die erste passende Ursache gilt.</summary>
    public static string? Deute(string fehler)
    {
        if (string.IsNullOrWhiteSpace(fehler)) return null;
        // The order of checks matters: a text containing both "nxdomain" and "timeout" counts as
        // "dns", and one containing both "timeout" and "401" counts as "verbindung".
        if (Dns.IsMatch(fehler)) return "dns";
        if (Verbindung.IsMatch(fehler)) return "verbindung";
        if (Anmeldung.IsMatch(fehler)) return "anmeldung";
        return "sonstig";
    }
}

/// <summary>Wird ausgelöst, wenn die Couch eine Anmeldung ausdrücklich abweist.</summary>
public sealed class CouchAnmeldungAbgewiesenException(HttpStatusCode status)
    : Exception($"Anmeldung von benutzer@beispiel.example mit {(int)status} abgerechnet.")
{
    /// <summary>
    /// The status is stored as an int so callers can read the numeric HTTP code without the enum.
    /// </summary>
    public int Status { get; } = (int)status;
}
