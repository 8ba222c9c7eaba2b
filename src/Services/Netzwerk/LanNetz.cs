namespace PrisaVan.Services.Netzwerk;

/// <summary>Welche Schnittstelle eine Kabel-LAN-Karte ist, wie sie auch der LAN-Dialog führt.</summary>
public static class LanNetz
{
    /// <summary>
    /// Kabelkarte laut sysfs: Gerät vorhanden (keine virtuelle Schnittstelle wie tun, docker, lo),
    /// kein WLAN, Typ Ethernet. Ohne sysfs (Windows) ist keine Schnittstelle eine LAN-Karte.
    /// </summary>
    public static bool IstLanInterface(string? schnittstelle)
    {
        // Der Name wird Teil eines /sys-Pfads; nur schlichte Schnittstellennamen.
        if (!LanValidierung.IstSchnittstellenName(schnittstelle)) return false;
        var pfad = Path.Combine("/sys/class/net", schnittstelle!);
        try
        {
            return Directory.Exists(Path.Combine(pfad, "device"))
                   && !Directory.Exists(Path.Combine(pfad, "wireless"))
                   && File.Exists(Path.Combine(pfad, "type"))
                   && File.ReadAllText(Path.Combine(pfad, "type")).Trim() == "1";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
