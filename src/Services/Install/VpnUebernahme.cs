namespace PrisaVan.Services.Install;

/// <summary>
/// Ergebnis der Übernahme — <c>null</c> in den Pfadfeldern = kein Kunden-VPN übernommen.
/// </summary>
public sealed record VpnUebernahmeErgebnis(
    string? CustomerConf, string? CertQuelle, string? KeyQuelle, string? CaQuelle,
    IReadOnlyList<string> Warnungen)
{
    /// <summary>Die umzulegenden Dateien.</summary>
    public IReadOnlyList<VpnDatei> Dateien { get; init; } = System.Array.Empty<VpnDatei>();
}

/// <summary>Eine umzulegende Datei: Quelle auf der alten Box, kanonischer Name, Modus.</summary>
public sealed record VpnDatei(string Quelle, string Name, string Modus);

/// <summary>
/// Übernahme des Kunden-VPN-Zertifikats der Altbox.
///
/// <para>Die Pfade unter <c>/opt</c> aus der alten <c>dikasvpn.ovpn</c> werden auf die alte
/// Install-Wurzel aufgelöst, als umzulegende Dateien gemeldet und in der übernommenen
/// <c>customer.conf</c> auf die kanonischen Namen umgeschrieben.</para>
///
/// <para>Was sich nicht eindeutig auflösen lässt, wird nicht übernommen — keine Übernahme ist das
/// sichere Ergebnis.</para>
/// </summary>
public static class VpnUebernahme
{
    public const string ConfName = "customer.conf";
    public const string CertName = "customer.crt";
    public const string KeyName = "customer.key";
    public const string CaName = "ca-bundle.pem";

    /// <summary>
    /// Direktiven, die auf Skripte des Altsystems verweisen — die gibt es auf Arch nicht, openvpn
    /// startete mit ihnen nicht. Sie werden nicht übernommen, ebenso <c>script-security</c>.
    /// </summary>
    internal static readonly System.Collections.Generic.HashSet<string> SkriptDirektiven =
        new (System.StringComparer.Ordinal)
        {
            "up", "down", "route-up", "route-pre-down", "ipchange", "client-connect",
            "client-disconnect", "learn-address", "tls-verify", "auth-user-pass-verify",
        };

    /// <summary>Direktive → (kanonischer Zielname, Modus).</summary>
    private static readonly System.Collections.Generic.Dictionary<string, (string Ziel, string Modus)>
        Ziele = new (System.StringComparer.Ordinal)
        {
            ["ca"] = (CaName, "644"),
            ["cert"] = (CertName, "644"),
            ["key"] = (KeyName, "600"),
            ["tls-auth"] = ("customer-tls-auth.key", "600"),
            ["tls-crypt"] = ("customer-tls-crypt.key", "600"),
            ["tls-crypt-v2"] = ("customer-tls-crypt-v2.key", "600"),
            ["secret"] = ("customer-secret.key", "600"),
            ["pkcs12"] = ("customer.p12", "600"),
            ["auth-user-pass"] = ("customer-auth-user-pass.txt", "600"),
            ["askpass"] = ("customer-askpass.txt", "600"),
            ["crl-verify"] = ("customer-crl.pem", "644"),
            ["extra-certs"] = ("customer-extra-certs.pem", "644"),
        };

    /// <summary>Was ein nutzbares Kundenzertifikat ausmacht — fehlt eines, wird nichts übernommen.</summary>
    private static readonly string[] Pflicht = ["ca", "cert", "key"];

    /// <summary>
    /// Inline-Blöcke mit Zugangsdaten — solche Konfigurationen werden nicht übernommen.
    /// </summary>
    private static readonly string[] InlineGeheim =
        ["<key>", "<cert>", "<ca>", "<tls-auth>", "<tls-crypt>", "<tls-crypt-v2>", "<secret>",
         "<pkcs12>", "<auth-user-pass>"];

