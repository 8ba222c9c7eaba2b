namespace Zenrono.Api.Contracts.V1.HardwareAgent;

/// <summary>Ergebnis eines Zahlungsvorgangs am Terminal (Zahlung, Storno, Gutschrift).</summary>
public sealed class ZvtPaymentResult
{
    public bool Success { get; set; }

    public string? ErrorMessage { get; set; }
}
