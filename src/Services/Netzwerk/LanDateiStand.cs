namespace PrisaVan.Services.Netzwerk;

/// <summary>Ein Schreibvorgang des Plans: Inhalt null bedeutet entfernen.</summary>
public sealed record LanDateiStand(string Dateiname, string? Inhalt);
