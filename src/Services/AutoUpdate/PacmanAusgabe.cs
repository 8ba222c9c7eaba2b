using PrisaVan.Interfaces;
using System.Text.RegularExpressions;

namespace PrisaVan.Services.AutoUpdate;

/// <summary>
/// Aufbereitung der pacman-Ausgabe fuer Protokoll und Fehlergrund.
/// </summary>
internal static partial class PacmanAusgabe
{
    /// <summary>
    /// Hoechstzahl der letzten Ausgabezeilen im Fehlergrund.
    /// </summary>
    internal const int GrundZeilen = 20;

    /// <summary>
    /// Entfernt die Warnungen ueber den unbekannten Schluessel '%INSTALLED_DB%'.
    /// Bleibt danach nichts uebrig, wird die Ausgabe unveraendert zurueckgegeben.
    /// </summary>
    internal static string FuerProtokoll(string ausgabe)
    {
        if (string.IsNullOrEmpty(ausgabe))
        {
            return ausgabe;
        }
        // Splitting on '\n' keeps any '\r', which the regex's trailing \s* absorbs.
        var zeilen = ausgabe.Split('\n');
        var ohne = zeilen.Where(z => !InstalledDbWarnung().IsMatch(z)).ToArray();
        // Returning the original untouched here preserves its exact whitespace when nothing was
        // removed.
        if (ohne.Length == zeilen.Length)
        {
            return ausgabe;
        }
        // If only warnings were present, the full text is kept so the log is never empty.
        return ohne.All(string.IsNullOrWhiteSpace) ? ausgabe : string.Join('\n', ohne).Trim('\n');
    }

    /// <summary>
    /// Der Fehlergrund eines pacman-Laufs: die Fehlerausgabe, sonst die letzten
    /// <see cref="GrundZeilen"/> Zeilen der Ausgabe.
    /// </summary>
    internal static string Grund(ProcessResult ergebnis)
    {
        if (!string.IsNullOrWhiteSpace(ergebnis.Error))
        {
            return FuerProtokoll(ergebnis.Error);
        }
        // Output may be null; the warning filter runs before trimming, so only real lines count
        // toward the limit.
        var rein = FuerProtokoll(ergebnis.Output ?? "").Trim('\n', '\r', ' ');
        if (rein.Length == 0)
        {
            return "(pacman ohne Ausgabe)";
        }
        var zeilen = rein.Split('\n');
        // Keeps the last lines, e.g. 35 lines give lines 16 to 35.
        return zeilen.Length > GrundZeilen ? string.Join('\n', zeilen[^GrundZeilen..]) : rein;
    }

    /// <summary>
    /// Warnung ueber den unbekannten Schluessel '%INSTALLED_DB%' in der lokalen Datenbank.
    /// </summary>
    [GeneratedRegex(@"^\s*warning: \S+: unknown key '%INSTALLED_DB%' in local database\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex InstalledDbWarnung();
}
