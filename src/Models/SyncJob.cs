namespace PrisaVan.Models;

/// <summary>
/// Replikationsauftrag eines Mandanten zwischen Cloud-Datenbank und lokaler CouchDB.
/// </summary>
public class SyncJob
{
    /// <summary>Adresse des Cloud-DB-Servers.</summary>
    public string SourceUrl { get; set; } = string.Empty;
    public string User { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    /// <summary>Die zu replizierenden Datenbanken des Mandanten.</summary>
    public List<string> Databases { get; set; } = new();
}
