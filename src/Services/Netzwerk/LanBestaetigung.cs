namespace PrisaVan.Services.Netzwerk;

/// <summary>Plan der vor einer Aktivierung zu sichernden Dateien.</summary>
public sealed record LanPlan(IReadOnlyList<LanDateiStand> Aktionen, string Fehler);

/// <summary>Ergebnis der fachlichen Prüfung vor einer festen Übernahme.</summary>
public sealed record LanValidierungsErgebnis(LanFestEinstellung Einstellung, IReadOnlyList<string> Fehler);

/// <summary>Lokal ausgelesene Schnittstelle.</summary>
public sealed record LanSchnittstelle(string Name, string Mac, bool IstEthernet,
    IReadOnlyList<string> Adressen, string Gateway);
