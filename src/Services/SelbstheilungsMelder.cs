/*
 * On Linux, polls at a fixed interval (30 s by default) and logs the findings from a self-healing
 * report JSON and a watch JSON, but only when a file's bootId equals the kernel's current boot_id.
 * What has been logged is kept in a file of "<boot_id> <entry>" lines, so a restart of the
 * application within the same boot does not log anything twice. Once all three phases are
 * recorded, the report is no longer read, while the watch file is checked every round until
 * shutdown. In round _runden (60 by default), a warning is logged if no report for this boot
 * exists.
 */
namespace PrisaVan.Services;

using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>
/// Meldet nach dem Start für jeden Befund in
/// <c>/var/lib/prisavan/selbstheilung-letzter-lauf.json</c> und in der Wache-Datei
/// eine Protokollzeile — einmal je Boot. Was schon gemeldet ist, steht mit der
/// boot_id in <c>selbstheilung-gemeldet.txt</c> im Daten-Verzeichnis der Anwendung.
/// Ein Bericht zählt nur, wenn er zu diesem Boot gehört.
/// </summary>
public sealed class SelbstheilungsMelder : BackgroundService
{
    public const string BerichtDatei = "/var/lib/prisavan/selbstheilung-letzter-lauf.json";
    public const string WacheDatei = "/var/lib/prisavan/selbstheilung-wache.json";
    /// <summary>
    /// Melden returns true only when every one of these three names is recorded. Any further phase
    /// names in the report are logged but not required.
    /// </summary>
    internal static readonly string[] AllePhasen = ["frueh", "zeit", "spaet"];
    internal const string BootIdDatei = "/proc/sys/kernel/random/boot_id";

    private readonly ILogger<SelbstheilungsMelder> _logger;
    private readonly string _bericht;
    private readonly string _bootId;
    private readonly string _gemeldet;
    private readonly TimeSpan _abstand;
    private readonly int _runden;
    private readonly string _wache;

    public SelbstheilungsMelder(ILogger<SelbstheilungsMelder> logger)
        : this(logger, BerichtDatei, BootIdDatei, Path.Combine(AppPaths.DataDir, "selbstheilung-gemeldet.txt"), TimeSpan.FromSeconds(30), 60, WacheDatei)
    {
    }

