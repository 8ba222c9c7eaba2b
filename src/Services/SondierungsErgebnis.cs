namespace PrisaVan.Services;

/// <summary>Ergebnis der Startprüfung des Frontends.</summary>
public enum SondierungsErgebnis
{
    /// <summary>Antwortet per HTTP.</summary>
    Gesund,

    /// <summary>Dienst läuft bei großer Datenbank, baut vermutlich noch Indizes.</summary>
    StartetIndizesBauenNoch,

    /// <summary>Start fehlgeschlagen.</summary>
    Fehler,
}
