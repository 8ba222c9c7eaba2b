/*
 * Validates a list of Windows printer entries and returns a reason text for the first problem
 * found, or null if the list is valid. An identifier must match the win- pattern. A name must be
 * non-blank and at most 200 characters. Identifiers must be unique exactly, and names must be
 * unique ignoring case and surrounding whitespace.
 */
using PrisaVan.Models;

namespace PrisaVan.Services.WindowsDrucker;

public static partial class WindowsDruckerKonfiguration
{
    public const int MaxNameLaenge = 200;

    /// <summary>
    /// "win-lager-2" matches; "Win-2", "win-" and "win-a_b" do not, because matching is
    /// case-sensitive and allows only lowercase letters, digits and hyphens.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^win-[a-z0-9-]{1,36}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex KennungMuster();

    public static bool IstGueltigeKennung(string? kennung) => kennung is not null && KennungMuster().IsMatch(kennung);

    // Null bei Gueltigkeit, sonst der Grund.
    public static string? Pruefe(IReadOnlyList<WindowsPrinterEintrag>? liste)
    {
        if (liste is null)
        {
            return "Die Liste fehlt.";
        }
        var kennungen = new HashSet<string>(StringComparer.Ordinal);
        // Names compare case-insensitively after Trim, so " HP Laser " and "hp laser" count as
        // duplicates. The length check above uses the untrimmed name.
        var namen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var eintrag in liste)
        {
            if (eintrag is null)
            {
                return "Ein Eintrag ist leer.";
            }
            if (!IstGueltigeKennung(eintrag.Kennung))
            {
                return $"Kennung \"{eintrag.Kennung}\" ist ungueltig (erlaubt: win- gefolgt von 1 bis 36 Zeichen a-z, 0-9, Bindestrich).";
            }
            if (string.IsNullOrWhiteSpace(eintrag.Name))
            {
                return $"Kennung {eintrag.Kennung}: Der Druckername fehlt.";
            }
            if (eintrag.Name.Length > MaxNameLaenge)
            {
                return $"Kennung {eintrag.Kennung}: Der Druckername ist laenger als {MaxNameLaenge} Zeichen.";
            }
            // Uniqueness is checked only after the format checks, so a malformed duplicate reports
            // the format error.
            if (!kennungen.Add(eintrag.Kennung))
            {
                return $"Kennung {eintrag.Kennung} kommt doppelt vor.";
            }
            // Zwei Kennungen auf denselben Drucker waeren zwei Warteschlangen auf demselben Namen.
            if (!namen.Add(eintrag.Name.Trim()))
            {
                return $"Der Drucker \"{eintrag.Name}\" ist mehreren Kennungen zugeordnet.";
            }
        }
        return null;
    }
}
