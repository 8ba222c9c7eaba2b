using System.Text.Json.Nodes;

namespace PrisaVan.Models
{
    public class SystemAusEinstellung
    {
        public string? SystemAusUhrzeit { get; set; }
        public bool KassenserverBestaetigt { get; set; }
        public bool Kassenserver { get; set; }

        /// <summary>
        /// Fehler der Einstellung (null = gueltig oder keine Uhrzeit gesetzt):
        /// eine Uhrzeit HH:MM, und der Kassenserver nur in der bestaetigten Form.
        /// </summary>
        public string? Fehler(bool istKassenserver)
        {
            // The time is normalised first; null here means no shutdown time is set, and that
            // counts as valid.
            string? uhrzeit = BildschirmEnergie.Leer(SystemAusUhrzeit);
            if (uhrzeit is null) return null;
            if (!BildschirmEnergie.IstUhrzeit(uhrzeit))
                return "Ungueltige Uhrzeit fuer System ausschalten (erwartet HH:MM)";
            // A box that is the till server needs the explicit confirmation; other boxes skip this
            // check.
            if (istKassenserver && !KassenserverBestaetigt)
                return "Diese Box ist Kassenserver — Ausschalten bitte ausdruecklich bestaetigen";
            return null;
        }
    }
}
