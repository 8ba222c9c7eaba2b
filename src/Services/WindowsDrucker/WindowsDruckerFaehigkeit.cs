using PrisaVan.Models;

namespace PrisaVan.Services.WindowsDrucker;

/// <summary>
/// Die Fähigkeit "windows-drucker": dieses Programm kann Windows-Druckern dienen.
/// Gemeldet wird sie unter Windows in jeder Rolle ausser Client.
/// </summary>
public static class WindowsDruckerFaehigkeit
{
    public const string Name = "windows-drucker";

    /// <summary>
    /// Non-Windows systems and the Client role report no capability; an empty array is returned
    /// instead of null.
    /// </summary>
    public static IReadOnlyList<string> Fuer(AppRolle rolle, bool istWindows) =>
        istWindows && rolle != AppRolle.Client ? new[] { Name } : Array.Empty<string>();
}
