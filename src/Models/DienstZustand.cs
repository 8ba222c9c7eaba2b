using System.Text.Json;

namespace PrisaVan.Models;

/// <summary>
/// Ein Dienst, den systemd-report als mehrfach neugestartet meldet.
/// </summary>
public sealed class DienstNeustartInfo
{
  public string Unit { get; set; } = string.Empty;

  public int Neustarts { get; set; }
}

/// <summary>
/// Der abgeleitete Dienst-Gesamtzustand aus systemd-report.
/// </summary>
/// <remarks>
/// Gelesen werden SystemState als Maschinen-Gesamtzustand, je Dienst die Metrik UnitActiveState "failed" mit dem Unit-Namen und die Neustartzaehlung NRestarts mit dem Unit-Namen. Die fehlgeschlagenen Units werden getrennt gezaehlt, damit der Deckel von 20 nichts verschweigt. Eine leere Ausgabe oder eine Zeile ohne Metrikname sind ein Fehler und keine "alles in Ordnung"-Aussage.
/// </remarks>
public sealed class DienstZustandInfo
{
  /// <summary>
  /// Metrikname von SystemState.
  /// </summary>
  public const string MetrikSystemState = "io.systemd.Manager.SystemState";

  /// <summary>
  /// Metrikname von UnitActiveState.
  /// </summary>
  public const string MetrikUnitActiveState = "io.systemd.Manager.UnitActiveState";

  /// <summary>
  /// Metrikname von NRestarts.
  /// </summary>
  public const string MetrikNRestarts = "io.systemd.Manager.NRestarts";

  /// <summary>
  /// Ab so vielen Neustarts gilt ein Dienst als auffaellig neugestartet.
  /// </summary>
  public const int NeustartSchwelle = 3;

  /// <summary>
  /// Wie viele Unit-Namen je Liste hoechstens im Ergebnis stehen.
  /// </summary>
  /// <remarks>
  /// Die Zaehlung ist die volle Wahrheit, die namentliche Liste ist auf 20 begrenzt.
  /// </remarks>
  public const int ListenDeckel = 20;

  /// <summary>
  /// Der Maschinen-Gesamtzustand.
  /// </summary>
  public string? SystemState { get; set; }

  /// <summary>
  /// Die vollstaendige Zaehlung der fehlgeschlagenen Units, ungekappt.
  /// </summary>
  public int FehlgeschlagenAnzahl { get; set; }

  /// <summary>
  /// Die fehlgeschlagenen Units, hoechstens ListenDeckel Stueck.
  /// </summary>
  public List<string> Fehlgeschlagen { get; set; } = new();

  /// <summary>
  /// Die auffaellig oft neugestarteten Dienste, hoechstens ListenDeckel Stueck.
  /// </summary>
  public List<DienstNeustartInfo> NeustartAuffaellig { get; set; } = new();

  /// <summary>
  /// Wann diese Messung genommen wurde.
  /// </summary>
  public DateTimeOffset GemessenUtc { get; set; }

  /// <summary>
  /// Leitet den Gesamtzustand aus der rohen Ausgabe von systemd-report ab.
  /// </summary>
  /// <param name="jsonAusgabe">Die rohe Standardausgabe.</param>
  /// <param name="jetzt">Der Zeitpunkt der Messung.</param>
  /// <returns>Der abgeleitete Zustand.</returns>
  /// <exception cref="FormatException">Bei leerer Ausgabe, einer Zeile ohne Metrikname oder ohne SystemState.</exception>
  public static DienstZustandInfo Aus(string jsonAusgabe, DateTimeOffset jetzt)
  {
    string? systemState = null;
    List<string> failed = new();
    List<DienstNeustartInfo> rohNeustarts = new();
    int zeilen = 0;

    // A null input is treated as empty, so it ends in the "no output" exception below rather than
    // a NullReferenceException.
    foreach (string zeileRoh in (jsonAusgabe ?? string.Empty).Split('\n'))
    {
      // Lines may start with the record separator U+001E (JSON text sequences). It is stripped
      // between trims so whitespace on either side of it is removed too.
      string zeile = zeileRoh.Trim().TrimStart('\u001E').Trim();
      if (zeile.Length == 0)
        continue;
      // Only non-blank lines are counted, so the line number in error messages skips empty lines.
      zeilen++;
      JsonDocument doc;
      try
      {
        doc = JsonDocument.Parse(zeile);
      }
      catch (JsonException ex)
      {
        throw new FormatException($"systemd-report Zeile {zeilen} ist kein JSON", ex);
      }
      using JsonDocument dispose = doc;
      JsonElement root = doc.RootElement;
      if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("name", out JsonElement nameEl) || nameEl.ValueKind != JsonValueKind.String)
        throw new FormatException($"systemd-report Zeile {zeilen} ohne Metrikname");

      string metrik = nameEl.GetString()!;
      // If "value" is missing, wertEl stays default with ValueKind Undefined, so each case below
      // simply ignores the line.
      root.TryGetProperty("value", out JsonElement wertEl);
      string? bezug = root.TryGetProperty("object", out JsonElement objEl) && objEl.ValueKind == JsonValueKind.String
        ? objEl.GetString()
        : null;

      switch (metrik)
      {
        case MetrikSystemState:
          if (wertEl.ValueKind == JsonValueKind.String)
            systemState = wertEl.GetString();
          break;
        case MetrikUnitActiveState:
          if (bezug != null && wertEl.ValueKind == JsonValueKind.String && wertEl.GetString() == "failed")
            failed.Add(bezug);
          break;
        case MetrikNRestarts:
          // Counts below NeustartSchwelle are dropped here. Counts above int.MaxValue are clamped
          // instead of wrapping to a negative number.
          if (bezug != null && wertEl.ValueKind == JsonValueKind.Number && wertEl.TryGetInt64(out long n) && n >= NeustartSchwelle)
            rohNeustarts.Add(new DienstNeustartInfo { Unit = bezug, Neustarts = (int)Math.Min(n, int.MaxValue) });
          break;
      }
    }

    // The same exception covers two cases: no lines at all, or lines with no usable SystemState. A
    // missing state is never reported as healthy.
    if (systemState is null)
      throw new FormatException(zeilen == 0
        ? "systemd-report lieferte keine Ausgabe"
        : "systemd-report lieferte keine SystemState-Zeile");

    // Ordinal sort makes the capped list deterministic and independent of culture.
    failed.Sort(StringComparer.Ordinal);
    // FehlgeschlagenAnzahl is taken before Take, so 25 failed units give a count of 25 and 20
    // names.
    return new DienstZustandInfo
    {
      SystemState = systemState,
      FehlgeschlagenAnzahl = failed.Count,
      Fehlgeschlagen = failed.Take(ListenDeckel).ToList(),
      NeustartAuffaellig = rohNeustarts
        .OrderByDescending(x => x.Neustarts)
        .ThenBy(x => x.Unit, StringComparer.Ordinal)
        .Take(ListenDeckel)
        .ToList(),
      GemessenUtc = jetzt,
    };
  }
}
