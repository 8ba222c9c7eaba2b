using System.Globalization;
using System.Numerics;

namespace PrisaVan.Services;

/// <summary>
/// Umrechnung von Kartenkennungen aus der PC/SC-Leserantwort in die Ausgabeformate.
///
/// Eine Kennung liegt als Hex-Text vor; die Modi Alt und Normal rechnen sie in eine
/// Dezimalzahl um (Schreibweise wie JavaScripts Number.toString).
/// </summary>
public static class NfcKartenIdFormat
{
    public const int ModusAlt = 0;
    public const int ModusNormal = 1;
    public const int ModusHex = 2;

    public const string FormatRoh = "zenrono";

    /// <summary>
    /// Modes Alt and Normal always go through Umrechnen; for any other mode roh takes precedence
    /// over zah, and with neither set the serial is returned as given.
    /// </summary>
    public static string Ausgabe(string? serial, int? modus, bool zah, bool roh)
    {
        if (modus is ModusAlt or ModusNormal)
        {
            return Umrechnen(serial, modus);
        }

        if (roh || !zah)
        {
            return serial!;
        }

        return Zah(serial!);
    }

    /// <summary>
    /// Only an 8-digit hex ID has its byte order reversed: "a1b2c3d4" becomes "D4C3B2A1". Any other
    /// length or a non-hex character returns just the normalized input, without changing case.
    /// </summary>
    public static string Zah(string kartenId)
    {
        var bereinigt = CardIdNormalizer.Normalize(kartenId);
        var kennung = (kartenId ?? "").Trim().ToLowerInvariant();

        if (kennung.Length != 8)
        {
            return bereinigt;
        }

        foreach (var c in kennung)
        {
            if (c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
            {
                return bereinigt;
            }
        }

        var gedreht = string.Concat(
            kennung.Substring(6, 2),
            kennung.Substring(4, 2),
            kennung.Substring(2, 2),
            kennung.Substring(0, 2));
        return CardIdNormalizer.Normalize(gedreht).ToUpperInvariant();
    }

    /// <summary>
    /// Wandelt eine Hex-Kennung gerader Laenge in die Anzeigezahl um. "0", leere,
    /// ungerade oder nicht-hexadezimale Eingaben sowie andere Modi bleiben unveraendert.
    /// </summary>
    public static string Umrechnen(string? hex, int? modus)
    {
        if (modus is not (ModusAlt or ModusNormal))
        {
            return hex!;
        }

        // Odd lengths are rejected because the Alt path reads whole bytes two characters at a
        // time.
        if (string.IsNullOrEmpty(hex) || hex == "0" || hex.Length % 2 != 0)
        {
            return hex!;
        }

        foreach (var c in hex)
        {
            if (!Uri.IsHexDigit(c))
            {
                return hex;  // Nicht-hex: nichts rechnen, unveraendert zurueck.
            }
        }

        double zahl;
        if (modus == ModusAlt)
        {
            // Little-Endian: die Bytes werden in umgekehrter Reihenfolge gelesen.
            zahl = 0;
            // Bytes are read from last to first, so "0102" gives 2*256 + 1 = 513. A double stays
            // exact only up to 2^53, so IDs longer than about 6.5 bytes can lose their low digits.
            for (var i = hex.Length - 2; i >= 0; i -= 2)
            {
                zahl = zahl * 256 + Convert.ToInt32(hex.Substring(i, 2), 16);
            }
        }
        else
        {
            // ganzzahl-umrechnung: "0"-Praefix erzwingt positiv.
            var grosse = BigInteger.Parse("0" + hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            // The integer is rounded to the nearest double here, which matches how a JavaScript
            // Number holds it.
            zahl = double.Parse(grosse.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        return JsZahl(zahl);
    }

    /// <summary>
    /// Zahl im Format von JavaScripts toString: "R" liefert bei grossen Zahlen
    /// Exponentialschreibweise ("1.2E+22"), die hier ausgeschrieben wird
    /// ("12000000000000000000000"). Negative Exponenten bleiben unveraendert.
    /// </summary>
    internal static string JsZahl(double v)
    {
        var exakt = v.ToString("R", CultureInfo.InvariantCulture);
        var exp = exakt.IndexOfAny(['E', 'e']);
        if (exp < 0)
        {
            return exakt;
        }

        var mantisse = exakt[..exp];
        var wert = int.Parse(exakt[(exp + 1)..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        var punkt = mantisse.IndexOf('.');
        var nachKomma = punkt < 0 ? 0 : mantisse.Length - punkt - 1;
        var nurZiffern = mantisse.Replace(".", "");
        // The number of zeros to append is the exponent minus the fraction digits: "1.2E+22" has 1
        // fraction digit, so 21 zeros follow "12". If the result is negative (a negative
        // exponent), the "R" text is returned as it is.
        var nullen = wert - nachKomma;
        return nullen >= 0 ? nurZiffern + new string('0', nullen) : exakt;
    }
}
