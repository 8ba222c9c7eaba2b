using System.Collections.Generic;

namespace PrisaVan.Services.Install;

/// <summary>
/// Eine erzeugte systemd-networkd-Datei mit Inhalt, Meldung und zugehoeriger MAC-Adresse.</summary>
public sealed record NetworkdDatei(string Dateiname, string Inhalt, string Meldung, string Mac);

/// <summary>
/// Ergebnis der Auswertung der gelesenen Quellen.</summary>
public sealed record NetzUebernahmeErgebnis(IReadOnlyList<NetworkdDatei> Dateien, IReadOnlyList<string> Warnungen, IReadOnlyList<string> Hinweise);

/// <summary>
/// Ein Netzprofil (NetworkManager-Format: [ipv4]/[ipv6]-Sektionen).</summary>
public sealed record NmProfilDatei(string Name, string Inhalt);
