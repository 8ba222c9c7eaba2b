using PrisaVan.Interfaces;
using PrisaVan.Models;

namespace PrisaVan.Services.SystemAus;

/// <summary>
/// Ob gerade ein Vorgang laeuft, der nie mittendrin enden darf: eine Migration (auch pausiert oder beim
/// Zuruecknehmen) oder ein Probelauf (auch solange die Kasse auf dem Testsystem laeuft).
/// </summary>
internal static class LaufenderVorgang
{
    internal static bool Aktiv(IMigrationStateStore migration, ITestMigrationStateStore probelauf) =>
        migration.Load().Status is MigrationPhase.Running or MigrationPhase.Paused or MigrationPhase.Rollback
        || probelauf.Load().Phase is TestPhase.Running or TestPhase.Active;
}
