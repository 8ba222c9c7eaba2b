/*
 * Converts the old system's IPv4 settings into systemd-networkd `.network` file texts from two
 * sources: NetworkManager keyfile profiles and a JSON list of addresses the old system leased by
 * DHCP. Uebersetze parses each profile with the small Ini reader and turns manual ethernet
 * profiles into Statisch address sets via LiesStatisch. It keeps one candidate per MAC, chosen by
 * autoconnect priority and then timestamp, and renders it with Schreibe. AusDhcpListe checks each
 * JSON entry through LiesDhcpEintrag and renders it with SchreibeMitKopf, writing the gateway as a
 * separate route. Both return file texts plus two message lists and never touch the disk;
 * AusDhcpListe skips MACs given in schonStatisch.
 */
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PrisaVan.Services.Install;

/// <summary>
/// Übernimmt feste IPv4-Adressen des Altsystems als systemd-networkd-Dateien fürs neue Arch.
/// </summary>
/// <remarks>
/// Zwei Wege:
/// <list type="bullet">
///   <item><see cref="Uebersetze"/>: NetworkManager-Profile mit <c>method=manual</c> — hier
///     steht die Adresse in der Datei.</item>
///   <item><see cref="AusDhcpListe"/>: die <c>dhcp-uebernahme.json</c> mit den Adressen, die
///     das Altsystem per DHCP bezogen hat; sie werden als feste IPs übernommen.</item>
/// </list>
/// Die Funktionen sind rein (Text rein, Dateien raus), damit der Test sie ohne Dateisystem
/// prüfen kann. Regeln:
/// <list type="bullet">
///   <item>Bezogene Adresse (dhcp/auto) im Profil -> nichts übernehmen.</item>
///   <item>Keine/keine lesbare MAC, oder <c>autoconnect=false</c> -> nicht übernehmen.</item>
///   <item>Link-Local (169.254/16), Loopback, Multicast und VPN (10.8.x) -> nie übernehmen.</item>
///   <item>WLAN-Profile werden nie übernommen.</item>
/// </list>
/// </remarks>
public static class NetzUebernahme
{
    /// <summary>
    /// File names are this prefix, a running number starting at 1 and ".network", e.g.
    /// "10-uebernommen-1.network".
    /// </summary>
    public const string DateiPraefix = "10-uebernommen-";

    /// <summary>
    /// A separate prefix, so the numbering of the DHCP-list files cannot collide with the names
    /// produced by Uebersetze.
    /// </summary>
    public const string DhcpDateiPraefix = "10-uebernommen-dhcp-";

    // Metrik der Gateway-Route bei den aus DHCP übernommenen Adressen.
    public const int DhcpRoutenMetrik = 100;

    /// <summary>
    /// Appended to every rejection hint from the DHCP list, so each one ends with the consequence
    /// for the user.
    /// </summary>
    private const string DhcpWarntext = "Adresse NICHT übernommen, die Karte bezieht sie per DHCP und kann eine neue bekommen";

    /// <summary>
    /// Backup, editor and package-manager leftovers that may sit next to real profiles in the
    /// connection directory.
    /// </summary>
    private static readonly string[] IgnorierteEndungen =
        ["~", ".bak", ".swp", ".orig", ".rej", ".tmp", ".dpkg-old", ".dpkg-new", ".dpkg-dist", ".dpkg-tmp"];

