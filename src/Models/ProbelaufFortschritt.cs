/*
 * Mutable snapshot of a test run's progress: copied and total counts, document counts of test copy
 * and source, deletions, rate and remaining time, and the index jobs seen at measurement time.
 */
namespace PrisaVan.Models
{
    // Dauer-Probelauf (c1.83): Phase des Probelaufs insgesamt.
    public class ProbelaufFortschritt
    {
        public FortschrittsAbschnitt Abschnitt { get; set; }
        public long? Kopiert { get; set; }
        public long? Gesamt { get; set; }
        public long? DokumenteTestkopie { get; set; }
        public long? DokumenteQuelle { get; set; }
        public long? Geloescht { get; set; }
        public double? RateProMinute { get; set; }
        public double? RestzeitMinuten { get; set; }
        public string RestzeitHinweis { get; set; }
        public DateTime GemessenAm { get; set; }
        /// <summary>
        /// Defaults to true, so a new snapshot counts as an estimate.
        /// </summary>
        public bool IstSchaetzung { get; set; } = true;
        public string Zeile { get; set; }
        public List<IndexAufgabe> IndexAufgaben { get; set; } = new();
    }
}
