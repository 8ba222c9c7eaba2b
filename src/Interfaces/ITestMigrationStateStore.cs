using PrisaVan.Models;

namespace PrisaVan.Interfaces;

/// <summary>
/// Speichert den Zustand des Probelaufs.
/// </summary>
public interface ITestMigrationStateStore
{
    TestMigrationState Load();
    void Save(TestMigrationState state);
}
