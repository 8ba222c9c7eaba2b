/*
 * Data shapes for LAN settings. Immutable records carry a fixed IPv4 request (interface, address,
 * prefix, gateway, DNS list), a DHCP request that names only the interface, and a result that
 * holds an error text. Mutable classes with settable properties form the overview model: a list of
 * per-interface status cards plus an optional last-run message. Strings start empty and lists
 * start as new instances, so only the properties declared nullable can be null.
 */
using System.Net;

namespace PrisaVan.Services.Netzwerk;

/// <summary>Feste IPv4-Eingabe für eine Schnittstelle.</summary>
public sealed record LanFestEingabe(string Schnittstelle, string Adresse, int Praefix,
    string Gateway, IReadOnlyList<string> Dns);

/// <summary>DHCP-Auftrag für eine Schnittstelle.</summary>
public sealed record LanDhcpEingabe(string Schnittstelle);

/// <summary>Fachlicher Abschluss eines LAN-Vorgangs.</summary>
public sealed record LanErgebnis(string Fehler);

/// <summary>Vom Dienst mitgelieferte Schnittstellenkarte für die Oberfläche.</summary>
public sealed class LanSchnittstellenStatus
{
    public string Name { get; set; } = string.Empty;
    public string Mac { get; set; } = string.Empty;
    public string Modus { get; set; } = string.Empty;
    public List<string> Adressen { get; set; } = new();
    public string? Gateway { get; set; }
    public List<string> Dns { get; set; } = new();
    public string? Datei { get; set; }
    public string? VorschlagAdresse { get; set; }
    public int? VorschlagPraefix { get; set; }
    public bool Ausstehend { get; set; }
    public string Quelle { get; set; } = string.Empty;
}

/// <summary>Fachliches Ergebnis des zuletzt bekannten Einstellungslaufs.</summary>
public sealed class LanMeldung
{
    public DateTimeOffset Zeit { get; set; }
    public string Art { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
}

/// <summary>Aktueller LAN-Zustand.</summary>
public sealed class LanUebersicht
{
    public List<LanSchnittstellenStatus> Schnittstellen { get; set; } = new();
    /// <summary>
    /// Nullable, so an overview can exist without any known run result.
    /// </summary>
    public LanMeldung? LetztesErgebnis { get; set; }
    public string? NichtVerfuegbar { get; set; }
}
