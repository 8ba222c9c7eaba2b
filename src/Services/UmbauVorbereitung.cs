using System.Text.Json;
using PrisaVan.Models;

namespace PrisaVan.Services;

/// <summary>
/// Die Statusdatei der Kassen-Vorbereitung nach dem Umbau Ubuntu → Arch: aus ihr zeigt die
/// Hinweisseite, ob die Vorbereitung läuft, gestört ist oder die Kasse freigegeben wurde.
/// </summary>
public static class UmbauVorbereitung
{
    /// <summary>Pfad der Statusdatei.</summary>
    public static string StatusPfad => Path.Combine(AppPaths.DataDir, "umbau-vorbereitung.json");

    /// <summary>
    /// Schreibt den Stand über eine Zwischendatei, damit die Hinweisseite nie eine halbe Datei liest.
    /// Scheitert das Schreiben, geht ein Hinweis an <paramref name="warnung"/> — der Vorgang selbst
    /// läuft weiter.
    /// </summary>
    public static void Schreiben(VorbereitungsStand stand, Action<string> warnung)
    {
        var ziel = StatusPfad;
        try
        {
            ConfigService.SchreibeAtomar(ziel, JsonSerializer.Serialize(stand, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            warnung($"Statusdatei {ziel} nicht schreibbar ({ex.Message})");
        }
    }
}
