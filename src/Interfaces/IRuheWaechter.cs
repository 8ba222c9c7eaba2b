using PrisaVan.Models;

namespace PrisaVan.Interfaces;

/// <summary>Wacht über die Ruhe an der Box selbst (Geräteaktivität, Meldungen der Kassensoftware).</summary>
public interface IRuheWaechter
{
    /// <summary>Ob die Geräte der Box und die Kassensoftware zu <paramref name="jetztUtc"/> ruhen, mit Grund.</summary>
    RuheUrteil Urteil(DateTime jetztUtc);

    /// <summary>Die Änderungsmarke der lokalen Datenbank; null, wenn sie nicht lesbar ist.</summary>
    Task<string?> DatenbankMarkeAsync(string datenbank);
}
