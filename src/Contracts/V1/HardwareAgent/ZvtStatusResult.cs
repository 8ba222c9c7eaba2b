/*
 * Reports whether the terminal is connected, its identifier, and any error text.
 */
namespace Zenrono.Api.Contracts.V1.HardwareAgent;

/// <summary>Ergebnis einer Statusabfrage am Terminal.</summary>
public sealed class ZvtStatusResult
{
    public bool Connected { get; set; }

    public string TerminalId { get; set; } = string.Empty;

    public string? ErrorMessage { get; set; }
}
