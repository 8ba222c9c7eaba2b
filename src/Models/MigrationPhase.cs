namespace PrisaVan.Models;

/// <summary>
/// Status der echten Migration auf zenrono-next.
/// </summary>
public enum MigrationPhase
{
    /// <summary>Noch keine Migration (Wert eines frischen Zustands).</summary>
    Idle,
    Running,
    AwaitingConfirmation,
    Paused,
    Rollback,
    Failed,
    Completed,
}
