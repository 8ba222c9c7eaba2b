namespace PrisaVan.Models;

/// <summary>
/// Ergebnis eines Index-Aufbaus.
/// Fertig=true bedeutet: alle Datenbanken + Views wurden verarbeitet.
/// Zeitlimit=true bedeutet: das Zeitfenster wurde ausgeschoepft.
/// </summary>
public sealed record IndexAufbau(
    bool Fertig,
    bool Zeitlimit,
    string Grund,
    int Datenbanken,
    int Views,
    int Uebersprungen,
    TimeSpan Dauer);
