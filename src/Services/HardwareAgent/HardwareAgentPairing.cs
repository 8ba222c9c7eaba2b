using Zenrono.Api.Contracts.V1.HardwareAgent;
using PrisaVan.Models;

namespace PrisaVan.Services.HardwareAgent;

public static class HardwareAgentPairing
{
    /// <summary>
    /// Returns null when blocked, rejected or unconfigured. Otherwise a stored token wins; without
    /// one, a secret derived from DatabaseName and the master secret is used.
    /// </summary>
    public static AgentKopplung? Resolve(AppConfig config)
    {
        // Gesperrt oder abgewiesen: weder der gespeicherte Token noch die
        // Rueckfallkopplung wird benutzt.
        if (config.AgentGesperrtUtc is not null || config.AgentAbgewiesenUtc is not null)
            return null;

        // Trimmed here and in WarumTokenUngenutzt, so stray whitespace in the file does not make a
        // token invalid.
        var token = config.AgentDeviceToken?.Trim();
        // Nur ein Token mit gueltigem Format und gepruefter Cloud-URL wird benutzt;
        // sonst der Rueckfall auf OnlineName/Secret.
        if (AgentTokenFormat.IstGueltig(token)
            && AgentCloudUrlPruefung.Pruefe(config.AgentCloudUrl, config.AgentAllowedHosts, config.AgentVerboteneHosts,
                out var url, out _))
        {
            return new AgentKopplung(url, null, token);
        }

        var tenant = config.DatabaseName?.Trim();
        var master = config.HardwareAgentMasterSecret?.Trim();
        // Both values are needed for the fallback; either one missing or blank leaves the agent
        // unconfigured.
        if (string.IsNullOrEmpty(tenant) || string.IsNullOrEmpty(master)) return null;

        return new AgentKopplung(
            CloudMigrationClient.BuildTenantBaseUrl(tenant),
            HardwareAgentSecret.Derive(master, tenant),
            DeviceToken: null);
    }

    /// <summary>
    /// Warum der gespeicherte Token nicht verwendet wird, obwohl etwas in der Datei steht —
    /// für den Log, damit der Rückfall auf OnlineName/Secret sichtbar wird statt still zu geschehen.
    /// </summary>
    public static string? WarumTokenUngenutzt(AppConfig config)
    {
        // Returns null in exactly the cases where no fallback warning is wanted: no token, or the
        // device is blocked or rejected.
        if (string.IsNullOrWhiteSpace(config.AgentDeviceToken)) return null;
        if (config.AgentGesperrtUtc is not null || config.AgentAbgewiesenUtc is not null) return null;
        if (!AgentTokenFormat.IstGueltig(config.AgentDeviceToken.Trim())) return "Geraetetoken hat kein gueltiges Format.";
        if (!AgentCloudUrlPruefung.Pruefe(config.AgentCloudUrl, config.AgentAllowedHosts, config.AgentVerboteneHosts,
                out _, out var fehler))
            return fehler;
        return null;
    }
}
