namespace PrisaVan.Models;

/// <summary>Ein beim WLAN-Scan gefundenes Netz.</summary>
public class WiFiNetwork
{
    /// <summary>Der Netzname.</summary>
    public string Ssid { get; set; } = string.Empty;
}
