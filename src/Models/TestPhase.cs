namespace PrisaVan.Models;

/// <summary>
/// Phase des Probelaufs.
/// </summary>
public enum TestPhase
{
    /// <summary>Keine Testkopie vorhanden (Wert eines frischen Zustands).</summary>
    Ready,
    /// <summary>Der Probelauf wird gestartet (Vorprüfung bis Umschaltung).</summary>
    Running,
    /// <summary>Anderer Name für <see cref="Running"/>.</summary>
    Starting = Running,
    /// <summary>Anderer Name für <see cref="Running"/>.</summary>
    Preparing = Running,
    /// <summary>Anderer Name für <see cref="Running"/>.</summary>
    Syncing = Running,
    /// <summary>Die Kasse läuft auf dem Testsystem.</summary>
    Active,
    /// <summary>Beendet; die Testkopie liegt zur Weiterverwendung bereit.</summary>
    Prepared,
    Failed,
}
