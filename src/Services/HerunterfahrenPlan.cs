using System;
using System.IO;

namespace PrisaVan.Services
{
    /// <summary>
    /// Betriebssystem-Aufruf zum Herunterfahren als reine
    /// Datenberechnung — der Plan ist isoliert testbar.
    /// </summary>
    public static class HerunterfahrenPlan
    {
        /// <summary>
        /// Fähigkeit, die eine Appliance dem Lizenzserver für die
        /// ferngesteuerte Stilllegung meldet.
        /// </summary>
        public const string FaehigkeitName = "ausschalten";

        /// <summary>
        /// Zusätzliche Fähigkeit, die nur der Kassenserver meldet.
        /// </summary>
        public const string KassenserverName = "ausschalten-kassenserver";

        /// <summary>
        /// Die Fähigkeiten, die ein Linux- oder Windows-Rechner dem
        /// Lizenzserver meldet; der Kassenserver meldet zusätzlich
        /// <see cref="KassenserverName"/>. Andere Plattformen melden keine.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> Faehigkeiten(
            bool istLinux, bool istWindows, bool istKassenserver = false)
        {
            // The server capability is reported only together with the basic one and only on Linux
            // or Windows; other platforms get an empty list.
            return (istLinux || istWindows)
                ? (istKassenserver
                    ? new string[] { FaehigkeitName, KassenserverName }
                    : new string[] { FaehigkeitName })
                : Array.Empty<string>();
        }

        /// <summary>Argumente für shutdown.exe: sofort herunterfahren
        /// bzw. sofort neu starten.</summary>
        public static readonly string[] WindowsArgumente = { "/s", "/f", "/t", "0" };
        /// <summary>
        /// /t 0 means no wait, and /f forces running programs to close.
        /// </summary>
        public static readonly string[] WindowsNeustartArgumente = { "/r", "/f", "/t", "0" };
        /// <summary>Pfad zu shutdown.exe im angegebenen
        /// Systemverzeichnis.</summary>
        public static string WindowsProgramm(string systemVerzeichnis) =>
            Path.Combine(systemVerzeichnis, "shutdown.exe");
    }
}
