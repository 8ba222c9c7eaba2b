using PrisaVan.Models;

namespace PrisaVan.Interfaces;

/// <summary>
/// Die Migrationsaufrufe des Lizenzservers.
/// </summary>
public interface ILicMigrationClient
{
    /// <summary>Aktueller Cloud-DB-Server des Mandanten.</summary>
    Task<LicClientResult<DbConfigData>> GetDbConfigAsync(string onlineName, string syncLink, CancellationToken ct = default);

    /// <summary>Löst das lizenzseitige Vor-Migrations-Backup aus.</summary>
    Task<LicClientResult<PreMigrationBackupData>> TriggerPreMigrationBackupAsync(string onlineName, string syncLink, CancellationToken ct = default);

    /// <summary>Stellt die Lizenz auf zenrono-next um.</summary>
    Task<LicClientResult<SwitchToNextData>> SwitchToNextAsync(string onlineName, string syncLink, CancellationToken ct = default);

    /// <summary>Stellt die Lizenz zurück auf Classic.</summary>
    Task<LicClientResult<RevertToWebData>> RevertToWebAsync(string onlineName, string syncLink, CancellationToken ct = default);
}
