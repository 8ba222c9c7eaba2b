/*
 * Estimates how far a test-migration run has got by sampling CouchDB at most once per interval.
 * Each sample reads the test copy's document and deleted-document counts, the source database's
 * document count (read once) and the active indexer tasks. The two counts feed two rolling
 * trackers whose per-minute rates, together with the run's step, decide the phase shown. Each
 * sample builds a ProbelaufFortschritt, stores it on the state and returns its German log line.
 * Any failure other than cancellation returns null and leaves the state untouched.
 */
using System.Globalization;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

/// <summary>
/// Fortschritt des Proben-Neuaufbaus — bewusst geschätzt, nicht geeicht.
/// Zählt sich aus Beobachtung aus: Dokumente und gelöschte Dokumente der Testkopie,
/// Dokumentanzahl der Quelldatenbank und `_active_tasks` (Index-Aufbau in CouchDB).
/// </summary>
public sealed class ProbelaufFortschrittsMesser
{
    private readonly ICouchDbService _couch;
    private readonly TimeSpan _takt;

    /// <summary>
    /// Set only after a full sample. A call that stops early (test database info null, or an
    /// exception) does not use up the interval, so the next call tries again at once.
    /// </summary>
    private DateTime? _letzte;                 // letzter tatsächlicher Zähllauf
    /// <summary>
    /// When the step changes, both trackers are emptied so that rates from the previous step are
    /// not mixed into the new one.
    /// </summary>
    private TestStep? _letzterStep;            // Abschnitt-Wechsel → neu zählen
    private long? _quelle;                     // Dokumentanzahl der Quelldatenbank —
                                               // nur einmal zählen
    private readonly GleitendeRate _docs = new(10);    // Dokumente im Testbetrieb …
    private readonly GleitendeRate _geloescht = new(10); // … und Aufräumwirkung (delCount)

    public ProbelaufFortschrittsMesser(ICouchDbService couch, TimeSpan takt)
    {
        _couch = couch;
        _takt = takt;
    }

    /// <summary>Welchen Abschnitt der Probelauf gerade macht: Kopie, Aufräumen,
    /// Umbau oder Index-Aufbau. Solange Dokumente hinzukommen, gilt der Umbau als
    /// laufend; erst danach zählt ein aktiver Index-Aufbau.</summary>
    public static FortschrittsAbschnitt ErmittleAbschnitt(
        TestStep step, bool aufraeumenUebersprungen,
        double? docRate, double? geloeschtRate, bool indexerAktiv)
    {
        // Relies on the enum order: every step up to and including KopiereProdLokal counts as
        // copying, whatever the rates say.
        if (step <= TestStep.KopiereProdLokal) return FortschrittsAbschnitt.Kopie;
        // The lifted comparison is false for a null rate, so a tracker with too few samples never
        // selects cleanup.
        if (!aufraeumenUebersprungen && geloeschtRate > 0) return FortschrittsAbschnitt.Aufraeumen;
        if (docRate > 0) return FortschrittsAbschnitt.Umbau;
        // Example: a document rate of 0 or null with an indexer task for the test database gives
        // IndexAufbau. Without such a task, the phase falls back to Umbau.
        return indexerAktiv ? FortschrittsAbschnitt.IndexAufbau : FortschrittsAbschnitt.Umbau;
    }

