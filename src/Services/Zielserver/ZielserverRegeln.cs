using System.Globalization;
using System.Text.RegularExpressions;

namespace PrisaVan.Services.Zielserver;

/// <summary>Die Regeln für den Wechsel des Kassen-Servers: Adresse, Befund und Kurzform des Fingerabdrucks.</summary>
public static class ZielserverRegeln
{
    private static readonly Regex Ipv4Muster = new(@"^\d{1,3}(\.\d{1,3}){3}$", RegexOptions.CultureInvariant);

    // Hostname: Labels aus Buchstaben, Ziffern und Bindestrich, nicht mit Bindestrich am Rand.
    private static readonly Regex HostnameMuster = new(
        @"^(?=.{1,253}$)[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?(\.[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?)*$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Host[:Port] in Kleinbuchstaben, ohne Schema. Ein vorangestelltes <c>https://</c> und ein
    /// abschließender Schrägstrich werden entfernt, der https-Standardport 443 entfällt.
    /// Null für alles andere als eine IPv4-Adresse oder einen Hostnamen mit optionalem Port.
    /// </summary>
    public static string? Normalisiere(string? adresse)
    {
        var a = (adresse ?? string.Empty).Trim().ToLowerInvariant();
        if (a.StartsWith("https://", StringComparison.Ordinal))
            a = a["https://".Length..];
        a = a.TrimEnd('/');

        var host = a;
        int? port = null;
        var trenner = a.IndexOf(':');
        if (trenner >= 0)
        {
            host = a[..trenner];
            var text = a[(trenner + 1)..];
            if (text.Length is 0 or > 5 || !text.All(char.IsAsciiDigit))
                return null;
            var wert = int.Parse(text, CultureInfo.InvariantCulture);
            if (wert is < 1 or > 65535)
                return null;
            port = wert == 443 ? null : wert;
        }

        if (Ipv4Muster.IsMatch(host))
        {
            // Dezimal gelesen und ohne führende Nullen neu geschrieben.
            var teile = host.Split('.').Select(t => int.Parse(t, CultureInfo.InvariantCulture)).ToArray();
            if (teile.Any(t => t > 255))
                return null;
            host = string.Join('.', teile);
        }
        else if (!HostnameMuster.IsMatch(host) || host.Split('.')[^1].All(char.IsAsciiDigit))
        {
            // Ein Name, dessen letztes Label nur aus Ziffern besteht, ist eine verunglückte IPv4-Adresse.
            return null;
        }

        return port == null ? host : host + ":" + port.Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Der Befund aus der (normalisierten) Adresse und dem Abruf: in Ordnung nur, wenn der Server
    /// antwortet, eine Standort-CA vorlegt und sein Zertifikat von ihr für diesen Host gültig
    /// ausgestellt ist. Übernehmen trotz Befund ist möglich, wenn der Server antwortet und sein
    /// Zertifikat nicht von einer fremden CA stammt.
    /// </summary>
    public static ZielserverBefund Bewerte(string ziel, ZielserverAbrufErgebnis erg)
    {
        var befund = new ZielserverBefund
        {
            Host = ziel,
            Url = "https://" + ziel,
            Standort = erg.CaPem != null ? erg.Standort : null,
            CaSha256 = erg.CaPem != null ? erg.CaSha256 : null,
        };
        befund.CaSha256Kurz = befund.CaSha256 != null ? Kurz(befund.CaSha256) : null;

        if (!erg.Beantwortet)
        {
            befund.Meldung = $"Kassen-Server {ziel} ist nicht erreichbar: {erg.Fehler ?? "keine Antwort"}";
            return befund;
        }

        if (befund.CaSha256 == null)
        {
            befund.Meldung = $"{ziel} antwortet, legt aber keine Standort-CA vor — übernommen würde er ohne CA-Pinning.";
            befund.TrotzdemMoeglich = true;
            return befund;
        }

        if (!erg.VonCaAusgestellt)
        {
            befund.Meldung = $"Das Serverzertifikat von {ziel} stammt nicht von der vorgelegten Standort-CA.";
            return befund;
        }

        if (!erg.GiltFuerHost)
        {
            befund.Meldung = $"Das Serverzertifikat von {ziel} nennt diese Adresse nicht.";
            befund.TrotzdemMoeglich = true;
            return befund;
        }

        if (!erg.ZeitlichGueltig)
        {
            befund.Meldung = $"Das Serverzertifikat oder die Standort-CA von {ziel} ist abgelaufen oder noch nicht gültig.";
            befund.TrotzdemMoeglich = true;
            return befund;
        }

        befund.IsOk = true;
        befund.Meldung = $"Kassen-Server {ziel} erreicht: Standort {befund.Standort ?? "(ohne Namen)"}, CA-Fingerprint {befund.CaSha256Kurz} — bitte mit der Anzeige auf dem Kassen-Server vergleichen.";
        return befund;
    }

    /// <summary>
    /// Die Kurzform des Fingerabdrucks wie auf der Seite <c>/zertifikat</c> des Kassen-Servers:
    /// die ersten acht Bytes in Großbuchstaben, durch Doppelpunkte getrennt, z. B. <c>AB:CD:…:12:…</c>.
    /// </summary>
    public static string Kurz(string sha256)
    {
        var hex = new string(sha256.Where(char.IsAsciiHexDigit).Take(16).ToArray()).ToUpperInvariant();
        return string.Join(":", hex.Chunk(2).Select(p => new string(p))) + ":…";
    }
}
