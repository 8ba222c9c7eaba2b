namespace PrisaVan.Models;

/// <summary>
/// Fortschrittsmeldung ueber die Datenbanken eines Auftrags.
/// </summary>
/// <param name="Datenbank">Stand des Zaehlers.</param>
/// <param name="Datenbanken">Alle Datenbanken des Auftrags.</param>
/// <param name="Aktuell">Name der gerade bearbeiteten Datenbank.</param>
public sealed record IndexFortschritt(int Datenbank, int Datenbanken, string Aktuell);
