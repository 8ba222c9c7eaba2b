namespace PrisaVan.Services.Netzwerk;

/// <summary>Adressvergabe einer Netzwerkkarte: DHCP oder feste Adresse.</summary>
public enum LanModus
{
    Dhcp,
    Fest,
}
