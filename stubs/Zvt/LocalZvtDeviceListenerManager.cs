// Platzhalter fuer das Horchen auf Ereignisse der Zahlungsterminals (Zenrono.HardwareAgent.Core): ohne
// ZVT-Protokoll (siehe LocalZvtExecutor.cs) wird auf nichts gehorcht. zvt.listen meldet das als
// Geraete-Ereignis des Terminals aus den Nutzdaten und als ZvtResult. Wird von src/PrisaVan.csproj
// mitkompiliert.
using System.Text.Json;
using Zenrono.Api.Contracts.V1.HardwareAgent;

namespace Zenrono.HardwareAgent.Core;

public sealed class LocalZvtDeviceListenerManager
{
    public const string HorchenNichtMoeglich = "listener.unavailable";

    /// <summary>Ereignisse der Terminals, die an die Cloud gehen.</summary>
    public event Func<ZvtDeviceEventDto, Task>? DeviceEvent;

    public async Task<HardwareCommandResult> ListenAsync(HardwareCommand befehl, CancellationToken ct)
    {
        var terminal = LocalZvtExecutor.Terminal(befehl);
        var meldung = $"{LocalZvtExecutor.Beschreibe(terminal)}: {LocalZvtExecutor.KeinProtokoll} — es wird nicht auf Ereignisse gehorcht.";
        var ereignis = new ZvtDeviceEventDto
        {
            TerminalId = terminal?.TerminalId ?? string.Empty,
            EventType = HorchenNichtMoeglich,
            Message = meldung,
        };
        foreach (var empfaenger in DeviceEvent?.GetInvocationList().Cast<Func<ZvtDeviceEventDto, Task>>() ?? [])
            await empfaenger(ereignis);
        return new HardwareCommandResult
        {
            CorrelationId = befehl.CorrelationId,
            Success = true,
            ResultJson = JsonSerializer.Serialize(new ZvtResult { Success = false, ErrorMessage = meldung }),
        };
    }
}
