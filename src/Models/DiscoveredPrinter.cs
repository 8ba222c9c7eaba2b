namespace PrisaVan.Models;

/// <summary>Ein bei der Suche gefundener Drucker (Avahi, USB oder per IP).</summary>
public class DiscoveredPrinter
{
    /// <summary>Vorgeschlagener CUPS-Name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Geräte-URI für CUPS, z. B. ipp://…, usb://…, socket://….</summary>
    public string Uri { get; set; } = string.Empty;

    /// <summary>Netzadresse; leer bei USB.</summary>
    public string Address { get; set; } = string.Empty;

    /// <summary>Herkunft: "avahi", "usb" oder "manual".</summary>
    public string Source { get; set; } = string.Empty;

    public string MakeModel { get; set; } = string.Empty;
}
