namespace PrisaVan.Models;

/// <summary>
/// Zuletzt abgeschlossener Schritt der Migration; die Reihenfolge ist der Ablauf (der Orchestrator vergleicht mit &lt; und &gt;).
/// </summary>
public enum MigrationStep
{
    /// <summary>Noch kein Schritt (Wert eines frischen Zustands).</summary>
    None,
    /// <summary>Anderer Name für <see cref="None"/>.</summary>
    Idle = None,
    Preflight,
    AwaitingConfirmation,
    Freeze,
    SwitchToNext,
    CloudMigrate,
    CleanSlate,
    LocalReconfigure,
    Done,
    /// <summary>Anderer Name für <see cref="Done"/>.</summary>
    Finished = Done,
    /// <summary>Anderer Name für <see cref="Done"/>.</summary>
    Abgeschlossen = Done,
}
