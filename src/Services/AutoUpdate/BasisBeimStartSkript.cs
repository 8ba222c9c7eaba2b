using PrisaVan.Interfaces;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services.AutoUpdate;

/// <summary>
/// Der Basissprung vor dem Systemstart, über das Skript unter
/// <c>/opt/prisavan/scripts/basis-beim-start.sh</c>.
///
/// Die eigentliche Arbeit liegt im Skript; dieser Läufer startet es und liest
/// sein Ergebnis.
/// </summary>
public sealed class BasisBeimStartSkript : IBasisBeimStart
{
    internal const string Skript = "/opt/prisavan/scripts/basis-beim-start.sh";
    internal const string StandardVerzeichnis = "/var/lib/zenrono-sprung-beim-start";

    private readonly IOsToolsService _os;
    private readonly ILogger<BasisBeimStartSkript> _logger;
    private readonly string _verzeichnis;

    public BasisBeimStartSkript(IOsToolsService os, ILogger<BasisBeimStartSkript> logger)
        : this(os, logger, StandardVerzeichnis)
    {
    }

    internal BasisBeimStartSkript(IOsToolsService os, ILogger<BasisBeimStartSkript> logger, string verzeichnis)
    {
        _os = os;
        _logger = logger;
        _verzeichnis = verzeichnis;
    }

    /// <summary>
    /// Ob im Arbeitsverzeichnis die Datei <c>bereit</c> liegt.
    /// </summary>
    public bool IstBereit
        => File.Exists(Path.Combine(_verzeichnis, "bereit"));

    /// <summary>
    /// Startet den Vorabdurchgang des Skripts und wertet seine Ausgabe aus.
    /// </summary>
    public async Task<BasisVorabErgebnis> VorabAsync()
    {
        // The script runs through sudo; its output and exit code alone decide the result.
        var ergebnis = await _os.RunProgAsync("/usr/bin/sudo", [Skript, "vorab"]);
        return BasisVorabErgebnis.Aus(ergebnis.Output, ergebnis.ExitCode);
    }

    /// <summary>
    /// Ruft das Skript mit <c>entschaerfen</c> auf; scheitert es, wird das
    /// protokolliert.
    /// </summary>
    public async Task EntschaerfenAsync()
    {
        var ergebnis = await _os.RunProgAsync("/usr/bin/sudo", [Skript, "entschaerfen"]);
        // A failed defuse is only logged; the caller cannot tell it apart from success.
        if (ergebnis.ExitCode != 0)
        {
            _logger.LogWarning(
                "Basissprung beim Start: Entschaerfen scheiterte ({Exit}): {Fehler}",
                ergebnis.ExitCode, PacmanAusgabe.Grund(ergebnis));
        }
    }

    /// <summary>
    /// Die Ergebnisdatei des Skripts; <c>null</c>, wenn es sie nicht gibt oder
    /// sie gerade nicht lesbar ist.
    /// </summary>
    public BasisBeimStartErgebnis? LiesErgebnis()
    {
        try
        {
            var datei = Path.Combine(_verzeichnis, "ergebnis");
            // A file with no ERGEBNIS or ZEIT also gives null, just like a missing file.
            return File.Exists(datei) ? BasisBeimStartErgebnis.Aus(File.ReadAllText(datei)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Basissprung beim Start: Ergebnis nicht lesbar");
            return null;
        }
    }
}
