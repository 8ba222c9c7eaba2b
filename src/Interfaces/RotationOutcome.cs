namespace PrisaVan.Interfaces;

/// <summary>
/// Ergebnis einer Übernahme des vorbereiteten CouchDB-Admin-Passworts.
/// </summary>
public enum RotationOutcome
{
    /// <summary>Kein vorbereitetes Passwort offen.</summary>
    NothingPending,
    /// <summary>Das vorbereitete Passwort wurde übernommen.</summary>
    Promoted,
    /// <summary>Das vorbereitete Passwort ist noch offen; die Übernahme wird später erneut versucht.</summary>
    StillPending,
    /// <summary>Die Übernahme ist fehlgeschlagen.</summary>
    Failed,
}
