using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PrisaVan.Services.Netzwerk;

/// <summary>
/// Die networkd-Dateien der Systemnetzkarte (ADR-0072): Eingabe und reine Vorschau für das WLAN-ähnliche
/// Formular. Statische Teile nur; der Dialog ändert ausschließlich Dateien mit dem Präfix "10-dikas-lan-" (ADR-0073).
/// </summary>
public static class LanDatei
{
    /// <summary>Dem Dialog gehörige networkd-Datei (ADR-0071/0072).</summary>
    public const string EigenerPraefix = "10-dikas-lan-";

    /// <summary>Vom Umbau übernommene systemweite Datei wird berücksichtigt, nicht überschrieben.</summary>
    public const string UebernommenPraefix = "10-uebernommen-";

    /// <summary>Standardkonfiguration im Installer-Image; den Dialog gibt es erst nach dem ersten Umbau.</summary>
    public const string IsoStandard = "20-ethernet.network";

    /// <summary>
    /// Dateiname, unter dem der Dialog-Inhalt für diese Netzwerkkarte liegen muss. Der Name enthält die MAC,
    /// so dass neues und altes Muster im selben Verzeichnis nebeneinander liegen können (s. LanStatusService).
    /// </summary>
    public static string DateinameFuer(string mac)
    {
        string normal = NormalisiereMac(mac)
            ?? throw new ArgumentException($"MAC \"{mac}\" ist keine MAC-Adresse.", nameof(mac));
        // Colons are stripped, so "AA-BB-CC-DD-EE-FF" becomes "10-dikas-lan-aabbccddeeff.network".
        return EigenerPraefix + normal.Replace(":", "") + ".network";
    }

    /// <summary>Kleinschreibung, Doppelpunktform. Null, wenn es keine MAC ist.</summary>
    public static string? NormalisiereMac(string? mac)
    {
        // Hyphen form and uppercase are accepted and unified before the check, so
        // "AA-BB-CC-DD-EE-FF" yields "aa:bb:cc:dd:ee:ff".
        string normal = (mac ?? "").Trim().ToLowerInvariant().Replace('-', ':');
        return MacMuster.IsMatch(normal) ? normal : null;
    }

    public static string SchreibeFest(string mac, LanFestEinstellung eingabe)
    {
        var text = Kopf(mac);
        text.Append("[Network]\n");
        text.Append("Address=").Append(eingabe.Adresse).Append('/').Append(eingabe.Praefix).Append('\n');
        text.Append("Gateway=").Append(eingabe.Gateway).Append('\n');
        // One DNS= line per server; an empty list writes none.
        foreach (string dns in eingabe.Dns)
        {
            text.Append("DNS=").Append(dns).Append('\n');
        }

        // Turns off link-local and router advertisements so the card holds only the entered
        // address.
        text.Append("LinkLocalAddressing=no\n");
        text.Append("IPv6AcceptRA=no\n");
        return text.ToString();
    }

    public static string SchreibeDhcp(string mac)
    {
        var text = Kopf(mac);
        text.Append("[Network]\n");
        text.Append("DHCP=ipv4\n");

        // networkd-Voreinstellung: ohne LinkLocalAddressing=ipv4 fehlt die APIPA-Adresse, und das
        // <ip>.nip.io des Dialogs zeigt dann auf eine richtig formatierte Nummer ohne Host, also auf eine
        // Seite, die niemand kennt (ADR-0080).
        text.Append("LinkLocalAddressing=ipv4\n");
        text.Append("IPv6AcceptRA=no\n");
        text.Append('\n');
        text.Append("[DHCPv4]\n");

        // Im Installer-Image ist die Standardkarte mit RouteMetric=5 fest und gewinnt damit bei zwei
        // Netzkarten unter DHCP die Standardroute. 100 hält das Image-Muster (ADR-0080).
        text.Append("RouteMetric=100\n");
        return text.ToString();
    }

    /// <summary>Gemeinsamer Kopf; enthält die MAC ausschließlich hier (Aus-Schritt, ADR-0074).</summary>
    private static StringBuilder Kopf(string mac)
    {
        // Throws on an invalid MAC before anything is built, so no file without a [Match] section
        // can be produced.
        string normal = NormalisiereMac(mac)
            ?? throw new ArgumentException($"MAC \"{mac}\" ist keine MAC-Adresse.", nameof(mac));
        var text = new StringBuilder();
        text.Append("# Geschrieben vom DiKAS-Netzwerkdialog (Einstellungen -> Netzwerk (LAN)).\n");
        text.Append("# Sortiert vor 10-uebernommen-*.network und 20-ethernet.network und gilt damit\n");
        text.Append("# fuer genau diese Netzwerkkarte. Aenderungen bitte ueber den Dialog.\n");
        text.Append("[Match]\n");
        text.Append("MACAddress=").Append(normal).Append('\n');
        text.Append('\n');
        return text;
    }

