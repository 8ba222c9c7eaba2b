namespace PrisaVan.Models;

/// <summary>Ein WLAN-Gerät des Systems.</summary>
public class WiFiDevice
{
    /// <summary>Schnittstellenname, z. B. wlan0.</summary>
    public string Name { get; set; } = string.Empty;
}
