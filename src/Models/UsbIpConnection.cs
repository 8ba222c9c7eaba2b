namespace PrisaVan.Models;

/// <summary>Eine gespeicherte USB/IP-Verbindung: ein Gerät (Bus-ID) an einem entfernten Server.</summary>
public class UsbIpConnection
{
    /// <summary>Adresse des USB/IP-Servers.</summary>
    public string Server { get; set; } = string.Empty;

    /// <summary>Bus-ID des Geräts am Server, z. B. 1-1.2.</summary>
    public string BusId { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;
}
