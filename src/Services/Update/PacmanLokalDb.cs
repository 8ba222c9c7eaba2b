namespace PrisaVan.Services.Update;

/// <summary>
/// Lesezugriff auf die lokale pacman-Datenbank: findet kaputte Eintraege und zerlegt
/// Verzeichnisnamen in Paketname und Version.
/// </summary>
public static class PacmanLokalDb
{
    public const string Standard = "/var/lib/pacman/local";

    /// <summary>
    /// Die Eintraege, deren <c>desc</c> fehlt oder leer ist, sortiert nach Namen.
    /// <para>
    /// Name/Version kommen aus dem Verzeichnisnamen: pacman formt ihn aus
    /// Paketname-Version-Rel; geschnitten wird von rechts.
    /// </para>
    /// </summary>
    public static IReadOnlyList<string> KaputteEintraege(string lokalDb)
    {
        // If the database directory is missing, the result is an empty list rather than an
        // exception.
        if (!Directory.Exists(lokalDb))
        {
            return Array.Empty<string>();
        }

        // Only subdirectories are considered, and a directory with no desc file at all is listed
        // just like one with an empty desc.
        return Directory.GetDirectories(lokalDb)
            .Where(d => DescFehltOderLeer(Path.Combine(d, "desc")))
            .Select(d => Path.GetFileName(d)!)
            .Where(n => n != "ALPM_DB_VERSION" && PaketName(n) != null)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
    }

    static bool DescFehltOderLeer(string desc) => !File.Exists(desc) || new FileInfo(desc).Length == 0;

    /// <summary>Der Paketname aus <c>name-version-rel</c>; null bei weniger als drei Teilen.</summary>
    public static string? PaketName(string eintrag)
    {
        var teile = eintrag.Split('-');
        // Cutting from the right keeps hyphens in the name: "lib32-gcc-libs-13.2.1-5" gives
        // "lib32-gcc-libs".
        return teile.Length >= 3 ? string.Join('-', teile[..^2]) : null;
    }

    /// <summary>
    /// <c>version-rel</c> aus <c>name-version-rel</c> — der rechte Schnitt.
    /// null bei weniger als drei Teilen.
    /// </summary>
    public static string? Version(string eintrag)
    {
        var teile = eintrag.Split('-');
        // For the same entry this gives "13.2.1-5"; a hyphen inside the version itself would be
        // misplaced into the name.
        return teile.Length >= 3 ? teile[^2] + "-" + teile[^1] : null;
    }
}
