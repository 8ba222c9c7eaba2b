/*
 * Keeps a TestMigrationState as indented JSON in one file. Load returns a new default state when
 * the file is missing, cannot be read or parsed, or deserializes to null, and logs only in the
 * read or parse case. Save sets UpdatedAt and passes the JSON to ZustandsDatei.Schreibe.
 */
using System;
using System.IO;
using System.Text.Json;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

/// <summary>
/// Zustand im Agent: überlebt einen Neustart des Agent-Binaries
/// (Update/Watchdog) — der alte Agent schreibt das Ergebnis, der neue liest
/// es beim Start.
/// </summary>
public class TestMigrationStateStore : ITestMigrationStateStore
{
    private readonly ILogger<TestMigrationStateStore> _logger;
    private readonly string _stateFile;

    public TestMigrationStateStore(
        ILogger<TestMigrationStateStore> logger,
        string? stateFile = null)
    {
        _logger = logger;
        // A null path falls back to AppPaths.TestMigrationStateFile.
        _stateFile = stateFile ?? AppPaths.TestMigrationStateFile;
    }

    internal string StateFilePath => _stateFile;

    public TestMigrationState Load()
    {
        if (!File.Exists(_stateFile))
        {
            return new TestMigrationState();
        }

        try
        {
            var json = File.ReadAllText(_stateFile);
            return JsonSerializer.Deserialize<TestMigrationState>(json, JsonOptions)
                ?? new TestMigrationState();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Testlauf-Zustand {Path} nicht lesbar", _stateFile);
            return new TestMigrationState();
        }
    }

    public void Save(TestMigrationState state)
    {
        // This changes the caller's object, so the timestamp ends up both in the file and in
        // memory.
        state.UpdatedAt = DateTime.UtcNow;
        var json = JsonSerializer.Serialize(state, JsonOptions);
        ZustandsDatei.Schreibe(_stateFile, json, _logger);
    }

    /// <summary>
    /// A null naming policy keeps property names as declared, and the same options serve Load and
    /// Save so the names match.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null,
    };
}
