using PrisaVan.Models;

namespace PrisaVan.Interfaces;

/// <summary>
/// Fragt die Betriebsruhe ab.
/// </summary>
public interface IBetriebsruheClient
{
    /// <summary>
    /// The measurement is set only when the state is Gemessen; for the other two states it is null.
    /// </summary>
    Task<(BetriebsruheAbfrage Lage, BetriebsruheMessung? Messung)> AbfragenAsync(
        CancellationToken ct = default);
}

/// <summary>Der Lagezustand einer Abfrage der Betriebsruhe.</summary>
public enum BetriebsruheAbfrage
{
    /// <summary>Gemessen; die Messung liegt bei.</summary>
    Gemessen,
    /// <summary>Es liegt keine Messung vor.</summary>
    NichtVorhanden,
    /// <summary>Die Betriebsruhe ist nicht messbar.</summary>
    NichtMessbar
}
