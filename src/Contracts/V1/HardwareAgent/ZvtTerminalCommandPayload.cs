namespace Zenrono.Api.Contracts.V1.HardwareAgent;

/// <summary>Nutzdaten eines ZVT-Befehls: das angesprochene Terminal.</summary>
public sealed class ZvtTerminalCommandPayload
{
    public ZvtTerminalDetails? Terminal { get; set; }
}
