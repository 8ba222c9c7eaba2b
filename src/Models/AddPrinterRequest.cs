namespace PrisaVan.Models;

/// <summary>Anfrage zum Einrichten eines Druckers in CUPS.</summary>
public class AddPrinterRequest
{
    public string Name { get; set; } = string.Empty;

    /// <summary>Geräte-URI des Druckers.</summary>
    public string Uri { get; set; } = string.Empty;
}
