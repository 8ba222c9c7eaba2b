/*
 * Loads and saves a migration state as indented JSON in one file, by default
 * AppPaths.MigrationStateFile. Load returns a fresh MigrationState when the file is missing, holds
 * JSON null, or fails to read, logging only failures. Save stamps UpdatedAt before serializing.
 */
using System.Text.Json;
using PrisaVan.Interfaces;
using PrisaVan.Models;

namespace PrisaVan.Services;

/// <summary>
/// Persistiert den Migrations-Zustand als JSON in einer Datei. Beim Start wird die
/// Datei geladen, jeder Schreibvorgang in die Datei gespiegelt.
/// </summary>
public class MigrationStateStore : IMigrationStateStore
{
    /// <summary>
    /// A null naming policy keeps property names exactly as declared, so Save and Load use the same
    /// JSON keys.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };

    private readonly ILogger<MigrationStateStore> _logger;
    private readonly string _stateFile;

    public MigrationStateStore(
        ILogger<MigrationStateStore> logger,
        string? stateFile = null)
    {
        _logger = logger;
        _stateFile = stateFile ?? AppPaths.MigrationStateFile;
    }

    /// <summary>Pfad der Zustandsdatei (für Tests und Diagnose).</summary>
    internal string StateFilePath => _stateFile;

    public MigrationState Load()
    {
        if (!File.Exists(_stateFile))
            return new MigrationState();

        try
        {
            var json = File.ReadAllText(_stateFile);
            return JsonSerializer.Deserialize<MigrationState>(json, JsonOptions) ?? new MigrationState();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading migration state file {Path}", _stateFile);
            return new MigrationState();
        }
    }

    public void Save(MigrationState state)
    {
        // This sets the time on the caller's own object as well, before it is serialized.
        state.UpdatedAt = DateTime.UtcNow;
        ZustandsDatei.Schreibe(_stateFile, JsonSerializer.Serialize(state, JsonOptions), _logger);
    }
}
