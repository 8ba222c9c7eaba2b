using System.Text.Json;
using PrisaVan.Models;

namespace PrisaVan.Services;

/// <summary>
/// Leser/Deuter der Rolle aus einer prisavan.json — pur, ohne Bezug auf DataDir.
/// </summary>
public static class AppRolleLeser
{
    /// <summary>
    /// Liest die Rolle unter Berücksichtigung des Client-Setups: ist in der Datei keine
    /// gültige Rolle ausdrücklich gesetzt, das Client-Setup aber installiert
    /// (<paramref name="clientMarke"/> existiert), gilt die Rolle client und
    /// <paramref name="istFehler"/> wird gesetzt.</summary>
    public static PrisaVan.Models.AppRolle Lies(string configDatei, string? clientMarke, out string? warnung, out bool istFehler)
    {
        // istFehler must be assigned before any return because it is an out parameter.
        istFehler = false;
        var rolle = Lies(configDatei, out warnung);
        // Any warning means the role was unreadable, invalid or unknown, so it does not count as
        // explicit. An unknown Role value with an installed client marker therefore yields Client.
        var ausdruecklich = warnung == null && HatAusdruecklicheRolle(configDatei);
        // A null marker disables the client override entirely.
        if (ausdruecklich || clientMarke == null || !File.Exists(clientMarke))
        {
            return rolle;
        }

        istFehler = true;
        warnung = $"Rolle in {configDatei} fehlt oder ist nicht lesbar ({warnung ?? "kein \"Role\""}), aber das Client-Setup ist installiert ({clientMarke}) — es gilt die Rolle client.";
        return PrisaVan.Models.AppRolle.Client;
    }

    /// <summary>
    /// Prüft, ob das Wurzelobjekt eine nicht leere, gültige (server/client) <c>Role</c> als Text enthält.</summary>
    public static bool HatAusdruecklichGueltigeRolle(JsonElement wurzel)
    {
        if (wurzel.ValueKind != JsonValueKind.Object
            || !wurzel.TryGetProperty("Role", out var roleElement)
            || roleElement.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(roleElement.GetString()))
        {
            return false;
        }

        // Validity is taken from Deute: a role is valid exactly when Deute produces no warning.
        Deute(roleElement.GetString(), out var hinweis);
        return hinweis == null;
    }

    /// <summary>
    /// Prüft, ob die Datei eine nicht leere <c>Role</c> als Text enthält. Nicht lesbare
    /// Datei oder ungültiges JSON → false.</summary>
    private static bool HatAusdruecklicheRolle(string configDatei)
    {
        try
        {
            // This reads the file a second time. Only I/O, access and JSON errors are turned into
            // false; other exceptions propagate.
            using var dok = JsonDocument.Parse(File.ReadAllText(configDatei));
            return dok.RootElement.ValueKind == JsonValueKind.Object
                && dok.RootElement.TryGetProperty("Role", out var roleElement)
                && roleElement.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(roleElement.GetString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Liest die Rolle: fehlende Datei oder fehlender <c>Role</c>-Schlüssel → Server ohne Hinweis;
    /// unlesbare Datei → Server mit Hinweis; UNGÜLTIGES JSON, kein Text oder unbekannter
    /// <c>Role</c>-Wert → Server mit Hinweis.</summary>
    public static PrisaVan.Models.AppRolle Lies(string configDatei, out string? warnung)
    {
        warnung = null;
        if (!File.Exists(configDatei))
        {
            // A missing file is the normal server case, so no warning is produced.
            return PrisaVan.Models.AppRolle.Server; // bewusst leise: Server-Normalfall
        }

        string inhalt;
        try
        {
            inhalt = File.ReadAllText(configDatei);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            warnung = $"{configDatei} nicht lesbar ({ex.Message}) — es gilt die Rolle server.";
            return PrisaVan.Models.AppRolle.Server;
        }

        try
        {
            using var dok = JsonDocument.Parse(inhalt);
            if (dok.RootElement.ValueKind != JsonValueKind.Object
                || !dok.RootElement.TryGetProperty("Role", out var roleElement))
            {
                // A non-object root, such as an array, or a missing Role key gives Server without
                // a warning.
                return PrisaVan.Models.AppRolle.Server;
            }

            if (roleElement.ValueKind != JsonValueKind.String)
            {
                warnung = $"\"Role\" in {configDatei} ist kein Text ({roleElement.ValueKind}) — es gilt die Rolle server.";
                return PrisaVan.Models.AppRolle.Server;
            }

            return Deute(roleElement.GetString(), out warnung);
        }
        catch (JsonException ex)
        {
            warnung = $"{configDatei} ist ungueltiges JSON ({ex.Message}) — es gilt die Rolle server.";
            return PrisaVan.Models.AppRolle.Server;
        }
    }

    /// <summary>
    /// Deutet den Wert des <c>Role</c>-Felds, Schreibung tolerant.
    /// Unbekannt → Server mit Hinweis (nicht stillschweigend).</summary>
    public static PrisaVan.Models.AppRolle Deute(string? wert, out string? warnung)
    {
        warnung = null;
        var normiert = (wert ?? string.Empty).Trim();
        // Surrounding whitespace is trimmed, so " Client " gives Client. Empty or whitespace-only
        // values give Server silently.
        if (normiert.Length == 0 || normiert.Equals("server", StringComparison.OrdinalIgnoreCase))
        {
            return PrisaVan.Models.AppRolle.Server;
        }

        if (normiert.Equals("client", StringComparison.OrdinalIgnoreCase))
        {
            return PrisaVan.Models.AppRolle.Client;
        }

        warnung = $"Unbekannte Rolle \"{normiert}\" in prisavan.json — es gilt server (erlaubt: server, client).";
        return PrisaVan.Models.AppRolle.Server;
    }
}
