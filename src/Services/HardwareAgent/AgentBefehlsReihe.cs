/*
 * Runs hardware commands so that commands sharing a device key from AgentGeraeteSchluessel run one
 * after another, while commands for different keys run concurrently. Each call puts its own
 * completion source at the end of that key's chain in _schwanz and waits, within a start deadline,
 * for the previous entry. It then runs the injected executor under a per-command time limit. The
 * slot is released when the command ends, when its limit expires, or, after a cloud cancel, once
 * AbbruchAuslauf has passed. Abbrechen cancels a command by correlation id, and DisposeAsync stops
 * new work and waits a bounded time for running commands.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using Zenrono.Api.Contracts.V1.HardwareAgent;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services.HardwareAgent;

/// <summary>
/// Reihenfolge der Hardware-Befehle pro Geraet — von der Cloud wie vom lokalen Dashboard
/// gleichermassen. An einem einzelnen physischen Geraet (COM-Kabel) darf ein Befehl nicht
/// mitten durch den vorigen laufen — das Geraet antwortete sonst auf die falsche Frage.
///
/// Welche Befehle sich ein Geraet teilen, legt <see cref="AgentGeraeteSchluessel"/> fest;
/// Befehle an verschiedenen Geraeten laufen gleichzeitig.
/// </summary>
public sealed class AgentBefehlsReihe : IAsyncDisposable
{
    public const string ZvtBelegtMeldung = "Terminal belegt, bitte warten.";

    public const string VorDemStartAbgebrochenMeldung = "An der Kasse abgebrochen, bevor das Gerät den Vorgang erhielt — nicht ausgeführt, nichts abgebucht.";

    /// <summary>
    /// DisposeAsync waits at most this long for running executions after it cancels them, then logs
    /// how many are still open and returns anyway.
    /// </summary>
    public static readonly TimeSpan AuslaufFrist = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Wartezeit nach einem Abbruch durch die Cloud, bevor das Geraet fuer den naechsten
    /// Befehl freigegeben wird.
    /// </summary>
    public static readonly TimeSpan AbbruchAuslauf = TimeSpan.FromSeconds(15);

    /// <summary>Hoechstens so lange wartet ein Terminal-Vorgang auf ein belegtes Terminal.</summary>
    public static readonly TimeSpan ZvtBelegtWartezeit = TimeSpan.FromSeconds(5);

    private readonly Func<HardwareCommand, CancellationToken, Task<HardwareCommandResult>> _ausfuehren;
    private readonly ILogger _logger;
    private readonly Func<HardwareCommand, AgentBefehlsFrist> _fristen;
    private readonly object _sperre = new();
    /// <summary>
    /// For each device key, this holds the slot task of the most recently queued command, and the
    /// next command for that key waits on it.
    /// </summary>
    private readonly Dictionary<string, Task> _schwanz = new(StringComparer.Ordinal);
    /// <summary>
    /// Executions currently in progress; DisposeAsync takes a snapshot of this set to wait on.
    /// </summary>
    private readonly HashSet<Task> _laufend = new();
    private readonly CancellationTokenSource _ende = new();
    /// <summary>
    /// Uses TryAdd, so a second call with a correlation id that is already registered is not
    /// reachable through Abbrechen.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _abbrechbar = new(StringComparer.Ordinal);
    /// <summary>
    /// Lets the wait and time-limit paths tell a cloud cancel apart from shutdown or the caller's
    /// own cancellation.
    /// </summary>
    private readonly HashSet<string> _vonDerCloudAbgebrochen = new(StringComparer.Ordinal);
    private bool _beendet;

    public AgentBefehlsReihe(
        Func<HardwareCommand, CancellationToken, Task<HardwareCommandResult>> ausfuehren,
        ILogger logger,
        Func<HardwareCommand, AgentBefehlsFrist>? fristen = null)
    {
        _ausfuehren = ausfuehren;
        _logger = logger;
        _fristen = fristen ?? AgentBefehlsFrist.Standard;
    }

    /// <summary>
    /// Example: "zvt.pay" gives true; "zvt.listen" and "print.x" give false; null gives false.
    /// </summary>
    public static bool IstZvtVorgang(string typ) =>
        typ != null && typ.StartsWith("zvt.", StringComparison.Ordinal) && typ != "zvt.listen";

    private static HardwareCommandResult ZvtBelegt(HardwareCommand befehl) =>
        ZvtNichtAusgefuehrt(befehl, ZvtBelegtMeldung);

    private static HardwareCommandResult ZvtNichtAusgefuehrt(HardwareCommand befehl, string meldung)
    {
        // The shape of the failure payload follows the command type, so the caller can read the
        // same result type it would get from a real run.
        object ergebnis = befehl.Type switch
        {
            "zvt.pay" or "zvt.reversal" or "zvt.refund" => new ZvtPaymentResult { Success = false, ErrorMessage = meldung },
            "zvt.status" => new ZvtStatusResult { Connected = false, TerminalId = TerminalId(befehl), ErrorMessage = meldung },
            _ => new ZvtResult { Success = false, ErrorMessage = meldung },
        };
        // The outer result reports Success = true, and the "not executed" outcome is carried only
        // inside the serialized ZVT payload.
        return new HardwareCommandResult
        {
            CorrelationId = befehl.CorrelationId,
            Success = true,
            ResultJson = JsonSerializer.Serialize(ergebnis, ergebnis.GetType()),
        };
    }

    private static string TerminalId(HardwareCommand befehl)
    {
        var nutzlast = JsonSerializer.Deserialize<ZvtTerminalCommandPayload>(befehl.PayloadJson);
        return nutzlast?.Terminal?.TerminalId ?? string.Empty;
    }

    /// <summary>
    /// Fuehrt den Befehl aus, sobald keiner mehr an demselben Geraet laeuft — gleichzeitig
    /// mit jedem an einem anderen Geraet.
    /// </summary>
    public async Task<HardwareCommandResult> AusfuehrenAsync(
        HardwareCommand befehl, CancellationToken lebensdauer)
    {
        CancellationTokenSource abbruch;
        var schluessel = AgentGeraeteSchluessel.Fuer(befehl, _logger);
        var frist = _fristen(befehl);
        // RunContinuationsAsynchronously keeps the next command's continuation from running inline
        // inside the TrySetResult call that releases this slot.
        var platz = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Task vorgaenger;
        var auslaufGeplant = false;
        lock (_sperre)
        {
            if (_beendet)
            {
                return Fehlschlag(befehl, "Hardware-Agent wird beendet — Kommando nicht ausgefuehrt.");
            }

            // Swapping the tail under the lock chains the commands: with A, B, C on one key, B
            // waits for A's slot and C waits for B's.
            vorgaenger = _schwanz.GetValueOrDefault(schluessel) ?? Task.CompletedTask;
            _schwanz[schluessel] = platz.Task;
            // Shutdown through _ende or the caller's lifetime token ends both the wait and the
            // execution.
            abbruch = CancellationTokenSource.CreateLinkedTokenSource(lebensdauer, _ende.Token);
            if (!string.IsNullOrEmpty(befehl.CorrelationId))
            {
                _abbrechbar.TryAdd(befehl.CorrelationId, abbruch);
            }
        }

        try
        {
            var zvt = IstZvtVorgang(befehl.Type);
            // ZVT commands wait at most ZvtBelegtWartezeit. Example: a start deadline of 30 s
            // becomes 5 s, and one of 3 s stays 3 s.
            var startfrist = zvt && frist.Startfrist > ZvtBelegtWartezeit
                ? ZvtBelegtWartezeit
                : frist.Startfrist;
            try
            {
                // WaitAsync only stops this call from waiting. The predecessor keeps running,
                // which is why the slot is chained to it below.
                await vorgaenger.WaitAsync(startfrist, abbruch.Token);
            }
            catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
            {
                // Der Platz wird erst frei, wenn der Vorgaenger tatsaechlich fertig ist.
                _ = vorgaenger.ContinueWith(
                    _ => platz.TrySetResult(),
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                bool vonCloudAbgebrochen;
                lock (_sperre)
                {
                    vonCloudAbgebrochen = _vonDerCloudAbgebrochen.Contains(befehl.CorrelationId ?? string.Empty);
                }
                // The "aborted before start" answer is given only for a cloud cancel when neither
                // shutdown nor the caller's lifetime caused the cancellation.
                if (ex is OperationCanceledException
                    && vonCloudAbgebrochen
                    && !_ende.IsCancellationRequested
                    && !lebensdauer.IsCancellationRequested)
                {
                    _logger.LogInformation(
                        "Hardware-Agent: Kommando {CorrelationId} ({Typ}) an {Geraet} vor dem Start von der Cloud abgebrochen.",
                        befehl.CorrelationId, befehl.Type, schluessel);
                    return zvt
                        ? ZvtNichtAusgefuehrt(befehl, VorDemStartAbgebrochenMeldung)
                        : Fehlschlag(befehl, VorDemStartAbgebrochenMeldung);
                }

                var grund = ex is TimeoutException
                    ? $"Geraet belegt — Kommando konnte nicht innerhalb von {startfrist.TotalSeconds:0.#} s starten und wird nicht ausgefuehrt."
                    : "Hardware-Agent wird beendet — Kommando nicht ausgefuehrt.";
                _logger.LogWarning(
                    "Hardware-Agent: Kommando {CorrelationId} ({Typ}) an {Geraet}: {Grund}",
                    befehl.CorrelationId, befehl.Type, schluessel, grund);
                // When a print or whatsapp.send times out while waiting, it is answered through
                // AgentDruckDubletten.Unbestaetigt rather than as a plain failure.
                if (ex is TimeoutException
                    && (AgentDruckDubletten.IstDruck(befehl) || befehl.Type == "whatsapp.send"))
                {
                    return AgentDruckDubletten.Unbestaetigt(befehl, grund);
                }

                return ex is TimeoutException && zvt
                    ? ZvtBelegt(befehl)
                    : Fehlschlag(befehl, grund);
            }

            // Pro Kommando ein eigenes Zeitlimit — laeuft es ab, wird das Geraet fuer den
            // naechsten Befehl freigegeben.
            using var lauf = CancellationTokenSource.CreateLinkedTokenSource(abbruch.Token);
            lauf.CancelAfter(frist.Zeitlimit);
            // This runs on the time limit, on a cloud cancel or on shutdown. It frees the slot
            // before the executor returns, so the queue moves on even if the executor ignores the
            // token. After a cloud cancel, the release is pushed back by AbbruchAuslauf, and
            // auslaufGeplant keeps the finally block from releasing earlier.
            await using var freigabe = lauf.Token.Register(() =>
            {
                // Gemeldet wird nur das eigene Zeitlimit, nicht ein Abbruch von aussen.
                if (!abbruch.IsCancellationRequested)
                {
                    _logger.LogError(
                        "Hardware-Agent: Kommando {CorrelationId} ({Typ}) an {Geraet} hat sein Zeitlimit von {Zeitlimit} ueberschritten — abgebrochen, die Reihe dieses Geraets laeuft weiter.",
                        befehl.CorrelationId, befehl.Type, schluessel, frist.Zeitlimit);
                }

                bool vonCloudAbgebrochen;
                lock (_sperre)
                {
                    vonCloudAbgebrochen = _vonDerCloudAbgebrochen.Contains(befehl.CorrelationId ?? string.Empty);
                }
                if (vonCloudAbgebrochen && !_ende.IsCancellationRequested)
                {
                    auslaufGeplant = true;
                    _ = Task.Delay(AbbruchAuslauf).ContinueWith(
                        _ => platz.TrySetResult(),
                        CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
                    return;
                }

                platz.TrySetResult();
            });
            // The executor only sees lauf.Token, which covers its own time limit as well as every
            // outer cancellation.
            var ausfuehrung = _ausfuehren(befehl, lauf.Token);
            lock (_sperre)
            {
                _laufend.Add(ausfuehrung);
            }

            try
            {
                return await ausfuehrung;
            }
            finally
            {
                lock (_sperre)
                {
                    _laufend.Remove(ausfuehrung);
                }
            }
        }
        finally
        {
            lock (_sperre)
            {
                // The entry is removed only if it still belongs to this call's source, so a
                // registration made under the same id by another call stays in place.
                if (!string.IsNullOrEmpty(befehl.CorrelationId)
                    && _abbrechbar.TryGetValue(befehl.CorrelationId, out var eigene)
                    && ReferenceEquals(eigene, abbruch))
                {
                    _abbrechbar.Remove(befehl.CorrelationId);
                    _vonDerCloudAbgebrochen.Remove(befehl.CorrelationId);
                }
            }
            abbruch.Dispose();
            // If the start wait timed out, the ContinueWith on the predecessor releases the slot
            // later. Releasing it here as well would let the next command run alongside the
            // unfinished predecessor.
            if (vorgaenger.IsCompleted && !auslaufGeplant)
            {
                platz.TrySetResult();
            }

            lock (_sperre)
            {
                // The tail entry is dropped only while it is still this command's own, already
                // released slot. If a later command has queued behind it, or the release is still
                // pending, the entry stays.
                if (_schwanz.TryGetValue(schluessel, out var letzter)
                    && ReferenceEquals(letzter, platz.Task)
                    && platz.Task.IsCompleted)
                {
                    _schwanz.Remove(schluessel);
                }
            }
        }
    }

    /// <summary>
    /// Returns false for an empty or unknown id. The id is marked before cancelling so that the
    /// callbacks triggered by the cancel already see the mark.
    /// </summary>
    public bool Abbrechen(string correlationId)
    {
        CancellationTokenSource abbruch;
        lock (_sperre)
        {
            if (string.IsNullOrEmpty(correlationId) || !_abbrechbar.TryGetValue(correlationId, out abbruch!))
            {
                return false;
            }

            _vonDerCloudAbgebrochen.Add(correlationId);
        }

        try
        {
            // The owning call may have disposed its source after the lookup; the resulting
            // ObjectDisposedException is ignored and the cancel still counts as accepted.
            _ = abbruch.CancelAsync();
        }
        catch (ObjectDisposedException)
        {
        }

        return true;
    }

    private static HardwareCommandResult Fehlschlag(HardwareCommand befehl, string grund) =>
        new()
        {
            CorrelationId = befehl.CorrelationId,
            Success = false,
            ErrorMessage = grund,
        };

    /// <summary>
    /// A second call returns immediately. Setting _beendet under the lock makes new AusfuehrenAsync
    /// calls fail at once instead of queueing.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Task[] laufend;
        lock (_sperre)
        {
            if (_beendet)
            {
                return;
            }

            _beendet = true;
            laufend = _laufend.ToArray();
        }

        _ende.Cancel();
        // Each task is wrapped in an empty continuation, so faulted or cancelled executions do not
        // make WhenAll throw.
        var alleZuEnde = Task.WhenAll(laufend.Select(t => t.ContinueWith(
            _ => { },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default)));
        var erstes = await Task.WhenAny(alleZuEnde, Task.Delay(AuslaufFrist));
        if (erstes != alleZuEnde)
        {
            _logger.LogWarning(
                "Hardware-Agent: {Anzahl} Kommando(s) nach dem Abbruch nicht innerhalb von {Frist} beendet — der Dienst stoppt trotzdem.",
                laufend.Count(t => !t.IsCompleted), AuslaufFrist);
        }
    }
}
