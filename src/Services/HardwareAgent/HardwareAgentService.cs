/*
 * Assigns each hardware agent command a start deadline and a time limit from its type string. It
 * also names the WhatsApp commands and hub events this agent handles, and derives a device key
 * string per command. Print and ZVT terminal keys come from their JSON payloads. The other known
 * types get fixed keys. Unknown types are grouped by their prefix before the first dot.
 */
using System.Text.Json;
using Zenrono.Api.Contracts.V1.HardwareAgent;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services.HardwareAgent;

/// <summary>
/// Frist je v1-Befehlsart: Startfrist und Zeitlimit.
/// </summary>
public sealed record AgentBefehlsFrist(TimeSpan Startfrist, TimeSpan Zeitlimit)
{
    /// <summary>
    /// Startfrist der Befehlsarten ohne eigene.
    /// </summary>
    public static readonly TimeSpan StandardStartfrist = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Arms are tried in order, so "zvt.listen" gets 30 seconds before the ZVT guard is reached.
    /// Other types that IstZvtVorgang accepts get ZvtBelegtWartezeit as start deadline and 10
    /// minutes as limit. For example, "whatsapp.poll" yields 5 s to start and 10 s to run. Any
    /// unlisted type gets 60 s and 10 minutes.
    /// </summary>
    public static AgentBefehlsFrist Standard(HardwareCommand befehl) => befehl.Type switch
    {
        "print.job" or "print.job.raw" => new AgentBefehlsFrist(StandardStartfrist, TimeSpan.FromMinutes(2)),
        "device.scan" => new AgentBefehlsFrist(StandardStartfrist, TimeSpan.FromMinutes(3)),
        "whatsapp.send" => new AgentBefehlsFrist(StandardStartfrist, TimeSpan.FromSeconds(90)),
        "whatsapp.link.start" or "whatsapp.link.status" or "whatsapp.link.logout" =>
            new AgentBefehlsFrist(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(45)),
        "whatsapp.poll" => new AgentBefehlsFrist(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10)),
        "zvt.listen" => new AgentBefehlsFrist(StandardStartfrist, TimeSpan.FromSeconds(30)),
        _ when AgentBefehlsReihe.IstZvtVorgang(befehl.Type) => new AgentBefehlsFrist(
            AgentBefehlsReihe.ZvtBelegtWartezeit, TimeSpan.FromMinutes(10)),
        _ => new AgentBefehlsFrist(StandardStartfrist, TimeSpan.FromMinutes(10)),
    };
}

/// <summary>
/// Die WhatsApp-Befehlsnamen des Agenten und die Hub-Ereignisse dazu.
/// </summary>
public static class AgentWhatsAppNamen
{
    /// <summary>
    /// These values are repeated as literals in the switch arms of Standard and Fuer, so a changed
    /// name must be changed there as well.
    /// </summary>
    public const string Send = "whatsapp.send";
    public const string LinkStart = "whatsapp.link.start";
    public const string LinkStatus = "whatsapp.link.status";
    public const string LinkLogout = "whatsapp.link.logout";
    public const string Poll = "whatsapp.poll";

    /// <summary>Hub-Ereignisse, die dieser Agent abholt/antwortet.</summary>
    public const string HubAbholen = "WhatsAppAbholen";
    public const string HubErgebnis = "WhatsAppErgebnis";
    public const string HubEingang = "WhatsAppEingang";

    /// <summary>
    /// Die WhatsApp-Befehlsarten, die dieser Agent ausführt.
    /// </summary>
    public static readonly IReadOnlyList<string> Faehigkeiten =
    [
        Send, LinkStart, LinkStatus, LinkLogout, Poll,
    ];
}

/// <summary>
/// Der Geräteschlüssel eines Befehls. Ein Befehl, dessen Nutzdaten sich nicht lesen lassen,
/// bekommt einen eigenen Schlüssel.
/// </summary>
public static class AgentGeraeteSchluessel
{
    public static string Fuer(HardwareCommand befehl, Microsoft.Extensions.Logging.ILogger logger)
    {
        // A null type becomes empty, matches no case, and ends as the key "typ|".
        var typ = befehl.Type ?? string.Empty;
        try
        {
            switch (typ)
            {
                case "print.job" or "print.job.raw":
                {
                    var payload = JsonSerializer.Deserialize<PrintJobRawCommandPayload>(
                        befehl.PayloadJson) ?? new PrintJobRawCommandPayload();
                    return $"druck|{Norm(payload.Ip)}:{payload.Port}";
                }
                case "zvt.listen":
                    return "zvt.listen";
                case "device.scan":
                    return "geraete-suche";
                case "whatsapp.send":
                    return "whatsapp|senden";
                case "whatsapp.link.start" or "whatsapp.link.status" or "whatsapp.link.logout":
                    return "whatsapp|kopplung";
                case "whatsapp.poll":
                    return "whatsapp|anstoss";
                default:
                    // Other "zvt." types are keyed by terminal IP and port, or by "zvt|id:" plus
                    // the terminal id when the IP is blank.
                    if (typ.StartsWith("zvt.", StringComparison.Ordinal))
                    {
                        var payload = JsonSerializer.Deserialize<ZvtTerminalCommandPayload>(
                            befehl.PayloadJson) ?? new ZvtTerminalCommandPayload();
                        var terminal = payload.Terminal ?? new ZvtTerminalDetails();
                        return string.IsNullOrWhiteSpace(terminal.Ip)
                            ? $"zvt|id:{terminal.TerminalId}"
                            : $"zvt|{Norm(terminal.Ip)}:{terminal.Port}";
                    }
                    break;
            }
        }
        catch (JsonException json)
        {
            logger.LogWarning(json,
                "Hardware-Agent: Nutzdaten von Kommando {CorrelationId} ({Typ}) nicht lesbar — eigene Reihe.",
                befehl.CorrelationId, typ);
            // Only a JsonException leads here. The command gets a key of its own type with the
            // "unlesbar|" prefix, so it never shares a key with readable payloads.
            return "unlesbar|" + typ;
        }

        // Uses the prefix before the first dot, so "cash.open" gives "typ|cash". With no dot, or a
        // dot at position 0, the whole type is kept.
        var dot = typ.IndexOf('.', StringComparison.Ordinal);
        return "typ|" + (dot > 0 ? typ[..dot] : typ);
    }

    private static string Norm(string? adresse) => (adresse ?? string.Empty).Trim().ToLowerInvariant();
}
