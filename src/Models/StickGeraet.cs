namespace PrisaVan.Models;

/// <summary>Ein USB-Stick aus der Stickliste.</summary>
/// <param name="Kennung">Kennung aus Pfad, Seriennummer und Größe ("Pfad|Seriennummer|Größe").</param>
/// <param name="Name">Hersteller und Modell (Anzeige).</param>
/// <param name="Groesse">Größe in Bytes.</param>
/// <param name="Waehlbar">Darf als Ziel gewählt werden.</param>
/// <param name="Grund">Warum der Stick nicht wählbar ist; null, wenn er es ist.</param>
public sealed record StickGeraet(string Kennung, string Name, long Groesse, bool Waehlbar, string? Grund);
