using PrisaVan.Models;

namespace PrisaVan.Interfaces;

/// <summary>
/// Steuert den Probelauf von zenrono-next mit einer Kopie der Daten.
/// </summary>
public interface ITestMigrationOrchestrator
{
    /// <summary>Gespeicherter Zustand des Probelaufs.</summary>
    TestMigrationState GetState();

    /// <summary>Startet den Probelauf; liefert die Protokollzeilen.</summary>
    IObservable<string> Start(bool frischeKopie = false, CancellationToken ct = default, bool aufraeumen = false);

    /// <summary>Beendet den Probelauf und schaltet die Kasse zurück auf Classic.</summary>
    IObservable<string> Stop(CancellationToken ct = default);

    /// <summary>Löscht die Testkopie.</summary>
    IObservable<string> Discard(CancellationToken ct = default);
}
