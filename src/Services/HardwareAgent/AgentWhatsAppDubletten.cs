/*
 * Remembers per command ID whether a send was begun and what result it produced, so a repeated ID
 * can be told apart from a new one. Beginne, Gesendet and Vergiss each take one lock, prune
 * entries older than 30 minutes or beyond 500, and write the whole map as JSON to the optional
 * file, which the constructor reloads on start.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Zenrono.Api.Contracts.V1.HardwareAgent;

namespace PrisaVan.Services.HardwareAgent;

/// <summary>WhatsApp-Ergebnisse der letzten 30 Minuten nebst ID.</summary>
public sealed class AgentWhatsAppDubletten
{
    public static readonly TimeSpan Haltedauer = TimeSpan.FromMinutes(30);
    public const int Kapazitaet = 500;

    private readonly object _sperre = new();
    private readonly Dictionary<string, Eintrag> _eintraege = new(StringComparer.Ordinal);
    private readonly ILogger _logger;
    private readonly TimeProvider _zeit;
    private readonly string? _datei;
    /// <summary>
    /// Stamped on every write to break ties between equal timestamps when pruning by capacity;
    /// resumes from the highest loaded value.
    /// </summary>
    private long _folge;

    public AgentWhatsAppDubletten(ILogger logger, TimeProvider? zeit = null, string? datei = null)
    {
        _logger = logger;
        _zeit = zeit ?? TimeProvider.System;
        _datei = datei;
        Lade();
    }

    public int Anzahl { get { lock (_sperre) { return _eintraege.Count; } } }

    public Stand Beginne(string id, out HardwareCommandResult? gespeichert)
    {
        lock (_sperre)
        {
            Aufraeumen();
            // An entry without a result means the send was begun but never finished; the caller
            // then gets null as gespeichert.
            if (_eintraege.TryGetValue(id, out var vorhanden)) { gespeichert = vorhanden.Ergebnis; return vorhanden.Ergebnis is null ? Stand.BegonnenOhneEnde : Stand.Gesendet; }
            _eintraege[id] = new Eintrag(id, _zeit.GetUtcNow(), null, ++_folge);
            Speichere();
            gespeichert = null;
            return Stand.Neu;
        }
    }

    public HardwareCommandResult Gesendet(string id, HardwareCommandResult ergebnis)
    { lock (_sperre) { _eintraege[id] = new Eintrag(id, _zeit.GetUtcNow(), ergebnis, ++_folge); Speichere(); } return ergebnis; }

    public void Vergiss(string id) { lock (_sperre) { _eintraege.Remove(id); Speichere(); } }

    private void Aufraeumen()
    {
        var grenze = _zeit.GetUtcNow() - Haltedauer;
        // Entries exactly at the cutoff count as expired; the IDs are copied to a list first
        // because the dictionary can't change while being enumerated.
        foreach (var id in _eintraege.Values.Where(e => e.Zeit <= grenze).Select(e => e.Id).ToList()) _eintraege.Remove(id);
        if (_eintraege.Count <= Kapazitaet) return;
        // With 503 entries left after expiry, the three with the oldest time, then lowest
        // sequence, are removed.
        foreach (var id in _eintraege.Values.OrderBy(e => e.Zeit).ThenBy(e => e.Folge).Take(_eintraege.Count - Kapazitaet).Select(e => e.Id).ToList())
            _eintraege.Remove(id);
    }

    /// <summary>Schreibt die Uebersicht unter dem Sperrschloss an der Platte weg, damit ein
    /// Neustart die ID nicht vergisst und das Geraet die Quittung ein zweites Mal schreibt.</summary>
    private void Speichere()
    {
        Aufraeumen();
        if (_datei is null) return;
        try
        {
            var verzeichnis = Path.GetDirectoryName(_datei);
            if (!string.IsNullOrEmpty(verzeichnis)) Directory.CreateDirectory(verzeichnis);
            // Writes to a per-process temp file and moves it over the target, so the target is
            // replaced whole rather than rewritten in place.
            var zwischen = $"{_datei}.{Environment.ProcessId}.tmp";
            File.WriteAllText(zwischen, JsonSerializer.Serialize(_eintraege.Values.ToList()));
            File.Move(zwischen, _datei, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex,
                "WhatsApp-Agent: Dubletten-Speicher {Datei} nicht schreibbar — Schutz nur bis zum naechsten Neustart.", _datei);
        }
    }

    private void Lade()
    {
        if (_datei is null || !File.Exists(_datei)) return;
        List<Eintrag>? gelesen;
        try { gelesen = JsonSerializer.Deserialize<List<Eintrag>>(File.ReadAllText(_datei)); }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Eine kaputte Datei darf den Agenten nicht am Neustart hindern.
            _logger.LogError(ex,
                "WhatsApp-Agent: Dubletten-Speicher {Datei} nicht lesbar — der Schutz beginnt leer.", _datei);
            return;
        }
        lock (_sperre)
        {
            // Null entries and empty IDs are skipped; a duplicate ID keeps the later entry.
            foreach (var eintrag in gelesen ?? [])
                if (eintrag is not null && eintrag.Id is { Length: > 0 }) _eintraege[eintrag.Id] = eintrag;
            _folge = _eintraege.Count == 0 ? 0 : _eintraege.Values.Max(e => e.Folge);
            // Drops entries that expired while the process was down.
            Aufraeumen();
        }
    }

    public enum Stand { Neu, Gesendet, BegonnenOhneEnde }

    public sealed record Eintrag(string Id, DateTimeOffset Zeit, HardwareCommandResult? Ergebnis, long Folge = 0);
}
