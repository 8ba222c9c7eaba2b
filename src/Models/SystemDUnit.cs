/*
 * State of a system unit as queried: enablement, activity, query success and raw state text.
 */
namespace PrisaVan.Models
{
    public class SystemDUnit
    {
        public string Name { get; set; } = string.Empty;
        public bool Enabled { get; set; }
        public bool Active { get; set; }
        public bool AbfrageGeglueckt { get; set; }
        public string? Zustand { get; set; }

        public bool WirdBeendet =>
            Zustand is not null && Zustand.StartsWith("deactivating", StringComparison.Ordinal);

        /// <summary>
        /// True while active or while the state text starts with "deactivating".
        /// </summary>
        public bool LaeuftNoch => Active || WirdBeendet;
    }
}