    /// <summary>
    /// Die Form aus der networkd-Datei lesen.
    /// Entscheidend für die Zuordnung sind MAC und Namensmuster; den Namen gibt networkd der Schnittstelle,
    /// nicht umgekehrt.
    /// </summary>
    public static LanDateiInfo Lies(string inhalt)
    {
        var macs = new List<string>();
        var namen = new List<string>();
        var adressen = new List<string>();
        var dns = new List<string>();
        string? gateway = null;
        bool dhcp = false;
        string? abschnitt = null;

        foreach (string zeile in inhalt.Split('\n'))
        {
            string text = zeile.Trim();
            if (text.Length == 0 || text[0] is '#' or ';')
            {
                continue;
            }
            // A section header only counts when the whole trimmed line is enclosed in brackets;
            // keys before any header fall under no case and are skipped.
            if (text[0] == '[' && text[^1] == ']')
            {
                abschnitt = text[1..^1].Trim();
                continue;
            }
            int gleich = text.IndexOf('=');
            // Lines without '=' or starting with '=' carry no key and are skipped.
            if (gleich <= 0)
            {
                continue;
            }
            string schluessel = text[..gleich].Trim();
            string wert = text[(gleich + 1)..].Trim();
            string[] woerter = wert.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            switch (abschnitt)
            {
                case "Match":
                    if (schluessel == "MACAddress")
                    {
                        // Im Dialog-Muster immer eine; eine von Hand aufgeschriebene mit Listen wird voll gezählt.
                        if (woerter.Length == 0)
                        {
                            // An empty MACAddress= resets the list collected so far, following
                            // networkd's reset rule for list settings.
                            macs.Clear();
                        }
                        // A word that is not a MAC is kept lowercase as-is, so the file still
                        // counts as MAC-restricted and can never match a real card.
                        macs.AddRange(woerter.Select(w => NormalisiereMac(w) ?? w.ToLowerInvariant()));
                    }
                    else if (schluessel == "Name")
                    {
                        // networkds Umkehrung von Named= (ADR-0076): kann ein Muster sein.
                        if (woerter.Length == 0)
                        {
                            namen.Clear();
                        }
                        namen.AddRange(woerter);
                    }
                    break;
                case "Network":
                    if (schluessel == "DHCP")
                    {
                        string zahl = wert.ToLowerInvariant();

                        // In der systemd.network-Man-Page genannt: yes, no, ipv4, ipv6. networkd zählt auch
                        // 1, true, yes und on als yes; fehlende Schreibweisen ließen die Datei unerkannt.
                        dhcp = zahl is "yes" or "true" or "1" or "on" or "ipv4";
                    }
                    else if (schluessel == "Address")
                    {
                        adressen.AddRange(woerter);      // Mehrfach-Adressen erscheinen voll
                    }
                    else if (schluessel == "Gateway" && gateway is null)
                    {
                        gateway = woerter.FirstOrDefault();
                    }
                    else if (schluessel == "DNS")
                    {
                        dns.AddRange(woerter);           // mehrere pro Gerät erlaubt
                    }
                    break;
                case "Address":
                    if (schluessel == "Address")
                    {
                        // networkds Sektion [Address] zählt ebenso als Adresse wie [Network] Address=,
                        // sonst erschiene eine so gesetzte feste Adresse als "Adresse von DHCP".
                        adressen.AddRange(woerter);
                    }
                    break;
                case "Route":
                    if (schluessel == "Gateway" && gateway is null)
                    {
                        // Ein Gateway kann auch unter [Route] stehen; es zählt nur, wenn [Network]
                        // noch keines geliefert hat.
                        gateway = woerter.FirstOrDefault();
                    }
                    break;
            }
        }

        return new LanDateiInfo(macs, namen, dhcp, adressen, gateway, dns);
    }

    /// <summary>
    /// Ob die Datei für diese Schnittstelle und diese MAC zählt (networkd-Semantik: alle gesetzten Kriterien
    /// müssen passen). Namensmuster direkt anzeigen; Zuordnung nur durch den Nutzer,
    /// eine ins Blaue geratene ist Aussperr-Diagnostik (ADR-0083). Lesen LanStatusService und die Vorschau;
    /// ändern wird nie danach ausgewählt (ADR-0071).
    /// </summary>
    public static bool Passt(LanDateiInfo info, string? schnittstelle, string? mac)
    {
        string? ziel = NormalisiereMac(mac);
        // A file restricted by MAC never matches when the card's MAC is missing or malformed,
        // since ziel is then null.
        if (info.Macs.Count > 0 && (ziel is null || !info.Macs.Contains(ziel)))
        {
            return false;
        }
        if (info.NamensMuster.Count > 0
            && !info.NamensMuster.Any(m => GlobPasst(m, schnittstelle ?? "")))
        {
            return false;
        }
        return true;
    }

