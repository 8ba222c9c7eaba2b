using System.Globalization;
using PrisaVan.Services.AutoUpdate;

namespace PrisaVan.Services.Update;

/// <summary>
/// Zeitlogik des UpdateFensters, von Host und Agent GETEILT. <paramref name="jetzt"/> traegt
/// den Offset der Maschine — Fenster und Jitter werden in der Ortszeit der Box gerechnet.
/// </summary>
internal static class UpdateFenster
{
    /// <summary>
    /// Prüft, ob <paramref name="jetzt"/> im Fenster <paramref name="start"/> bis
    /// <paramref name="ende"/> ("HH:mm") liegt. Ueber Mitternacht wrappt es (23:00–02:00).
    /// Unlesbar oder start==ende → NIEMALS im Fenster.
    /// </summary>
    internal static bool IstImFenster(DateTimeOffset jetzt, string? start, string? ende)
    {
        // Equal start and end are rejected, because otherwise the wrap branch below would cover
        // the whole day.
        if (!TryParseZeit(start, out var von) || !TryParseZeit(ende, out var bis) || von == bis)
        {
            return false;
        }

        var zeit = jetzt.TimeOfDay;
        return von < bis
            ? zeit >= von && zeit < bis             // tagsueber, z.B. 02:00–06:00
            : zeit >= von || zeit < bis;            // ueber Mitternacht, z.B. 23:00–02:00
    }

    /// <summary>
    /// Zeitspanne bis zum naechsten Start im Fenster (Spec 7.5.6). Damit nicht alle Boxen
    /// zugleich starten, wird der Beginn je Rechner in die erste Haelfte des Fensters
    /// versetzt; der Anteil kommt aus einer stabilen Zahl aus <paramref name="stableSeed"/>,
    /// sodass jeder Aufruf auf derselben Box denselben Zeitpunkt liefert.
    /// </summary>
    /// <returns>die Zeitspanne bis zum aufgeloesten Fenster-Beginn; unparsebar oder
    /// ohne Spanne (start == ende) ⇒ <paramref name="fallback"/>.</returns>
    internal static TimeSpan BisZumNaechstenStart(DateTimeOffset jetzt, string? start, string? ende, string stableSeed, TimeSpan fallback)
    {
        if (!TryParseZeit(start, out var von) || !TryParseZeit(ende, out var bis) || von == bis)
        {
            return fallback;
        }

        // Worked example over midnight: 23:00 to 02:00 gives 24h - 23h + 2h = 3h.
        var laenge = bis > von ? bis - von : TimeSpan.FromDays(1) - von + bis;
        // The offset is half the window length times the fraction derived from the seed. A 3h
        // window with fraction 0.5 gives 45 minutes, so the start is 23:45.
        var ablage = TimeSpan.FromTicks((long)(laenge.Ticks * 0.5 * ErrorReportSchedulePlanner.StableUnitInterval(stableSeed)));
        var aufgeloest = von + ablage;
        // Worked example: 23:00 plus an offset of 1h30 gives 24:30, which becomes 00:30.
        if (aufgeloest >= TimeSpan.FromDays(1))
        {
            aufgeloest -= TimeSpan.FromDays(1);
        }

        // The date and offset come from jetzt, so the start is placed on the box's local day.
        var naechster = new DateTimeOffset(jetzt.Date + aufgeloest, jetzt.Offset);
        // A start exactly at jetzt counts as already passed. The result is therefore always
        // greater than zero and at most one day.
        if (naechster <= jetzt)
        {
            naechster = naechster.AddDays(1);
        }

        return naechster - jetzt;
    }

    /// <summary>
    /// Hours must have two digits: "2:00" does not parse, and neither does "24:00". Surrounding
    /// whitespace is trimmed.
    /// </summary>
    static bool TryParseZeit(string? wert, out TimeSpan zeit) =>
        TimeSpan.TryParseExact(wert?.Trim(), @"hh\:mm", CultureInfo.InvariantCulture, out zeit);
}
