using PrisaVan.Controllers;
using PrisaVan.Models;
using System.Collections.Generic;

namespace PrisaVan.Interfaces;

/// <summary>
/// Interface für OS- und System-Operationen auf Linux-Systemen.
/// Abstrahiert systemnahe Aufrufe wie systemd-Services, Paketupdates und Datei-Schreibzugriffe.
/// </summary>
public interface IOsToolsService
{
    /// <summary>
    /// Prüft, ob das Betriebssystem Linux ist.
    /// </summary>
    bool IsLinux { get; }

    /// <summary>
    /// Ermittelt die Version des installierten paket
    /// </summary>
    /// <returns>version des paket</returns>
    string PackageVersion { get;}

    /// <summary>
    /// Prüft, ob das PrisaVan-System (prisavan.arch_version) installiert ist.
    /// </summary>
    bool IsPrisaVan10Installed { get; }

    /// <summary>
    /// Name des installierten PrisaVan-System-Pakets, z. B. "prisavan.arch_version".
    /// </summary>
    string ArchPackageName { get; }

    /// <summary>
    /// Installierte Version von PrisaVan-Web ("0.0.0" falls nicht gesetzt).
    /// </summary>
    public string ZenronoWebLocalVersion { get; }

    /// <summary>
    /// Installierte Version von PrisaVan-Next ("0.0.0" falls nicht gesetzt).
    /// </summary>
    public string ZenronoNextLocalVersion { get; }

    /// <summary>
    /// Installierte Version von PrisaVan-ZVT ("0.0.0" falls nicht gesetzt).
    /// </summary>
    string ZenronoZVTVersion { get; }

    /// <summary>
    /// Installierte Version von ZenronoZVT ("0.0.0" falls nicht gesetzt).
    /// </summary>
    string ZenronoZvtVersion { get; }

    /// <summary>
    /// Standard-Zeitlimit der Administrations-Operationen (Einspielen, Wechseln, Zurücksetzen):
    /// 30 Minuten.
    /// </summary>
    static readonly TimeSpan StandardZeitlimit = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Verlängertes Zeitlimit für Upgrade und Versionswechsel im Plattform-Modus
    /// (mit Sync-Upgrade und Migration): 90 Minuten.
    /// </summary>
    static readonly TimeSpan SyuZeitlimit = TimeSpan.FromMinutes(90);

    /// <summary>
    /// Startet und wartet auf einen Prozess auf dem Betriebssystem.
    /// </summary>
    /// <param name="program">Pfad zur ausführbaren Datei</param>
    /// <param name="args">Argumente der Programmausführung</param>
    /// <returns>Das Ergebnis des Programmaufrufs</returns>
    /// <param name="env">Zusätzliche Umgebungsvariablen</param>
    /// <param name="zeitlimit">Höchstlaufzeit des Prozesses (null → <see cref="StandardZeitlimit"/>)
    /// bzw. <see cref="Timeout.InfiniteTimeSpan"/> für unbegrenzt.</param>
    Task<ProcessResult> RunProgAsync(string program, string[]? args = null, IDictionary<string, string>? env = null, TimeSpan? zeitlimit = null);

    /// <summary>
    /// Führt eine systemd-Aktion für eine bestimmte Unit aus.
    /// </summary>
    /// <param name="unit">Der Systemdienstname</param>
    /// <param name="action">Die Aktion, die durchgeführt werden soll</param>
    /// <returns>True, wenn die Aktion erfolgreich ausgeführt wurde, sonst False</returns>
    Task<bool> SystemdAsync(string unit, SystemdAction action);

    /// <summary>
    /// Liefert den aktuell angefragten oder erzwungenen systemd-Status einer Unit.
    /// </summary>
    /// <param name="unit">Der Systemdienstname</param>
    /// <returns>Die Unit-Status-Information</returns>
    Task<SystemDUnit?> GetUnitStatusAsync(string unit);

    /// <summary>
    /// Ruft den aktuellen Systemstatus ab (CPU, RAM, Festplattenkapazität).
    /// </summary>
    /// <returns>Ein SystemStatus-Objekt mit Auslastung und Kapazitäten</returns>
    SystemStatus GetSystemStatus();

    /// <summary>
    /// Ermittelt den freien Speicherplatz im MB.
    /// </summary>
    /// <returns>Freier Speicherplatz in MB</returns>
    /// <remarks>
    /// Im Live-Modus wird der freie Speicher im Overlay-Bereich ermittelt, in welchem Softwareupdates
    /// vorgenommen werden können.
    /// Im Installed-Modus wird der freie Speicher auf der Systempartition ermittelt, welche für Backup
    /// und Update zur Verfügung steht.
    /// </remarks>
    Task<double> GetFreeSpaceAsync();

    /// <summary>
    /// Schreibt eine Datei mit Root-Rechten.
    /// </summary>
    /// <param name="path">ZielPfad der Datei</param>
    /// <param name="content">Inhalt der zu schreibenden Datei</param>
    /// <returns>True, wenn der Vorgang erfolgreich war, sonst False</returns>
    Task<bool> WriteFileAsRootAsync(string path, string content);

