/*
 * Lets each print job run only once per printer address and job number, and answers a repeated job
 * without printing it again. Umhuelle wraps a command executor: it builds a key from the command,
 * stores a "begun" entry and saves it before running the executor, then stores the result on
 * success or removes the entry on failure. A repeat with a stored result gets that result back. A
 * repeat that finds only the begun entry gets an unconfirmed failure. Entries expire after thirty
 * minutes and are capped at 500, and all dictionary access happens under _sperre. If a file path
 * is given, the entries are written to it as JSON on every change and read back in the
 * constructor.
 */
using System.Text.Json;
using Zenrono.Api.Contracts.V1.HardwareAgent;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services.HardwareAgent;

/// Merkt sich Druckaufträge und liefert bei einer Wiederholung das gespeicherte Ergebnis,
/// ohne dass der Auftrag erneut gedruckt wird.
///
/// Ein begonnener, aber nicht beendeter Auftrag wird nicht wiederholt; die Wiederholung
/// bekommt ein unbestätigtes Ergebnis. Die Einträge überdauern einen Neustart, wenn eine Datei angegeben ist.
public sealed class AgentDruckDubletten
{
    /// <summary>
    /// A null Ergebnis marks a job that has begun but not finished. Folge comes from the increasing
    /// _folge counter and breaks ties between entries with the same Zeit when trimming to capacity.
    /// </summary>
    public sealed record Eintrag(string Schluessel, DateTimeOffset Zeit, HardwareCommandResult? Ergebnis, long Folge = 0);

    public const string Faehigkeit = "print.dedupe";
    public const string UnbestaetigtMarker = "[unbestaetigt]";
    public static readonly TimeSpan Haltedauer = TimeSpan.FromMinutes(30);
    public const int Kapazitaet = 500;
    public static readonly TimeSpan SchreibfehlerMeldeAbstand = TimeSpan.FromMinutes(10);

    private readonly TimeProvider _zeit;
    private readonly ILogger _logger;
    private readonly string? _datei;
    private readonly object _sperre = new();
    private readonly Dictionary<string, Eintrag> _eintraege = new(StringComparer.Ordinal);
    private long _folge;
    /// <summary>
    /// Non-null while writing the file keeps failing. _letzteSchreibfehlerMeldung limits the error
    /// log to one entry per SchreibfehlerMeldeAbstand.
    /// </summary>
    private DateTimeOffset? _schreibfehlerSeit;
    private DateTimeOffset _letzteSchreibfehlerMeldung;

    public AgentDruckDubletten(ILogger logger, TimeProvider? zeit = null, string? datei = null)
    {
        _logger = logger;
        _zeit = zeit ?? TimeProvider.System;
        _datei = datei;
        Lade();
    }

    /// <summary>
    /// The count can still include expired entries, because cleanup runs only when a print job is
    /// handled or saved.
    /// </summary>
    public int Anzahl { get { lock (_sperre) return _eintraege.Count; } }

    /// Hüllt einen Ausführer für Hardware-Kommandos so ein, dass Druckaufträge nur einmal ausgeführt werden.
    public Func<HardwareCommand, CancellationToken, Task<HardwareCommandResult>> Umhuelle(
        Func<HardwareCommand, CancellationToken, Task<HardwareCommandResult>> ausfuehren) =>
        async (befehl, ct) =>
        {
            // A null key means no duplicate protection: the command is not a print job, its
            // payload is empty or unreadable, or it has no JobId.
            var schluessel = Schluessel(befehl, _logger);
            if (schluessel is null) return await ausfuehren(befehl, ct);

            lock (_sperre)
            {
                Aufraeumen();
                if (_eintraege.TryGetValue(schluessel, out var eintrag))
                {
                    if (eintrag.Ergebnis is { } erledigtes)
                    {
                        _logger.LogInformation(
                            "Hardware-Agent: Druckauftrag {Schluessel} wurde schon gedruckt — Kommando {CorrelationId} druckt NICHT noch einmal (Dubletten-Schutz), gespeichertes Ergebnis.",
                            schluessel, befehl.CorrelationId);
                        // The stored result is returned with the repeat's own CorrelationId, so
                        // the caller can match the answer to its command.
                        return erledigtes with { CorrelationId = befehl.CorrelationId };
                    }
                    _logger.LogWarning(
                        "Hardware-Agent: Druckauftrag {Schluessel} ist begonnen, aber nicht beendet (laeuft noch, haengt oder endete vor einem Neustart) — Kommando {CorrelationId} druckt NICHT, Antwort unbestaetigt.",
                        schluessel, befehl.CorrelationId);
                    return Unbestaetigt(befehl, "Druck dieses Auftrags laeuft noch oder endete nicht — bitte am Drucker pruefen.");
                }
                // The begun entry is saved before printing, so a repeat that runs at the same time
                // or after a restart does not print again. The lock is released before the await
                // because await is not allowed inside a lock.
                _eintraege[schluessel] = new Eintrag(schluessel, _zeit.GetUtcNow(), Ergebnis: null, Folge: ++_folge);
                Speichere();
            }

            var ergebnis = await ausfuehren(befehl, ct);
            lock (_sperre)
            {
                // A failed print removes the entry so that a repeat may print again. If ausfuehren
                // throws, neither branch runs and the begun entry stays until it expires, so
                // repeats get the unconfirmed answer.
                if (ergebnis.Success)
                    _eintraege[schluessel] = new Eintrag(schluessel, _zeit.GetUtcNow(), ergebnis, Folge: ++_folge);
                else
                    _eintraege.Remove(schluessel);
                Speichere();
            }
            return ergebnis;
        };

