namespace PrisaVan.Models;

/// <summary>Anfrage zum Verbinden eines WLAN-Geräts mit einem Netz.</summary>
public class WifiSaveRequest
{
    public string Device { get; set; } = string.Empty;

    public string Ssid { get; set; } = string.Empty;

    /// <summary>Das WLAN-Passwort; leer oder fehlend bei offenem Netz.</summary>
    public string? Psk { get; set; }
}
