using PrisaVan.Models;

namespace PrisaVan.Interfaces;

/// <summary>Fragt den TSE-Zustand bei der lokalen Kasse ab.</summary>
public interface ILocalTseProbe
{
    /// <summary>Der TSE-Zustand; null, wenn er nicht abfragbar ist.</summary>
    Task<TseStatus?> GetAsync(CancellationToken ct = default);
}
