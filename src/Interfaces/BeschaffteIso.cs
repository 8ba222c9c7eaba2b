namespace PrisaVan.Interfaces;

/// <summary>
/// Eine beschaffte ISO-Datei mit ihrem Pfad und ihrer Größe in Bytes.
/// </summary>
/// <param name="Pfad">Pfad der ISO-Datei.</param>
/// <param name="Groesse">Größe der ISO-Datei in Bytes.</param>
public record BeschaffteIso(string Pfad, long Groesse);
