using PrisaVan.Services.AutoUpdate;

namespace PrisaVan.Services.Update;

/// <summary>
/// Die Versionssperre: eine Datei mit einer Zeile je gesperrtem Paket:
///
/// <code>PAKET VERSION-REL</code>
///
/// Eine angebotene Version, die nicht neuer als die gesperrte ist, wird nicht
/// eingespielt; ist eine neuere installiert, ist die Sperre erledigt.
/// </summary>
public sealed class VersionsSperre
{
    public const string Standard = "/var/lib/prisavan/gesperrte-version";

    readonly string _datei;

    public VersionsSperre(string datei = Standard)
    {
        _datei = datei;
    }

    public string Datei => _datei;

    /// <summary>
    /// Liest die Sperrdatei: Paket → gesperrte Version. Fehlende oder unlesbare Datei
    /// ergibt eine leere Liste; Zeilen, die nicht aus genau zwei Teilen bestehen, werden
    /// uebergangen.
    /// </summary>
    public IReadOnlyDictionary<string, string> Lesen()
    {
        // Package names are compared ordinally, so case matters.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            if (!File.Exists(_datei))
            {
                return map;
            }

            foreach (var zeile in File.ReadAllLines(_datei))
            {
                // Any run of spaces separates the parts. "foo 1.2-3 x" has three parts and is
                // skipped.
                var teile = zeile.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (teile.Length == 2)
                {
                    // If a package appears more than once, the last line wins.
                    map[teile[0]] = teile[1];
                }
            }
        }
        catch (IOException)
        {
            // Unlesbar ⇒ gilt als nicht gesperrt.
        }
        catch (UnauthorizedAccessException)
        {
        }

        return map;
    }

    /// <summary>
    /// Gesperrt, wenn fuer <paramref name="paket"/> eine Sperre besteht und
    /// <paramref name="verfuegbar"/> nicht neuer als die gesperrte Version ist.
    /// </summary>
    public bool IstGesperrt(string paket, string? verfuegbar, out string? gesperrteVersion)
    {
        gesperrteVersion = null;
        if (verfuegbar is null || !Lesen().TryGetValue(paket, out var sperre))
        {
            return false;
        }

        gesperrteVersion = sperre;
        // An offered version equal to the locked one also counts as locked, because the comparison
        // is less than or equal.
        return PacmanVersion.Vergleiche(verfuegbar.Trim(), sperre) <= 0;
    }

    /// <summary>
    /// Erledigt, wenn fuer <paramref name="paket"/> eine Sperre besteht und die
    /// installierte Version neuer als die gesperrte ist.
    /// </summary>
    public bool IstErledigt(string paket, string? installiert)
    {
        // The file is read again on every call, so changes to it take effect immediately.
        return installiert is not null
            && Lesen().TryGetValue(paket, out var sperre)
            && PacmanVersion.Vergleiche(installiert.Trim(), sperre) > 0;
    }

    /// <summary>
    /// Neuer Inhalt der Sperrdatei ohne die Zeile des Pakets.
    /// </summary>
    public string OhnePaket(string paket) =>
        string.Concat(Lesen().Where(e => e.Key != paket).Select(e => e.Key + " " + e.Value + "\n"));
}
