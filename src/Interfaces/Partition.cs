namespace PrisaVan.Interfaces;

/// <summary>
/// Eine Partition eines Laufwerks.
/// </summary>
public class Partition
{
    /// <summary>Gerätepfad der Partition (z.B. /dev/sda1).</summary>
    public string Device { get; set; } = string.Empty;
}
