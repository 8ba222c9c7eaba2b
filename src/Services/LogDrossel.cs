using System.Collections.Concurrent;

namespace PrisaVan.Services;

/// <summary>
/// Sperrt die Wiederholung einer Meldung je Schlüssel für einen zeitlichen Abstand.
/// </summary>
public sealed class LogDrossel
{
    /// <summary>
    /// Per key, this holds the time of the last release and how many repeats were held back since
    /// then.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTimeOffset Zuletzt, int Unterdrückt)> _zuletzt = new();
    private readonly TimeProvider _uhr;
    private TimeSpan abstand;

    public LogDrossel(TimeSpan abstand, TimeProvider? uhr = null)
    {
        this.abstand = abstand;
        _uhr = uhr ?? TimeProvider.System;
    }

    /// <summary>
    /// True, wenn die Meldung jetzt geschrieben werden darf. <paramref name="unterdrueckt"/> liefert
    /// die Zahl der seit der letzten Freigabe unterdrückten Wiederholungen.
    /// </summary>
    public bool Darf(string schluessel, out int unterdrueckt)
    {
        var jetzt = _uhr.GetUtcNow();
        var frei = false;
        var verschluckt = 0;

        // Under contention the update delegate can run more than once. Each run sets the flags
        // anew, so the flags come from the run that was stored.
        _zuletzt.AddOrUpdate(
            schluessel,
            _ =>
            {
                // The first call for a key is always released.
                frei = true;
                return (jetzt, 0);
            },
            (_, alt) =>
            {
                // With a 10 s gap, a release at 0 s, then calls at 3 s and 5 s are held back. A
                // call at 10 s is released with unterdrueckt = 2. Held-back calls do not move the
                // time forward.
                if (jetzt - alt.Zuletzt >= abstand)
                {
                    frei = true;
                    verschluckt = alt.Unterdrückt;
                    return (jetzt, 0);
                }

                frei = false;
                return (alt.Zuletzt, alt.Unterdrückt + 1);
            });

        unterdrueckt = verschluckt;
        return frei;
    }

    /// <summary>Gibt die Meldung frei, etwa wenn das Gerät wieder geantwortet hat.</summary>
    public void Zuruecksetzen(string schluessel) => _zuletzt.TryRemove(schluessel, out _);
}
