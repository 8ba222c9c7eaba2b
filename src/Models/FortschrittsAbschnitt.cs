namespace PrisaVan.Models;

/// <summary>
/// Abschnitt, in dem der Probelauf gerade Fortschritt macht.
/// </summary>
public enum FortschrittsAbschnitt
{
    Kopie,
    Aufraeumen,
    Umbau,
    IndexAufbau,
}
