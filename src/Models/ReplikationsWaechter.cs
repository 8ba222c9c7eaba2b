/*
 * Models the replication watcher's state: an overall state with cause and reason, the check time,
 * classified per-job states, the number of healing attempts, the next attempt time and the last
 * healing. Kopie builds a new object graph with fresh job and healing objects, so later changes to
 * the original's jobs or last healing do not show in the copy.
 */
namespace PrisaVan.Models
{
    public sealed class ReplikationsWaechterInfo
    {
        /// <summary>
        /// Tiefe Kopie dieses Zustands: Jobs und die letzte Heilung werden mit kopiert.
        /// </summary>
        public ReplikationsWaechterInfo Kopie() => new()
        {
            Zustand = Zustand,
            Ursache = Ursache,
            Grund = Grund,
            GeprueftUtc = GeprueftUtc,
            Jobs = Jobs.Select(j => new ReplikationsJobInfo
            {
                DocId = j.DocId,
                Zustand = j.Zustand,
                FehlerAnzahl = j.FehlerAnzahl,
                Ursache = j.Ursache,
            }).ToList(),
            Heilversuche = Heilversuche,
            NaechsterVersuchUtc = NaechsterVersuchUtc,
            LetzteHeilung = LetzteHeilung is null ? null : new ReplikationsHeilungInfo
            {
                Utc = LetzteHeilung.Utc,
                Stufe = LetzteHeilung.Stufe,
                Ergebnis = LetzteHeilung.Ergebnis,
                Grund = LetzteHeilung.Grund,
            },
        };

        /// <summary>
        /// Starts as "unbekannt" until a state is set.
        /// </summary>
        public string Zustand { get; set; } = "unbekannt";
        public string? Ursache { get; set; }
        public string? Grund { get; set; }
        public DateTimeOffset? GeprueftUtc { get; set; }
        /// <summary>
        /// Kopie enumerates this list, so it must not be null when Kopie is called.
        /// </summary>
        public List<ReplikationsJobInfo> Jobs { get; set; } = new();
        public int Heilversuche { get; set; }
        public DateTimeOffset? NaechsterVersuchUtc { get; set; }
        /// <summary>
        /// Null means no healing is recorded; Kopie keeps it null in the copy.
        /// </summary>
        public ReplikationsHeilungInfo? LetzteHeilung { get; set; }
    }

    /// <summary>Eine Replikationsaufgabe im klassifizierten Zustand.</summary>
    public sealed class ReplikationsJobInfo
    {
        public string DocId { get; set; } = string.Empty;
        public string? Zustand { get; set; }
        public int FehlerAnzahl { get; set; }
        public string? Ursache { get; set; }
    }

    /// <summary>Die letzte Heilung des Replikationswaechters.</summary>
    public sealed class ReplikationsHeilungInfo
    {
        public DateTimeOffset Utc { get; set; }
        public string Stufe { get; set; } = string.Empty;
        public string Ergebnis { get; set; } = string.Empty;
        public string? Grund { get; set; }
    }
}
