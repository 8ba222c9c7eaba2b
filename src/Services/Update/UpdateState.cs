using System;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services.Update;

/// <summary>
/// All string properties may be null, both in a fresh instance and after loading a file that lacks
/// them.
/// </summary>
public class UpdateState
{
    public string CurrentVersion { get; set; }

    /// <summary>
    /// The version installed before the most recent successful update.
    /// Used for the desktop rollback offer.
    /// </summary>
    public string PreviousVersion { get; set; }

    public string PendingVersion { get; set; }
    public DateTime? LastCheckUtc { get; set; }
    public DateTime? LastInstallUtc { get; set; }
    public string LastResult { get; set; }
    public string FehlgeschlageneVersion { get; set; }
}

public class UpdateStateStore
{
    private readonly ILogger<UpdateStateStore> _logger;
    private readonly string _stateFile;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null, // Use PascalCase (matching property names exactly)
    };

    // stateFile decouples the store from the well-known path so tests can write to
    // a temp directory instead of /var/lib/prisavan. Kept as an argument (not a
    // public knob) because production always means AppPaths.UpdateStateFile.
    public UpdateStateStore(ILogger<UpdateStateStore> logger, string? stateFile = null)
    {
        _logger = logger;
        _stateFile = stateFile ?? AppPaths.UpdateStateFile;
    }

    internal string StateFilePath => _stateFile;

    public UpdateState Load()
    {
        // A missing file is a first run and yields an empty state without logging an error.
        if (!File.Exists(_stateFile))
            return new UpdateState();

        try
        {
            var json = File.ReadAllText(_stateFile);
            // A file holding the JSON literal null deserializes to null and also falls back to an
            // empty state.
            return JsonSerializer.Deserialize<UpdateState>(json, JsonOptions) ?? new UpdateState();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading update state file {Path}", _stateFile);
            // A corrupt file is logged and replaced by an empty state, so the caller always gets
            // an object.
            return new UpdateState();
        }
    }

    /// <summary>
    /// Save never throws; a write error only leaves the old file in place and is logged.
    /// </summary>
    public void Save(UpdateState state)
    {
        var json = JsonSerializer.Serialize(state, JsonOptions);
        try
        {
            WriteAtomic(json);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving update state file {Path}", _stateFile);
        }
    }

    /// <summary>
    /// Writing to a temp file and moving it over the target means a reader sees either the old or
    /// the new file, never a half-written one.
    /// </summary>
    private void WriteAtomic(string json)
    {
        var tempFile = _stateFile + ".tmp";
        try
        {
            // A leftover temp file from an interrupted save is removed first; if that fails, the
            // write below still tries to overwrite it.
            if (File.Exists(tempFile))
                File.Delete(tempFile);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not remove stale update state temp file {Path}", tempFile);
        }

        File.WriteAllText(tempFile, json);
        File.Move(tempFile, _stateFile, overwrite: true);
    }
}
