using System.Net;
using PrisaVan.Services.HardwareAgent;

namespace PrisaVan.Middleware;

/// <summary>
/// Die Herkunftsschranke der Admin-API: welche Webseite (Origin, Sec-Fetch-Site) eine geschuetzte Route
/// oder einen Kassenweg aufrufen darf.
/// </summary>
public static class AdminHerkunftPolicy
{
    /// <summary>Kassenwege: Routen, die die Kasse im Browser von ihrer eigenen Adresse aus aufruft.</summary>
    public static readonly (string Pfad, string? Methode)[] KassenwegeMitHerkunftspruefung =
    {
        ("/rest/printer/print", "POST"),
    };

    /// <summary>Namensenden im lokalen Netz, die als vertraut gelten.</summary>
    private static readonly string[] VertrauteNamensenden = { ".local", ".lan", ".home", ".localdomain", ".localhost" };

    /// <summary>Das Muster der geschuetzten Route, die der Pfad trifft, oder null: die destruktiven Routen.</summary>
    public static string? GeschuetzteRoute(string? pfad, string? methode) =>
        AdminZugriffPolicy.IstDestruktiv(pfad, methode)
            ? AdminZugriffPolicy.Treffer(pfad!, methode, AdminZugriffPolicy.DestruktiveRouten)
            : null;

    /// <summary>Ist der Pfad ein Kassenweg, dessen Herkunft geprueft wird?</summary>
    public static bool IstKassenwegMitHerkunftspruefung(string? pfad, string? methode) =>
        !string.IsNullOrEmpty(pfad) && !string.Equals(methode, "OPTIONS", StringComparison.OrdinalIgnoreCase)
        && AdminZugriffPolicy.Treffer(pfad, methode, KassenwegeMitHerkunftspruefung) != null;

    /// <summary>
    /// Fremd ist eine Anfrage, deren Origin weder die eigene Adresse noch ein vertrauter Name ist, oder die
    /// ohne Origin als "cross-site" kommt. Ohne beide Koepfe (kein Browser) ist sie nicht fremd.
    /// </summary>
    public static bool IstFremd(string? origin, string? fetchSite, string? host, string? weitergeleitetesSchema, string? schema)
    {
        if (string.IsNullOrWhiteSpace(origin))
        {
            return string.Equals(fetchSite?.Trim(), "cross-site", StringComparison.OrdinalIgnoreCase);
        }
        if (!Uri.TryCreate(origin.Trim(), UriKind.Absolute, out var herkunft))
        {
            return true; // auch "null" (verborgene Herkunft)
        }
        if (IstVertrauterHostname(herkunft.IdnHost.ToLowerInvariant()))
        {
            return false;
        }
        var eigenesSchema = string.IsNullOrWhiteSpace(weitergeleitetesSchema)
            ? schema
            : weitergeleitetesSchema.Split(',')[0].Trim();
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(eigenesSchema)
            || !Uri.TryCreate($"{eigenesSchema}://{host.Trim()}", UriKind.Absolute, out var eigen))
        {
            return true;
        }
        return !(string.Equals(herkunft.Scheme, eigen.Scheme, StringComparison.OrdinalIgnoreCase)
                 && string.Equals(herkunft.IdnHost, eigen.IdnHost, StringComparison.OrdinalIgnoreCase)
                 && herkunft.Port == eigen.Port);
    }

    /// <summary>
    /// Ein Kassenweg nimmt zusaetzlich die eigenen Kassen-Hosts und die freigegebenen Hosts (https) an;
    /// verbotene Hosts nie.
    /// </summary>
    public static bool IstFremdeKassenwegHerkunft(string? origin, string? fetchSite, string? host,
        string? weitergeleitetesSchema, string? schema, IReadOnlyList<string>? erlaubt,
        IReadOnlyList<string>? verboten, IReadOnlyCollection<string> eigeneKassenHosts)
    {
        if (!IstFremd(origin, fetchSite, host, weitergeleitetesSchema, schema))
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(origin) || !Uri.TryCreate(origin.Trim(), UriKind.Absolute, out var herkunft)
            || herkunft.Scheme != Uri.UriSchemeHttps)
        {
            return true;
        }
        var name = herkunft.IdnHost.ToLowerInvariant();
        if ((verboten ?? AgentCloudUrlPruefung.StandardVerboten).Any(m => AgentCloudUrlPruefung.PasstMuster(name, m)))
        {
            return true;
        }
        return !eigeneKassenHosts.Contains(name)
               && !(erlaubt ?? Array.Empty<string>()).Any(m => AgentCloudUrlPruefung.PasstMuster(name, m));
    }

    /// <summary>Die Hosts der eigenen Kasse: der Zielserver und die Cloud des Agenten.</summary>
    public static IReadOnlyCollection<string> EigeneKassenHosts(string? zielserverUrl, string? agentCloudUrl) =>
        new[] { zielserverUrl, agentCloudUrl }
            .Where(u => !string.IsNullOrWhiteSpace(u))
            .Select(u => Uri.TryCreate(u!.Contains("://", StringComparison.Ordinal) ? u : $"https://{u}",
                UriKind.Absolute, out var uri) ? uri.IdnHost.ToLowerInvariant() : null)
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>Vertraut: Loopback-Adressen, localhost, einteilige Namen und Namen im lokalen Netz.</summary>
    public static bool IstVertrauterHostname(string host)
    {
        var h = host.Trim().TrimEnd('.').Trim('[', ']').ToLowerInvariant();
        if (IPAddress.TryParse(h, out var adresse))
        {
            return IPAddress.IsLoopback(adresse);
        }
        return h == "localhost" || (h.Length > 0 && !h.Contains('.'))
               || VertrauteNamensenden.Any(e => h.EndsWith(e, StringComparison.Ordinal));
    }
}
