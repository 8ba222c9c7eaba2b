namespace PrisaVan.Models;

/// <summary>Ein Windows-Drucker der gespeicherten Liste: Kennung und Druckername.</summary>
public class WindowsPrinterEintrag
{
    /// <summary>Kennung "win-" gefolgt von 1 bis 36 Zeichen a-z, 0-9, Bindestrich.</summary>
    public string Kennung { get; set; } = string.Empty;

    /// <summary>Name des Druckers unter Windows.</summary>
    public string Name { get; set; } = string.Empty;
}
