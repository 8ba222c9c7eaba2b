using System;
using System.Collections.Generic;

namespace PrisaVan.Services
{
    /// <summary>
    /// Gleitende Durchsatzrate über die letzten Messungen, mit
    /// Abschätzung der Restzeit.
    /// </summary>
    /// <remarks>
    /// Liefert die Rate pro Minute und die Restzeit in Minuten; statt einer
    /// falschen Schätzung kommt eine Begründung, wenn zu wenige Messungen
    /// vorliegen, der Fortschritt stockt oder die Rate zu stark schwankt.
    /// </remarks>
    public sealed class GleitendeRate
    {
        private const double MindestSpanneSekunden = 60.0;
        private const double MaxSchwankung = 2.0;

        private readonly int _max;
        private readonly List<(DateTime Zeit, long Wert)> _messungen = new();

        public GleitendeRate(int maxMessungen = 10)
        {
            // At least three measurements are kept, because Rate needs three.
            _max = Math.Max(3, maxMessungen);
        }

        public int Anzahl => _messungen.Count;

        public void Add(DateTime zeit, long wert)
        {
            _messungen.Add((zeit, wert));
            if (_messungen.Count > _max)
            {
                // Drops the oldest entry, so the window holds the last _max measurements in order
                // of insertion.
                _messungen.RemoveAt(0);
            }
        }

        public void Zuruecksetzen()
        {
            _messungen.Clear();
        }

        /// <summary>Rate in Mengeneinheiten pro Minute über alle Messungen;
        /// null bei zu kurzer Spanne.</summary>
        public double? RateProMinute()
        {
            return Rate(0, _messungen.Count - 1);
        }

        private double? Rate(int von, int bis)
        {
            // Needs two distinct points and at least three measurements overall.
            if (bis - von < 1 || _messungen.Count < 3)
            {
                return null;
            }
            double spanneSek = (_messungen[bis].Zeit - _messungen[von].Zeit).TotalSeconds;
            // Spans under a minute give no rate, so short bursts do not produce a rate.
            if (spanneSek < MindestSpanneSekunden)
            {
                return null;
            }
            // Per second times 60 gives per minute; e.g. 300 units over 120 s give 150 per minute.
            return (_messungen[bis].Wert - _messungen[von].Wert) / spanneSek * MindestSpanneSekunden;
        }

        /// <summary>Restzeit in Minuten.</summary>
        /// <returns>(Minuten, Begründung wenn nicht abschätzbar)</returns>
        public (double? minuten, string? grund) Restzeit(long? restMenge)
        {
            if (restMenge == null)
            {
                return (null, "Restzeit nicht abschätzbar (Gesamtmenge unbekannt)");
            }
            double? gesamtrate = RateProMinute();
            // Four measurements so that both halves below have at least two points each.
            if (gesamtrate == null || _messungen.Count < 4)
            {
                return (null, "Restzeit nicht abschätzbar (zu wenige Messungen)");
            }
            if (gesamtrate <= 0)
            {
                return (null, "Restzeit nicht abschätzbar (kein Fortschritt messbar)");
            }

            // The middle point belongs to both halves; e.g. with 6 measurements the halves are
            // 0..3 and 3..5.
            int mitte = _messungen.Count / 2;
            double? ersteHaelfte = Rate(0, mitte);
            double? zweiteHaelfte = Rate(mitte, _messungen.Count - 1);
            if (ersteHaelfte == null || zweiteHaelfte == null
                || ersteHaelfte <= 0 || zweiteHaelfte <= 0
                || Math.Max(ersteHaelfte.Value, zweiteHaelfte.Value)
                   / Math.Min(ersteHaelfte.Value, zweiteHaelfte.Value) > MaxSchwankung)
            {
                return (null, "Restzeit nicht abschätzbar (Rate schwankt zu stark)");
            }

            // A negative remaining amount counts as zero, giving a remaining time of 0 minutes.
            double rest = Math.Max(0, restMenge.Value);
            return (rest / gesamtrate, null);
        }
    }
}
