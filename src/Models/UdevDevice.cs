namespace PrisaVan.Models;

/// <summary>Ein Geräte-Ereignis, wie es die udev-Regeln der Box melden.</summary>
public class UdevDevice
{
    /// <summary>Geräteart laut udev-Regel, z. B. "tse", "baltech" oder ein Druckgerät.</summary>
    public string Device { get; set; } = string.Empty;

    /// <summary>Gerätedatei, z. B. /dev/sdb1.</summary>
    public string Devname { get; set; } = string.Empty;
}
