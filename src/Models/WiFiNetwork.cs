namespace PrisaVan.Models;

/// <summary>Ein beim WLAN-Scan gefundenes Netz.</summary>
public class WiFiNetwork
{
    /// <summary>Der Netzname.</summary>
    public string Ssid { get; set; } = string.Empty;

    /// <summary>Absicherung laut iwd: open, psk, 8021x oder "wep (unsupported)".</summary>
    public string Security { get; set; } = string.Empty;

    /// <summary>Empfangsstärke in dBm (z. B. -54).</summary>
    public int Signal { get; set; }

    /// <summary>Das Gerät ist gerade mit diesem Netz verbunden.</summary>
    public bool Connected { get; set; }
}
