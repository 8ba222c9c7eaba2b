namespace PrisaVan.Models;

/// <summary>
/// Schritt des Probelaufs; die Reihenfolge ist der Ablauf (verglichen wird mit &lt; und &lt;=).
/// </summary>
public enum TestStep
{
    Vorpruefung,
    Kopie,
    /// <summary>Anderer Name für <see cref="Kopie"/>.</summary>
    KopiereProdLokal = Kopie,
    KopieVorbereitet,
    DienstUmgehaengt,
    Migriert,
    Umgeschaltet,
}
