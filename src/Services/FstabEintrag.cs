namespace PrisaVan.Services;

/// <summary>Knoten aus findmnt --json: Quelle, Einhängepunkt, Dateisystemtyp und - bei Gerätepfaden - die symlinkfreie Gegenseite.</summary>
public sealed record FstabEintrag(string Quelle, string Ziel, string Typ, string? Aufgeloest = null);