    /// <summary>Höchstens einmal je Takt; Rückgabe ist die Zeile, die im
    /// Protokoll erscheint (null an den stillen Stellen). Misslingen bleibt
    /// still — Beobachtung ohne Folgen.</summary>
    /// <param name="state">Der Probelauf-Zustand.</param>
    /// <param name="quellDb">Name der Quelldatenbank für die Dokumentanzahl.</param>
    /// <param name="testDb">Name der Testdatenbank.</param>
    /// <param name="jetzt">Aktueller Zeitpunkt.</param>
    /// <param name="ct">Abbruch-Token.</param>
    public async Task<string?> MesseAsync(TestMigrationState state, string quellDb, string testDb,
        DateTime jetzt, CancellationToken ct = default)
    {
        // Example with a 30 s interval: a sample at 10:00:00 counts, a call at 10:00:20 returns
        // null, and the call at 10:00:30 samples again.
        if (_letzte is { } letzte && jetzt - letzte < _takt) return null;
        try
        {
            ct.ThrowIfCancellationRequested();
            if (_letzterStep != state.Step) { _docs.Zuruecksetzen(); _geloescht.Zuruecksetzen(); _letzterStep = state.Step; }
            _quelle ??= NurPositiv(await _couch.GetLocalDocCountAsync(quellDb));

            LocalDbInfo? info = await _couch.GetLocalDbInfoAsync(testDb);
            if (info is null) return null;
            IReadOnlyList<CouchTask> aufgaben = await _couch.GetActiveTasksAsync();
            // A null task list is treated as empty. Only tasks of type "indexer" whose database
            // name contains testDb (ordinal comparison) are kept.
            List<IndexAufgabe> index = (aufgaben ?? System.Array.Empty<CouchTask>())
                .Where(t => t.Type == "indexer" && (t.Database?.Contains(testDb, StringComparison.Ordinal) ?? false))
                .Select(t => new IndexAufgabe(testDb, t.DesignDocument, t.Progress))
                .ToList();

            _docs.Add(jetzt, info.DocCount);
            _geloescht.Add(jetzt, info.DocDelCount);
            _letzte = jetzt;

            FortschrittsAbschnitt abschnitt = ErmittleAbschnitt(
                state.Step, state.AufraeumenUebersprungen, _docs.RateProMinute(), _geloescht.RateProMinute(), index.Count > 0);
            var fortschritt = new ProbelaufFortschritt
            {
                Abschnitt = abschnitt,
                DokumenteTestkopie = info.DocCount,
                DokumenteQuelle = _quelle,
                Geloescht = info.DocDelCount,
                IndexAufgaben = index,
                GemessenAm = jetzt,
            };
            switch (abschnitt)
            {
                case FortschrittsAbschnitt.Kopie:
                    fortschritt.Kopiert = info.DocCount;
                    fortschritt.Gesamt = _quelle;
                    fortschritt.RateProMinute = _docs.RateProMinute();
                    (fortschritt.RestzeitMinuten, fortschritt.RestzeitHinweis) =
                        _docs.Restzeit(_quelle is { } q ? q - info.DocCount : null);
                    break;
                case FortschrittsAbschnitt.Aufraeumen:
                    fortschritt.RateProMinute = _geloescht.RateProMinute();
                    fortschritt.RestzeitHinweis = "Restzeit nicht abschätzbar (Gesamtmenge unbekannt)";
                    break;
                case FortschrittsAbschnitt.Umbau:
                    fortschritt.RateProMinute = _docs.RateProMinute();
                    fortschritt.RestzeitHinweis = "Restzeit nicht abschätzbar (Gesamtmenge unbekannt)";
                    break;
                // Index building: no rate and no remaining time, only the fixed note.
                default:
                    fortschritt.RestzeitHinweis = "Restzeit nicht abschätzbar (Gesamtmenge unbekannt)";
                    break;
            }
            fortschritt.Zeile = Zeile(fortschritt);
            // The state's progress is replaced only on a successful sample. After a failed one,
            // the previous value stays.
            state.Fortschritt = fortschritt;
            return fortschritt.Zeile;
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }                 // stiller Fehlschlag darf die Messung nicht stören
    }

    /// <summary>
    /// Zero or negative counts become null, which keeps _quelle open for a later retry.
    /// </summary>
    private static long? NurPositiv(long wert) => wert > 0 ? wert : null;

    private static readonly CultureInfo De = new("de-DE");

    /// <summary>
    /// German number formatting: 12345 becomes "12.345", and null becomes "?".
    /// </summary>
    private static string N(long? v) => v?.ToString("N0", De) ?? "?";

    /// <summary>
    /// A negative rate, such as one caused by shrinking counts, is shown as 0.
    /// </summary>
    private static string Rate(double? r) => r is { } rate
        ? "ca. " + Math.Max(0, rate).ToString("N0", De) + " je Minute"
        : "Rate noch nicht messbar";

    internal static string Zeile(ProbelaufFortschritt f)
    {
        // A computed remaining time takes precedence over the note. The generic note is used only
        // when both are absent.
        string rest = f.RestzeitMinuten is { } m ? "Restzeit ca. " + Dauer(m) : f.RestzeitHinweis ?? "Restzeit nicht abschätzbar";
        // For index building, each task shows its view name and, if known, its percentage. Trim
        // drops the trailing space when the percentage is missing.
        string text = f.Abschnitt switch
        {
            FortschrittsAbschnitt.Kopie => $"Fortschritt (Schätzung): Kopie {N(f.Kopiert)} von {N(f.Gesamt)} Dokumenten, {Rate(f.RateProMinute)}; {rest}.",
            FortschrittsAbschnitt.Aufraeumen => $"Fortschritt (Schätzung): Aufräumen, {N(f.Geloescht)} Alt-Dokumente gelöscht, {Rate(f.RateProMinute)}; {rest}.",
            FortschrittsAbschnitt.IndexAufbau => "Fortschritt: Index-Aufbau läuft ("
                + string.Join(", ", f.IndexAufgaben.Select(a => ((a.Ansicht ?? "?") + " " + (a.Prozent is { } p ? p + " % laut CouchDB" : "")).Trim())) + "); " + rest + ".",
            _ => $"Fortschritt (Schätzung): Umbau, Testkopie {N(f.DokumenteTestkopie)} Dokumente (Quelle {N(f.DokumenteQuelle)}), {Rate(f.RateProMinute)}; {rest}.",
        };
        return text;
    }

    /// <summary>
    /// Examples: 0.3 gives "1 min" (never below 1), and 135 gives "2 h 15 min".
    /// </summary>
    private static string Dauer(double minuten) => minuten < 60
        ? $"{Math.Max(1, Math.Round(minuten)):0} min"
        : $"{(int)(minuten / 60)} h {Math.Round(minuten % 60):0} min";
}