    /// <summary>systemd-Globs: * beliebige Zeichen, ? genau eins (die Man-Page nennt keine Zeichenklassen).</summary>
    private static bool GlobPasst(string muster, string name)
    {
        // Escape first so every other regex character stays literal, then restore only the escaped
        // * and ? as wildcards; "en*" becomes "^en.*$".
        string regex = "^" + Regex.Escape(muster)
            .Replace("\\*", ".*")
            .Replace("\\?", ".") + "$";
        return Regex.IsMatch(name, regex);
    }

    /// <summary>
    /// Welche der übergebenen Dateien networkd für diese Schnittstelle und MAC verwendet. Weitere
    /// [Match]-Kriterien (Treiber, Pfad, Typ, SSID) sind ohne die Karte nicht abprüfbar.
    /// </summary>
    public static LanNetzDatei? AktiveDatei(IEnumerable<LanNetzDatei> dateien, string? schnittstelle, string? mac)
    {
        // Ordinal name order stands in for networkd's lexical order: the first matching file wins,
        // so "10-dikas-lan-..." sorts before "10-uebernommen-..." and "20-ethernet.network".
        return dateien.OrderBy(d => d.Dateiname, StringComparer.Ordinal)
            .FirstOrDefault(d => Passt(Lies(d.Inhalt), schnittstelle, mac));
    }

    /// <summary>Menschliche Bezeichnung einer verwendeten Datei, für Statusmeldungen.</summary>
    public static string QuelleText(string? dateiname)
    {
        if (dateiname is null)
        {
            return "keine networkd-Datei";
        }
        if (dateiname.StartsWith(EigenerPraefix, StringComparison.Ordinal))
        {
            return "Dialog";
        }
        if (dateiname.StartsWith(UebernommenPraefix, StringComparison.Ordinal))
        {
            return "vom Umbau übernommen";
        }
        if (dateiname == IsoStandard)
        {
            return "Standard (DHCP)";
        }
        return $"Datei {dateiname}";
    }

    /// <summary>
    /// Den Plan für das Speichern: welche Dateien dieser Karte geschrieben, welche übernommenen
    /// Dialog-Dateien entfernt (ADR-0073) und welche Datei danach gilt.
    /// Wie der Loader zählt nur, was zu Schnittstelle und MAC passt.
    /// </summary>
    public static LanPlan Plane(
        IEnumerable<LanNetzDatei> vorhanden, string? schnittstelle, string mac, string neuerInhalt)
    {
        // Materialised once, because the input is enumerated several times below.
        var liste = vorhanden.ToList();
        string eigener = DateinameFuer(mac);
        string? normal = NormalisiereMac(mac);

        // The dialog's own file is always the first action, whether it exists yet or not.
        var aktionen = new List<LanDateiStand> { new(eigener, neuerInhalt) };

        // Übernommene Dateien mit dieser und nur dieser MAC entfernen; fremde Macs und Namensmuster gehören
        // einem anderen Rechner und bleiben.
        foreach (LanNetzDatei datei in liste
            .Where(d => d.Dateiname.StartsWith(UebernommenPraefix, StringComparison.Ordinal))
            .OrderBy(d => d.Dateiname, StringComparer.Ordinal))
        {
            LanDateiInfo info = Lies(datei.Inhalt);
            // Removed only when the single listed MAC equals this card's; a file listing two MACs,
            // or matching by name only, stays because it may still serve another card.
            if (info.Macs.Count == 1 && info.Macs[0] == normal)
            {
                aktionen.Add(new LanDateiStand(datei.Dateiname, null));
            }
        }

        // Simulates the directory after saving: files being replaced or removed drop out, new
        // contents join, and the same ordering as networkd then picks the winner.
        var nachher = liste.Where(d => aktionen.All(a => a.Dateiname != d.Dateiname))
            .Concat(aktionen.Where(a => a.Inhalt is not null).Select(a => new LanNetzDatei(a.Dateiname, a.Inhalt!)));
        LanNetzDatei? aktiv = AktiveDatei(nachher, schnittstelle, mac);
        // Only a result where the dialog's own file wins the ordinal sort is accepted; if a file
        // that sorts earlier (for example an unrelated 10-* file) still matches this card, nothing
        // is written and the plan carries only the message.
        if (aktiv?.Dateiname != eigener)
        {
            return new LanPlan(Array.Empty<LanDateiStand>(),
                $"Die Datei {aktiv?.Dateiname ?? "?"} in /etc/systemd/network gilt vor der Datei des Dialogs "
                + "für diese Netzwerkkarte — der Dialog kann sie nicht übernehmen. Bitte vom Support prüfen lassen.");
        }
        return new LanPlan(aktionen, null);
    }

    /// <summary>xx:xx:xx:xx:xx:xx, Kleinschreibung (Image-2.2-Muster kleingeschrieben, ADR-0074).</summary>
    private static readonly Regex MacMuster = new(
        "^[0-9a-f]{2}(:[0-9a-f]{2}){5}$", RegexOptions.Compiled);
}
