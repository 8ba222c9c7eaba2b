using PrisaVan.Models;

namespace PrisaVan.Interfaces;

/// <summary>WLAN: Geräte auflisten, Netze suchen und verbinden.</summary>
public interface IWifiService
{
    /// <summary>Die WLAN-Geräte des Systems.</summary>
    Task<List<WiFiDevice>> GetDevicesAsync();

    /// <summary>Sucht die Netze, die das Gerät sieht.</summary>
    Task<List<WiFiNetwork>> ScanWiFiAsync(string device);

    /// <summary>Verbindet das Gerät mit dem Netz; wirft bei Fehler.</summary>
    Task ConnectWiFiAsync(string device, string ssid, string psk);
}
