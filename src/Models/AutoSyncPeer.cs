namespace PrisaVan.Models;

/// <summary>Ein LAN-Peer derselben Praxis, mit dem automatisch repliziert wird (in prisavan.json).</summary>
public class AutoSyncPeer
{
    public string Name { get; set; } = string.Empty;

    public string Ip { get; set; } = string.Empty;

    /// <summary>Online-Name (Datenbankname) des Peers.</summary>
    public string OnlineName { get; set; } = string.Empty;
}
