namespace PrisaVan.Interfaces;

/// <summary>
/// Ergebnis der Suche nach einem geeigneten Installationslaufwerk.
/// </summary>
public class InstallDriveInfo
{
    /// <summary>Gerätepfad des gefundenen Laufwerks (leer, wenn keines gefunden wurde).</summary>
    public string Drive { get; set; } = string.Empty;

    /// <summary>Gibt an, ob ein geeignetes Laufwerk gefunden wurde.</summary>
    public bool DriveFound { get; set; }

    /// <summary>
    /// Ein bestehendes Kasse-System wurde auf dem gefundenen Laufwerk entdeckt.
    /// </summary>
    public bool HasOldSystem { get; set; }
}
