using PrisaVan.Services.AutoUpdate;

namespace PrisaVan.Interfaces;

/// <summary>
/// Version eines Pakets — installiert (lokaler pacman-Datenbanktreffer) und verfügbar
/// (Paketquelle).
/// </summary>
public record PaketStand(string Paket, string? Installiert, string? Verfuegbar)
{
    /// <summary>
    /// Die Paketquelle führt eine neuere Version als installiert ist. Ohne Installationsstand oder
    /// ohne verfügbare Version kein Update.
    /// </summary>
    public bool NeueVersion =>
        Installiert != null && Verfuegbar != null && PacmanVersion.IstNeuer(Verfuegbar, Installiert);
}
