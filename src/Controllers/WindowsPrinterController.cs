using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services.WindowsDrucker;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using System.Text.Json;

namespace PrisaVan.Controllers;

/// <summary>Windows-Drucker: die installierten Geräte und die gespeicherte Druckerliste der Box.</summary>
[ApiController]
[Route("rest/windows-printer")]
public class WindowsPrinterController : ControllerBase
{
    private readonly IConfigService _config;
    private readonly IWindowsDruckSchreiber _schreiber;
    private readonly ILogger<WindowsPrinterController> _logger;

    public WindowsPrinterController(
        IConfigService config,
        IWindowsDruckSchreiber schreiber,
        ILogger<WindowsPrinterController> logger)
    {
        _config = config;
        _schreiber = schreiber;
        _logger = logger;
    }

    /// <summary>Welche Windows-Drucker an dieser Box zur Wahl stehen.</summary>
    /// <remarks>
    /// Die Namen sind die des Betriebssystems, unverändert. Ist das Drucken über Windows nicht
    /// verfügbar, antwortet die Action mit einer leeren Liste.
    /// </remarks>
    /// <response code="200">Die Geräte — auch als leere Liste.</response>
    /// <response code="500">Die Geräteliste ist vom Betriebssystem nicht zu lesen.</response>
    [HttpGet("list")]
    public ActionResult<IReadOnlyList<string>> Liste()
    {
        // An unavailable Windows print path is not an error here: the client gets an empty list
        // with 200, unlike PUT, which answers 404.
        if (!_schreiber.Verfuegbar)
        {
            return Ok(Array.Empty<string>());
        }

        try
        {
            return Ok(_schreiber.InstallierteDrucker());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Windows-Druckerliste nicht lesbar.");
            return StatusCode(500, new WindowsPrinterFehler(
                "LISTE_NICHT_LESBAR",
                "Die Windows-Druckerliste ist nicht lesbar."));
        }
    }

    /// <summary>Die gespeicherte Liste der Windows-Drucker.</summary>
    /// <response code="200">Die gespeicherte Liste.</response>
    [HttpGet("config")]
    public ActionResult<IReadOnlyList<WindowsPrinterEintrag>> LiesKonfiguration()
        => Ok((_config.CurrentConfig.WindowsPrinters ?? new List<WindowsPrinterEintrag>())
            .Select(e => new WindowsPrinterEintrag { Kennung = e.Kennung, Name = e.Name })
            .ToList());

    /// <summary>Ersetzt die gespeicherte Druckerliste — Body: die neue Liste.</summary>
    /// <remarks>
    /// Die Box prüft die Liste zuerst und antwortet abgewiesene Listen mit 400; die Namen werden
    /// ohne führende und folgende Leerzeichen gespeichert.
    /// </remarks>
    /// <response code="200">Gespeichert — die Antwort ist die gespeicherte Liste.</response>
    /// <response code="400">Die Liste ist ungültig (<c>code = UNGUELTIG</c>).</response>
    /// <response code="404">Das Drucken über Windows ist nicht verfügbar.</response>
    /// <response code="500">Die Konfiguration konnte nicht gespeichert werden.</response>
    [HttpPut("config")]
    public IActionResult SchreibeKonfiguration([FromBody] List<WindowsPrinterEintrag> liste)
    {
        if (!_schreiber.Verfuegbar)
        {
            return NotFound();
        }

        // Pruefe returns null when the list is acceptable, otherwise the reason text sent back
        // with code UNGUELTIG.
        var grund = WindowsDruckerKonfiguration.Pruefe(liste);
        if (grund != null)
        {
            _logger.LogWarning("Windows-Drucker-Konfiguration abgewiesen: {Grund}", grund);
            return BadRequest(new WindowsPrinterFehler("UNGUELTIG", grund));
        }

        // Arbeitskopie der aktuellen Konfiguration über JSON.
        var cfg = JsonSerializer.Deserialize<AppConfig>(JsonSerializer.Serialize(_config.CurrentConfig))!;
        cfg.WindowsPrinters = liste
            .Select(e => new WindowsPrinterEintrag { Kennung = e.Kennung, Name = e.Name.Trim() })
            .ToList();

        if (!_config.TrySave(cfg))
        {
            _logger.LogError("Windows-Drucker-Konfiguration: prisavan.json nicht geschrieben.");
            return StatusCode(500, new WindowsPrinterFehler(
                "NICHT_GESPEICHERT",
                "Die Konfiguration konnte nicht gespeichert werden."));
        }

        _logger.LogInformation(
            "Windows-Drucker-Konfiguration gespeichert: {Anzahl} Drucker.", cfg.WindowsPrinters.Count);
        // The response is the trimmed list as saved, which may differ from the request body.
        return Ok(cfg.WindowsPrinters);
    }
}

/// <summary>Der maschinenlesbare Fehlerumschlag der Windows-Drucker-API.</summary>
/// <param name="Code">Der Grund als stabiler Schlüssel.</param>
/// <param name="Meldung">Was geschah.</param>
public sealed record WindowsPrinterFehler(string Code, string Meldung);
