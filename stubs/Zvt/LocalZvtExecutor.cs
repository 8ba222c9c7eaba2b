// Platzhalter fuer die ZVT-Anbindung des Zahlungsterminals (Zenrono.HardwareAgent.Core): das
// ZVT-Protokoll bietet hier kein Paket, und es nachzubauen ginge weit ueber seine Aufrufer hinaus.
// Jeder zvt.*-Befehl bekommt die Ergebnisform seiner Art, aus seinen Nutzdaten berechnet, mit dem
// Vermerk, dass kein Terminalprotokoll verfuegbar ist. Wird von src/PrisaVan.csproj mitkompiliert.
using System.Text.Json;
using Zenrono.Api.Contracts.V1.HardwareAgent;

namespace Zenrono.HardwareAgent.Core;

public sealed class LocalZvtExecutor : ILocalZvtExecutor
{
    public const string KeinProtokoll = "kein ZVT-Terminalprotokoll verfuegbar";

    public Task<HardwareCommandResult> ExecuteAsync(HardwareCommand befehl, CancellationToken ct)
    {
        var terminal = Terminal(befehl);
        var meldung = $"{Beschreibe(terminal)}: {KeinProtokoll} — {befehl.Type} nicht ausgefuehrt"
            + (befehl.Type is "zvt.pay" or "zvt.reversal" or "zvt.refund" ? ", nichts gebucht." : ".");
        // Wie AgentBefehlsReihe: der Befehl selbst gelingt, das ZVT-Ergebnis meldet den Fehlschlag.
        object ergebnis = befehl.Type switch
        {
            "zvt.pay" or "zvt.reversal" or "zvt.refund" => new ZvtPaymentResult { Success = false, ErrorMessage = meldung },
            "zvt.status" => new ZvtStatusResult { Connected = false, TerminalId = terminal?.TerminalId ?? string.Empty, ErrorMessage = meldung },
            _ => new ZvtResult { Success = false, ErrorMessage = meldung },
        };
        return Task.FromResult(new HardwareCommandResult
        {
            CorrelationId = befehl.CorrelationId,
            Success = true,
            ResultJson = JsonSerializer.Serialize(ergebnis, ergebnis.GetType()),
        });
    }

    /// <summary>Das Terminal aus den Nutzdaten; unlesbare Nutzdaten werfen eine JsonException.</summary>
    internal static ZvtTerminalDetails? Terminal(HardwareCommand befehl) =>
        string.IsNullOrWhiteSpace(befehl.PayloadJson)
            ? null
            : JsonSerializer.Deserialize<ZvtTerminalCommandPayload>(befehl.PayloadJson)?.Terminal;

    internal static string Beschreibe(ZvtTerminalDetails? terminal) => terminal switch
    {
        null => "Kein Terminal angegeben",
        { Ip: { Length: > 0 } ip } => $"Terminal {terminal.TerminalId} ({ip}:{terminal.Port})",
        _ => $"Terminal {terminal.TerminalId}",
    };
}
