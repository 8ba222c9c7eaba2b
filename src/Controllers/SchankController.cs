/*
 * Two read-only GET endpoints turn each entry of SchankService.Dispensers into an anonymous object
 * that joins the dispenser's configuration with its live connection status. "list" covers the
 * configuration with a derived BoxUrl and the basic connection flags. "status" instead adds
 * OpenFromSchank and the error fields for both directions.
 */
using System.Linq;
using PrisaVan.Services.Schank;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace PrisaVan.Controllers;

/// <summary>
/// Übersicht der Schankstellen: Konfiguration und Lebenszeichen je Stelle.
/// </summary>
[ApiController]
[Route("[controller]")]
public class SchankController : ControllerBase
{
    private readonly Microsoft.Extensions.Logging.ILogger<SchankController> _logger;
    private readonly SchankService _schankService;

    public SchankController(
        Microsoft.Extensions.Logging.ILogger<SchankController> logger,
        SchankService schankService)
    {
        _logger = logger;
        _schankService = schankService;
    }

    /// <summary>
    /// Die konfigurierten Schankstellen — Port, Name, Protokoll, COM-Device, Url und
    /// Loopback-Adresse je Stelle, dazu der Verbindungszustand.
    /// </summary>
    [HttpGet("list")]
    public ActionResult<IEnumerable<object>> GetDispenserList()
    {
        var list = _schankService.Dispensers.Select(d => new
        {
            d.Config.TcpPort,
            d.Config.Name,
            d.Config.Protokoll,
            d.Config.ComDevice,
            d.Config.ZenronoUrl,
            BoxUrl = $"http://localhost:{d.Config.TcpPort}/",
            d.Status.OpenFromServer,
            d.Status.FromServer,
            d.Status.ToServer
        });
        return Ok(list);
    }

    /// <summary>Lebenszeichen je Schankstelle (OpenFromServer, From-/ToServer).</summary>
    [HttpGet("status")]
    public ActionResult<IEnumerable<object>> GetAllStatus()
    {
        // Drops protocol, device and URLs, and adds the error fields to each direction's flag.
        var status = _schankService.Dispensers.Select(d => new
        {
            d.Config.TcpPort,
            d.Config.Name,
            d.Status.OpenFromServer,
            d.Status.OpenFromSchank,
            d.Status.FromServer,
            d.Status.FromServerError,
            d.Status.ToServer,
            d.Status.ToServerError
        });
        return Ok(status);
    }
}
