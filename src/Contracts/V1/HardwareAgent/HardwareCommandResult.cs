namespace Zenrono.Api.Contracts.V1.HardwareAgent;

/// <summary>Das Ergebnis eines Hardware-Befehls, wie es an die Cloud zurückgeht.</summary>
public sealed record HardwareCommandResult
{
    /// <summary>Kennung des Befehls, zu dem das Ergebnis gehört.</summary>
    public string CorrelationId { get; init; } = string.Empty;

    public bool Success { get; init; }

    public string? ErrorMessage { get; init; }

    /// <summary>Das Ergebnis der Befehlsart als JSON.</summary>
    public string? ResultJson { get; init; }
}
