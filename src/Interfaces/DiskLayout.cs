namespace PrisaVan.Interfaces;

/// <summary>
/// Abbild eines Laufwerks: Geräteknoten und die darauf liegenden Partitionen.
/// </summary>
public class DiskLayout
{
    /// <summary>Gerätepfad des Laufwerks (z.B. /dev/sda).</summary>
    public string Disk { get; set; } = string.Empty;

    /// <summary>Die auf dem Laufwerk vorhandenen Partitionen.</summary>
    public List<Partition> Partitions { get; set; } = [];
}
