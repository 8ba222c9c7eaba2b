namespace PrisaVan.Models
{
    public class TestMigrationState
    {
        public TestPhase Phase { get; set; }
        public TestStep Step { get; set; }
        public string? OnlineName { get; set; }
        public string? TestDbName { get; set; }
        public DateTime? KopieAngelegtAm { get; set; }
        /// <summary>
        /// Nullable flags keep the earlier Zenrono Next state, so it can be put back after the
        /// test run; null means not recorded.
        /// </summary>
        public bool? ZenronoNextWarEnabled { get; set; }
        public bool? ZenronoNextWarAktiv { get; set; }
        public bool AufraeumenUebersprungen { get; set; }
        /// <summary>
        /// Derived from the flag on each read and never stored; null when clean-up ran.
        /// </summary>
        public string? AufraeumenHinweis =>
            AufraeumenUebersprungen
                ? "Aufräumen (Alt-Dokumente löschen) wurde im Probelauf NICHT ausgeführt und nicht gemessen."
                : null;
        public ProbelaufFortschritt? Fortschritt { get; set; }
        public string? AktivSeitBoot { get; set; }
        public DateTime? StartedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public string? Error { get; set; }
    }
}
