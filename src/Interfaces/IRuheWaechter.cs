namespace PrisaVan.Interfaces;

/// <summary>Wacht über die Ruhe an der Box selbst (Geräteaktivität, Meldungen der Kassensoftware).</summary>
public interface IRuheWaechter
{
}
