namespace Zenrono.Api.Contracts.V1.HardwareAgent;

/// <summary>Ein Ereignis eines Zahlungsterminals, das an die Cloud gemeldet wird.</summary>
public sealed class ZvtDeviceEventDto
{
    public string TerminalId { get; set; } = string.Empty;
}
