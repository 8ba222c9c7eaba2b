using PrisaVan.Middleware;

namespace PrisaVan.Services.HardwareAgent;

/// <summary>
/// Prueft die angeforderte Cloud-Domain gegen Verbots- und Freigabeliste.
/// </summary>
public static class AgentCloudUrlPruefung
{
    /// <summary>
    /// Namen im lokalen Netz (vertraute Hostnamen und LAN-Namensenden) — nie Cloud.
    /// </summary>
    internal static bool IstNurLokalerName(string host) =>
        host.Trim().TrimEnd('.').ToLowerInvariant() is var h
        && (h.Length == 0
            || AdminHerkunftPolicy.IstVertrauterHostname(h)
            || WeitereLanNamensenden.Any(e => h.EndsWith(e, StringComparison.Ordinal)));

    /// <summary>Die ab Werk verbotenen Hosts.</summary>
    public static readonly IReadOnlyList<string> StandardVerboten =
        new[] { "*.test.zenrono.de", "*.lo.zenrono.de" };

    /// <summary>
    /// Hosts ending in these suffixes are treated as local names and rejected, in addition to
    /// trusted host names.
    /// </summary>
    internal static readonly string[] WeitereLanNamensenden = { ".intranet", ".corp" };

    public static bool Pruefe(
        string? url,
        IReadOnlyList<string> erlaubt,
        out string normalisiert,
        out string grund) =>
        Pruefe(url, erlaubt, StandardVerboten, out normalisiert, out grund);

    /// <summary>Grundpruefung mit eigener Verbotsliste.</summary>
    public static bool Pruefe(
        string? url,
        IReadOnlyList<string> erlaubt,
        IReadOnlyList<string> verboten,
        out string normalisiert,
        out string grund) =>
        Pruefe(url, erlaubt, verboten, null, out normalisiert, out grund);

