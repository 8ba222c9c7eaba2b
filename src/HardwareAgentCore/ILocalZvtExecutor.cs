using Zenrono.Api.Contracts.V1.HardwareAgent;

namespace Zenrono.HardwareAgent.Core;

/// <summary>Führt ZVT-Befehle am lokalen Zahlungsterminal aus.</summary>
public interface ILocalZvtExecutor
{
    /// <summary>
    /// Fuehrt einen <c>zvt.*</c>-Befehl aus; das Ergebnis traegt die Form seiner Befehlsart
    /// (<see cref="ZvtPaymentResult"/>, <see cref="ZvtStatusResult"/> oder <see cref="ZvtResult"/>).
    /// </summary>
    Task<HardwareCommandResult> ExecuteAsync(HardwareCommand befehl, CancellationToken ct);
}
