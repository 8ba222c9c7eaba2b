namespace PrisaVan.Models;

/// <summary>Eine andere Box im Kunden-VPN.</summary>
public class VpnPeer
{
    public string Name { get; set; } = string.Empty;

    public string Ip { get; set; } = string.Empty;

    /// <summary>Online-Name (Datenbankname) der Box.</summary>
    public string OnlineName { get; set; } = string.Empty;
}
