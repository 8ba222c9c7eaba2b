namespace PrisaVan.Interfaces;

/// <summary>Prüft, ob das Web-Terminal ttyd läuft.</summary>
public interface ITtydProbe
{
    /// <summary>true, wenn ttyd erreichbar ist.</summary>
    Task<bool> IsRunningAsync(CancellationToken ct = default);
}
