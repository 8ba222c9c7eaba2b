using System.Text.RegularExpressions;

namespace PrisaVan.Services;

/// <summary>
/// Adressen je Kanal (main/stable oder beta): Lizenzserver, Update-Schlüssel und Cloud-Demo.
/// Jede Cloud-Adresse lässt sich per Umgebungsvariable umlenken, etwa auf diesen Rechner.
/// </summary>
public static class ChannelEndpoints
{
    /// <summary>Pfad der pacman.conf, deren Abschnitt [main] oder [beta] den Linux-Kanal bestimmt
    /// (PRISAVAN_PACMAN_CONF lenkt ihn um, etwa auf eine Datei eines Testlaufs).</summary>
    public static string PacmanConfPath =>
        Environment.GetEnvironmentVariable("PRISAVAN_PACMAN_CONF") is { Length: > 0 } pfad ? pfad : "/etc/pacman.conf";

    /// <summary>Liefert unter Windows den Kanal aus der Konfiguration (von Program.cs gesetzt).</summary>
    public static Func<string?>? WindowsChannelProvider { get; set; }

    /// <summary>Lizenzserver des aktuellen Kanals (PRISAVAN_LICENSE_SERVER_URL).</summary>
    public static string LicenseServerUrl =>
        Adresse("PRISAVAN_LICENSE_SERVER_URL",
            IsBetaChannel() ? "https://lic-beta.zenrono.example" : "https://lic.zenrono.example");

    /// <summary>Update-Server (PRISAVAN_UPDATE_SERVER_URL).</summary>
    public static string UpdateServerUrl =>
        Adresse("PRISAVAN_UPDATE_SERVER_URL", "https://update.zenrono.example");

    /// <summary>Demo-Server der Cloud-Demo (PRISAVAN_DEMO_SERVER_URL).</summary>
    public static string DemoServerUrl =>
        Adresse("PRISAVAN_DEMO_SERVER_URL", "https://demo.zenrono.example");

    /// <summary>Beta-Kanal? Windows: Kanal der Konfiguration; Linux: aktiver Abschnitt der pacman.conf.</summary>
    public static bool IsBetaChannel() =>
        OperatingSystem.IsWindows()
            ? string.Equals(WindowsChannelProvider?.Invoke(), "beta", StringComparison.OrdinalIgnoreCase)
            : IsPacmanBeta();

    /// <summary>Steht in der pacman.conf ein nicht auskommentierter Abschnitt [beta]?</summary>
    public static bool IsPacmanBeta()
    {
        try
        {
            return File.Exists(PacmanConfPath)
                && Regex.IsMatch(File.ReadAllText(PacmanConfPath), @"^\[beta\]\s*$", RegexOptions.Multiline);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Adresse einer Cloud-Demo im Modus für diese Box.</summary>
    public static string BuildDemoBaseUrl(string modus, string boxId) =>
        $"{DemoServerUrl}/{Uri.EscapeDataString(modus)}/{Uri.EscapeDataString(boxId)}";

    /// <summary>Die eingestellte Adresse des Update-Schlüssels, sonst die des Update-Servers.</summary>
    public static string ResolveUpdatePublicKeyUrl(string? konfiguriert) =>
        string.IsNullOrWhiteSpace(konfiguriert) ? UpdateServerUrl + "/update-public-key.pem" : konfiguriert;

    private static string Adresse(string variable, string vorgabe)
    {
        var wert = Environment.GetEnvironmentVariable(variable);
        return (string.IsNullOrWhiteSpace(wert) ? vorgabe : wert).TrimEnd('/');
    }
}
