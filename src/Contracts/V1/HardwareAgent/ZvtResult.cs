/*
 * Carries whether a zvt command succeeded and, if not, the reason.
 */
namespace Zenrono.Api.Contracts.V1.HardwareAgent;

/// <summary>Allgemeines Ergebnis eines ZVT-Befehls.</summary>
public sealed class ZvtResult
{
    public bool Success { get; set; }

    public string? ErrorMessage { get; set; }
}
