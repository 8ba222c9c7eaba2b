using System.Globalization;
using PrisaVan.Models;

namespace PrisaVan.Services.AutoUpdate;

/// <summary>
/// Wie lange ein fehlgeschlagener Versuch bis zum nächsten wartet.
///
/// Nach den ersten drei Fehlversuchen gelten fünf Minuten, fünfzehn Minuten und
/// eine halbe Stunde, jeweils mit einem stabilen Zuschlag von bis zur Hälfte;
/// danach der Wiederholungsabstand des Dienstes.
///
/// Streng rein gehalten, damit der Abstand ohne Datenbank, Prozess und Rohr
/// geprüft werden kann.
/// </summary>
internal static class AutoUpdateWiederholung
{
    /// <summary>
    /// Die drei kurzen Abstände nach Fehlversuch 1, 2 und 3.
    /// </summary>
    internal static readonly TimeSpan[] KurzeAbstaende =
    [
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
        TimeSpan.FromMinutes(30),
    ];

    internal static readonly TimeSpan NachholSpanne = TimeSpan.FromHours(3);

    /// <summary>
    /// Der Abstand hinter Fehlversuch nummer <paramref name="fehlversuch"/>.
    /// </summary>
    /// <param name="kurz">
    /// Ob die kurzen Abstände gelten; sonst und außerhalb der ersten drei
    /// Fehlversuche gilt der Wiederholungsabstand des Dienstes.
    /// </param>
    internal static TimeSpan Abstand(int fehlversuch, bool kurz, string? systemId)
    {
        // Outside attempts 1 to 3, and whenever the short gaps are off, the service's own retry
        // interval applies, so attempt 0 or a negative count never indexes the array.
        if (!kurz || fehlversuch < 1 || fehlversuch > KurzeAbstaende.Length)
        {
            return AutoUpdateService.WiederholungsAbstand;
        }

        var basis = KurzeAbstaende[fehlversuch - 1];
        // The surcharge is keyed on system id and attempt number, so one terminal always gets the
        // same delay for the same attempt, while different terminals spread out.
        var anteil = ErrorReportSchedulePlanner.StableUnitInterval(
            $"{systemId}:update-wiederholung:{fehlversuch}");
        // Adds up to half the base, rounded down to whole seconds; e.g. attempt 2 with a share of
        // 0.4 gives 15 min + floor(900 × 0.5 × 0.4) s = 15 min + 180 s = 18 min.
        return basis + TimeSpan.FromSeconds(Math.Floor(basis.TotalSeconds * 0.5 * anteil));
    }

    /// <summary>
    /// Ob <paramref name="abUtc"/> vor dem Ende des Nachholfensters
    /// <paramref name="nachholenBisUtc"/> liegt; ohne beide Zeiten nicht.
    /// </summary>
    internal static bool ImNachholfenster(DateTime? abUtc, DateTime? nachholenBisUtc)
        => abUtc is { } ab && nachholenBisUtc is { } bis && ab < bis;

    /// <summary>
    /// Wann der nächste Versuch ansteht, frühestens ab <paramref name="abUtc"/>
    /// (bei geschlossenem Fenster nicht vor <paramref name="faelligAbUtc"/>).
    ///
    /// Ist das Fenster frei, der Termin schon überfällig, im Nachholfenster oder
    /// darf zu dieser Zeit geladen werden, bleibt es dabei. Sonst fällt der
    /// Versuch auf die nächste Ladestunde, oder früher auf den Überfälligkeitstermin,
    /// wenn dieser dazwischen liegt.
    /// </summary>
    internal static DateTimeOffset NaechsterVersuch(
        DateTimeOffset jetzt, DateTime abUtc, DateTime? nachholenBisUtc,
        DateTime ueberfaelligAbUtc, DateTime? faelligAbUtc, bool fensterFrei, string? systemId)
    {
        // Keeps the unshifted start, because the catch-up window check below must use it and not
        // the due time.
        var ursprungUtc = abUtc;

        // With a closed window the attempt may not start before the due time; an earlier due time
        // leaves the start unchanged.
        if (!fensterFrei && faelligAbUtc is { } faellig && faellig > abUtc)
        {
            abUtc = faellig;
        }

        var ab = Lokal(abUtc, jetzt.Offset);

        // Any one of these keeps the computed start: an open window, a start past the overdue
        // point, a start inside the catch-up window, or a start inside an allowed load time.
        if (fensterFrei || abUtc > ueberfaelligAbUtc
            || ImNachholfenster(ursprungUtc, nachholenBisUtc)
            || AutoUpdateFenster.DarfLaden(ab, systemId))
        {
            return ab;
        }

        var stunde = AutoUpdateFenster.LadeStunde(systemId);
        var heute = new DateTimeOffset(ab.Year, ab.Month, ab.Day, stunde, 0, 0, ab.Offset);
        // If today's load hour has already passed at the start time, the next one is tomorrow; at
        // exactly the load hour today it stays today.
        var morgen = (heute < ab ? heute.AddDays(1) : heute);

        var ueberfaellig = Lokal(ueberfaelligAbUtc, jetzt.Offset);
        // The overdue point wins only when it falls strictly between the start and the next load
        // hour, so the attempt never waits past overdue.
        return ueberfaellig > ab && ueberfaellig < morgen ? ueberfaellig : morgen;
    }

    /// <summary>
    /// Kurzform für Protokoll und Oberfläche: „16.07. ab 04:02 Uhr" für einen
    /// anderen Tag, sonst nur die Uhrzeit.
    /// </summary>
    internal static string Text(string grund, DateTimeOffset jetzt, DateTimeOffset termin)
        => termin.Date == jetzt.Date
            ? string.Create(CultureInfo.InvariantCulture, $"{grund} — nächster Versuch ab {termin:HH:mm} Uhr.")
            : string.Create(CultureInfo.InvariantCulture, $"{grund} — nächster Versuch am {termin:dd.MM.} ab {termin:HH:mm} Uhr.");

    /// <summary>
    /// Stored times are taken as UTC whatever their Kind, then shown in the caller's offset.
    /// </summary>
    private static DateTimeOffset Lokal(DateTime utc, TimeSpan offset)
        => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToOffset(offset);
}
