using PrisaVan.Models;

namespace PrisaVan.Services;

/// <summary>
/// Entscheidet, ob der Dienst neu gestartet werden darf. Probelauf, Migration und
/// Installation sperren den Neustart zum Schutz laufender Vorgänge; mit Erzwingen
/// wird die Sperre bewusst übergangen. Reine Entscheidung ohne Laufzeit-Nebenwirkungen.
/// </summary>
public static class NeustartSperre
{
    public static NeustartEntscheidung Pruefe(
        TestPhase probelauf,
        MigrationPhase migration,
        bool installationLaeuft,
        bool erzwingen)
    {
        // The check order sets the priority. Only the first matching lock becomes the reason, and
        // a paused migration counts as a lock.
        string? sperre = null;
        if (probelauf == TestPhase.Running)
            sperre = "Ein Probelauf der Migration läuft";
        else if (migration is MigrationPhase.Running or MigrationPhase.Paused)
            sperre = "Eine Migration läuft";
        else if (installationLaeuft)
            sperre = "Eine Installation läuft";

        if (sperre is null)
            return new NeustartEntscheidung(true, false, null);

        // A forced restart still carries the lock reason so the override stays visible.
        return erzwingen
            ? new NeustartEntscheidung(true, true, sperre)
            : new NeustartEntscheidung(false, false, sperre);
    }
}
