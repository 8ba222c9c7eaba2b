namespace PrisaVan.Interfaces;

/// <summary>Verwaltet die UFW-Firewall der Box.</summary>
public interface IUfwService
{
    /// <summary>Baut die Firewall-Regeln nach der aktuellen Konfiguration neu auf.</summary>
    Task UpdateUfwAsync();
}
