namespace PrisaVan.Interfaces;

/// <summary>
/// Eine Partition eines Laufwerks.
/// </summary>
public class Partition
{
    /// <summary>Gerätepfad der Partition (z.B. /dev/sda1).</summary>
    public string Device { get; set; } = string.Empty;

    /// <summary>UUID des Dateisystems (für fstab und root=); leer, solange keines angelegt ist.</summary>
    public string Uuid { get; set; } = string.Empty;

    /// <summary>PARTUUID aus der Partitionstabelle (auf sie zeigt ein NVRAM-Eintrag).</summary>
    public string PartUuid { get; set; } = string.Empty;
}
