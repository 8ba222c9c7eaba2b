namespace PrisaVan.Models;

/// <summary>Zustand der Stick-Erstellung.</summary>
public sealed record StickStatus
{
    /// <summary>Phase des Auftrags, etwa "laden", "schreiben", "fertig", "fehler" oder "abgebrochen".</summary>
    public string Phase { get; init; } = "";

    /// <summary>Fehlermeldung eines beendeten Laufs, sonst leer.</summary>
    public string Fehler { get; init; } = "";
}
