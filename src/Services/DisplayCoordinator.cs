/*
 * Produces the key that links this machine to its customer display, decides whether a second
 * display should be shown, and builds the URL for it. The key is fixed once in the constructor. On
 * Windows, or when no key file is given, every instance gets a fresh random key. Otherwise the key
 * is read from the file or created there, so the pairing survives restarts. IsEnabled combines the
 * platform, the provisioning state from the current config and the SecondMonitorPresent flag,
 * which is set from outside.
 */
using System.Text;
using System.Text.RegularExpressions;
using PrisaVan.Interfaces;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

public class DisplayCoordinator : IDisplayCoordinator
{
    private readonly ILogger<DisplayCoordinator> _logger;
    private readonly IConfigService _configService;
    private readonly bool _isWindows;

    /// <summary>Wohin die DisplayKey auf einem Arch-Kassenrechner gelegt wird.</summary>
    public const string StandardSchluesselDatei = "/run/prisavan/displaykey";

    public string DisplayKey { get; }

    /// <summary>
    /// Starts as false, so IsEnabled and SecondDisplayUrl report nothing until a caller sets this
    /// flag.
    /// </summary>
    public bool SecondMonitorPresent { get; set; } = false;

    public DisplayCoordinator(ILogger<DisplayCoordinator> logger, IConfigService configService)
        : this(logger, configService, OperatingSystem.IsWindows(),
               OperatingSystem.IsWindows() ? null : StandardSchluesselDatei)
    {
    }

    /// <summary>Testfassung: Plattform und Ablageort der DisplayKey sind vorgebbar.</summary>
    internal DisplayCoordinator(ILogger<DisplayCoordinator> logger, IConfigService configService,
        bool isWindows, string? schluesselDatei = null)
    {
        _logger = logger;
        _configService = configService;
        _isWindows = isWindows;
        // On Windows, or without a file path, the key lives only as long as the process, so each
        // start produces a different key.
        DisplayKey = isWindows || schluesselDatei == null
            ? NeuerSchluessel()
            : LadeOderLegeAn(schluesselDatei);
    }

    /// <summary>
    /// Eight random bytes become 16 hexadecimal characters, which is the lower bound of
    /// GueltigerSchluessel (16 to 64), so a key written here passes the check when it is read back.
    /// </summary>
    private static string NeuerSchluessel() => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8));

    /// <summary>Liest die DisplayKey aus der Datei oder legt sie an.</summary>
    private string LadeOderLegeAn(string datei)
    {
        try
        {
            if (System.IO.File.Exists(datei))
            {
                // Trim removes surrounding whitespace such as a trailing newline, so a file with
                // "ABCD…\n" still matches the pattern.
                var vorhanden = System.IO.File.ReadAllText(datei).Trim();
                if (GueltigerSchluessel.IsMatch(vorhanden))
                {
                    _logger.LogInformation("DisplayKey aus {Datei} uebernommen (Kundenanzeige bleibt gekoppelt)", datei);
                    return vorhanden;
                }
                // Only the length of the rejected content is logged, not the content itself.
                _logger.LogWarning("DisplayKey in {Datei} ungueltig ({Laenge} Zeichen) — lege einen neuen an", datei, vorhanden.Length);
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // Only IO and permission errors fall through to creating a new key; other exception
            // types propagate out of the constructor.
            _logger.LogWarning(ex, "DisplayKey in {Datei} nicht lesbar — lege einen neuen an", datei);
        }

        var neu = NeuerSchluessel();
        try
        {
            // Erst daneben schreiben und umbenennen, damit nie ein halber Schlüssel gelesen wird.
            var zwischen = datei + ".neu";
            System.IO.File.WriteAllText(zwischen, neu);
            // The overwrite flag lets the move replace an existing file that held an invalid key.
            System.IO.File.Move(zwischen, datei, overwrite: true);
            _logger.LogInformation("DisplayKey neu angelegt in {Datei}", datei);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // The new key is still returned and used for this process even when saving fails; only
            // the next start gets a different key.
            _logger.LogWarning(ex, "DisplayKey konnte nicht in {Datei} gespeichert werden — nach dem naechsten Neustart von prisavan muss die Kundenanzeige neu koppeln", datei);
        }
        return neu;
    }

    public bool IsProvisioned()
    {
        var config = _configService.CurrentConfig;
        // A machine counts as provisioned with either a target server URL or the local-server
        // flag; a local server with an empty URL falls back to the loopback address in
        // SecondDisplayUrl.
        return !string.IsNullOrEmpty(config.TargetServerUrl) || config.IsLocalServer;
    }

    public bool IsEnabled()
    {
        if (_isWindows) return false; // Only on Arch Linux
        return IsProvisioned() && SecondMonitorPresent;
    }

    public string? SecondDisplayUrl()
    {
        if (!IsEnabled()) return null;
        var config = _configService.CurrentConfig;
        var baseUrl = string.IsNullOrEmpty(config.TargetServerUrl) ? "https://127.0.0.1" : config.TargetServerUrl.TrimEnd('/');
        return $"{baseUrl}/admin/display?displayKey={DisplayKey}";
    }

    /// <summary>
    /// As a static field, this is initialised before any instance exists, so the constructor can
    /// use it through LadeOderLegeAn even though it is declared last.
    /// </summary>
    private static readonly Regex GueltigerSchluessel = new("^[A-Za-z0-9]{16,64}$", RegexOptions.Compiled);
}
