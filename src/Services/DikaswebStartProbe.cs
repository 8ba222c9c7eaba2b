namespace PrisaVan.Services;

/// <summary>
/// Bewertet, ob das Frontend nach dem Start gesund ist, noch Indizes baut oder fehlgeschlagen ist.
/// Reine Logik — ohne systemctl, damit sie ohne Linux prüfbar bleibt.
/// </summary>
public static class DikaswebStartProbe
{
    /// <summary>
    /// Document count from which a running service without an HTTP answer is still given time to
    /// build indexes.
    /// </summary>
    public const long GrosseDatenbank = 100_000;

    public static SondierungsErgebnis Bewerte(bool httpOk, bool dienstAktiv, long dokumente)
    {
        // A good HTTP answer wins regardless of service state or database size.
        if (httpOk) return SondierungsErgebnis.Gesund;

        // Nur ein laufender Dienst mit großer Datenbank darf noch als "startet" gelten.
        if (!dienstAktiv || dokumente < GrosseDatenbank) return SondierungsErgebnis.Fehler;

        return SondierungsErgebnis.StartetIndizesBauenNoch;
    }
}
