namespace PrisaVan.Models;

/// <summary>Zustand der Stick-Erstellung.</summary>
public sealed record StickStatus
{
    /// <summary>Phase des Auftrags: "keiner", "laden", "pruefen", "schreiben", "kontrolle", "fertig", "fehler" oder "abgebrochen".</summary>
    public string Phase { get; init; } = "";

    /// <summary>Fortschritt der Phase in Prozent.</summary>
    public int Prozent { get; init; }

    /// <summary>Fehlermeldung eines beendeten Laufs, sonst leer.</summary>
    public string Fehler { get; init; } = "";

    /// <summary>Hinweis neben dem Fortgang (Start nicht bestätigt, Abbruch fehlgeschlagen, Status gerade unlesbar), sonst leer.</summary>
    public string Hinweis { get; init; } = "";

    /// <summary>Der beschriebene Stick (Anzeige), leer ohne Auftrag.</summary>
    public string Ziel { get; init; } = "";
}