    /// <summary>
    /// Mounts the TSE-Iso
    /// </summary>
    /// <param name="srcPath">Src-Path of the ISO-File</param>
    /// <returns>Bool ob success</returns>
    Task<bool> MountTseAsync(string srcPath);

    /// <summary>
    /// Mountet ein Laufwerk vom srcPath nach targetPath.
    /// </summary>
    /// <param name="srcPath">Quell-Pfad (ISO, Image, Device)</param>
    /// <param name="targetPath">Zielpfad</param>
    /// <param name="mountOptions">Optionen für mount -o (z.B. "loop,ro")</param>
    /// <param name="fsType">Dateisystemtyp (z.B. "iso9660")</param>
    /// <returns>True im Erfolgsfall</returns>
    Task<bool> MountDriveAsync(string srcPath, string targetPath, string? mountOptions = null, string? fsType = null);

    /// <summary>
    /// Aktiviert oder deaktiviert einen systemd-Dienst.
    /// </summary>
    /// <param name="name">Name des Dienstes</param>
    /// <param name="enable">True, um den Dienst zu aktivieren, false um ihn zu deaktivieren</param>
    /// <param name="active">Optional: Status des Dienstes setzen(aktiv/inaktiv)</param>
    /// <returns>True im Erfolgsfall</returns>
    Task<bool> UpdateServiceAsync(string name, bool enable, bool? active = null);

    /// <summary>
    /// Liest die Versionen der installierten Software-Komponenten aus 
    /// - Web    (PrisaVan.Web)
    /// - Ionic4 (ZenronoNext)
    /// </summary>
    Task ReadVersionsAsync();

    /// <summary>
    /// Stellt sicher, dass die pacman-Datenbank entsperrt ist.
    /// </summary>
    Task<bool> EnsurePacmanDbUnlockedAsync(Action<string>? log = null);


    /// <summary>
    /// Führt einen System-Update, der die Systempakete und Systemkomponenten update 
    /// </summary>
    /// <returns></returns>
    IObservable<string> UpgradeSystem();

    /// <summary>
    /// Führt einen Update für die jeweiligen System-Komponenten aus. 
    /// </summary>
    /// <param name="appName">Name der Übergebenen Paket</param>
    /// <returns></returns>
    IObservable<string> UpgradeApp(string appName, bool restartService = true);

    /// <summary>
    /// Innehält ein app pockage zur älteren versions
    /// </summary>
    /// <param name="paket">Name des Paket</param>
    /// <returns></returns>
    IObservable<string> DowngradeApp(string paket);

    /// <summary>
    /// Liefert alle eingespielten (vorversionierten) Komponenten — die Quellen für den
    /// zweiten Downgrade-Schritt.
    /// </summary>
    Task<IReadOnlyList<VorversionInfo>> VorversionenAsync();
    /// <summary>
    /// Runs follow-up work after an update. Its position between the downgrade queries and the VPN
    /// setup implies no ordering, and its contract is only the returned Task, so completion means
    /// the follow-up work is finished. Callers that must not continue before the follow-up is done
    /// have to await it rather than fire and forget.
    /// </summary>
    Task UpdateNachlaufAsync();
    /// <summary>
    /// Sets up the VPN from the given license and reports progress as a stream of text lines, like
    /// the upgrade and downgrade operations. Because the result is an IObservable, nothing is
    /// promised to run until a subscriber attaches, and each subscription may start the work again,
    /// so subscribe once. Errors arrive through OnError rather than as a return value, and the end
    /// of the setup is signalled by OnCompleted. A caller that only awaits a Task will therefore
    /// not see failures unless it observes the stream.
    /// </summary>
    IObservable<string> SetupVpn(SystemLicense license);

    /// <summary>
    /// Stellt beim Wechsel in einen Online-Modus die Kunden-VPN-Identität auf den Sync-Link um.
    /// </summary>
    Task<bool> MigrateCustomerVpnToSyncKeyAsync(string onlineName, string syncLink);

    /// <summary>
    /// Prüft die Erreichbarkeit einer URL mit mehreren Wiederholungen und gibt bei Erfolg true zurück
    /// </summary>
    /// <param name="url">URL, die geprüft werden soll</param>
    /// <param name="intervalMs">Intervall in Millisekunden zwischen den Versuchen</param>
    /// <param name="maxRetries">Maximale Anzahl an Prüfungen</param>
    /// <param name="cancellationToken">Vom Aufrufer verwaltetes Stopp-Signal</param>
    /// <returns>True, wenn die URL erreichbar ist</returns>
    Task<bool> CheckUrlAsync(string url, int intervalMs, int maxRetries, CancellationToken cancellationToken = default);

    /// <summary>
    /// Schreibt die Backend-Konfigurationsdatei, standardmäßig nach /opt/dikasweb/config.json.
    /// </summary>
    Task<bool> SaveWebConfigFileAsync(ZenronoServerConfig config, string targetPath = "/opt/dikasweb/config.json");

    /// <summary>
    /// Liest die Versionen der installierten Software-Komponenten synchron aus.
    /// </summary>
    void ReadVersions();

    /// <summary>
    /// Prüft, ob das Betriebssystem Windows ist.
    /// </summary>
    public bool IsWindows => OperatingSystem.IsWindows();
}
