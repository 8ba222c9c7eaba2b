namespace PrisaVan.Models;

/// <summary>
/// Stand der Kassen-Vorbereitung nach dem Umbau Ubuntu → Arch, wie er in die Statusdatei geht.
/// </summary>
public sealed record VorbereitungsStand
{
    /// <summary>"laeuft", "gestoert" oder "freigegeben".</summary>
    public string Zustand { get; init; } = string.Empty;
    public string Schritt { get; init; } = string.Empty;
    /// <summary>Nummer der gerade indizierten Datenbank.</summary>
    public int Datenbank { get; init; }
    public int Datenbanken { get; init; }
    public int? Views { get; init; }
    /// <summary>Name der gerade indizierten Datenbank.</summary>
    public string? Aktuell { get; init; }
    /// <summary>Beginn des Umbau-Laufs (UTC).</summary>
    public DateTime Beginn { get; init; }
    /// <summary>Zeitpunkt dieses Stands (UTC).</summary>
    public DateTime Stand { get; init; }
    public string? Grund { get; init; }
    public double? IndexSekunden { get; init; }
    public int Uebersprungen { get; init; }
}
