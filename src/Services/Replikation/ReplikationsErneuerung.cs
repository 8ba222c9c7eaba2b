namespace PrisaVan.Services.Replikation;

/// <summary>
/// Ergebnis der Erneuerung eines Replikationsdokuments.
/// </summary>
public sealed record ReplikationsErneuerung(bool Erneuert, string? Grund);
