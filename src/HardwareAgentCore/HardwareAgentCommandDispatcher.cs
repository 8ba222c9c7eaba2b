/*
 * Turns each cloud command into a HardwareCommandResult. The command's payload is deserialized
 * from PayloadJson and handed to the matching device service. Results built here carry the
 * command's CorrelationId, plus result JSON on success or a reason on failure. Unreadable payloads
 * and argument errors from handlers become failure results rather than exceptions, while
 * cancellation by the caller is rethrown. Print commands are validated before any connection is
 * made, and only a failed connection is reported as a print failure.
 */
using System.Net.Sockets;
using System.Text.Json;
using Zenrono.Api.Contracts.V1.Devices;
using Zenrono.Api.Contracts.V1.HardwareAgent;
using Microsoft.Extensions.Logging;

namespace Zenrono.HardwareAgent.Core;

/// <summary>
/// Gibt jeden Befehl der Cloud nach seiner Art an den zustaendigen Ausfuehrer: Druck an den
/// Rohdruck-Client, <c>device.scan</c> an die Geraetesuche, <c>zvt.listen</c> an den
/// Terminal-Horcher, jeden anderen <c>zvt.*</c>-Befehl an den ZVT-Ausfuehrer. Eine unbekannte Art
/// bekommt ein Fehlergebnis.
/// </summary>
public sealed class HardwareAgentCommandDispatcher
{
    private readonly IRawPrinterClient _drucker;
    private readonly ILocalDeviceScanner _suche;
    private readonly ILocalZvtExecutor _zvt;
    private readonly LocalZvtDeviceListenerManager _horcher;
    private readonly ILogger<HardwareAgentCommandDispatcher> _logger;

    public HardwareAgentCommandDispatcher(
        IRawPrinterClient drucker,
        ILocalDeviceScanner suche,
        ILocalZvtExecutor zvt,
        LocalZvtDeviceListenerManager horcher,
        ILogger<HardwareAgentCommandDispatcher> logger)
    {
        _drucker = drucker;
        _suche = suche;
        _zvt = zvt;
        _horcher = horcher;
        _logger = logger;
    }

    public async Task<HardwareCommandResult> DispatchAsync(HardwareCommand befehl, CancellationToken ct)
    {
        // A null Type falls through to default as an empty string and ends as an unknown-type
        // failure.
        var typ = befehl.Type ?? string.Empty;
        try
        {
            switch (typ)
            {
                // Both type names take the same raw-print path.
                case "print.job" or "print.job.raw":
                    return await DruckeAsync(befehl, ct);
                case "device.scan":
                {
                    // A missing payload yields a default request, so the scanner searches the
                    // agent's own networks on the default ports.
                    var auftrag = Lies<DeviceScanCommandPayload>(befehl) ?? new DeviceScanCommandPayload();
                    var geraete = await _suche.ScanAsync(auftrag, ct);
                    return Erfolg(befehl, JsonSerializer.Serialize(geraete));
                }
                case "zvt.listen":
                    // zvt.listen is matched before the zvt. prefix check, so it never reaches the
                    // ZVT executor.
                    return await _horcher.ListenAsync(befehl, ct);
                default:
                    if (typ.StartsWith("zvt.", StringComparison.Ordinal))
                        return await _zvt.ExecuteAsync(befehl, ct);
                    _logger.LogWarning("Hardware-Agent: unbekannte Befehlsart {Typ} (Kommando {CorrelationId}).", typ, befehl.CorrelationId);
                    return Fehlschlag(befehl, $"Unbekannte Befehlsart \"{typ}\".");
            }
        }
        catch (JsonException ex)
        {
            // JsonException here comes from payload deserialization in Lies.
            _logger.LogWarning(ex, "Hardware-Agent: Nutzdaten von Kommando {CorrelationId} ({Typ}) nicht lesbar.", befehl.CorrelationId, typ);
            return Fehlschlag(befehl, $"Nutzdaten von {typ} nicht lesbar.");
        }
        catch (ArgumentException ex)
        {
            // Scanner input errors, such as an oversized network, an invalid CIDR or an
            // out-of-range port, are passed to the cloud with their message as the failure reason.
            return Fehlschlag(befehl, ex.Message);
        }
        catch (OperationCanceledException ex) when (ct.IsCancellationRequested)
        {
            // Weitergeworfen, damit ein begonnener Druck nicht als sicher gescheitert gilt.
            throw new OperationCanceledException($"Kommando {typ} abgebrochen.", ex, ct);
        }
    }

    /// <summary>
    /// Checks the address and data before sending. Only a SocketException, meaning no connection
    /// was made, becomes a failure result. Any later exception propagates, because the printer may
    /// already have received part of the job.
    /// </summary>
    private async Task<HardwareCommandResult> DruckeAsync(HardwareCommand befehl, CancellationToken ct)
    {
        var auftrag = Lies<PrintJobRawCommandPayload>(befehl) ?? new PrintJobRawCommandPayload();
        if (string.IsNullOrWhiteSpace(auftrag.Ip))
            return Fehlschlag(befehl, "Druckauftrag ohne Druckeradresse.");
        if (auftrag.Data is not { Length: > 0 } daten)
            return Fehlschlag(befehl, "Druckauftrag ohne Druckdaten.");
        try
        {
            // The address is trimmed here, but the log and failure text use it untrimmed.
            await _drucker.SendAsync(auftrag.Ip.Trim(), auftrag.Port, daten, ct);
        }
        catch (SocketException ex)
        {
            // Keine Verbindung: nachweislich nichts gedruckt.
            _logger.LogWarning("Hardware-Agent: Drucker {Ip}:{Port} nicht erreichbar ({Fehler}).", auftrag.Ip, auftrag.Port, ex.SocketErrorCode);
            return Fehlschlag(befehl, $"Drucker {auftrag.Ip}:{auftrag.Port} nicht erreichbar ({ex.SocketErrorCode}).");
        }
        // The result reports the byte count, e.g. {"Bytes":2048} for a 2 KiB job.
        return Erfolg(befehl, JsonSerializer.Serialize(new { Bytes = daten.Length }));
    }

    /// <summary>
    /// Returns null for blank payloads so callers can substitute defaults. It uses default
    /// serializer options, so property names must match in case: "Subnet", not "subnet".
    /// </summary>
    private static T? Lies<T>(HardwareCommand befehl) where T : class =>
        string.IsNullOrWhiteSpace(befehl.PayloadJson) ? null : JsonSerializer.Deserialize<T>(befehl.PayloadJson);

    private static HardwareCommandResult Erfolg(HardwareCommand befehl, string? ergebnisJson) =>
        new() { CorrelationId = befehl.CorrelationId, Success = true, ResultJson = ergebnisJson };

    private static HardwareCommandResult Fehlschlag(HardwareCommand befehl, string grund) =>
        new() { CorrelationId = befehl.CorrelationId, Success = false, ErrorMessage = grund };
}
