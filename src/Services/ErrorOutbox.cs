/*
 * Keeps error events in an in-memory list and mirrors that list as a file with one JSON object per
 * line, so pending events survive restarts. The constructor picks the file path, reads the running
 * package version and loads any existing lines. Enqueue adds an event to the list and appends it
 * to the file. A sender calls TryPeekBatch to get the oldest events, then RemoveBatch with the
 * number it handled; this drops that many events from the front and rewrites the file. All list
 * access after construction goes through _lock. The list is capped both by event count and by file
 * size.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Zenrono.Api.Contracts.V1.Requests.Telemetry;
using PrisaVan.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

/// <summary>
/// In-memory- und Datei-Puffer für Fehlermeldungen, die zum Server durchgereicht
/// werden sollen.
/// </summary>
/// <remarks>
/// Liegt unter <see cref="AppPaths.ErrorOutboxFile"/> und ueberlebt prisavan-Neustarts; ist
/// das Verzeichnis nicht beschreibbar, geht der Puffer auf den Temp-Pfad zurueck.
/// </remarks>
public class ErrorOutbox : IErrorOutbox
{
    /// <summary>
    /// Cap on buffered events; once it is exceeded the oldest are dropped and the file is
    /// rewritten.
    /// </summary>
    private const int MaxLines = 2000;
    /// <summary>
    /// 5 MiB, which is 5,242,880 bytes; the file size is checked against this after each append.
    /// </summary>
    private const long MaxBytes = 5 * 1024 * 1024;
    private readonly ILogger<ErrorOutbox> _logger;
    private readonly object _lock = new();
    private readonly List<GepuffertesEreignis> _events = new();
    private readonly string _filePath;
    private readonly string? _laufendeVersion;
    /// <summary>
    /// Evaluated on each access, so it always reflects AppPaths.ErrorOutboxFile.
    /// </summary>
    private static string PrimaryPath => AppPaths.ErrorOutboxFile;

    /// <summary>
    /// A null naming policy writes the C# property names as JSON keys, so lines written and lines
    /// loaded use the same names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = null,
    };

    public ErrorOutbox(ILogger<ErrorOutbox> logger)
    {
        _logger = logger;
        _filePath = ResolveFilePath();
        _laufendeVersion = LiesLaufendeVersion();
        // Runs before the instance is returned, which is why it touches _events without taking
        // _lock.
        LoadFromDisk();
    }

    internal ErrorOutbox(ILogger<ErrorOutbox> logger, string dateiPfad, string? laufendeVersion)
    {
        _logger = logger;
        _filePath = dateiPfad;
        _laufendeVersion = laufendeVersion;
        LoadFromDisk();
    }

    /// <summary>
    /// Paketversion, mit der ein Event gepuffert wurde. <c>null</c>, wenn keine bekannt ist.
    /// </summary>
    internal static string? VersionDes(ApplianceErrorEvent evt) =>
        (evt as GepuffertesEreignis)?.PaketVersion;

    /// <summary>
    /// Removes line breaks anywhere in the version file, then trims; an empty result or any
    /// exception leaves the version null.
    /// </summary>
    private static string? LiesLaufendeVersion()
    {
        try
        {
            if (File.Exists(AppPaths.VersionFile))
            {
                // For example, "1.4.2\r\n" becomes "1.4.2".
                var v = File.ReadAllText(AppPaths.VersionFile).Replace("\r", "").Replace("\n", "").Trim();
                if (!string.IsNullOrEmpty(v)) return v;
            }
        }
        catch
        {
            // Version bleibt unbekannt.
        }
        return null;
    }

    public int Count
    {
        get
        {
            lock (_lock)
            {
                return _events.Count;
            }
        }
    }

    /// <summary>
    /// Writing and deleting a throwaway file proves the directory is writable. A missing directory,
    /// an empty directory name or any exception leads to the temp-path fallback.
    /// </summary>
    private string ResolveFilePath()
    {
        try
        {
            var dir = Path.GetDirectoryName(PrimaryPath);
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            {
                // The GUID in the name keeps the probe from colliding with an existing file.
                var probe = Path.Combine(dir, $".error-outbox-write-test-{Guid.NewGuid():N}");
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                return PrimaryPath;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "{DataDir} nicht beschreibbar, weiche auf Temp-Pfad aus", Path.GetDirectoryName(PrimaryPath));
        }

        return Path.Combine(Path.GetTempPath(), "prisavan-error-outbox.jsonl");
    }

    private void LoadFromDisk()
    {
        try
        {
            if (!File.Exists(_filePath)) return;
            // The whole file is read at once; blank lines are skipped and lines that fail to parse
            // are skipped on their own.
            foreach (var line in File.ReadAllLines(_filePath))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    var evt = JsonSerializer.Deserialize<GepuffertesEreignis>(line, JsonOptions);
                    // A line that deserialises to null, such as a literal "null", is ignored.
                    if (evt != null) _events.Add(evt);
                }
                catch (JsonException)
                {
                    // skip malformed lines (crashed mid-write)
                }
            }

            if (_events.Count > 0)
            {
                _logger.LogInformation("Error-Outbox geladen: {Count} gepufferte Events aus {Path}",
                    _events.Count, _filePath);
            }
        }
        catch (Exception ex)
        {
            // Events parsed before the failure stay in the list.
            _logger.LogWarning(ex, "Error-Outbox konnte nicht von der Platte geladen werden ({Path})", _filePath);
        }
    }

    /// <summary>
    /// Every exception is swallowed, so a failure here never reaches the caller.
    /// </summary>
    public void Enqueue(ApplianceErrorEvent evt)
    {
        try
        {
            // An event that is already a GepuffertesEreignis, for example one taken from
            // TryPeekBatch and enqueued again, keeps its original PaketVersion. Any other event is
            // copied and stamped with the running version.
            var entry = evt as GepuffertesEreignis ?? new GepuffertesEreignis
            {
                Ts = evt.Ts,
                Level = evt.Level,
                Category = evt.Category,
                Message = evt.Message,
                Exception = evt.Exception,
                EventId = evt.EventId,
                PaketVersion = _laufendeVersion,
            };
            lock (_lock)
            {
                _events.Add(entry);
                // The count cap is applied right after adding. With 2000 events buffered, adding
                // one more removes the oldest.
                TrimIfNeededNoLock();
                AppendToDiskNoLock(entry);
            }
        }
        catch
        {
            // never let the outbox take down the appliance
        }
    }

    private void TrimIfNeededNoLock()
    {
        if (_events.Count <= MaxLines) return;
        var overflow = _events.Count - MaxLines;
        _events.RemoveRange(0, overflow);
        RewriteFileNoLock();
    }

    private void AppendToDiskNoLock(GepuffertesEreignis evt)
    {
        try
        {
            var json = JsonSerializer.Serialize(evt, JsonOptions);
            File.AppendAllText(_filePath, json + Environment.NewLine);
            var info = new FileInfo(_filePath);
            // Requiring more than one event keeps a single oversized entry from being halved away.
            if (info.Exists && info.Length > MaxBytes && _events.Count > 1)
            {
                // Datei zu gross: die aeltere Haelfte verwerfen.
                var keep = _events.Count / 2;
                if (keep > 0)
                {
                    _events.RemoveRange(0, keep);
                    RewriteFileNoLock();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error-Event konnte nicht persistiert werden ({Path})", _filePath);
        }
    }

    private void RewriteFileNoLock()
    {
        try
        {
            var lines = _events.Select(e => JsonSerializer.Serialize(e, JsonOptions));
            // Replaces the whole file with the current list, so it is used after every removal
            // from the front.
            File.WriteAllLines(_filePath, lines);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error-Outbox-Datei konnte nicht neu geschrieben werden ({Path})", _filePath);
        }
    }

    public IReadOnlyList<ApplianceErrorEvent> TryPeekBatch(int max = 100)
    {
        try
        {
            lock (_lock)
            {
                // The copy is made under the lock, so the caller gets a stable list of up to max
                // events, oldest first, while the event objects themselves stay shared with the
                // buffer.
                return _events.Take(max).ToList();
            }
        }
        catch
        {
            // On failure the caller gets an empty list, and nothing is removed.
            return Array.Empty<ApplianceErrorEvent>();
        }
    }

    public void RemoveBatch(int count)
    {
        // A count of zero or less is ignored.
        if (count <= 0) return;
        try
        {
            lock (_lock)
            {
                // The count is clamped to what is buffered. A request to remove 100 when only 40
                // remain removes 40.
                var n = Math.Min(count, _events.Count);
                if (n <= 0) return;
                _events.RemoveRange(0, n);
                RewriteFileNoLock();
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error-Outbox-Batch konnte nicht entfernt werden ({Path})", _filePath);
        }
    }

    /// <summary>Das Event, wie es auf dem Kassenrechner zwischengelagert liegt.</summary>
    internal sealed class GepuffertesEreignis : ApplianceErrorEvent
    {
        /// <summary>
        /// Paketversion, mit der das Event gepuffert wurde.
        /// </summary>
        public string? PaketVersion { get; init; }
    }
}
