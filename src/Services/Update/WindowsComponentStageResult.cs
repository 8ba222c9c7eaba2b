namespace PrisaVan.Services.Update;

/// <summary>Ergebnis der Bereitstellung der Windows-Komponenten.</summary>
/// <param name="Version">Version der bereitgestellten Komponenten.</param>
/// <param name="Directory">Bereitstellungsordner, Arbeitsverzeichnis der Aktivierung.</param>
public sealed record WindowsComponentStageResult(string Version, string Directory);
