namespace PrisaVan.Interfaces;

/// <summary>Steuert den Plymouth-Bootsplash beim Systemstart.</summary>
public interface IPlymouthService
{
    /// <summary>Die erste Systeminfo-Anfrage ist eingegangen.</summary>
    void NotifySysinfoRequest();

    /// <summary>Die Oberfläche meldet sich bereit.</summary>
    void NotifyUiReady();
}
