namespace PrisaVan.Models;

/// <summary>Der Drucker hinter einem Port der Druck-Bruecke: Geraetepfad und Bitrate.</summary>
public class PrinterConfig
{
    /// <summary>Geraetepfad, z. B. /dev/usb/lp0 oder /dev/ttyS0.</summary>
    public string Device { get; set; } = string.Empty;

    /// <summary>Bitrate der seriellen Schnittstelle; -1: USB-Drucker.</summary>
    public int BaudRate { get; set; }
}
