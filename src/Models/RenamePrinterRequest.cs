namespace PrisaVan.Models;

/// <summary>Anfrage zum Umbenennen eines CUPS-Druckers.</summary>
public class RenamePrinterRequest
{
    public string OldName { get; set; } = string.Empty;

    public string NewName { get; set; } = string.Empty;
}
