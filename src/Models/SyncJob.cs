namespace PrisaVan.Models;

/// <summary>
/// Replikationsauftrag eines Mandanten zwischen Cloud-Datenbank und lokaler CouchDB.
/// </summary>
public class SyncJob
{
    /// <summary>Adresse des Cloud-DB-Servers.</summary>
    public string SourceUrl { get; set; } = string.Empty;
    /// <summary>Anmeldung an der Cloud-DB: OnlineName der Lizenz.</summary>
    public string User { get; set; } = string.Empty;
    /// <summary>Anmeldung an der Cloud-DB: Sync-Link der Lizenz.</summary>
    public string Password { get; set; } = string.Empty;
    /// <summary>Praefix der lokalen Datenbanken (OnlineName), etwa "acme" fuer "acme_maindb".</summary>
    public string LocalPrefix { get; set; } = string.Empty;
    /// <summary>Praefix der Cloud-Datenbanken (DatabaseName der Lizenz, sonst OnlineName).</summary>
    public string CloudPrefix { get; set; } = string.Empty;
    /// <summary>Die zu replizierenden Datenbanken des Mandanten ohne Praefix, etwa "maindb".</summary>
    public List<string> Databases { get; set; } = new();
}
