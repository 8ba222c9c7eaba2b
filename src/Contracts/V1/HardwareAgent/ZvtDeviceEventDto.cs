namespace Zenrono.Api.Contracts.V1.HardwareAgent;

/// <summary>Ein Ereignis eines Zahlungsterminals, das an die Cloud gemeldet wird.</summary>
public sealed class ZvtDeviceEventDto
{
    public string TerminalId { get; set; } = string.Empty;

    /// <summary>Art des Ereignisses, z. B. <c>listener.unavailable</c>.</summary>
    public string EventType { get; set; } = string.Empty;

    public string? Message { get; set; }
}