    /// <param name="eigenerHost">
    /// Die eigene Instanz, die zusaetzlich zur Freigabeliste erlaubt ist; sie muss ein
    /// oeffentlicher DNS-Name sein.
    /// </param>
    public static bool Pruefe(
        string? url,
        IReadOnlyList<string> erlaubt,
        IReadOnlyList<string> verboten,
        string? eigenerHost,
        out string normalisiert,
        out string grund)
    {
        normalisiert = string.Empty;
        if (string.IsNullOrWhiteSpace(url))
        {
            grund = "CloudUrl fehlt.";
            return false;
        }
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            grund = "CloudUrl ist keine gueltige Adresse.";
            return false;
        }
        // The scheme check comes before the port check, so IsDefaultPort here means port 443.
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            grund = "Nur https:// ist erlaubt.";
            return false;
        }
        // Benutzerangaben koennen einen freigegebenen Host vortaeuschen (github.com@evil[.]com).
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            grund = "Benutzerangaben in der Adresse sind nicht erlaubt.";
            return false;
        }
        if (!uri.IsDefaultPort)
        {
            grund = "Nur Port 443 ist erlaubt.";
            return false;
        }
        // Nur die Mandanten-Adresse: kein Pfad, keine Abfrage, kein Fragment.
        if (uri.AbsolutePath != "/" || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
        {
            grund = "Nur die Mandanten-Adresse ohne Pfad ist erlaubt (https://<mandant>.next.zenrono.de).";
            return false;
        }

        // IdnHost turns Unicode names into punycode, so the list matching compares ASCII forms
        // only.
        var host = uri.IdnHost.ToLowerInvariant();
        // Absolute DNS-Notation "firma.de." wuerde sonst am verbotenen Host vorbeifuehren.
        if (!SauberesDnsFormat(host))
        {
            grund = "Host: Punkt am Ende oder leeres Label ist nicht erlaubt.";
            return false;
        }
        // Forbidden hosts are checked before the allow list and before the own host, so neither
        // can lift a ban.
        if ((verboten ?? StandardVerboten).Any(muster => PasstMuster(host, muster)))
        {
            grund = $"Host {host} ist verboten (AgentVerboteneHosts, ab Werk *.test.zenrono.de = oeffentliche Demo).";
            return false;
        }
        if (IstNurLokalerName(host))
        {
            grund = $"Host {host} ist ein Name im lokalen Netz bzw. eine Kundenbox, keine Cloud.";
            return false;
        }
        // Die eigene Instanz ist ausdruecklich freigegeben, der Rest der Liste bleibt.
        string? freigabe = null;
        // An own host that is set but invalid rejects the whole URL, even if the allow list would
        // match it.
        if (eigenerHost is not null && !EigenenHostLesen(eigenerHost, out freigabe, out grund))
        {
            return false;
        }
        // Either the exact own host or an allow-list pattern is enough. Null lists count as empty,
        // so nothing is allowed.
        if (freigabe != host && !(erlaubt ?? Array.Empty<string>()).Any(muster => PasstMuster(host, muster)))
        {
            grund = $"Host {host} ist nicht freigegeben (AgentAllowedHosts).";
            return false;
        }

        // The result keeps only scheme and host, with no trailing slash and no port.
        normalisiert = $"https://{host}";
        grund = string.Empty;
        return true;
    }

    /// <summary>
    /// "*.zenrono.de" gibt nur die Unterdomaenen frei, nie zenrono.de selbst.
    /// </summary>
    internal static bool PasstMuster(string host, string muster)
    {
        var m = (muster ?? string.Empty).Trim().ToLowerInvariant();
        // Empty patterns never match. A host with an empty label fails too, so "a..zenrono.de"
        // matches nothing.
        if (m.Length == 0 || !SauberesDnsFormat(host))
        {
            return false;
        }
        if (m.StartsWith("*.", StringComparison.Ordinal))
        {
            var nachDomain = m[1..]; // ".zenrono.de"
            // The extra length requirement keeps ".zenrono.de" itself from matching.
            // "x.zenrono.de" matches, "zenrono.de" does not.
            return host.Length > nachDomain.Length && host.EndsWith(nachDomain, StringComparison.Ordinal);
        }
        return host == m;
    }

    /// <summary>
    /// Der eigene Sitz als Host normalisiert — streng.
    /// </summary>
    private static bool EigenenHostLesen(string roh, out string host, out string grund)
    {
        host = string.Empty;
        var t = roh.Trim();
        if (t.Length == 0)
        {
            grund = "EigenerHost ist leer.";
            return false;
        }
        // A bare host name is accepted and treated as https. A host name followed by a path still
        // fails the path check.
        var mitSchema = t.Contains("://", StringComparison.Ordinal) ? t : $"https://{t}";
        if (!Uri.TryCreate(mitSchema, UriKind.Absolute, out var uri))
        {
            grund = "EigenerHost ist keine gueltige Adresse.";
            return false;
        }
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            grund = "EigenerHost: nur https:// ist erlaubt.";
            return false;
        }
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            grund = "EigenerHost: Benutzerangaben sind nicht erlaubt.";
            return false;
        }
        if (!uri.IsDefaultPort)
        {
            grund = "EigenerHost: nur Port 443 ist erlaubt.";
            return false;
        }
        if (uri.AbsolutePath != "/" || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
        {
            grund = "EigenerHost: kein Pfad erlaubt.";
            return false;
        }
        host = uri.IdnHost.ToLowerInvariant();
        if (!SauberesDnsFormat(host))
        {
            host = string.Empty;
            grund = "EigenerHost: Punkt am Ende oder leeres Label ist nicht erlaubt.";
            return false;
        }
        // Rejects IP addresses and local names. The host type check excludes IPv4 and IPv6
        // literals even if they would pass the other checks.
        if (uri.HostNameType != UriHostNameType.Dns || IstNurLokalerName(host))
        {
            host = string.Empty;
            grund = "EigenerHost muss ein oeffentlicher DNS-Name sein (keine IP-Adresse, kein localhost, kein einzelnes Label, kein Name im lokalen Netz, kein *.lo.zenrono.de).";
            return false;
        }

        grund = string.Empty;
        return true;
    }

    /// <summary>Kein Punkt am Anfang oder Ende, kein leeres Label.</summary>
    private static bool SauberesDnsFormat(string host) =>
        host.Length > 0 && !host.StartsWith('.') && !host.EndsWith('.')
        && !host.Contains("..", StringComparison.Ordinal);
}
