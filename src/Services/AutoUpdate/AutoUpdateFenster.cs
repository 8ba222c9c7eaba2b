namespace PrisaVan.Services.AutoUpdate;

/// <summary>
/// Wann das Einspielen sein darf, und wann der Abruf dafuer laden darf —
/// die Auswertung der <c>Scripts/autoupdate.cron*</c>-Fenster und des
/// Ladefensters. Hierher gelegt, weil es nur die reine Entscheidung ist:
/// sonst muesste die Auswertung jedes Mal den gesamten Dienst mit seiner
/// verschluesselten Konfiguration starten (ADR-0020 §2).
/// </summary>
internal static class AutoUpdateFenster
{
    /// <summary>Breite der Zeitfenster in den Cron-Dateien — drei Stunden.</summary>
    internal const int FensterBreiteStunden = 3;

    internal const int StartGastro = 6;
    internal const int StartDisco = 9;
    internal const int LadeStundeFrueh = 1;
    internal const int LadeStundeSpaet = 5;

    /// <summary>Startstunde des Einspielfensters, passend zu den
    /// <c>Scripts/autoupdate.cron*</c>-Zeilen: ohne Uebersteuerung Gastro
    /// 06:00–09:00, Disco 09:00–12:00. Ein gueltiges
    /// <paramref name="uebersteuert"/> (0–23) ersetzt beide (ADR-0010).</summary>
    internal static int StartStunde(bool istDisco, int? uebersteuert) =>
        uebersteuert is >= 0 and <= 23 ? uebersteuert.Value
        : istDisco ? StartDisco
        : StartGastro;

    internal static (string Von, string Bis) Grenzen(int startStunde) =>
        ($"{startStunde:00}:00", $"{(startStunde + FensterBreiteStunden) % 24:00}:00");

    /// <summary>Das Einspielen darf — im Fenster UND nicht vor dem verschobenen
    /// Datum (<c>Update pausiert bis</c>).</summary>
    internal static bool DarfEinspielen(
        DateTimeOffset jetzt, bool istDisco, int? uebersteuert, DateOnly? verschobenAuf)
    {
        // On the date given in verschobenAuf itself, installing is allowed again; the date is
        // taken from the offset's local date.
        if (verschobenAuf is { } datum && DateOnly.FromDateTime(jetzt.Date) < datum)
            return false;
        var (von, bis) = Grenzen(StartStunde(istDisco, uebersteuert));
        return PrisaVan.Services.Update.UpdateFenster.IstImFenster(jetzt, von, bis);
    }

    /// <summary>Die Ladestunde: eine geraetefeste Stunde aus <c>01:00</c>–<c>05:00</c>,
    /// damit nicht jede Box zur selben Zeit auf den Server zugreift; gestreut
    /// ueber <see cref="ErrorReportSchedulePlanner.StableUnitInterval"/>.</summary>
    internal static int LadeStunde(string systemId)
    {
        const int Spanne = LadeStundeSpaet - LadeStundeFrueh + 1;
        // A value from the interval [0,1) times 5 gives 0..4, so the hours are 1..5; Min catches a
        // value of exactly 1.
        var offset = (int)(ErrorReportSchedulePlanner.StableUnitInterval(systemId) * Spanne);
        return LadeStundeFrueh + Math.Min(offset, Spanne - 1);
    }

    /// <summary>Ladefenster ist die eine Stunde ab <see cref="LadeStunde"/>.</summary>
    internal static bool DarfLaden(DateTimeOffset jetzt, string systemId)
    {
        var stunde = LadeStunde(systemId);
        // The loading window is exactly one hour, for example 03:00–04:00 when the hour is 3.
        return PrisaVan.Services.Update.UpdateFenster.IstImFenster(jetzt, $"{stunde:00}:00", $"{(stunde + 1) % 24:00}:00");
    }
}
