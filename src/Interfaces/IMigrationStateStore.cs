using PrisaVan.Models;

namespace PrisaVan.Interfaces;

/// <summary>
/// Speichert den Zustand der echten Migration.
/// </summary>
public interface IMigrationStateStore
{
    MigrationState Load();
    void Save(MigrationState state);
}
