using PrisaVan.Interfaces;

namespace PrisaVan.Services;

/// <summary>Wartet auf den pacman-Tabellenplatz, statt einen zweiten Aufruf sofort abzuweisen.</summary>
public static class PacmanSperre
{
    public static readonly TimeSpan TaktStandard = TimeSpan.FromSeconds(10);
    public const int VersucheStandard = 60;

    /// <summary>
    /// Prüft den pacman-Tabellenplatz, und wenn ein anderer Lauf ihn hält, wartet sie kurz und prüft erneut —
    /// höchstens `versuche` Mal (Vorgabe: 60, also etwa zehn Minuten). Liefert false, wenn die Obergrenze erreicht
    /// ist.
    /// </summary>
    public static async Task<bool> PacmanSperreAbwartenAsync(this IOsToolsService os, Action<string>? log = null,
        TimeSpan? takt = null, int versuche = VersucheStandard, CancellationToken abbruch = default)
    {
        var pause = takt ?? TaktStandard;
        // Values below 1 still allow one check, so a zero or negative count never skips the lock
        // test entirely.
        var hoechstens = Math.Max(1, versuche);
        var versuch = 1;
        while (true)
        {
            if (await os.EnsurePacmanDbUnlockedAsync(log)) return true;

            // The last failed check returns at once instead of sleeping again, so 60 checks at 10
            // s wait about 590 s in total.
            if (versuch >= hoechstens)
            {
                log?.Invoke($"Ein anderer pacman-Lauf hält die Paket-Datenbank seit {versuch} Prüfungen — es wurde nichts gestartet.");
                return false;
            }

            log?.Invoke($"Ein anderer pacman-Lauf hält die Paket-Datenbank — warte {pause.TotalSeconds:0} s (Prüfung {versuch} von {hoechstens}).");
            // Cancellation throws OperationCanceledException here rather than returning false.
            await Task.Delay(pause, abbruch);
            versuch++;
        }
    }
}
