namespace PrisaVan.Services.AutoUpdate;

/// <summary>
/// Auswertung der pacman-Meldungen ueber Dateikonflikte ("exists in filesystem"):
/// welche betroffenen Verzeichnisse bereinigt werden duerfen und welche nicht.
/// </summary>
internal static class PacmanKonflikte
{
    /// <summary>Mindestzahl der Pfadteile eines loeschbaren Verzeichnisses.</summary>
    private const int MindestTiefe = 3;

    /// <summary>Ende einer Konfliktzeile.</summary>
    private const string Schlusswort = " exists in filesystem";

    /// <summary>Ob die Ausgabe einen Dateikonflikt meldet.</summary>
    internal static bool IstDateiKonflikt(string stderr)
        => stderr != null && stderr.Contains("conflicting files", StringComparison.Ordinal);

    /// <summary>
    /// Die Verzeichnisse der Konfliktdateien, die bereinigt werden duerfen.
    /// </summary>
    internal static IReadOnlyList<string> Verzeichnisse(string stderr)
        => Kandidaten(stderr).Where(IstLoeschbar).ToList();

    /// <summary>
    /// Die Verzeichnisse der Konfliktdateien, die nicht bereinigt werden duerfen.
    /// </summary>
    internal static IReadOnlyList<string> Verworfen(string stderr)
        => Kandidaten(stderr).Where(d => !IstLoeschbar(d)).ToList();

    /// <summary>
    /// Distinct on directories, so many conflicting files in one folder yield a single candidate;
    /// both lists share this set and therefore partition it.
    /// </summary>
    private static IEnumerable<string> Kandidaten(string stderr)
        => (stderr ?? string.Empty).Split('\n')
            .Select(PfadAus)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => Path.GetDirectoryName(p!)!)
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Distinct(StringComparer.Ordinal);

    /// <summary>
    /// Der Dateipfad einer Konfliktzeile: ab dem ersten '/' am Zeilenanfang oder nach
    /// einem Leerraum bis vor 'exists in filesystem'; sonst null.
    /// </summary>
    private static string? PfadAus(string zeile)
    {
        // LastIndexOf tolerates the phrase appearing earlier inside the path itself.
        var ende = zeile.LastIndexOf(Schlusswort, StringComparison.Ordinal);
        if (ende < 0)
        {
            return null;
        }
        var kopf = zeile[..ende];
        var kandidat = -1;
        for (var i = 0; i < kopf.Length; i++)
        {
            // A '/' only starts the path at the line start or after whitespace, which skips
            // prefixes like "pkg: " but also means a path containing a space is cut at its first
            // '/' after that space.
            if (kopf[i] == '/' && (i == 0 || char.IsWhiteSpace(kopf[i - 1])))
            {
                kandidat = i;
                break;
            }
        }
        if (kandidat < 0)
        {
            return null;
        }
        var pfad = kopf[kandidat..].TrimEnd();
        return string.IsNullOrWhiteSpace(pfad) ? null : pfad;
    }

    /// <summary>
    /// Ob ein Verzeichnis bereinigt werden darf: nur unter /usr/, ohne ".." und '*',
    /// und mit mindestens <see cref="MindestTiefe"/> Pfadteilen.
    /// </summary>
    internal static bool IstLoeschbar(string verzeichnis)
    {
        if (string.IsNullOrWhiteSpace(verzeichnis))
        {
            return false;
        }
        // Trailing slashes are stripped before the checks so "/usr/" alone cannot pass as "/usr/"
        // prefix plus depth.
        var pfad = verzeichnis.Trim().TrimEnd('/');
        if (!pfad.StartsWith("/usr/", StringComparison.Ordinal)
            || pfad.Contains("..", StringComparison.Ordinal)
            || pfad.Contains('*', StringComparison.Ordinal))
        {
            return false;
        }
        // MindestTiefe 3 rejects "/usr/lib" (2 parts) but allows "/usr/lib/foo".
        var teile = pfad.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return teile.Length >= MindestTiefe;
    }
}
