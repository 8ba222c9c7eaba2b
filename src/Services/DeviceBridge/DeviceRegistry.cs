using PrisaVan.Models;

namespace PrisaVan.Services.DeviceBridge;

/// <summary>
/// Freigabeliste der Geraete-Bruecke (ADR-0014): Aliase auf System-Ports mappen,
/// ohne dass <c>/dev/ttyUSB1</c> je den Client erreicht. Die freie
/// Pfadangabe ist bewusst nicht Teil der Schnittstelle — Namen sind Rechte, und
/// Rechte vergibt der Admin.
/// </summary>
public static class DeviceRegistry
{
    /// <summary>
    /// <c>true</c>, wenn <paramref name="alias"/> auf ein freigegebenes Geraet
    /// zeigt <em>und</em> das Geraet nicht schon von der eigenen Schankanlage
    /// gebraucht wird (ADR-0014 §5: die Steuerung geht vor). Die Bruecke belegt
    /// den Port aus eigenem Recht, die Schankanlagen-Verwaltung fragt sonst gar
    /// nicht — ohne diese Pruefung griffen also beide Seiten auf denselben Port.
    /// </summary>
    public static bool Resolve(
        AppConfig config,
        string alias,
        out string port,
        out string fehlerCode)
    {
        port = string.Empty;
        // All rejections return "denied"; port stays empty.
        fehlerCode = "denied";
        var bruecke = config.DeviceBridge;
        // A missing section or a disabled bridge rejects every alias.
        if (bruecke is not { Enabled: true }) return false;
        if (string.IsNullOrWhiteSpace(alias)) return false;
        // Ein Alias, der nach Pfad aussieht, gilt nie — auch nicht, wenn zufaellig
        // jemand genau diesen Namen freigegeben hat (ADR-0014 §5: nur Namen).
        if (SiehtNachPfadAus(alias)) return false;
        // The alias is compared case-sensitively and exactly, while the port comparison below
        // ignores case.
        var eintrag = bruecke.Devices.FirstOrDefault(d =>
            string.Equals(d.Alias, alias, StringComparison.Ordinal));
        if (eintrag is null || string.IsNullOrWhiteSpace(eintrag.Device)) return false;
        // Die freigegebene Angabe selbst wird normalisiert — auch ein falscher Eintrag
        // landet im /dev/-Raum (ADR-0014 §5).
        var geraet = NormalisiereGeraet(eintrag.Device, OperatingSystem.IsWindows());
        // Dasselbe Geraet schon von einer Schankanlage beansprucht (ADR-0014 §5).
        // Verglichen wird normalisierte mit normalisierter Form;
        // `StringComparison.OrdinalIgnoreCase` ist hier die Absicherung, wo ein
        // ordinaler Vergleich an der Gross-/Kleinschreibung scheitert (COM1 gegen com1).
        foreach (var a in config.Schankanlagen ?? [])
        {
            // Entries without a ComDevice are not claimed and block nothing.
            if (string.IsNullOrWhiteSpace(a.ComDevice)) continue;
            var eigen = NormalisiereGeraet(a.ComDevice, OperatingSystem.IsWindows());
            // A device that a Schankanlage already uses is never handed to the bridge, even when
            // it is approved.
            if (string.Equals(eigen, geraet, StringComparison.OrdinalIgnoreCase))
                return false;
        }
        port = geraet;
        fehlerCode = string.Empty;
        return true;
    }

    /// <summary>
    /// Sieht nach einer Pfad-, UNC- oder COM-Angabe aus — nie ein freigegebener
    /// Alias (ADR-0014 §5). Die Regel gilt pauschal: die freie Pfadangabe ist
    /// nicht Teil der Schnittstelle.
    /// </summary>
    private static bool SiehtNachPfadAus(string alias) =>
        alias.Contains('/') || alias.Contains('\\') || alias.Contains("..")
        || alias.StartsWith("COM", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Kein Hin-und-her-Rechnen: wer in derselben Welt lebt wie die
    /// Schankanlage, schreibt `/dev/ttyUSB0` oder `COM1` — und meint dasselbe
    /// physische Geraet. Das eigentliche Oeffnen nimmt, was der System-
    /// Serialport versteht; die Registry gleicht das nur ab.
    /// </summary>
    public static string NormalisiereGeraet(string geraet, bool istWindows)
    {
        if (string.IsNullOrWhiteSpace(geraet)) return string.Empty;
        if (istWindows)
        {
            // `/dev/ttyUSBn` in die COM-Form — gleicher Port wie die Schankanlage sie
            // sieht (ADR-0014 §4).
            if (geraet.StartsWith("/dev/ttyUSB", StringComparison.Ordinal)
                && int.TryParse(geraet["/dev/ttyUSB".Length..], out var i))
                return $"COM{i + 1}";
            return geraet;
        }
        // On Linux a bare name gets the prefix: "ttyUSB0" becomes "/dev/ttyUSB0"; a "COM1" would
        // become "/dev/COM1".
        if (!geraet.StartsWith("/dev/", StringComparison.Ordinal)) return "/dev/" + geraet;
        return geraet;
    }
}
