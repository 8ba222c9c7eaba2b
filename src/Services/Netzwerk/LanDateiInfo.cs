using System.Collections.Generic;

namespace PrisaVan.Services.Netzwerk;

/// <summary>
/// Die Form der Systemnetzkarte, von der Standardmaske im Image erfasst (ADR-0074):
/// DHCP bzw. feste Adresse, ein Gateway; DNS darf pro Gerät mehrfach vorkommen.
/// </summary>
public sealed record LanDateiInfo(
    IReadOnlyList<string> Macs,
    IReadOnlyList<string> NamensMuster,
    bool Dhcp,
    IReadOnlyList<string> Adressen,
    string? Gateway,
    IReadOnlyList<string> Dns)
{
    /// <summary>
    /// Form aus dem Inhalt: Adresse gewinnt gegen Dhcp (ADR-0074). Beim Lesen vorhandener Dateien
    /// kommt auch eine feste Mehrfachadresse heran, die der Dialog zeigt und nicht leer schreibt.
    /// </summary>
    public LanModus? Modus => Adressen.Count > 0 ? LanModus.Fest : Dhcp ? LanModus.Dhcp : null;
}
