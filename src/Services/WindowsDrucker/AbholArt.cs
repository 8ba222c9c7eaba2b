namespace PrisaVan.Services.WindowsDrucker;

/// <summary>Was eine Abholung beim lokalen Core ergab.</summary>
public enum AbholArt
{
    /// <summary>Kein Auftrag wartet.</summary>
    Nichts,
    /// <summary>Ein Auftrag wurde abgeholt.</summary>
    Auftrag,
    /// <summary>Der Core war nicht erreichbar oder meldete einen Fehler.</summary>
    Fehler,
}
