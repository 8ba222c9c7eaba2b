using System.Net;
using System.Text.RegularExpressions;

namespace PrisaVan.Services.Netzwerk;

/// <summary>
/// Rein, ohne Dateizugriff: prüft Schnittstellennamen und die Eingaben einer festen Adresse.
/// Eine feste Adresse braucht Adresse, Präfix, Gateway im selben Netz und einen oder zwei DNS-Server.
/// </summary>
public static class LanValidierung
{
    private static readonly Regex Ipv4Muster = new(@"^(25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)(\.(25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)){3}$", RegexOptions.Compiled);

    // Schnittstellennamen gehen in Dateien und als Argument an sudo; erlaubt sind höchstens
    // 15 Zeichen (IFNAMSIZ) aus diesem Alphabet, ohne Zeilenumbrüche oder Leerzeichen.
    private static readonly Regex SchnittstellenMuster = new(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,14}$", RegexOptions.Compiled);

    public static bool IstSchnittstellenName(string? name) => name != null && SchnittstellenMuster.IsMatch(name);
    public static bool IstIpv4(string? wert) => wert != null && Ipv4Muster.IsMatch(wert);

    /// <summary>Prüft eine feste Adresse; liefert die Einstellung oder die Fehlertexte.</summary>
    public static LanValidierungsErgebnis Pruefe(string? adresse, int praefix, string? gateway, IReadOnlyList<string>? dns)
    {
        var fehler = new List<string>();
        var a = (adresse ?? "").Trim();
        var g = (gateway ?? "").Trim();
        // Leere Einträge der Eingabe nicht als DNS-Server zählen.
        var ds = (dns ?? Array.Empty<string>()).Select(x => (x ?? "").Trim()).Where(x => x.Length > 0).ToList();

        var praefixOk = praefix is >= 1 and <= 32;
        if (!praefixOk) fehler.Add($"Präfix {praefix} ist ungültig — erlaubt sind 1 bis 32 (z. B. 24 für 255.255.255.0).");

        uint? adrZahl = null;
        if (!IstIpv4(a)) fehler.Add($"Adresse \"{Zeigbar(a)}\" ist keine IPv4-Adresse der Form 192.168.1.50.");
        else
        {
            adrZahl = AlsZahl(a);
            // With an invalid prefix, 32 is used so only the prefix-independent checks run and no
            // extra network/broadcast error is added.
            var grund = HostGrund(adrZahl.Value, praefixOk ? praefix : 32);
            // Reserviert, Multicast, Loopback, Link-Local, Netz- oder Broadcastadresse.
            if (grund != null) fehler.Add($"Adresse {a} ist nicht verwendbar: {grund}.");
        }

        if (g.Length == 0) fehler.Add("Gateway fehlt — ohne Gateway erreicht die Kasse weder Internet noch VPN.");
        else if (!IstIpv4(g)) fehler.Add($"Gateway \"{Zeigbar(g)}\" ist keine IPv4-Adresse.");
        else if (adrZahl is { } az && praefixOk)
        {
            var gz = AlsZahl(g);
            var maske = Maske(praefix);
            if ((gz & maske) != (az & maske)) fehler.Add($"Gateway {g} liegt nicht im Netz {AlsText(az & maske)}/{praefix} der Adresse.");
            else if (gz == az) fehler.Add("Gateway darf nicht die eigene Adresse sein.");
            else
            {
                var grund = HostGrund(gz, praefix);
                if (grund != null) fehler.Add($"Gateway {g} ist nicht verwendbar: {grund}.");
            }
        }

        // An empty list or three or more servers is rejected; each entry is still checked for
        // format, so both messages can appear.
        if (ds.Count is < 1 or > 2) fehler.Add("Bitte einen oder zwei DNS-Server angeben.");
        foreach (var server in ds.Where(x => !IstIpv4(x)))
            fehler.Add($"DNS-Server \"{Zeigbar(server)}\" ist keine IPv4-Adresse.");

        return fehler.Count == 0
            ? new(new LanFestEinstellung(a, praefix, g, ds), Array.Empty<string>())
            : new(null, fehler);
    }

    /// <summary>
    /// Eignung als Host-Adresse; null = eignet sich, sonst der Grund.
    /// Abgewiesen werden 0.x, Loopback, Multicast/reserviert, Link-Local und bei Präfixen bis 30
    /// die Netz- und die Broadcastadresse.
    /// </summary>
    private static string? HostGrund(uint adr, int praefix)
    {
        var oktett1 = adr >> 24;
        if (oktett1 == 0) return "0.x.x.x ist reserviert";
        if (oktett1 == 127) return "127.x.x.x ist die Schleife der Kasse selbst";
        // 224 and above covers multicast 224–239 and the reserved range 240–255, including
        // 255.255.255.255.
        if (oktett1 >= 224) return "Multicast/reserviert";
        if ((adr & 0xFFFF0000) == 0xA9FE0000) return "169.254.x.x ist Link-Local (vergibt sich die Kasse selbst)";
        // Bei /31 und /32 gibt es keine eigene Netz- und Broadcastadresse.
        if (praefix <= 30)
        {
            var maske = Maske(praefix);
            if ((adr & ~maske) == 0) return "das ist die Netzadresse";
            if ((adr & ~maske) == ~maske) return "das ist die Broadcastadresse";
        }
        return null;
    }

    /// <summary>
    /// The shift count is 32 - praefix. Callers only pass 1–32, so it stays between 0 and 31; 24
    /// gives 0xFFFFFF00. A prefix of 0 or less gives 0 instead of shifting by 32, which C# would
    /// reduce to a shift of 0.
    /// </summary>
    internal static uint Maske(int praefix) => praefix <= 0 ? 0u : uint.MaxValue << 32 - praefix;

    internal static uint AlsZahl(string ipv4)
    {
        var b = IPAddress.Parse(ipv4).GetAddressBytes();
        return (uint)(b[0] << 24) | (uint)(b[1] << 16) | (uint)(b[2] << 8) | b[3];
    }

    private static string AlsText(uint zahl) => string.Join('.', new[] { zahl >> 24, (zahl >> 16) & 255, (zahl >> 8) & 255, zahl & 255 }
        .Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)));

    private static string Zeigbar(string wert)
    {
        // Steuerzeichen nicht in die Fehlermeldung übernehmen.
        var ohneStrg = new string(wert.Select(c => char.IsControl(c) ? '?' : c).ToArray());
        // Caps the echoed input at 40 characters so a long entry cannot flood the message.
        return ohneStrg.Length <= 40 ? ohneStrg : ohneStrg[..40] + "…";
    }
}
