/*
 * Contract for one cancellable measurement that yields a DienstZustandInfo.
 */
using PrisaVan.Models;

namespace PrisaVan.Interfaces;

public interface IDienstZustandProbe
{
    Task<DienstZustandInfo> MessAsync(CancellationToken ct = default);
}
