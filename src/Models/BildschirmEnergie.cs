using System.Text.RegularExpressions;

namespace PrisaVan.Models;

/// <summary>
/// Bildschirmschoner und Monitor-Energieverwaltung eines Arbeitsplatzes.
/// </summary>
public class BildschirmEnergie
{
    /// <summary>
    /// Oberstes Minutenmaß.
    /// </summary>
    public const int MaxMinuten = 240;

    /// <summary>
    /// Exactly two-digit 24-hour time: "09:30" and "23:59" pass, "9:30" and "24:00" fail; \z also
    /// rejects a trailing line break, which $ would allow.
    /// </summary>
    private static readonly Regex UhrzeitMuster = new(@"^([01][0-9]|2[0-3]):[0-5][0-9]\z", RegexOptions.CultureInvariant);

    /// <summary>Bildschirmschoner nach so vielen Minuten Leerlauf; null: nicht eingestellt.</summary>
    public int? BildschirmschonerMinuten { get; set; }

    /// <summary>Monitor ausschalten nach so vielen Minuten Leerlauf; null: nicht eingestellt.</summary>
    public int? BildschirmAusMinuten { get; set; }

    /// <summary>Monitor täglich ausschalten; "HH:MM". Null/leer: diese Zeit nicht eingestellt.</summary>
    public string? BildschirmAusUhrzeit { get; set; }

    /// <summary>Monitor wieder einschalten; "HH:MM". Null/leer: diese Zeit nicht eingestellt.</summary>
    public string? BildschirmAnUhrzeit { get; set; }

    /// <summary>
    /// Sind alle belegten Minutenwerte plausibel? Fehlende Teile sind gültig. Für die Uhrzeiten gilt
    /// <see cref="UhrzeitFehler"/>.
    /// </summary>
    public bool IstGueltig()
    {
        // Only the minute values are checked here; the clock times need a separate call to
        // UhrzeitFehler.
        return Gueltig(BildschirmschonerMinuten) && Gueltig(BildschirmAusMinuten);
    }

    /// <summary>
    /// Die Fehlergrundzeile der verworfenen Zeit, sonst null.
    /// </summary>
    public string? UhrzeitFehler()
    {
        var aus = Leer(BildschirmAusUhrzeit);
        var an = Leer(BildschirmAnUhrzeit);

        // Times are checked only after blank values become null, so a string of spaces counts as
        // not set rather than invalid.
        if (aus is not null && !UhrzeitMuster.IsMatch(aus))
        {
            return "Ungueltige Uhrzeit fuer Monitor aus (erwartet HH:MM)";
        }

        if (an is not null && !UhrzeitMuster.IsMatch(an))
        {
            return "Ungueltige Uhrzeit fuer Monitor wieder an (erwartet HH:MM)";
        }

        // An on time alone is rejected, but an off time alone is allowed.
        if (an is not null && aus is null)
        {
            return "Uhrzeit fuer Monitor wieder an geht nur zusammen mit einer Aus-Uhrzeit";
        }

        // Equal times are rejected because the monitor would switch off and back on at the same
        // minute.
        if (an is not null && an == aus)
        {
            return "Uhrzeit fuer Monitor aus und wieder an duerfen nicht gleich sein";
        }

        return null;
    }

    public static bool IstUhrzeit(string? uhrzeit)
    {
        return uhrzeit is not null && UhrzeitMuster.IsMatch(uhrzeit);
    }

    /// <summary>Leere Zeiten gelten als nicht angegeben.</summary>
    public static string? Leer(string? uhrzeit)
    {
        return string.IsNullOrWhiteSpace(uhrzeit) ? null : uhrzeit;
    }

    /// <summary>
    /// Both bounds are inclusive: 0 and 240 are valid, 241 and negative values are not; null counts
    /// as valid.
    /// </summary>
    private static bool Gueltig(int? minuten) => minuten is null or >= 0 and <= MaxMinuten;
}
