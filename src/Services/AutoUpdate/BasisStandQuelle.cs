using System.Globalization;
using System.Text.RegularExpressions;

namespace PrisaVan.Services.AutoUpdate;

/// <summary>
/// Der Stand der Grundpakete.
///
/// Zwei Quellen:
/// - <see cref="StandDatei"/> trägt den Stand, den der Basissprung geschrieben hat.
/// - <see cref="PinDatei"/> ist die Spiegelliste, deren Server-Zeile den
///   angeheftetten Stand im Pfad trägt.
/// </summary>
internal static class BasisStandQuelle
{
    internal const string StandDatei = "/opt/prisavan/basis-stand.txt";
    internal const string PinDatei = "/etc/pacman.d/zenrono-basis";

    /// <summary>
    /// <c>null</c>, wenn die Datei fehlt, nicht lesbar ist oder kein gültiges
    /// Datum trägt.
    /// </summary>
    internal static string? Lies(string pfad)
    {
        try
        {
            if (!File.Exists(pfad))
            {
                return null;
            }

            var text = File.ReadAllText(pfad).Trim();
            // Only a text that parses exactly as yyyy/MM/dd is returned, and then in its trimmed
            // form.
            return TryParse(text, out _) ? text : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Der Stand aus der ersten Server-Zeile der Pin-Datei, als Pfadstück
    /// <c>/yyyy/MM/dd/</c>; <c>null</c> ohne Datei, ohne Server-Zeile oder ohne
    /// gültiges Datum darin.
    /// </summary>
    internal static string? LiesPin(string pfad)
    {
        try
        {
            if (!File.Exists(pfad))
            {
                return null;
            }

            foreach (var zeile in File.ReadLines(pfad))
            {
                var text = zeile.Trim();
                // Only lines starting with "Server" and holding '=' count; comments and other keys
                // are skipped.
                if (!text.StartsWith("Server", StringComparison.Ordinal) || !text.Contains('='))
                {
                    continue;
                }

                var treffer = Regex.Match(text, "/(\\d{4}/\\d{2}/\\d{2})/");
                // Only the first Server line is looked at: if it has no valid date the result is
                // null, even when later lines would have one.
                return treffer.Success && TryParse(treffer.Groups[1].Value, out _)
                    ? treffer.Groups[1].Value
                    : null;
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Ob <paramref name="bis"/> ein gültiges Datum ist, das nach <paramref name="von"/> liegt (oder <paramref name="von"/> fehlt).</summary>
    internal static bool IstVorwaerts(string? von, string bis)
    {
        if (!TryParse(bis, out var zu))
        {
            return false;
        }

        // Strictly later only: the same date is not forward, and an unparseable "von" blocks the
        // step.
        return von is null || (TryParse(von, out var her) && zu > her);
    }

    /// <summary>
    /// Der Stand, wie das Skript ihn schreibt — <c>2026/07/06</c>.
    /// </summary>
    private static bool TryParse(string? text, out DateOnly datum)
        => DateOnly.TryParseExact(text?.Trim(), "yyyy/MM/dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out datum);
}
