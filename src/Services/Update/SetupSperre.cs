namespace PrisaVan.Services.Update;

/// <summary>
/// Die Setup-Sperre — genau eine Quelle der Wahrheit für die Frage, ob gerade
/// ein Setup läuft.
/// </summary>
public static class SetupSperre
{
    /// <summary>
    /// Die Sperre gilt nur, solange sie jünger als diese Spanne ist. Eine von einem
    /// abgebrochenen Setup liegengebliebene Sperre blockiert so nicht unbegrenzt
    /// jedes Update (Spec 7.5.6).
    /// </summary>
    public static readonly TimeSpan VeraltetNach = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Die Regel einmal: aktiv, wenn ein Änderungszeitpunkt vorliegt UND er jünger als
    /// <see cref="VeraltetNach"/> ist.
    /// </summary>
    public static bool IstAktiv(DateTime? letzteAenderungUtc, DateTime jetztUtc) =>
        letzteAenderungUtc is { } letzte && jetztUtc - letzte < VeraltetNach;

    /// <summary>
    /// Prüft ohne Meldungs-Merker: eine veraltete Sperre wird bei jedem Aufruf gemeldet.
    /// </summary>
    public static bool Pruefe(string pfad, DateTime jetztUtc, ILogger logger)
    {
        // The marker is local and thrown away after the call, so a stale lock produces a warning
        // on every call.
        DateTime? gemeldet = null;
        return Pruefe(pfad, jetztUtc, logger, ref gemeldet);
    }

    /// <summary>
    /// Variante mit explizitem Meldungs-Merker: eine veraltete Sperre wird je
    /// Zeitstempel nur einmal als Warnung gemeldet (R9.3).
    /// </summary>
    /// <param name="gemeldetFuer">
    /// Stempel (UTC) der zuletzt gemeldeten, weiterhin veralteten Sperre.
    /// </param>
    public static bool Pruefe(string pfad, DateTime jetztUtc, ILogger logger, ref DateTime? gemeldetFuer)
    {
        // If there is no lock file, no setup is running.
        if (!File.Exists(pfad))
        {
            return false;
        }

        DateTime letzte;
        try
        {
            // The file's write time is the lock's timestamp. Rewriting the file renews the lock.
            letzte = File.GetLastWriteTimeUtc(pfad);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Was man nicht pruefen kann, gilt als aktiv — die vorsichtige Seite
            // (ein Setup ploetzlich rein zu lassen waere das Riskantere).
            logger.LogWarning(exception, "Update-Agent: Alter der Setup-Sperre {Pfad} nicht lesbar — sie gilt als aktiv.", pfad);
            return true;
        }

        // The limit is strict: a lock 29 minutes old is active, one exactly 30 minutes old is not.
        // A timestamp in the future gives a negative age and counts as active.
        if (IstAktiv(letzte, jetztUtc))
        {
            return true;
        }

        // Veraltet und mit diesem Stempel schon gemeldet: nur noch auf Debug-Ebene.
        if (gemeldetFuer is { } bekannt && bekannt == letzte)
        {
            // Only an identical timestamp is suppressed. A rewritten lock that goes stale again is
            // warned about anew.
            logger.LogDebug("Update-Agent: Setup-Sperre {Pfad} weiterhin veraltet (bereits gemeldet) — ignoriert.", pfad);
            return false;
        }

        // The marker is set before logging so the next call with the same timestamp only logs at
        // Debug level.
        gemeldetFuer = letzte;
        logger.LogWarning(
            "Update-Agent: Setup-Sperre {Pfad} ist {Minuten} Minuten alt (> {Grenze} min) — "
            + "liegengeblieben von einem abgebrochenen Setup, wird ignoriert.",
            pfad,
            (int)(jetztUtc - letzte).TotalMinutes,
            (int)VeraltetNach.TotalMinutes);
        return false;
    }
}
