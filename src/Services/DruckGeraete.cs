using System;
using System.IO;

namespace PrisaVan.Services
{
    /// <summary>
    /// Erkennt, ob an einer Kasse Druckgeraete (USB-Drucker oder serielle Schnittstellen)
    /// angeschlossen sind.
    /// </summary>
    public static class DruckGeraete
    {
        /// <summary>Is there any printing device reachable on this machine at all?</summary>
        public static bool Vorhanden() => Vorhanden("/");

        /// <summary>
        /// Testfassung: liest ab dem uebergebenen Wurzelverzeichnis statt von "/".
        /// </summary>
        public static bool Vorhanden(string wurzel)
        {
            // Checks numbers 0 to 3, the same ones FuerPort assigns ports to.
            for (var nummer = 0; nummer < 4; nummer++)
            {
                if (File.Exists(Path.Combine(wurzel, "dev", "usb", $"lp{nummer}"))) return true;

                // class/tty is the kernel's own list of which ttys exist at all.
                var typ = Path.Combine(wurzel, "sys", "class", "tty", $"ttyS{nummer}", "type");
                // A ttyS entry only counts when its type is non-zero, so ports with no hardware
                // behind them are not reported as printers.
                if (IstEchteSerielle(typ)) return true;
            }
            return false;
        }

        /// <summary>
        /// Wo diese Kasse ein Druckgerät <paramref name="port"/> lesen lässt.
        /// </summary>
        /// <returns>
        /// Pfad, Bitrate (-1 = USB-Druckerklasse) und die Geraetenummer.
        /// <c>null</c> bei Ports außerhalb der Vergabereihe.
        /// </returns>
        /// <remarks>
        /// 9100+n = /dev/usb/lp n (roh, n = 0..3),
        /// 9105+n = /dev/ttyS n @19200 (n = 0..3),
        /// 9109+n = /dev/ttyS n @9600 (n = 0..3).
        /// </remarks>
        public static (string Pfad, int Bitrate, int SerielleNummer)? FuerPort(int port)
        {
            // Example: port 9101 maps to /dev/usb/lp1, bitrate -1, number 1. Port 9104 is in no
            // range and gives null.
            if (port >= 9100 && port <= 9103)
                return ($"/dev/usb/lp{port - 9100}", -1, port - 9100);
            if (port >= 9105 && port <= 9108)
                return ($"/dev/ttyS{port - 9105}", 19200, port - 9105);
            // Example: port 9110 maps to /dev/ttyS1 at 9600. Ports 9106 and 9110 therefore share
            // the same device at different speeds.
            if (port >= 9109 && port <= 9112)
                return ($"/dev/ttyS{port - 9109}", 9600, port - 9109);
            return null;
        }

        /// <summary>
        /// Gibt es an dem angegebenen Port ein Geraet?
        /// Anders als <see cref="Vorhanden()"/> zaehlt hier nur das Geraet, das zu diesem Port gehoert.
        /// Fuer einen nicht vergebenen Port gibt es kein Geraet.
        /// </summary>
        public static bool AmPort(int port) => AmPort(port, "/");

        public static bool AmPort(int port, string wurzel)
        {
            var zuordnung = FuerPort(port);
            if (zuordnung == null) return false;
            var (_, bitrate, serielle) = zuordnung.Value;
            // -1 marks the USB printer class, so only the device node is checked and no tty type
            // is read.
            if (bitrate == -1)
                return File.Exists(Path.Combine(wurzel, "dev", "usb", $"lp{serielle}"));

            var typ = Path.Combine(wurzel, "sys", "class", "tty", $"ttyS{serielle}", "type");
            return IstEchteSerielle(typ);
        }

        private static bool IstEchteSerielle(string typDatei)
        {
            try
            {
                // Typ 0 = unbekannt: Schnittstelle ohne echte Hardware.
                if (!File.Exists(typDatei)) return false;
                var typ = File.ReadAllText(typDatei).Trim();
                // An empty or "0" type counts as no device.
                return typ.Length > 0 && typ != "0";
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
