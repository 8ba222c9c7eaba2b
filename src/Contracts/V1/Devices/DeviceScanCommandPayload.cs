namespace Zenrono.Api.Contracts.V1.Devices;

/// <summary>Nutzdaten einer Geraetesuche (<c>device.scan</c>).</summary>
public sealed class DeviceScanCommandPayload
{
    /// <summary>
    /// Das zu durchsuchende Netz in CIDR-Form (z. B. <c>192.168.1.0/24</c>); ohne Angabe die Netze der
    /// eigenen Schnittstellen.
    /// </summary>
    public string? Subnet { get; set; }

    /// <summary>Die gefragten Ports; ohne Angabe 9100 (Rohdruck) und 20007 (ZVT).</summary>
    public List<int>? Ports { get; set; }

    /// <summary>Wartezeit je Verbindungsversuch in Millisekunden; ohne Angabe 300.</summary>
    public int? TimeoutMs { get; set; }
}
