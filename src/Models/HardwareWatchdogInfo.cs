namespace PrisaVan.Models;

public sealed class HardwareWatchdogInfo
{
  /// <summary>
  /// "unbekannt" is the starting state. The nullable fields stay null when a value could not be
  /// read.
  /// </summary>
  public string Zustand { get; set; } = "unbekannt";
  public string? Geraet { get; set; }
  public int? TimeoutSek { get; set; }
  public bool? Aktiv { get; set; }
  public bool Eingerichtet { get; set; }
  public bool? NeustartDurchWatchdog { get; set; }

  /// <summary>
  /// Liest eine Textdatei aus dem uebergebenen Verzeichnis, getrimmt, oder null, wenn sie fehlt.
  /// </summary>
  private static string? Zeile(string verzeichnis, string datei)
  {
    // File.Exists is checked before reading, but a file removed or unreadable in between still
    // throws from ReadAllText.
    string pfad = Path.Combine(verzeichnis, datei);
    // Trim removes the trailing newline that sysfs values carry, e.g. "60\n" becomes "60".
    return File.Exists(pfad) ? File.ReadAllText(pfad).Trim() : null;
  }

  /// <summary>
  /// Das sysfs-Verzeichnis des ersten Wachhunds.
  /// </summary>
  public const string SysfsGeraet = "/sys/class/watchdog/watchdog0";

  /// <summary>
  /// Die Drop-In-Datei, mit der die Einrichtung des Wachhunds beschrieben wird.
  /// </summary>
  public const string DropIn = "/etc/systemd/system.conf.d/zenrono-hardware-watchdog.conf";

  public const int CardReset = 32;

  /// <summary>
  /// Liest den Zustand des Wachhunds aus sysfs und die Einrichtung aus der Drop-In-Datei. Ohne
  /// Geraeteverzeichnis ist der Zustand "fehlt"; ein Lesefehler geht an <paramref name="warnung"/>
  /// und laesst den Zustand "unbekannt".
  /// </summary>
  public static HardwareWatchdogInfo Lies(string sysfsGeraet, string dropIn, Action<Exception>? warnung = null)
  {
    var info = new HardwareWatchdogInfo();
    try
    {
      info.Eingerichtet = File.Exists(dropIn);
      if (!Directory.Exists(sysfsGeraet))
      {
        info.Zustand = "fehlt";
        return info;
      }

      info.Geraet = Zeile(sysfsGeraet, "identity");
      info.TimeoutSek = int.TryParse(Zeile(sysfsGeraet, "timeout"), out var timeout) ? timeout : null;
      // bootstatus traegt die WDIOF-Bits des letzten Starts; CardReset: der Wachhund hat neu gestartet.
      info.NeustartDurchWatchdog = int.TryParse(Zeile(sysfsGeraet, "bootstatus"), out var boot)
        ? (boot & CardReset) != 0
        : null;
      info.Aktiv = Zeile(sysfsGeraet, "state") switch
      {
        "active" => true,
        "inactive" => false,
        _ => null,
      };
      info.Zustand = info.Aktiv switch
      {
        true => "aktiv",
        false => "inaktiv",
        null => "unbekannt",
      };
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      warnung?.Invoke(ex);
    }
    return info;
  }
}
