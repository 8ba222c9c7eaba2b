using PrisaVan.Models;

namespace PrisaVan.Interfaces;

/// <summary>
/// Fragt den lokalen Kern (zenrono-next) nach seinem Status.
/// </summary>
public interface ILocalMigrationClient
{
    /// <summary>Ob zenrono-next aktiv ist oder noch umbaut.</summary>
    Task<NextStatus> GetNextStatusAsync(CancellationToken ct = default);
}