    /// Das Ergebnis für einen Druckauftrag, dessen Ausgang nicht bestätigt ist.
    public static HardwareCommandResult Unbestaetigt(HardwareCommand befehl, string grund) =>
        new() { CorrelationId = befehl.CorrelationId, Success = false, ErrorMessage = $"{UnbestaetigtMarker} {grund}" };

    public static bool IstDruck(HardwareCommand befehl) => befehl.Type is "print.job" or "print.job.raw";

    internal static string? Schluessel(HardwareCommand befehl, ILogger logger)
    {
        if (!IstDruck(befehl) || string.IsNullOrEmpty(befehl.PayloadJson)) return null;
        var (ip, port, jobId) = Lies(befehl, logger) ?? (null, 0, null);
        if (string.IsNullOrEmpty(jobId)) return null;
        return $"druck|{ip!.Trim().ToLowerInvariant()}:{port}|{jobId}";
    }

    private static (string, int, string?)? Lies(HardwareCommand befehl, ILogger logger)
    {
        try
        {
            using var doc = JsonDocument.Parse(befehl.PayloadJson!);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var ip = doc.RootElement.TryGetProperty("Ip", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString() ?? "" : "";
            // Port falls back to 9100 when it is missing, is not a number or does not fit in an
            // int.
            var port = doc.RootElement.TryGetProperty("Port", out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n) ? n : 9100;
            var jobId = doc.RootElement.TryGetProperty("JobId", out var j) && j.ValueKind == JsonValueKind.String ? j.GetString() : null;
            return (ip, port, jobId);
        }
        catch (JsonException ex)
        {
            logger.LogWarning(ex, "Hardware-Agent: Nutzdaten von Druckkommando {CorrelationId} nicht lesbar — ohne Dubletten-Schutz.", befehl.CorrelationId);
            return null;
        }
    }

    private void Aufraeumen()
    {
        var grenze = _zeit.GetUtcNow() - Haltedauer;
        // The keys are copied into a list first, because the dictionary cannot be changed while it
        // is being enumerated. An entry is expired once its Zeit is at or before now minus thirty
        // minutes.
        foreach (var k in _eintraege.Values.Where(e => e.Zeit <= grenze).Select(e => e.Schluessel).ToList())
            _eintraege.Remove(k);
        if (_eintraege.Count <= Kapazitaet) return;
        // Only the overflow is removed, oldest first. For example, 503 entries lose the three with
        // the earliest Zeit, and equal times are ordered by Folge.
        foreach (var k in _eintraege.Values.OrderBy(e => e.Zeit).ThenBy(e => e.Folge).Take(_eintraege.Count - Kapazitaet).Select(e => e.Schluessel).ToList())
            _eintraege.Remove(k);
    }

    private void Speichere()
    {
        Aufraeumen();
        if (_datei is null) return;
        try
        {
            var ordner = Path.GetDirectoryName(_datei);
            if (!string.IsNullOrEmpty(ordner)) Directory.CreateDirectory(ordner);
            // The data is written to a temporary file named with the process id and then moved
            // over the target, so the file is replaced as a whole. Only IO and access errors are
            // caught here.
            var zwischen = $"{_datei}.{Environment.ProcessId}.tmp";
            File.WriteAllText(zwischen, JsonSerializer.Serialize(_eintraege.Values.ToList()));
            File.Move(zwischen, _datei, overwrite: true);
            if (_schreibfehlerSeit is not null)
            {
                _schreibfehlerSeit = null;
                _logger.LogInformation("Hardware-Agent: Dubletten-Speicher {Datei} ist wieder schreibbar.", _datei);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            var jetzt = _zeit.GetUtcNow();
            // The first failure is logged at once and later ones at most every ten minutes. After
            // a successful write, the recovery is logged once.
            if (_schreibfehlerSeit is null || jetzt - _letzteSchreibfehlerMeldung >= SchreibfehlerMeldeAbstand)
            {
                _logger.LogError(ex, "Hardware-Agent: Dubletten-Speicher {Datei} nicht schreibbar — Schutz nur bis zum naechsten Neustart.", _datei);
                _letzteSchreibfehlerMeldung = jetzt;
            }
            _schreibfehlerSeit ??= jetzt;
        }
    }

    private void Lade()
    {
        if (_datei is null) return;
        List<Eintrag>? gelesen;
        try
        {
            if (!File.Exists(_datei)) return;
            gelesen = JsonSerializer.Deserialize<List<Eintrag>>(File.ReadAllText(_datei));
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Hardware-Agent: Dubletten-Speicher {Datei} nicht lesbar — der Schutz beginnt leer.", _datei);
            return;
        }
        lock (_sperre)
        {
            foreach (var e in gelesen ?? [])
                if (e is not null && !string.IsNullOrEmpty(e.Schluessel)) _eintraege[e.Schluessel] = e;
            // _folge resumes at the highest loaded sequence number, so new entries still sort
            // after the loaded ones.
            _folge = _eintraege.Count == 0 ? 0 : _eintraege.Values.Max(e => e.Folge);
            Aufraeumen();
        }
        // The count uses the entries as read from the file, so it can include begun entries that
        // Aufraeumen has just dropped as expired.
        var unbeendet = (gelesen ?? []).Count(e => e is not null && e.Ergebnis is null);
        if (unbeendet > 0)
            _logger.LogWarning(
                "Hardware-Agent: {Anzahl} Druckauftrag/-auftraege vor dem Neustart begonnen, aber nicht beendet — eine Wiederholung bekommt „unbestaetigt“, gedruckt wird nicht.",
                unbeendet);
    }
}
