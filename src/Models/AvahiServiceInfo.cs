/*
 * Holds one discovered mDNS service entry as plain settable properties; an entry created without
 * values has empty strings, an empty list and port zero rather than nulls.
 */
namespace PrisaVan.Models;

/// <summary>
/// Avahi/mDNS service information for the "Suchverbund einrichten" dropdown.
/// </summary>
public class AvahiServiceInfo
{
    public string Status { get; set; } = string.Empty;
    public string Interface { get; set; } = string.Empty;
    public string Protocol { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public int Port { get; set; }
    public List<string> Txt { get; set; } = new();
    /// <summary>
    /// Unlike the other text fields, this one starts as "none" rather than empty.
    /// </summary>
    public string TseLevel { get; set; } = "none";
}
