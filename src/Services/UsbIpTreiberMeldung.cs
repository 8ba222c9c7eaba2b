using System.Text.RegularExpressions;

namespace PrisaVan.Services;

/// <summary>
/// Übersetzt den Fehler vom Laden des USB/IP-Treibers (vhci-hcd) in eine verständliche
/// Anzeige.
///
/// Wird der Kernel aktualisiert, ohne dass die Box neu startet, fehlen unter
/// /lib/modules/&lt;laufende Version&gt; die Module. Die reine Fehlermeldung ist kryptisch —
/// wer das erkennt, kann auf einen Neustart hinweisen.
/// </summary>
public static class UsbIpTreiberMeldung
{
    /// <summary>Modulsuche in einem Pfad /lib/modules/&lt;Kernel&gt; schlägt fehl.</summary>
    private static readonly Regex ModulFehlt = new(@"Module\s+\S+\s+not found in directory\s+/lib/modules/(?<kernel>\S+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string Erklaere(string modprobeFehler)
    {
        // A null or blank message gives an empty text, so the general message ends with a full
        // stop instead of a colon.
        var gekuerzt = modprobeFehler?.Trim() ?? string.Empty;
        var m = ModulFehlt.Match(gekuerzt);
        // Only the missing module folder of the running kernel gets the specific advice; any other
        // error is shown trimmed in the general message.
        if (m.Success)
        {
            return $"USB/IP-Treiber (vhci-hcd) nicht ladbar: Zum laufenden Kernel {m.Groups["kernel"].Value} " +
                "gibt es keine Module mehr. Vermutlich wurde der Kernel aktualisiert, ohne die Box " +
                "neu zu starten. Bitte die Box neu starten und die Verbindung dann erneut herstellen.";
        }
        return "USB/IP-Treiber (vhci-hcd) konnte nicht geladen werden" +
               (gekuerzt.Length > 0 ? $": {gekuerzt}" : ".") +
               " Wenn die Box kürzlich aktualisiert wurde, hilft meist ein Neustart.";
    }
}
