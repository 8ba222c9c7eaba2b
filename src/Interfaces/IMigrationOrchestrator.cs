using PrisaVan.Models;

namespace PrisaVan.Interfaces;

/// <summary>
/// Steuert die echte Migration auf zenrono-next: Preflight per Start, alle weiteren Schritte per Resume.
/// </summary>
public interface IMigrationOrchestrator
{
    /// <summary>Gespeicherter Migrations-Zustand.</summary>
    MigrationState GetState();

    /// <summary>Startet den Preflight; liefert die Protokollzeilen.</summary>
    IObservable<string> Start(CancellationToken ct = default);

    /// <summary>Setzt die Migration nach dem Preflight fort; liefert die Protokollzeilen.</summary>
    IObservable<string> Resume(CancellationToken ct = default);
}
