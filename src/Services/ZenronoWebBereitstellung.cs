/*
 * Makes sure the dikasweb package is installed through pacman and starts its systemd unit, using
 * IOsToolsService for all system calls. PaketSicherstellenAsync first queries the package. If it
 * is missing, it loops: it waits for the package database to be free, runs the install, and
 * retries on lock contention while attempts remain. StartenAsync records the unit's prior enabled
 * and active state before enabling and starting it, so a caller can restore that state.
 * InstallierenUndStartenAsync chains the two and does nothing on non-Linux systems.
 */
using PrisaVan.Interfaces;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

public sealed record FrontendZustand(bool WarEnabled, bool WarActive);

public sealed class ZenronoWebBereitstellung
{
    /// <summary>
    /// Stands for "enabled and active" whenever the real prior state cannot be queried.
    /// </summary>
    public static readonly FrontendZustand Unbekannt = new(true, true);

    private readonly IOsToolsService _os;

    public ZenronoWebBereitstellung(IOsToolsService os)
    {
        _os = os;
    }

    public async Task<bool> PaketSicherstellenAsync(
        Action<string> log,
        (TimeSpan Wartezeit, int Versuche)? sperre = null,
        CancellationToken abbruch = default)
    {
        log("Prüfe ZenronoWeb Installation...");

        var check = await _os.RunProgAsync("pacman", ["-Qi", "dikasweb"]);
        // Exit code 0 from "pacman -Qi" means the package is present, so nothing is installed.
        if (check.ExitCode == 0) return true;

        // A missing or non-positive attempt count becomes 1. With one attempt the loop always
        // returns before reaching the delay, so sperre is only dereferenced when more than one
        // attempt was requested.
        var versuche = Math.Max(1, sperre?.Versuche ?? 1);
        for (var versuch = 1; ; versuch++)
        {
            if (!await _os.EnsurePacmanDbUnlockedAsync(log))
            {
                if (versuch >= versuche)
                {
                    log("Fehler bei ZenronoWeb Installation: ein anderer pacman-Lauf hält die Paket-Datenbank — es wurde nichts installiert, bitte gleich erneut versuchen");
                    return false;
                }

                // After logging, control continues to the delay at the end of the loop and then
                // tries again.
                log($"Paket-Datenbank von einem anderen pacman-Lauf gesperrt (Versuch {versuch} von {versuche}) — " +
                    $"warte {sperre!.Value.Wartezeit.TotalSeconds:0} s und versuche es erneut");
            }
            else
            {
                log("ZenronoWeb nicht installiert, installiere Paket...");

                // pacman braucht root-Rechte, daher über sudo. "--noconfirm" steht hinter "pacman",
                // damit sudo es nicht als eigene Option liest.
                var install = await _os.RunProgAsync("/usr/bin/sudo",
                    ["pacman", "-Sy", "dikasweb", "--noconfirm"]);

                if (!string.IsNullOrWhiteSpace(install.Output))
                    log(install.Output);

                if (install.ExitCode == 0)
                    return true;

                // A retry happens only when attempts remain and the output mentions a database
                // lock; any other failure ends the loop with false.
                if (versuch < versuche && IstFremdeSperre(install))
                {
                    log($"Paket-Datenbank von einem anderen pacman-Lauf gesperrt (Versuch {versuch} von {versuche}) — " +
                        $"warte {sperre!.Value.Wartezeit.TotalSeconds:0} s und versuche es erneut");
                }
                else
                {
                    // Standard error is preferred for the message, and standard output is used
                    // when it is blank.
                    var fehlertext = string.IsNullOrWhiteSpace(install.Error) ? install.Output?.Trim() : install.Error.Trim();
                    log($"Fehler bei ZenronoWeb Installation: {fehlertext}");
                    return false;
                }
            }

            // The cancellation token only affects this wait; cancelling during it ends the method
            // with a cancellation exception.
            await Task.Delay(sperre!.Value.Wartezeit, abbruch);
        }
    }

    internal static bool IstFremdeSperre(ProcessResult ergebnis) =>
        (ergebnis.Error ?? string.Empty).Contains("unable to lock database", StringComparison.Ordinal) ||
        (ergebnis.Output ?? string.Empty).Contains("unable to lock database", StringComparison.Ordinal);

    /// <summary>Startet den Frontend-Dienst und liefert seinen VORHER-Zustand zurück.</summary>
    public async Task<FrontendZustand> StartenAsync(Action<string> log)
    {
        // Vor dem Umschalten, sonst haben wir nichts mehr zurückzugeben.
        var unit = await _os.GetUnitStatusAsync("dikasweb");
        // A failed status query yields Unbekannt rather than false values.
        var vorher = unit.AbfrageGeglueckt
            ? new FrontendZustand(unit.Enabled, unit.Active)
            : Unbekannt;

        log("Starte ZenronoWeb Service...");
        // Enabling comes before starting, so the unit is also set to start on boot.
        await _os.SystemdAsync("dikasweb", SystemdAction.Enable);
        await _os.SystemdAsync("dikasweb", SystemdAction.Start);
        return vorher;
    }

    /// <summary>Installieren und starten — für Vorgänge, die den Dienst frisch einrichten.</summary>
    public async Task<(bool Ok, FrontendZustand Vorher)> InstallierenUndStartenAsync(Action<string> log)
    {
        // On non-Linux systems this reports success with Unbekannt and touches nothing.
        if (!_os.IsLinux) return (true, Unbekannt);

        // Called without sperre, so exactly one install attempt is made.
        var ok = await PaketSicherstellenAsync(log);
        if (!ok) return (false, Unbekannt);

        var vorher = await StartenAsync(log);
        return (true, vorher);
    }
}