    internal SelbstheilungsMelder(ILogger<SelbstheilungsMelder> logger, string bericht,
        string bootId, string gemeldet, TimeSpan abstand, int runden,
        string? wache = null)
    {
        _logger = logger;
        _bericht = bericht;
        _wache = wache ?? Path.Combine(Path.GetDirectoryName(bericht) ?? ".", "selbstheilung-wache.json");
        _bootId = bootId;
        _gemeldet = gemeldet;
        _abstand = abstand;
        _runden = runden;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!OperatingSystem.IsLinux()) return;
        // Sobald alle Phasen gemeldet sind, wird der Bericht nicht mehr ausgewertet;
        // die Wache-Datei wird weiter geprüft.
        bool phasenFertig = false;
        // Loops until cancellation. runde keeps counting and matters only for the single
        // comparison with _runden.
        for (int runde = 1; !stoppingToken.IsCancellationRequested; runde++)
        {
            try
            {
                // Melden and MeldenWache share one try, so an exception in Melden also skips the
                // watch check for that round.
                if (!phasenFertig)
                    phasenFertig = Melden();
                MeldenWache();
            }
            catch (Exception ex)
            {
                // An unreadable file is logged again in every round until it changes.
                _logger.LogWarning(ex, "Selbstheilung: Bericht {Datei} nicht auswertbar", _bericht);
            }
            // In der letzten vorgesehenen Runde warnen, wenn für diesen Boot kein Bericht vorliegt.
            if (runde == _runden && !phasenFertig && File.Exists(_bootId) && !BerichtGehoertZuDiesemBoot())
                _logger.LogWarning("Selbstheilung: fuer diesen Start liegt kein Bericht vor ({Datei}) — lief zenrono-selbstheilung.service?", _bericht);
            // Cancellation during the wait ends the loop quietly.
            try { await Task.Delay(_abstand, stoppingToken); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Meldet die Befunde der Wache-Datei, wenn sie zu diesem Boot gehört und ihr
    /// Lauf neuer ist als der zuletzt gemeldete Wache-Lauf dieses Boots.</summary>
    internal void MeldenWache()
    {
        // Without a watch file or a boot_id file there is nothing to compare, so nothing is logged
        // and nothing is written.
        if (!File.Exists(_wache) || !File.Exists(_bootId))
            return;
        var boot = File.ReadAllText(_bootId).Trim();
        using var json = JsonDocument.Parse(File.ReadAllText(_wache));
        var wurzel = json.RootElement;
        if (!wurzel.TryGetProperty("bootId", out var jBootId) || jBootId.GetString() != boot)
            return;
        if (!wurzel.TryGetProperty("lauf", out var jLauf) || !jLauf.TryGetInt32(out var lauf))
            return;
        var marke = "wache " + lauf;
        var schonGemeldet = GemeldetePhasen(boot);
        // Highest recorded watch run of this boot. An entry whose number cannot be parsed counts
        // as 0, and no entries give 0. Example: "wache 3" recorded means run 3 is skipped and run
        // 4 is logged.
        var hoechstesGemeldetes = schonGemeldet.Where(p => p.StartsWith("wache ")).Select(p => int.TryParse(p[6..], out var n) ? n : 0).DefaultIfEmpty(0).Max();
        if (lauf <= hoechstesGemeldetes) return;   // älterer Anwendungslauf, schon gemeldet
        if (wurzel.TryGetProperty("befunde", out var jBefunde) && jBefunde.ValueKind == JsonValueKind.Array)
            foreach (var b in jBefunde.EnumerateArray())
                Logge(phase: "wache", befund: b);
        // Keeps this boot's phase entries and replaces all earlier watch entries with the single
        // new marker. Lines of other boots are dropped, because GemeldetePhasen never returns
        // them.
        var neueListe = schonGemeldet.Where(p => !p.StartsWith("wache ")).Append(marke).Select(p => boot + " " + p);
        ConfigService.SchreibeAtomar(_gemeldet, string.Join('\n', neueListe) + "\n");
    }

    /// <summary>
    /// Meldet die noch nicht gemeldeten Phasen des Berichts dieses Boots;
    /// true, wenn alle Phasen gemeldet sind.</summary>
    internal bool Melden()
    {
        if (!File.Exists(_bericht) || !File.Exists(_bootId))
            return false;
        var boot = File.ReadAllText(_bootId).Trim();
        using var json = JsonDocument.Parse(File.ReadAllText(_bericht));
        var wurzel = json.RootElement;
        if (!wurzel.TryGetProperty("bootId", out var jBootId) || jBootId.GetString() != boot)
            return false;
        if (!wurzel.TryGetProperty("phasen", out var jPhasen) || jPhasen.ValueKind != JsonValueKind.Object)
            return false;
        var schonGemeldet = GemeldetePhasen(boot);
        var neu = new List<string>();
        foreach (var phaseProp in jPhasen.EnumerateObject())
        {
            // A phase is recorded even when it has no befunde array, so it is never reported
            // again.
            if (schonGemeldet.Contains(phaseProp.Name)) continue;
            if (phaseProp.Value.TryGetProperty("befunde", out var jBefunde)
                && jBefunde.ValueKind == JsonValueKind.Array)
                foreach (var b in jBefunde.EnumerateArray())
                    Logge(phase: phaseProp.Name, befund: b);
            neu.Add(phaseProp.Name);
        }
        // Nothing new means no write, so the recorded file stays untouched between rounds.
        if (neu.Count > 0)
        {
            // Gemeldet-Datei nur bei echten Neuerfassungen umschreiben;
            // je Zeile boot_id + Leerzeichen + Phase.
            var neueListe = schonGemeldet.Concat(neu).Select(p => boot + " " + p);
            ConfigService.SchreibeAtomar(_gemeldet, string.Join('\n', neueListe) + "\n");
        }
        // Example: a report with only frueh and zeit returns false, and the loop reads the report
        // again next round.
        return AllePhasen.All(p => schonGemeldet.Contains(p) || neu.Contains(p));
    }

    /// <summary>
    /// Any read or parse error counts as "not this boot".
    /// </summary>
    private bool BerichtGehoertZuDiesemBoot()
    {
        try
        {
            using var json = JsonDocument.Parse(File.ReadAllText(_bericht));
            return json.RootElement.TryGetProperty("bootId", out var j)
                && j.GetString() == File.ReadAllText(_bootId).Trim();
        }
        catch { return false; }
    }

    /// <summary>Gemeldete Phasen dieses Boots; Zeilen anderer Boots oder ohne
    /// boot_id zählen nicht.</summary>
    private HashSet<string> GemeldetePhasen(string boot)
    {
        if (!File.Exists(_gemeldet)) return [];
        // "abc frueh" splits into ["abc", "frueh"]. A line without a space gives a single element
        // and is skipped.
        return File.ReadAllLines(_gemeldet)
            .Select(z => z.Split(' ', 2))
            .Where(t => t.Length == 2 && t[0] == boot)
            .Select(t => t[1].Trim())
            .ToHashSet();
    }

    private void Logge(string phase, JsonElement befund)
    {
        // Missing or non-string properties become "".
        string Text(string name) =>
            befund.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? "" : "";

        // Only a JSON true counts as healed. A missing value, false or the string "true" all count
        // as not healed.
        var geheilt = befund.TryGetProperty("geheilt", out var jG)
                      && jG.ValueKind == JsonValueKind.True;
        var schritt = Text("schritt");
        var text = Text("text");
        var zustand = geheilt ? "geheilt" : "nicht geheilt";
        // Findings with any other or missing stufe are not logged, yet their phase is still
        // recorded.
        switch (Text("stufe"))
        {
            case "wichtig":
                _logger.LogError("Selbstheilung nach Neustart ({Phase}/{Schritt}, {Zustand}): {Text}", phase, schritt, zustand, text);
                break;
            case "warnung":
                _logger.LogWarning("Selbstheilung nach Neustart ({Phase}/{Schritt}, {Zustand}): {Text}", phase, schritt, zustand, text);
                break;
            case "info":
                _logger.LogInformation("Selbstheilung nach Neustart ({Phase}/{Schritt}): {Text}", phase, schritt, text);
                break;
        }
    }
}
