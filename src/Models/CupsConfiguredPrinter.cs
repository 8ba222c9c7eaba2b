namespace PrisaVan.Models;

/// <summary>Ein eingerichteter Drucker (CUPS-Warteschlange oder Windows-Drucker).</summary>
public class CupsConfiguredPrinter
{
    public string Name { get; set; } = string.Empty;

    public string Uri { get; set; } = string.Empty;

    /// <summary>Ob dies der Standarddrucker ist.</summary>
    public bool IsDefault { get; set; }

    /// <summary>Anzeigetext, z. B. "Bereit", "Druckt", "Deaktiviert".</summary>
    public string Status { get; set; } = string.Empty;

    public string MakeModel { get; set; } = string.Empty;
}
