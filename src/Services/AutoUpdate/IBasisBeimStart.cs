using System.Runtime.CompilerServices;
using PrisaVan.Interfaces;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services.AutoUpdate;

/// <summary>
/// Was der Basissprung vor dem Systemstart getan hat — aus seiner Ergebnisdatei.
/// </summary>
public sealed record BasisBeimStartErgebnis(
    string Ergebnis,
    string? Stand,
    int Versuch,
    string Zeit,
    string? Grund)
{
    /// <summary>
    /// Liest die Ergebnisdatei des Skripts: Zeilen der Form <c>SCHLÜSSEL=Wert</c>.
    /// Ohne <c>ERGEBNIS</c> oder <c>ZEIT</c> gibt es kein Ergebnis.
    /// </summary>
    public static BasisBeimStartErgebnis? Aus(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var felder = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var zeile in text.Split('\n'))
        {
            var trenner = zeile.IndexOf('=');
            // A line with no '=' or one that starts with '=' has no key and is skipped; for a
            // repeated key the last value wins, and anything after the first '=' belongs to the
            // value.
            if (trenner > 0)
            {
                felder[zeile[..trenner].Trim()] = zeile[(trenner + 1)..].Trim();
            }
        }

        if (!felder.TryGetValue("ERGEBNIS", out var ergebnis)
            || !felder.TryGetValue("ZEIT", out var zeit)
            || string.IsNullOrEmpty(ergebnis) || string.IsNullOrEmpty(zeit))
        {
            return null;
        }

        felder.TryGetValue("STAND", out var stand);
        felder.TryGetValue("GRUND", out var grund);
        // A missing or non-numeric VERSUCH becomes 0 rather than making the result invalid.
        int.TryParse(felder.GetValueOrDefault("VERSUCH"), out var versuch);

        return new BasisBeimStartErgebnis(
            ergebnis,
            string.IsNullOrEmpty(stand) ? null : stand,
            versuch, zeit,
            grund);
    }
}

/// <summary>
/// Ausgang des Vorabdurchgangs des Basissprungs.
///
/// Die fünf Ergebnisse spricht das Skript: bereit, nichts, aufgegeben,
/// unvollstaendig, fehler. Bereit, nichts und aufgegeben gelten nur mit Exit 0;
/// alles Unbekannte wird als Fehler gemeldet.
/// </summary>
public sealed record BasisVorabErgebnis(string Zustand, string Text)
{
    public const string Bereit = "bereit";
    public const string Nichts = "nichts";
    public const string Aufgegeben = "aufgegeben";
    public const string Unvollstaendig = "unvollstaendig";
    public const string Fehler = "fehler";

    /// <summary>
    /// Aus der Ausgabe des Vorabdurchgangs: die letzte Zeile mit
    /// <c>VORAB=</c>.
    /// </summary>
    public static BasisVorabErgebnis Aus(string? ausgabe, int exitCode)
    {
        // Only the last VORAB= line counts, so earlier progress lines from the script are ignored.
        var zeile = (ausgabe ?? string.Empty).Split('\n')
            .Select(z => z.Trim())
            .LastOrDefault(z => z.StartsWith("VORAB=", StringComparison.Ordinal));

        if (zeile is null)
        {
            return new BasisVorabErgebnis(Fehler, $"VORAB=fehler:keine Ausgabe (Exit {exitCode})");
        }

        var wert = zeile["VORAB=".Length..];
        // The state is the word before the first space or colon; e.g. "bereit:2026/07/06" gives
        // "bereit".
        var zustand = wert.Split([' ', ':'], 2)[0];

        return zustand switch
        {
            Bereit or Nichts or Aufgegeben when exitCode == 0 => new(zustand, zeile),
            Unvollstaendig => new(Unvollstaendig, zeile),
            _ => new(Fehler, zeile),
        };
    }
}

/// <summary>
/// Der Basissprung vor dem Systemstart.
/// </summary>
public interface IBasisBeimStart
{
    /// <summary>Ob der Sprung für den nächsten Start bereitliegt.</summary>
    bool IstBereit { get; }

    /// <summary>Startet den Vorabdurchgang und wertet ihn aus.</summary>
    Task<BasisVorabErgebnis> VorabAsync();

    /// <summary>Entschärft den vorbereiteten Sprung.</summary>
    Task EntschaerfenAsync();

    /// <summary>Das Ergebnis des letzten Sprungs; null, wenn keines vorliegt.</summary>
    BasisBeimStartErgebnis? LiesErgebnis();
}
