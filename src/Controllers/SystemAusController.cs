using PrisaVan.Interfaces;
using PrisaVan.Middleware;
using PrisaVan.Models;
using PrisaVan.Services;
using PrisaVan.Services.SystemAus;
using Microsoft.AspNetCore.Mvc;

namespace PrisaVan.Controllers;

/// <summary>
/// System ausschalten um Uhrzeit.
/// <para>
/// Das Ausschalten selbst geht nur unter Linux. Nach dem Speichern startet diese
/// Schnittstelle den Einrichter-Dienst, der den Zeitplan in den Dienst-Manager der Box einträgt.
/// </para>
/// </summary>
[ApiController]
[Route("rest/energie")]
public class SystemAusController : ControllerBase
{
    /// <summary>Dienst, der den Zeitplan einrichtet, wenn sich die Uhrzeit ändert.</summary>
    internal const string EinrichtenDienst = "zenrono-system-aus-einrichten.service";

    private readonly ILogger<SystemAusController> _logger;
    private readonly IConfigService _config;
    private readonly IOsToolsService _os;
    private readonly SystemAusPruefung _pruefung;

    public SystemAusController(
        ILogger<SystemAusController> logger,
        IConfigService config,
        IOsToolsService os,
        SystemAusPruefung pruefung)
    {
        _logger = logger;
        _config = config;
        _os = os;
        _pruefung = pruefung;
    }

    /// <summary>
    /// Die gespeicherte Einstellung aus der aktuellen Konfiguration.
    /// </summary>
    [HttpGet("systemaus")]
    public ActionResult<RestResponse<SystemAusEinstellung>> Lies()
    {
        var cfg = _config.CurrentConfig;
        return Ok(new RestResponse<SystemAusEinstellung>
        {
            IsOk = true,
            Data = new SystemAusEinstellung
            {
                SystemAusUhrzeit = cfg.SystemAusUhrzeit,
                KassenserverBestaetigt = cfg.SystemAusKassenserverBestaetigt,
                Kassenserver = cfg.IsLocalServer
            }
        });
    }

    /// <summary>
    /// Uhrzeit setzen, löschen oder den Kassenserver bestätigen. Ohne Uhrzeit wird die
    /// Bestätigung zurückgesetzt.
    /// </summary>
    [HttpPost("systemaus")]
    public async Task<ActionResult<RestResponse>> Setze([FromBody] SystemAusEinstellung? wunsch)
    {
        // On non-Linux hosts nothing is validated or saved; the reply has no IsOk set.
        if (!_os.IsLinux)
        {
            return Ok(new RestResponse { Message = "System ausschalten um Uhrzeit geht nur unter Linux (Arch-Box)" });
        }

        var cfg = _config.CurrentConfig;

        if (wunsch == null)
        {
            return Ok(new RestResponse { Message = "Keine Einstellung uebergeben" });
        }

        // Validation depends on whether this box is the local cash server; any message returned
        // here aborts before the configuration changes.
        var fehler = wunsch.Fehler(cfg.IsLocalServer);
        if (fehler != null)
        {
            return Ok(new RestResponse { Message = fehler });
        }

        // Leer normalises the requested time; a null result means switch-off is cleared.
        var uhrzeit = BildschirmEnergie.Leer(wunsch.SystemAusUhrzeit);

        cfg.SystemAusUhrzeit = uhrzeit;
        // Confirmation survives only together with a time, so clearing the time also drops a
        // previous confirmation.
        cfg.SystemAusKassenserverBestaetigt = uhrzeit != null && wunsch.KassenserverBestaetigt;

        // The configuration is saved before the scheduler runs; if starting the setup service
        // fails, the new time is already stored, which the reply states.
        if (!_config.TrySave(cfg))
        {
            return Ok(new RestResponse
            {
                Message = "Einstellung nicht gespeichert (prisavan.json unlesbar oder nicht schreibbar, siehe Protokoll)"
            });
        }

        // Der Einrichter schreibt den Zeitplan in den Dienst-Manager der Box.
        var ergebnis = await _os.RunProgAsync(
            "/usr/bin/sudo",
            new[] { "systemctl", "start", EinrichtenDienst },
            null,
            TimeSpan.FromSeconds(30));

        // Non-zero exit, including a 30-second timeout as reported by RunProgAsync, is logged and
        // answered with IsOk false, still HTTP 200.
        if (ergebnis.ExitCode != 0)
        {
            _logger.LogWarning("{Dienst}: Exit {Code} {Fehler}", EinrichtenDienst, ergebnis.ExitCode, ergebnis.Error);
            return Ok(new RestResponse
            {
                IsOk = false,
                Message = "Gespeichert, aber der Zeitplan liess sich nicht einrichten — Protokoll: journalctl -u zenrono-system-aus-einrichten"
            });
        }

        return Ok(new RestResponse
        {
            IsOk = true,
            Message = uhrzeit == null
                ? "Gespeichert — die Box schaltet sich nicht mehr selbst aus"
                : $"Gespeichert — die Box schaltet sich taeglich um {uhrzeit} aus (bei Ruhe)"
        });
    }

    /// <summary>
    /// Prüft, ob das Ausschalten derzeit zulässig ist.
    /// </summary>
    /// <remarks>
    /// Nur Anfragen von der Box selbst (Loopback, ohne Origin und Sec-Fetch-Site) dürfen prüfen.
    /// </remarks>
    [HttpGet("systemaus/pruefen")]
    public async Task<ActionResult<RestResponse<SystemAusUrteil>>> Pruefe()
    {
        var kopf = HttpContext?.Request.Headers;
        var entfernt = HttpContext?.Connection.RemoteIpAddress;
        // The effective address may come from the x-real-ip header, so the loopback test applies
        // to that result rather than only the socket address.
        var adresse = AdminZugriffPolicy.EffektiveAdresse(entfernt, kopf is null ? null : (string?)kopf["x-real-ip"]);
        // Access needs a loopback address and no Origin or Sec-Fetch-Site header, which browsers
        // add; a missing HttpContext yields a null address and 403.
        if (adresse is null
            || !(System.Net.IPAddress.IsLoopback(adresse)
                 && string.IsNullOrEmpty(kopf is null ? null : (string?)kopf["Origin"])
                 && string.IsNullOrEmpty(kopf is null ? null : (string?)kopf["Sec-Fetch-Site"])))
        {
            return StatusCode(403);
        }

        // The verdict is returned with IsOk true; whether switch-off is allowed lives only in the
        // verdict data.
        var urteil = await _pruefung.PruefeAsync();
        return Ok(new RestResponse<SystemAusUrteil> { IsOk = true, Data = urteil });
    }
}
