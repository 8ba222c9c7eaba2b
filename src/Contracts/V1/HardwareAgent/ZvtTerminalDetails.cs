namespace Zenrono.Api.Contracts.V1.HardwareAgent;

/// <summary>Adresse und Kennung eines Zahlungsterminals.</summary>
public sealed class ZvtTerminalDetails
{
    public string TerminalId { get; set; } = string.Empty;

    /// <summary>Netzwerkadresse des Terminals; fehlt sie, zählt nur die TerminalId.</summary>
    public string? Ip { get; set; }

    public int Port { get; set; }
}
