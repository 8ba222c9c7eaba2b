namespace PrisaVan.Services.WindowsDrucker;

// Die von Windows gemeldete Lage eines Druckers als Grund zum Nicht-Annehmen.
// Neben den Status-Bits sperrt auch das Attribut PRINTER_ATTRIBUTE_WORK_OFFLINE (PRINTER_INFO_2, Attributes).
public static class WindowsDruckerStatus
{
    // PRINTER_ATTRIBUTE_WORK_OFFLINE
    private const uint AttributWorkOffline = 0x0000_0400;

    // Sperrende PRINTER_STATUS-Bits, je mit fester Meldung.
    private static readonly (uint Bit, string Meldung)[] Sperrend = new (uint, string)[]
    {
        (0x0000_0002, "meldet einen Fehler"),
        (0x0000_0008, "hat einen Papierstau"),
        (0x0000_0010, "hat kein Papier"),
        (0x0000_0040, "hat ein Papierproblem"),
        (0x0000_0080, "ist offline"),
        (0x0000_1000, "ist nicht verfuegbar"),
        (0x0004_0000, "hat keinen Toner"),
        (0x0010_0000, "wartet auf einen Eingriff am Geraet"),
        (0x0020_0000, "hat zu wenig Speicher"),
        (0x0040_0000, "hat eine offene Klappe"),
    };

    // Null, wenn der Drucker annehmen darf. Das Attribut wird vor dem Status geprueft.
    public static string? Sperrgrund(string druckerName, uint attribute, uint status)
    {
        // An offline attribute returns immediately, so status bits are not reported alongside it.
        if ((attribute & AttributWorkOffline) != 0)
        {
            return $"Drucker {druckerName} ist in Windows offline geschaltet (Drucker offline verwenden).";
        }
        // Every set blocking bit is collected in table order, e.g. 0x18 yields "hat einen
        // Papierstau und hat kein Papier"; bits not in the table are ignored.
        var gemeldet = Sperrend.Where(s => (status & s.Bit) != 0).Select(s => s.Meldung).ToList();
        return gemeldet.Count == 0 ? null : $"Drucker {druckerName} {string.Join(" und ", gemeldet)}.";
    }
}
