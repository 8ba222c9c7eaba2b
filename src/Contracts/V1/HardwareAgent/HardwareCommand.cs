namespace Zenrono.Api.Contracts.V1.HardwareAgent;

/// <summary>Ein Befehl der Cloud an den Hardware-Agenten.</summary>
public sealed record HardwareCommand
{
    /// <summary>Kennung, unter der das Ergebnis zurückgemeldet wird.</summary>
    public string CorrelationId { get; init; } = string.Empty;

    /// <summary>Befehlsart, z. B. <c>print.job.raw</c>, <c>device.scan</c> oder <c>zvt.pay</c>.</summary>
    public string Type { get; init; } = string.Empty;

    /// <summary>Die Nutzdaten des Befehls als JSON.</summary>
    public string PayloadJson { get; init; } = string.Empty;
}
