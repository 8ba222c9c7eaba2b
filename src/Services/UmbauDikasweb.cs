using System.Text.Json;
using PrisaVan.Models;

namespace PrisaVan.Services;

/// <summary>
/// Die Dateien des Umbaus Ubuntu → Arch: die Marke (die mitgenommene config.json der alten
/// dikasweb-Kasse; solange sie liegt, ist das Einrichten nachzuholen) und die Fehlerdatei des
/// letzten gescheiterten Versuchs. Daraus entsteht die neue Web-Konfiguration.
/// </summary>
public static class UmbauDikasweb
{
    /// <summary>Die Marke: liegt sie da, wird die dikasweb-Kasse nach dem Umbau eingerichtet.</summary>
    public static string MarkePfad => Path.Combine(AppPaths.DataDir, "umbau-dikasweb.json");

    /// <summary>Grund des letzten gescheiterten Einrichtens (eine Zeile mit Zeitpunkt).</summary>
    public static string FehlerPfad => Path.Combine(AppPaths.DataDir, "umbau-dikasweb-fehler.txt");

    /// <summary>
    /// Liest die Marke. Ohne Datenbank (AltDatabase) ist sie unbrauchbar: dann fliegt eine
    /// <see cref="InvalidOperationException"/>, und das Einrichten scheitert mit Wiederholung.
    /// </summary>
    public static ZenronoServerConfig MarkeLesen()
    {
        ZenronoServerConfig? marke;
        try
        {
            marke = JsonSerializer.Deserialize<ZenronoServerConfig>(File.ReadAllText(MarkePfad),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"Umbau-Marke {MarkePfad} ist kein gültiges JSON ({ex.Message})", ex);
        }

        if (marke is null || string.IsNullOrWhiteSpace(marke.AltDatabase))
            throw new InvalidOperationException($"Umbau-Marke {MarkePfad} nennt keine Datenbank (AltDatabase)");
        return marke;
    }

    /// <summary>
    /// Die Web-Konfiguration der neuen Kasse: Datenbank und Schlüssel aus der alten Kasse, das
    /// Admin-Passwort aus den Einstellungen; fehlt der alten Kasse der CouchDB-Local-Key, gilt der
    /// der Einstellungen.
    /// </summary>
    public static ZenronoServerConfig WebKonfig(ZenronoServerConfig marke, AppConfig appConfig)
        => ZenronoServerConfigFactory.ForLicense(
            appConfig,
            marke.AltDatabase,
            marke.InitKey,
            marke.JwtSecretKey,
            string.IsNullOrWhiteSpace(marke.CouchLocalKey) ? NullWennLeer(appConfig.CouchLocalKey) : marke.CouchLocalKey);

    /// <summary>
    /// Verwirft eine liegende Marke samt Fehlerdatei, damit kein Umbau mehr nachgeholt wird, und
    /// meldet es mit dem Grund. Ohne Marke geschieht nichts.
    /// </summary>
    public static void MarkeVerwerfen(Action<string> log, string grund)
    {
        if (!File.Exists(MarkePfad))
            return;

        File.Delete(MarkePfad);
        if (File.Exists(FehlerPfad))
            File.Delete(FehlerPfad);
        log($"Umbau-Markierung {MarkePfad} verworfen ({grund}) — der Umbau Ubuntu → Arch wird nicht nachgeholt.");
    }

    private static string? NullWennLeer(string? wert) => string.IsNullOrWhiteSpace(wert) ? null : wert;
}