    /// <summary>
    /// <paramref name="dikasvpnConf"/> = Inhalt der alten <c>dikasvpn.ovpn</c> (<c>null</c> = die
    /// Datei fehlt), <paramref name="altWurzel"/> = wo die alte Install-Software auf der Box
    /// liegt. Ergebnis mit <c>null</c> im Pfadfeld = kein Kunden-VPN.
    /// </summary>
    public static VpnUebernahmeErgebnis Aus(string? dikasvpnConf, string altWurzel)
    {
        List<string> warn = [];

        // Null, empty or whitespace-only content all count as no customer VPN, not as an error.
        if (string.IsNullOrWhiteSpace(dikasvpnConf))
        {
            warn.Add("kein Kunden-VPN auf der alten Box (dikasvpn.conf fehlt) — Box meldet sich als quickSupport");
            return Ohne(warn);
        }

        // Any inline credential block anywhere in the text, even inside a comment line, stops the
        // whole takeover; the file is not parsed line by line first.
        if (InlineGeheim.Any(dikasvpnConf.Contains))
        {
            warn.Add("Kunden-VPN mit inline-Schluessel — nicht uebernommen, bitte von Hand pruefen");
            return Ohne(warn);
        }

        Dictionary<string, string> quellen = [];
        List<VpnDatei> dateien = [];
        List<string> zeilen = [];

        foreach (string roh in dikasvpnConf.Replace("\r", "").Split('\n'))
        {
            // Splits on any whitespace into at most two parts, so the directive is the first word
            // and rest keeps inner spaces of a quoted path. A blank line gives an empty directive
            // and is copied through unchanged.
            string[] teile = roh.Trim().Split((char[]?)null, 2, System.StringSplitOptions.RemoveEmptyEntries);
            string direktive = teile.Length == 0 ? string.Empty : teile[0];
            string rest = teile.Length == 2 ? teile[1].Trim() : string.Empty;

            if (SkriptDirektiven.Contains(direktive))
            {
                warn.Add($"Kunden-VPN: '{direktive}' nicht uebernommen ({rest}) — das Skript des " +
                         "Altsystems gibt es auf Arch nicht, openvpn startete sonst nicht");
                continue;
            }
            if (direktive == "script-security")
            {
                warn.Add($"Kunden-VPN: 'script-security {rest}' nicht uebernommen — ohne " +
                         "Skript-Direktiven unnoetig");
                continue;
            }

            // A known directive with no argument, such as a bare "key", is not mapped and is
            // copied through as is; it then counts as missing in the required check.
            if (rest.Length > 0 && Ziele.TryGetValue(direktive, out (string Ziel, string Modus) ziel))
            {
                (string Quelle, string Kleingeld) = ErstesArgument(rest);
                if (!Quelle.StartsWith("/opt/", System.StringComparison.Ordinal))
                {
                    warn.Add($"Kunden-VPN: {direktive} liegt ausserhalb von /opt ({Quelle}) — nicht uebernommen");
                    return Ohne(warn);
                }
                // Checked only after the /opt test, so a duplicate of a path outside /opt is
                // reported as outside /opt instead of as a duplicate.
                if (quellen.ContainsKey(direktive))
                {
                    // openvpn würde die zweite Zeile ungefragt gewinnen lassen.
                    warn.Add($"Kunden-VPN: '{direktive}' steht mehrfach in der Konfiguration — nicht uebernommen");
                    return Ohne(warn);
                }

                // Example: with altWurzel "/srv/alt/" and source "/opt/zenrono/vpn/client.crt",
                // the trailing slash is trimmed and "/opt/" is cut off, giving
                // "/srv/alt/zenrono/vpn/client.crt". Only sources under /opt reach this line, so
                // the slice never goes past the prefix.
                string mapped = altWurzel.TrimEnd('/') + "/" + Quelle["/opt/".Length..];
                quellen[direktive] = mapped;
                dateien.Add(new VpnDatei(mapped, ziel.Ziel, ziel.Modus));
                // The rewritten line keeps everything after the first argument, such as the key
                // direction after tls-auth, and swaps only the path for the fixed name.
                zeilen.Add(Kleingeld.Length > 0
                    ? $"{direktive} {ziel.Ziel} {Kleingeld}"
                    : $"{direktive} {ziel.Ziel}");
                continue;
            }

            zeilen.Add(roh.TrimEnd());
        }

        // Only ca, cert and key must be present; the other mapped files are optional and are
        // carried over only when they occur.
        string? fehlt = Pflicht.FirstOrDefault(k => !quellen.ContainsKey(k));
        if (fehlt is not null)
        {
            warn.Add($"Kunden-VPN ohne '{fehlt}' — nicht uebernommen");
            return Ohne(warn);
        }

        // Lines are joined with bare newlines, since carriage returns were removed, and the result
        // always ends in exactly one newline.
        string gross = string.Join("\n", zeilen).TrimEnd() + "\n";
        return new VpnUebernahmeErgebnis(gross, quellen["cert"], quellen["key"], quellen["ca"], warn)
        {
            Dateien = dateien,
        };
    }

    /// <summary>Ergebnis ohne Kunden-VPN, nur mit den Warnungen.</summary>
    private static VpnUebernahmeErgebnis Ohne(List<string> warn) => new(null, null, null, null, warn);

    /// <summary>
    /// Erstes Argument einer <c>ovpn</c>-Zeile — in Anführungszeichen, wenn der Pfad das braucht.
    /// </summary>
    private static (string Quelle, string Kleingeld) ErstesArgument(string rest)
    {
        if (rest.StartsWith('"'))
        {
            // An opening quote with no closing quote falls through to the plain split below, so
            // the quote mark stays part of the path and then fails the /opt test.
            int ende = rest.IndexOf('"', 1);
            if (ende > 0)
            {
                return (rest[1..ende], rest[(ende + 1)..].Trim());
            }
        }
        // rest is never empty here because the caller checks its length, so teile[0] always
        // exists.
        string[] teile = rest.Split((char[]?)null, 2, System.StringSplitOptions.RemoveEmptyEntries);
        return (teile[0], teile.Length == 2 ? teile[1].Trim() : string.Empty);
    }

    /// <summary>
    /// Die per <c>remote</c> angekündigten Ziele. <c>remote-cert-tls</c> und ähnliche Direktiven
    /// zählen nicht — nach <c>remote</c> muss Leerraum folgen.
    /// </summary>
    public static IReadOnlyList<string> Remotes(string conf) =>
        conf.Replace("\r", "").Split('\n')
            .Select(static z => z.Trim())
            .Where(static z => z.StartsWith("remote ", System.StringComparison.Ordinal) ||
                               z.StartsWith("remote\t", System.StringComparison.Ordinal))
            .Select(static z => z["remote".Length..].Trim())
            .ToList();
}