    /// <summary>
    /// Rejects null or empty names and hidden files, then any name ending in a listed suffix,
    /// compared case-insensitively. For example "eth0.nmconnection.BAK" is rejected and
    /// "eth0.nmconnection" passes.
    /// </summary>
    public static bool IstProfilDatei(string name)
    {
        if (string.IsNullOrEmpty(name) || name.StartsWith('.')) return false;
        return !IgnorierteEndungen.Any(e => name.EndsWith(e, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Results go into three lists: hints (warnings shown to the user), nichtUebernommen (plain
    /// "skipped" notes) and candidates, which are resolved per MAC after the loop.
    /// </summary>
    public static NetzUebernahmeErgebnis Uebersetze(IEnumerable<NmProfilDatei> dateien)
    {
        var hinweise = new List<string>();
        var nichtUebernommen = new List<string>();
        var kandidaten = new List<Kandidat>();

        // Reihenfolge nach Dateiname, ordinal: so ist das Ergebnis unabhängig von der Reihenfolge der Eingabe.
        foreach (var d in dateien.Where(d => IstProfilDatei(d.Name)).OrderBy(d => d.Name, StringComparer.Ordinal))
        {
            // Parse errors are impossible: lines that are not sections or key=value pairs are
            // silently dropped.
            var ini = Ini.Lies(d.Inhalt);
            // The file name stands in for the profile name when the profile has no connection id.
            var id = ini.Wert("connection", "id") ?? d.Name;
            var typ = ini.Wert("connection", "type") ?? "";

            // Das WLAN fassen wir nie an.
            if (typ is "wifi" or "802-11-wireless")
            {
                hinweise.Add($"WLAN-Profil \"{id}\" nicht übernommen — WLAN nach dem Umbau neu einrichten.");
                continue;
            }
            // Any other type, including a missing one, is only noted as skipped and gives no hint.
            if (typ is not ("ethernet" or "802-3-ethernet"))
            {
                nichtUebernommen.Add($"Profil \"{id}\" (Typ {(typ.Length == 0 ? "unbekannt" : typ)}) nicht übernommen.");
                continue;
            }

            // A missing method counts as "auto", so a profile without an ipv4 section is treated
            // as DHCP.
            var method = ini.Wert("ipv4", "method") ?? "auto";
            // Only the exact value "false" (any case) disables autoconnect; a missing or other
            // value counts as enabled.
            var autoconnect = !string.Equals(ini.Wert("connection", "autoconnect"), "false", StringComparison.OrdinalIgnoreCase);
            // Priority and timestamp decide between profiles of the same MAC; unparsable or
            // missing values become null and rank as 0.
            var prio = ZahlOderNull(ini.Wert("connection", "autoconnect-priority"));
            var zeit = ZahlOderNull(ini.Wert("connection", "timestamp"));

            if (method != "manual")
            {
                // A DHCP profile becomes a candidate with no addresses only so it can compete for
                // its MAC; if it wins, no file is written for that device.
                var mac = Mac(ini);
                if (autoconnect && mac is not null && MacMuster.IsMatch(mac))
                    kandidaten.Add(new Kandidat(id, mac.ToLowerInvariant(), prio, zeit, null));
                nichtUebernommen.Add($"Profil \"{id}\" nutzt DHCP ({method}) — Arch-Standard, nichts zu übernehmen.");
                continue;
            }

            // Collects this profile's DNS and route warnings; they are only reported if this
            // profile wins its MAC below.
            var statischeLines = new List<string>();
            // Address errors are checked before the MAC checks, so a broken address is reported
            // even when the MAC is missing too.
            var statisch = LiesStatisch(ini, id, statischeLines, out var fehler);
            if (statisch is null)
            {
                hinweise.Add(fehler!);
                continue;
            }

            // Unlike the DHCP branch, each MAC failure here gets its own hint, because a fixed
            // address would otherwise be lost without notice.
            var mac2 = Mac(ini);
            if (string.IsNullOrWhiteSpace(mac2))
            {
                var schnittstelle = ini.Wert("connection", "interface-name");
                hinweise.Add(
                    $"Feste IP {statisch.AdressenText} aus Profil \"{id}\" NICHT übernommen: keine MAC im Profil" +
                    (string.IsNullOrEmpty(schnittstelle) ? "" : " (nur Schnittstelle " + schnittstelle + ", deren Name sich unter Arch ändert)") +
                    " — Netz nach dem Umbau von Hand prüfen.");
                continue;
            }
            // The pattern accepts either letter case; the MAC is lowercased when stored, so
            // grouping and file content use one spelling.
            if (!MacMuster.IsMatch(mac2))
            {
                hinweise.Add($"Feste IP {statisch.AdressenText} aus Profil \"{id}\" NICHT übernommen: MAC \"{mac2}\" unlesbar.");
                continue;
            }

            // Checked after the MAC, so an inactive profile without a MAC reports the missing MAC
            // instead.
            if (!autoconnect)
            {
                hinweise.Add(
                    $"Feste IP {statisch.AdressenText} aus Profil \"{id}\" NICHT übernommen: autoconnect=false, " +
                    "das Profil war beim Start nie aktiv.");
                continue;
            }

            // Statische Routen werden nicht übernommen -> nur warnen, nach dem Umbau von Hand prüfen.
            foreach (var kv in ini.Abschnitt("ipv4").Where(kv => RoutenSchluessel.IsMatch(kv.Key)))
                statischeLines.Add($"Profil \"{id}\": Route {kv.Key}={kv.Value} NICHT übernommen — nach dem Umbau von Hand eintragen.");

            // Routes are only warned about; the Statisch passed here carries addresses, gateway,
            // DNS and search domains.
            kandidaten.Add(new Kandidat(id, mac2.ToLowerInvariant(), prio, zeit, statisch, statischeLines));
        }

        // Ein Gerät, eine Datei: mehrere Profile für dieselbe MAC.
        var netzwerke = new List<NetworkdDatei>();
        // Groups are processed in ordinal MAC order, so file numbers follow the MAC order and not
        // the profile order.
        foreach (var gruppe in kandidaten.GroupBy(k => k.Mac, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            // Highest priority wins, then the newest timestamp. Example: priorities 0 and 10 pick
            // the 10; equal priorities pick the larger timestamp; a full tie keeps file-name order
            // because LINQ ordering is stable.
            var kandidaten2 = gruppe
                .OrderByDescending(k => k.Prioritaet ?? 0)
                .ThenByDescending(k => k.Zeitstempel ?? 0)
                .ToList();
            // Never empty: every group holds at least one candidate.
            var gewaehlt = kandidaten2[0];

            // Hint only if a losing profile had a fixed address, or if a DHCP profile won over
            // others; DHCP losers next to a static winner stay silent.
            var uebergangen = kandidaten2.Skip(1).ToList();
            // Übergangene DHCP-Profile neben einem gewählten statischen sind Rauschen und bleiben ungesagt.
            if (uebergangen.Any(v => v.Statisch is not null) || (gewaehlt.Statisch is null && uebergangen.Count > 0))
                hinweise.Add(
                    $"Mehrere Profile für {gruppe.Key}: \"{gewaehlt.Id}\" gewählt ({gewaehlt.Beschreibung}), übergangen: " +
                    string.Join(", ", uebergangen.Select(v => $"\"{v.Id}\" ({v.Beschreibung})")) + ".");

            if (gewaehlt.Statisch is null) continue; // DHCP übernehmen wir nie: beim Start ist die DHCP-Unit aktiv.

            // Erst die Hinweise des gewählten Profils, dann die Datei, damit die Liste geordnet bleibt.
            if (gewaehlt.AufgeschobeneWarnungen is { Count: > 0 } zurueckgestellt)
                hinweise.AddRange(gewaehlt.AufgeschobeneWarnungen);
            // Numbered by files actually written, so skipped DHCP winners leave no gaps in the
            // names.
            var index = netzwerke.Count + 1;
            netzwerke.Add(new NetworkdDatei(
                $"{DateiPraefix}{index}.network",
                Schreibe(gewaehlt.Id, gruppe.Key, gewaehlt.Statisch),
                "Feste IP übernommen: " + gewaehlt.Statisch.AdressenText + " über " + gruppe.Key,
                gruppe.Key));
        }

        return new NetzUebernahmeErgebnis(netzwerke, hinweise, nichtUebernommen);
    }

    /// <summary>
    /// Übernimmt die im Altsystem per DHCP bezogenen Adressen aus <c>dhcp-uebernahme.json</c> als feste IPs.
    /// </summary>
    /// <remarks>
    /// Das Gateway wird dabei als eigene <c>[Route]</c> mit <see cref="DhcpRoutenMetrik"/> geschrieben.
    /// </remarks>
    /// <param name="schonStatisch">MACs, die schon eine feste IP aus <see cref="NetzUebernahme.Uebersetze"/>
    /// haben; deren DHCP-Einträge werden übergangen.</param>
    public static NetzUebernahmeErgebnis AusDhcpListe(string json, IReadOnlyCollection<string> schonStatisch)
    {
        var hinweise = new List<string>();
        var nichtUebernommen = new List<string>();
        var netzwerke = new List<NetworkdDatei>();
        // Lowercased so the lookup matches the lowercased MACs read from the JSON.
        var schon = new HashSet<string>(schonStatisch.Select(m => m.ToLowerInvariant()), StringComparer.Ordinal);

        JsonElement eintraege;
        try
        {
            // Only JsonException is caught below, so malformed JSON ends in one hint and an empty
            // result instead of an exception.
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                hinweise.Add("dhcp-uebernahme.json ist keine Liste — Adresse NICHT übernommen, die Karte bezieht sie per DHCP und kann eine neue bekommen.");
                return new NetzUebernahmeErgebnis(netzwerke, hinweise, nichtUebernommen);
            }
            // Clone detaches the array from the document, which is disposed when this block ends;
            // without it, enumerating below would use freed data.
            eintraege = doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            hinweise.Add($"dhcp-uebernahme.json unlesbar ({ex.Message}) — {DhcpWarntext}.");
            return new NetzUebernahmeErgebnis(netzwerke, hinweise, nichtUebernommen);
        }

        // MACs already seen among valid entries; the first valid entry for a MAC wins.
        var behandelt = new HashSet<string>(StringComparer.Ordinal);
        var nr = 0;
        // nr counts every array element, valid or not, so "Eintrag 3" in a hint always means the
        // third element.
        foreach (var e in eintraege.EnumerateArray())
        {
            nr++;
            var zurueckgestellt = new List<string>();
            var uebernommen = LiesDhcpEintrag(e, $"dhcp-uebernahme.json Eintrag {nr}", zurueckgestellt, out var fehler);
            if (uebernommen is null)
            {
                hinweise.Add($"dhcp-uebernahme.json Eintrag {nr}: {fehler} — {DhcpWarntext}.");
                continue;
            }
            var (mac, statisch) = uebernommen.Value;

            // Checked before schonStatisch, so a MAC that is already static and repeated later
            // still reports the repeat as a duplicate.
            if (!behandelt.Add(mac))
            {
                hinweise.Add($"dhcp-uebernahme.json Eintrag {nr}: {mac} doppelt, {statisch.AdressenText} übergangen.");
                continue;
            }
            // A MAC that already got a fixed address from a profile keeps that one; the DHCP entry
            // is only noted as skipped.
            if (schon.Contains(mac))
            {
                nichtUebernommen.Add($"{mac} hat schon eine feste IP aus dem NetworkManager-Profil — DHCP-Eintrag übergangen.");
                continue;
            }

            // DNS warnings of an entry are added only once its file is really written, so skipped
            // entries produce no DNS noise.
            hinweise.AddRange(zurueckgestellt);
            // The last argument repeats the MAC, giving the caller the device each file belongs
            // to.
            netzwerke.Add(new NetworkdDatei(
                $"{DhcpDateiPraefix}{netzwerke.Count + 1}.network",
                SchreibeMitKopf(
                    "# Uebernommen vom Altsystem: dort per DHCP bezogen, hier als FESTE IP (Owner 24.09.2026) —\n" +
                    "# unter systemd-networkd vergaebe der Router eine andere Adresse. Router-Reservierung empfohlen.\n" +
                    "# Durch den ZenroNo-Installer, sortiert vor 20-ethernet.network.\n",
                    mac, statisch),
                $"DHCP-Adresse als feste IP übernommen: {statisch.AdressenText} über {mac} " +
                    "(vorher per DHCP — Router-Reservierung empfohlen)",
                mac));
        }
        return new NetzUebernahmeErgebnis(netzwerke, hinweise, nichtUebernommen);
    }

    /// <summary>
    /// Eintrag → (MAC, Adresse); jedes Feld (mac, adresse, praefix, gateway, dns) muss lesbar sein,
    /// sonst <c>null</c> mit dem Grund in <paramref name="fehler"/>.
    /// </summary>
    private static (string Mac, Statisch Adresse)? LiesDhcpEintrag(
        JsonElement e, string herkunft, List<string> dnsWarnungen, out string? fehler)
    {
        fehler = null;
        // Returns at the first unreadable field; a null result always comes with fehler set.
        if (e.ValueKind != JsonValueKind.Object) { fehler = "Eintrag ist kein Objekt"; return null; }

        // Lowercased first, because DhcpMacMuster accepts only lowercase hex; "AA:BB:…" is
        // therefore accepted.
        var mac = Txt(e, "mac")?.ToLowerInvariant();
        if (mac is null || !DhcpMacMuster.IsMatch(mac)) { fehler = "MAC fehlt oder ist unlesbar"; return null; }

        // The address must be a dotted IPv4 string that is not loopback, link-local,
        // multicast/reserved, 0.x or in 10.8.
        var adresse = Txt(e, "adresse");
        if (adresse is null || !IstIpv4(adresse) || !IstUebernehmbar(adresse))
        { fehler = $"Adresse \"{adresse}\" unlesbar oder nicht übernehmbar (VPN 10.8.x, Loopback, Link-Local)"; return null; }

        // The prefix must be a JSON integer from 1 to 32: 24 passes, while "24" as a string, 24.5
        // or 0 fail.
        if (!e.TryGetProperty("praefix", out var praefix) || praefix.ValueKind != JsonValueKind.Number ||
            !praefix.TryGetInt32(out var prefix) || prefix is < 1 or > 32)
        { fehler = e.TryGetProperty("praefix", out var p) ? $"Präfix {p.GetRawText()} unlesbar" : "Präfix fehlt"; return null; }

        // The gateway is optional: missing or JSON null means none; anything else must be an IPv4
        // string.
        string? gateway = null;
        if (e.TryGetProperty("gateway", out var gw) && gw.ValueKind != JsonValueKind.Null)
        {
            gateway = gw.ValueKind == JsonValueKind.String ? gw.GetString() : null;
            if (gateway is null || !IstIpv4(gateway)) { fehler = $"Gateway {gw.GetRawText()} unlesbar"; return null; }
        }

        // DNS is optional as well, but every element must be an IPv4 string; one bad element
        // rejects the whole entry, while usable-but-local servers are only filtered later.
        var dns = new List<string>();
        if (e.TryGetProperty("dns", out var dnsEl) && dnsEl.ValueKind != JsonValueKind.Null)
        {
            if (dnsEl.ValueKind != JsonValueKind.Array) { fehler = $"DNS {dnsEl.GetRawText()} ist keine Liste"; return null; }
            foreach (var d in dnsEl.EnumerateArray())
            {
                var wert = d.ValueKind == JsonValueKind.String ? d.GetString() : null;
                if (wert is null || !IstIpv4(wert)) { fehler = $"DNS {d.GetRawText()} unlesbar"; return null; }
                dns.Add(wert);
            }
        }

        // Setting the metric makes SchreibeMitKopf write the gateway as a [Route] with metric 100
        // instead of a Gateway= line; there are never search domains here.
        var statisch = new Statisch(
            new List<string> { $"{adresse}/{prefix}" },
            gateway,
            DnsFiltern(dns, herkunft, dnsWarnungen),
            new List<string>(),
            DhcpRoutenMetrik);
        return (mac, statisch);
    }

    private static List<string> DnsFiltern(IEnumerable<string> dns, string herkunft, List<string> warnungen)
    {
        var liste = dns.ToList();
        var h = new List<string>();
        foreach (var d in liste)
        {
            bool uebernehmbar;
            if (!IstGueltigeDnsAdresse(d))
                uebernehmbar = false;
            else
            {
                var ip = IPAddress.Parse(d);
                // IPv4 über IstUebernehmbar; IPv6: kein Loopback, Link-Local oder Any.
                uebernehmbar = ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                    ? IstUebernehmbar(d)
                    : IstUebernehmbaresIpv6(ip);
            }
            if (uebernehmbar) h.Add(d);
            else warnungen.Add($"{herkunft}: DNS {d} NICHT übernommen (lokal, VPN oder Link-Local — nach dem Umbau unerreichbar).");
        }
        // The extra warning fires only when servers were given and all were dropped, because no
        // DNS= line will be written.
        if (liste.Count > 0 && h.Count == 0)
            warnungen.Add($"{herkunft}: kein übernehmbarer DNS-Server — keine DNS=-Zeile, Namensauflösung nach dem Umbau prüfen.");
        return h;
    }

    /// <summary>
    /// Rejects ::1, fe80::/10 addresses and ::.
    /// </summary>
    private static bool IstUebernehmbaresIpv6(IPAddress ip) =>
        !IPAddress.IsLoopback(ip) && !ip.IsIPv6LinkLocal && !ip.Equals(IPAddress.IPv6Any);

    /// <summary>
    /// A colon decides the family: with one, the value must parse as IPv6; without one, the strict
    /// IPv4 check applies. Invalid values are dropped with a warning rather than failing the
    /// profile.
    /// </summary>
    private static bool IstGueltigeDnsAdresse(string wert)
    {
        if (!wert.Contains(':')) return IstIpv4(wert);
        return IPAddress.TryParse(wert, out var ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
    }

    /// <summary>
    /// Precondition: the string already passed IstIpv4, since IPAddress.Parse throws on anything
    /// unparsable.
    /// </summary>
    private static bool IstUebernehmbar(string ipv4)
    {
        var b = IPAddress.Parse(ipv4).GetAddressBytes();
        if (b[0] >= 224 || b[0] == 0 || b[0] == 127) return false;   // Multicast/reserviert, 0.x, Loopback
        if (b[0] == 169 && b[1] == 254) return false;                // Link-Local
        if (b[0] == 10 && b[1] == 8) return false;                   // ZenroNo-VPN
        return true;
    }

    /// <summary>
    /// NetworkManager writes the section as "ethernet" or under its older name "802-3-ethernet";
    /// the first one present wins, trimmed.
    /// </summary>
    private static string? Mac(Ini ini) =>
        (ini.Wert("ethernet", "mac-address") ?? ini.Wert("802-3-ethernet", "mac-address"))?.Trim();

    /// <summary>
    /// Null or non-integer text gives null; leading and trailing whitespace and a sign are allowed
    /// by NumberStyles.Integer.
    /// </summary>
    private static long? ZahlOderNull(string? wert) =>
        long.TryParse(wert, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;

    /// <summary>
    /// Reads every address key of the ipv4 section in numeric index order, then the gateway, DNS
    /// and search domains. On any unreadable value it returns null with the reason in fehler.
    /// </summary>
    private static Statisch? LiesStatisch(Ini ini, string id, List<string> dnsWarnungen, out string? fehler)
    {
        string Nicht(string grund) => "Feste IP aus Profil \"" + id + "\" NICHT übernommen: " + grund;

        fehler = null;
        var adressen = new List<string>();
        string? gateway = null;

        // Alle Adress-Schlüssel eines Profils (address, address1, address2, …), nach Index sortiert.
        var adressWerte = ini.Abschnitt("ipv4")
            .Select(kv => (Eintrag: kv, Treffer: AdressSchluessel.Match(kv.Key)))
            .Where(x => x.Treffer.Success)
            .OrderBy(x => x.Treffer.Groups[2].Value.Length == 0 ? 0 : int.Parse(x.Treffer.Groups[2].Value, CultureInfo.InvariantCulture))
            .Select(x => x.Eintrag.Value);
        foreach (var wert in adressWerte)
        {
            string ip;
            string praefix;
            string? inlineGw = null;
            // Form mit Semikolon: Adresse;Präfix;Gateway.
            if (wert.Contains(';'))
            {
                // Empty pieces are removed, so "ip;;24" still reads 24 as the prefix.
                var t = wert.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (t.Length < 2) { fehler = Nicht("Adresse \"" + wert + "\" ohne Präfix."); return null; }
                ip = t[0];
                praefix = t[1];
                if (t.Length > 2) inlineGw = t[2];
            }
            else
            {
                // Form Adresse/Präfix,Gateway.
                var v = wert.Split(',', 2, StringSplitOptions.TrimEntries);
                if (v.Length == 2 && v[1].Length > 0) inlineGw = v[1];
                // Split into at most two parts, so a value without '/' fails here as missing its
                // prefix.
                var t2 = v[0].Split('/', 2, StringSplitOptions.TrimEntries);
                if (t2.Length != 2) { fehler = Nicht("Adresse \"" + wert + "\" ohne Präfix."); return null; }
                ip = t2[0];
                praefix = t2[1];
            }
            if (!IstIpv4(ip)) { fehler = Nicht("Adresse \"" + ip + "\" unlesbar."); return null; }
            // NumberStyles.None allows only digits: "24" passes, while "+24" or "24 " fail.
            if (!int.TryParse(praefix, NumberStyles.None, CultureInfo.InvariantCulture, out var prefix)
                || prefix is < 1 or > 32)
            {
                fehler = Nicht("Präfix \"" + praefix + "\" unlesbar."); return null;
            }
            if (inlineGw is not null && inlineGw != "0.0.0.0")
            {
                if (!IstIpv4(inlineGw)) { fehler = Nicht("Gateway \"" + inlineGw + "\" unlesbar."); return null; }
                // The first address that carries a gateway sets it; gateways on later addresses
                // are checked but not used.
                gateway ??= inlineGw;
            }
            adressen.Add($"{ip}/{prefix}");
        }
        // No address key at all is a hint of its own, worded without the "NICHT übernommen"
        // prefix.
        if (adressen.Count == 0) { fehler = "Profil \"" + id + "\" steht auf method=manual, hat aber keine Adresse — nichts übernommen."; return null; }

        // An explicit ipv4 gateway key overrides any gateway given inline with an address.
        var gw = ini.Wert("ipv4", "gateway");
        if (!string.IsNullOrWhiteSpace(gw))
        {
            if (!IstIpv4(gw)) { fehler = Nicht("Gateway \"" + gw + "\" unlesbar."); return null; }
            gateway = gw;
        }

        var dns = Liste(ini.Wert("ipv4", "dns"));
        var dnsFiltered = DnsFiltern(dns, "Profil \"" + id + "\"", dnsWarnungen);
        var suchdomaenen = Liste(ini.Wert("ipv4", "dns-search"));

        return new Statisch(adressen, gateway, dnsFiltered, suchdomaenen);
    }

    // Mehrere Profile für dieselbe MAC — eine networkd-Datei je Gerät.
    private sealed record Kandidat(
        string Id, string Mac, long? Prioritaet, long? Zeitstempel, Statisch? Statisch,
        List<string>? AufgeschobeneWarnungen = null)
    {
        /// <summary>
        /// Text used in the multi-profile hint: the address list, or "DHCP" for a candidate without
        /// addresses.
        /// </summary>
        public string Beschreibung => Statisch?.AdressenText ?? "DHCP";
    }

    /// <summary>
    /// Address set to write; addresses keep the "ip/prefix" form written to Address= lines.
    /// </summary>
    private sealed record Statisch(
        List<string> Adressen, string? Gateway, List<string> Dns, List<string> Suchdomaenen,
        // Nur der DHCP-Pfad setzt sie: dann steht das Gateway als eigene [Route] mit dieser Metrik
        // statt als Gateway= im [Network]-Abschnitt.
        int? GatewayMetrik = null)
    {
        public string AdressenText => string.Join(", ", Adressen);
    }

    /// <summary>
    /// The three-dot check rejects short forms like "10.1" or "1", which IPAddress.TryParse accepts
    /// as IPv4.
    /// </summary>
    private static bool IstIpv4(string wert) =>
        IPAddress.TryParse(wert, out var ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
        && wert.Count(c => c == '.') == 3;

    /// <summary>
    /// Null gives an empty list; empty pieces and surrounding spaces are dropped.
    /// </summary>
    private static List<string> Liste(string? wert) =>
        (wert ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>
    /// The profile header names the source profile; the body comes from SchreibeMitKopf.
    /// </summary>
    private static string Schreibe(string id, string mac, Statisch s)
    {
        // A line break in the id would end the comment line and start a line networkd reads as
        // configuration.
        var idBerein = id.Replace('\n', ' ').Replace('\r', ' ');
        return SchreibeMitKopf(
            "# Uebernommen vom Altsystem (NetworkManager-Profil \"" + idBerein + "\")\n" +
            "# durch den ZenroNo-Installer. Sortiert vor 20-ethernet.network, damit die feste\n" +
            "# Adresse gewinnt und das Geraet nicht per DHCP eine andere bekommt.\n",
            mac, s);
    }

    /// <summary>
    /// Output order: header, [Match] with the MAC, [Network] with Address, Gateway (only without
    /// metric), DNS, Domains (space-separated), then link-local and router advertisements switched
    /// off, and an optional [Route]. Lines end in '\n' only.
    /// </summary>
    private static string SchreibeMitKopf(string kopf, string mac, Statisch s)
    {
        var b = new StringBuilder(kopf);
        b.Append("[Match]\n");
        b.Append("MACAddress=").Append(mac).Append('\n');
        b.Append('\n');
        b.Append("[Network]\n");
        foreach (var ad in s.Adressen)
            b.Append("Address=").Append(ad).Append('\n');

        // Exactly one of the two gateway forms is written: this one for profiles, the [Route]
        // below for DHCP entries.
        if (s.Gateway is not null && s.GatewayMetrik is null)
            b.Append("Gateway=").Append(s.Gateway).Append('\n');
        foreach (var d in s.Dns) b.Append("DNS=").Append(d).Append('\n');
        if (s.Suchdomaenen.Count > 0) b.Append("Domains=").Append(string.Join(' ', s.Suchdomaenen)).Append('\n');
        // Both lines are written for every file, so these links get no IPv6 link-local address and
        // ignore router advertisements.
        b.Append("LinkLocalAddressing=no\n");
        b.Append("IPv6AcceptRA=no\n");

        // Mit Metrik: Gateway als eigene [Route].
        if (s.Gateway is not null && s.GatewayMetrik is { } metrik)
        {
            b.Append("\n[Route]\n");
            b.Append("Gateway=").Append(s.Gateway).Append('\n');
            b.Append("Metric=").Append(metrik.ToString(CultureInfo.InvariantCulture)).Append('\n');
        }
        return b.ToString();
    }

    private static string? Txt(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Six colon-separated hex pairs, either letter case; dashes or dots are not accepted.
    /// </summary>
    private static readonly Regex MacMuster = new(@"^[0-9a-fA-F]{2}(:[0-9a-fA-F]{2}){5}$", RegexOptions.Compiled);
    /// <summary>
    /// Matches "route", "routes", "route1", "routes2" and so on.
    /// </summary>
    private static readonly Regex RoutenSchluessel = new(@"^routes?\d*$", RegexOptions.Compiled);
    // address, addresses, address1, address2, …; Index optional.
    private static readonly Regex AdressSchluessel = new(@"^address(es)?(\d*)$", RegexOptions.Compiled);
    // Nur Kleinbuchstaben: die MAC wird vorher kleingeschrieben.
    private static readonly Regex DhcpMacMuster = new(@"^[0-9a-f]{2}(:[0-9a-f]{2}){5}\z", RegexOptions.Compiled);

    private sealed class Ini
    {
        /// <summary>
        /// Sections keyed case-sensitively; each holds its key/value pairs in file order,
        /// duplicates included.
        /// </summary>
        private readonly Dictionary<string, List<KeyValuePair<string, string>>> _abschnitte = new(StringComparer.Ordinal);

        /// <summary>
        /// Splits on '\n' and trims each line, so CRLF files work as well.
        /// </summary>
        public static Ini Lies(string inhalt)
        {
            var ini = new Ini();
            List<KeyValuePair<string, string>>? aktuell = null;
            foreach (var roh in inhalt.Split('\n'))
            {
                var zeile = roh.Trim();
                // Lines starting with '#' or ';' are comments.
                if (zeile.Length == 0 || zeile[0] is '#' or ';') continue;

                if (zeile[0] == '[' && zeile[^1] == ']')
                {
                    var name = zeile.Substring(1, zeile.Length - 2).Trim();
                    // A section name seen again continues the same list, so its keys merge with
                    // the earlier ones.
                    if (!ini._abschnitte.TryGetValue(name, out aktuell))
                    {
                        aktuell = new List<KeyValuePair<string, string>>();
                        ini._abschnitte[name] = aktuell;
                    }
                    continue;
                }

                // Splits at the first '=', so values may contain '='. Lines before any section,
                // without '=' or starting with '=' are dropped.
                var gleich = zeile.IndexOf('=');
                if (gleich > 0 && aktuell is not null)
                    aktuell.Add(new KeyValuePair<string, string>(zeile.Substring(0, gleich).Trim(), zeile.Substring(gleich + 1).Trim()));
            }
            return ini;
        }

        /// <summary>
        /// A missing section yields an empty sequence, never null.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> Abschnitt(string name) =>
            _abschnitte.TryGetValue(name, out var liste) ? liste : Enumerable.Empty<KeyValuePair<string, string>>();

        // Der letzte Eintrag eines Schlüssels gewinnt.
        public string? Wert(string abschnitt, string schluessel)
        {
            // Null when the section or key is missing.
            string? wert = null;
            foreach (var kv in Abschnitt(abschnitt))
                if (kv.Key == schluessel) wert = kv.Value;
            return wert;
        }
    }
}
