/*
 * On Linux, reads systemd state, unit active states and restart counts by running systemd-report
 * with JSON output, and parses the result through DienstZustandInfo.Aus. Each result is cached for
 * 60 seconds, including null. A semaphore ensures concurrent callers share one run instead of
 * starting several processes. The clock, the file check and the timeout can be injected.
 */
using PrisaVan.Interfaces;
using PrisaVan.Models;

namespace PrisaVan.Services;

/// <summary>
/// Ermittelt den systemd-Dienstzustand ueber <c>systemd-report</c> und haelt
/// das Ergebnis fuer kurze Zeit vor.
/// </summary>
public sealed class DienstZustandProbe : IDienstZustandProbe
{
    public const string Programm = "/usr/lib/systemd/systemd-report";
    public static readonly TimeSpan Zeitlimit = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan Gueltigkeit = TimeSpan.FromSeconds(60);

    private static readonly string[] Argumente =
    [
        "metrics",
        "io.systemd.Manager.SystemState", "io.systemd.Manager.UnitActiveState", "io.systemd.Manager.NRestarts",
        "--json=short", "--no-pager",
    ];

    private readonly IOsToolsService _os;
    private readonly ILogger<DienstZustandProbe> _logger;
    private readonly Func<DateTimeOffset> _jetzt;
    private readonly Func<string, bool> _dateiVorhanden;
    private readonly TimeSpan _zeitlimit;

    private readonly SemaphoreSlim _sperre = new(1, 1);
    private DienstZustandInfo? _ergebnis;
    /// <summary>
    /// MinValue marks that no measurement has been taken yet, so the first call always runs the
    /// program.
    /// </summary>
    private DateTimeOffset _gemessen = DateTimeOffset.MinValue;

    public DienstZustandProbe(
        IOsToolsService os,
        ILogger<DienstZustandProbe> logger,
        Func<DateTimeOffset>? jetzt = null,
        Func<string, bool>? dateiVorhanden = null,
        TimeSpan? zeitlimit = null)
    {
        _os = os;
        _logger = logger;
        _jetzt = jetzt ?? (() => DateTimeOffset.UtcNow);
        _dateiVorhanden = dateiVorhanden ?? File.Exists;
        _zeitlimit = zeitlimit ?? Zeitlimit;
    }

    public async Task<DienstZustandInfo?> MessAsync(CancellationToken ct = default)
    {
        if (!_os.IsLinux) return null;

        // Cancellation while waiting for the lock throws. The program run itself is not given the
        // token.
        await _sperre.WaitAsync(ct);
        try
        {
            var jetzt = _jetzt();
            // Example: a measurement at time t is returned for calls up to t+59 s. At t+60 s the
            // difference is no longer below Gueltigkeit, so the program runs again.
            if (_gemessen != DateTimeOffset.MinValue && jetzt - _gemessen < Gueltigkeit)
                return _ergebnis;

            // A null result (program missing, non-zero exit, unparsable output) is cached as well,
            // so failures are not retried within the validity window.
            _ergebnis = await LaufAsync(jetzt);
            _gemessen = jetzt;
            return _ergebnis;
        }
        finally { _sperre.Release(); }
    }

    private async Task<DienstZustandInfo?> LaufAsync(DateTimeOffset jetzt)
    {
        if (!_dateiVorhanden(Programm))
        {
            _logger.LogDebug("Dienst-Zustand: {Programm} fehlt (systemd < 260) — nicht ermittelbar", Programm);
            return null;
        }

        try
        {
            var ergebnis = await _os.RunProgAsync(Programm, Argumente, zeitlimit: _zeitlimit);
            if (ergebnis.ExitCode != 0)
            {
                _logger.LogWarning("Dienst-Zustand: {Programm} endete mit Code {Code} ({Fehler}) — nicht ermittelbar",
                    Programm, ergebnis.ExitCode, ergebnis.Error.Trim());
                return null;
            }

            // The measurement time is passed through, so the info carries the time of the run
            // rather than the time of parsing.
            return DienstZustandInfo.Aus(ergebnis.Output, jetzt);
        }
        catch (FormatException ex)
        {
            _logger.LogWarning(ex, "Dienst-Zustand: Ausgabe von {Programm} nicht auswertbar — nicht ermittelbar",
                Programm);
            return null;
        }
    }
}
