/*
 * Contract for starting a cloud migration by online name and sync link, then polling its status;
 * both calls can be cancelled.
 */
using PrisaVan.Models;

namespace PrisaVan.Interfaces;

public interface ICloudMigrationClient
{
    Task<CloudMigrationTriggerResult> TriggerAsync(string onlineName, string syncLink, CancellationToken ct = default);
    Task<CloudMigrationStatusResult> GetStatusAsync(string onlineName, CancellationToken ct = default);
}
