using System.Runtime.InteropServices;

namespace PrisaVan.Services;

/// <summary>
/// Zentrale Pfadauflösung für OS-Portabilität.
/// Auf Linux gelten die POSIX-Pfade unter <c>/opt/prisavan</c>. Auf Windows
/// werden stattdessen konfigurierbare Daten- bzw. Programm-Verzeichnisse verwendet.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Veränderliche Laufzeitdaten: prisavan.json, zenrono.lic, serial.txt usw.
    /// Linux: <c>/opt/prisavan</c>. Windows: <c>&lt;CommonApplicationData&gt;\prisavan</c>
    /// (Standard <c>C:\ProgramData\prisavan</c>, überschreibbar per Env-Variable
    /// <c>PRISAVAN_DATA_DIR</c>).
    /// </summary>
    public static string DataDir =>
        ResolveDataDir(
            Environment.GetEnvironmentVariable("PRISAVAN_DATA_DIR"),
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Directory.Exists("/opt/prisavan"));

    /// <summary>Statische Web-UI-Dateien (SPA). Linux: <c>/opt/prisavan/web</c>. Windows: <c>&lt;App&gt;\web</c>.</summary>
    public static string WebDir => RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
        ? Path.Combine(AppContext.BaseDirectory, "web")
        : "/opt/prisavan/web";

    /// <summary>Versionsdatei (Update-Manifest/UI). Linux: <c>/opt/prisavan/version.txt</c>. Windows: <c>&lt;App&gt;\version.txt</c>.</summary>
    public static string VersionFile => RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
        ? Path.Combine(AppContext.BaseDirectory, "version.txt")
        : "/opt/prisavan/version.txt";

    /// <summary>Konfigurationsdatei prisavan.json (im Daten-Verzeichnis).</summary>
    public static string ConfigFile => Path.Combine(DataDir, "prisavan.json");

    /// <summary>Lizenzdatei (im Daten-Verzeichnis).</summary>
    public static string LicenseFile => Path.Combine(DataDir, "zenrono.lic");

    /// <summary>Marker: Windows-Erstsync vollständig abgeschlossen.</summary>
    public static string WindowsInitialSyncFile => Path.Combine(DataDir, "windows-initial-sync-complete.txt");

    /// <summary>Marker: Windows-Erstsync begonnen, aber nicht vollständig abgeschlossen.</summary>
    public static string WindowsInitialSyncStartFile => Path.Combine(DataDir, "windows-initial-sync-started.txt");

    /// <summary>Dateigebundener Migrations-Zustand (überlebt Neustarts).</summary>
    public static string MigrationStateFile => Path.Combine(DataDir, "migration-state.json");

    /// <summary>Datei: Zustand des PrisaVan-Auto-Updates.</summary>
    public static string AutoUpdateStateFile => Path.Combine(DataDir, "auto-update.json");

    /// <summary>Dateigebundener Testmigrations-Zustand (überlebt Neustarts).</summary>
    public static string TestMigrationStateFile => Path.Combine(DataDir, "test-migration-state.json");

    /// <summary>Persistente Datei-Outbox für fehlgeschlagene Fehlermeldungen (JSON Lines).</summary>
    public static string ErrorOutboxFile => Path.Combine(DataDir, "error-outbox.jsonl");

    /// <summary>UI-Ausgabedatei Screen 2.</summary>
    public static string Screen2File => Path.Combine(DataDir, "screen2.txt");

    /// <summary>Update-Zustand (update-state.json).</summary>
    public static string UpdateStateFile => Path.Combine(DataDir, "update-state.json");

    /// <summary>TLS-Verzeichnis (Server-Zertifikat).</summary>
    public static string TlsDir => Path.Combine(DataDir, "tls");

    /// <summary>Marker: installierte PrisaVan-Version (Server-Seite).</summary>
    public static string InstalledVersionFile => Path.Combine(DataDir, "installed-version.txt");

    /// <summary>Marker: installierte Versionsspur der Client-Seite, im gemeinsamen
    /// Daten-Verzeichnis unter <c>zenrono-client</c>.</summary>
    public static string ClientInstalledVersionFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "zenrono-client", "installed-version.txt");

    /// <summary>Marker: Setup läuft (Existenz genügt).</summary>
    public static string SetupInProgressFile => Path.Combine(DataDir, "setup-in-progress.txt");

    /// <summary>Zielverzeichnis für Updates (UpdatesDir).</summary>
    public static string UpdatesDir => Path.Combine(DataDir, "updates");

    /// <summary>
    /// Legt das Daten-Verzeichnis an (<c>Directory.CreateDirectory</c>).
    /// Fehler werden hier nicht abgefangen, sondern an den Aufrufer weitergegeben.
    /// </summary>
    public static void EnsureDataDir()
    {
        // CreateDirectory does nothing if the directory already exists. DataDir is resolved again
        // on every access, so a changed environment variable takes effect.
        Directory.CreateDirectory(DataDir);
    }

    /// <summary>
    /// Reine Auflösungslogik von <see cref="DataDir"/>, parametrisiert statt OS-direkt,
    /// damit sie testbar ist. Umgebungsvariablen-Override hat immer Vorrang (OS-unabhängig);
    /// bei leerem Override: Windows vs. Linux.
    /// </summary>
    internal static string ResolveDataDir(string? dataDirOverride, bool isWindows, string? commonAppData, bool optPrisavanExists)
    {
        // A non-empty override is returned unchanged, without normalization. An empty variable
        // counts as unset.
        if (!string.IsNullOrEmpty(dataDirOverride))
        {
            return dataDirOverride;
        }

        if (isWindows)
        {
            // If CommonApplicationData resolves to empty, the fixed default base is used.
            var basis = string.IsNullOrEmpty(commonAppData) ? @"C:\ProgramData" : commonAppData;
            // Trailing separators are trimmed to avoid doubling them. Example: "C:\ProgramData\"
            // becomes "C:\ProgramData\prisavan".
            return basis.TrimEnd('\\', '/') + @"\prisavan";
        }

        // The fallback is relative, so it resolves against the current working directory, not
        // AppContext.BaseDirectory.
        return optPrisavanExists ? "/opt/prisavan" : ".././";
    }
}
