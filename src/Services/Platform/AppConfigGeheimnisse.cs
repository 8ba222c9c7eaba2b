using System.Text.Json;
using PrisaVan.Models;

namespace PrisaVan.Services.Platform;

/// <summary>
/// Die Geheimnisse der Einstellungen (Passwoerter, Schluessel, Tokens, Secrets). Was die
/// Systeminformation an die Oberflaeche und ueber den Hub schickt, traegt sie nur geschwaerzt.
/// </summary>
public static class AppConfigGeheimnisse
{
    /// <summary>
    /// Eine tiefe Kopie der Einstellungen, in der jedes Geheimnis leer ist. Die laufenden
    /// Einstellungen bleiben unberuehrt.
    /// </summary>
    public static AppConfig Geschwaerzt(AppConfig config)
    {
        // Tiefe Kopie ueber JSON, wie sie die Einstellungen auch auf der Platte tragen.
        var kopie = JsonSerializer.Deserialize<AppConfig>(JsonSerializer.Serialize(config))!;

        kopie.LicenseKey = null;
        kopie.CouchAdminPassword = null;
        kopie.PendingCouchAdminPassword = null;
        kopie.CouchLocalKey = string.Empty;
        kopie.HardwareAgentMasterSecret = null;
        kopie.AgentDeviceToken = null;
        // Eine Datei mit "DeviceBridge": null oder "Schankanlagen": null laedt diese Teile als null.
        if (kopie.DeviceBridge is { } bruecke)
        {
            bruecke.Secret = null;
        }
        foreach (var schank in kopie.Schankanlagen ?? new())
        {
            schank.SystemPasswort = string.Empty;
        }
        return kopie;
    }
}
