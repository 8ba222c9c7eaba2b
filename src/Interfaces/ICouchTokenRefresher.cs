/*
 * Contract for one cancellable refresh that reports its success as a bool.
 */
namespace PrisaVan.Interfaces;

public interface ICouchTokenRefresher
{
    Task<bool> RefreshAsync(CancellationToken ct = default);
}
