namespace PrisaVan.Services.Netzwerk;

/// <summary>Die Umgebung des LAN-Dialogs: Schnittstellen lesen, Netzwerkdateien schreiben und anwenden.</summary>
public interface ILanUmgebung
{
    /// <summary>Warum die Netzwerkeinstellung hier nicht geht; <c>null</c>, wenn sie verfügbar ist.</summary>
    string? NichtVerfuegbarGrund { get; }

    /// <summary>Die Netzwerkschnittstellen des Systems.</summary>
    IReadOnlyList<LanSchnittstelle> Schnittstellen();

    /// <summary>Die DNS-Server (IPv4), die die Schnittstelle gerade verwendet.</summary>
    Task<IReadOnlyList<string>> DnsAsync(string schnittstelle);

    /// <summary>Die vorhandenen .network-Dateien.</summary>
    IReadOnlyList<LanNetzDatei> Dateien();

    /// <summary>Schreibt eine .network-Datei; <c>false</c> bei Fehler.</summary>
    Task<bool> SchreibeAsync(string dateiname, string inhalt);

    /// <summary>Entfernt eine .network-Datei; <c>false</c> bei Fehler.</summary>
    Task<bool> LoescheAsync(string dateiname);

    /// <summary>Wendet die Dateien auf die Schnittstelle an; <c>false</c> bei Fehler.</summary>
    Task<bool> AnwendenAsync(string schnittstelle);
}
