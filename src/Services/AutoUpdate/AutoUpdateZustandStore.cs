using System.Text.Json;
using PrisaVan.Models;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services.AutoUpdate;

/// <summary>
/// Merkt sich zwischen Läufen, wie sich das letzte Update verhielt.
///
/// Der Zustand liegt als JSON-Datei vor und überlebt Neustarts und Updates.
/// </summary>
public class AutoUpdateZustandStore
{
    /// <summary>
    /// Eigenschaftsnamen bleiben, wie sie im Modell stehen.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null,
    };

    private readonly ILogger<AutoUpdateZustandStore> _logger;
    private readonly string _stateFile;

    public AutoUpdateZustandStore(ILogger<AutoUpdateZustandStore> logger, string? stateFile = null)
    {
        _logger = logger;
        // Without an explicit path the shared app path is used; tests can pass their own file.
        _stateFile = stateFile ?? AppPaths.AutoUpdateStateFile;
    }

    internal string StateFilePath
        => _stateFile;

    public virtual AutoUpdateZustand Load()
    {
        // No file yet means first run: a fresh default state, not an error.
        if (!File.Exists(_stateFile))
        {
            return new AutoUpdateZustand();
        }

        try
        {
            var json = File.ReadAllText(_stateFile);
            // A JSON "null" document also gives a default state instead of null.
            var zustand = JsonSerializer.Deserialize<AutoUpdateZustand>(json, JsonOptions) ?? new AutoUpdateZustand();

            // Ältere Stände tragen RolloutSofort noch nicht: ein geladener oder
            // wartender Rollout gilt dann als sofort.
            if ((zustand.RolloutStatus == "geladen" || zustand.RolloutStatus == "wartet")
                && !json.Contains("\"RolloutSofort\"", StringComparison.Ordinal))
            {
                // The raw text is searched because a missing property and a stored false both
                // deserialize to false.
                zustand.RolloutSofort = true;
            }

            return zustand;
        }
        catch (Exception ex)
        {
            // An unreadable or corrupt file is logged and replaced by defaults so the service
            // keeps running; the next Save overwrites it.
            _logger.LogError(ex, "Auto-Update-Zustand nicht lesbar: {Path}", _stateFile);
            return new AutoUpdateZustand();
        }
    }

    public virtual void Save(AutoUpdateZustand zustand)
    {
        // The timestamp is set on the caller's object before writing, so it changes even if the
        // write fails.
        zustand.UpdatedAt = DateTime.UtcNow;
        ZustandsDatei.Schreibe(_stateFile, JsonSerializer.Serialize(zustand, JsonOptions), _logger);
    }
}
