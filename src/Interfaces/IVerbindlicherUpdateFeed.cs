namespace PrisaVan.Interfaces;

/// <summary>Verbindlicher Update-Feed, Client-Seite: ob die Stammverwaltung die Updates dieser Box
/// selbst steuert und ob sie einen Rollout anstoesst.</summary>
public interface IVerbindlicherUpdateFeed
{
    /// <summary>Der Stand des Feeds fuer diese Box; null, wenn er nicht erreichbar ist.</summary>
    Task<VerbindlicherFeedStand?> AbfragenAsync(CancellationToken ct = default);
}

/// <summary>Was der verbindliche Feed fuer diese Box sagt.</summary>
/// <param name="Verwaltet">Die Stammverwaltung holt die Updates selbst; die Box spielt nur auf Anstoss ein.</param>
/// <param name="RolloutAngefordertUtc">Zeit des letzten Sofortanstosses vom Stammserver; null: keiner.</param>
/// <param name="Sofort">Der Anstoss spielt sofort ein, nicht erst im Einspielfenster.</param>
public sealed record VerbindlicherFeedStand(bool Verwaltet, DateTime? RolloutAngefordertUtc, bool Sofort);
