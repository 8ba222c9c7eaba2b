/*
 * Passes each REST call on to IUsbStickService and wraps the result in a 200 response. Only the
 * device listing catches StickFehler, turning it into a 503 with the message as the body. Start,
 * status and abort let any exception pass through. Only the listing forwards the request's
 * CancellationToken.
 */
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services;
using Microsoft.AspNetCore.Mvc;


namespace PrisaVan.Controllers;

/// <summary>
/// Stick-Schnittstelle: Geräte auflisten, Vorgang starten, Zustand abfragen und abbrechen.
/// </summary>
[ApiController]
[Route("rest/stick")]
public class StickController : ControllerBase
{
    private IUsbStickService _stickDienst;

    public StickController(IUsbStickService dienst)
    {
        _stickDienst = dienst; 
    }


    /// <summary>
    /// JSON body for POST start; the Kennung goes to StartenAsync as received.
    /// </summary>
    public record StartAnfrage(string Kennung);

    /// <summary>
    /// GET /rest/stick/geraete
    /// </summary>
    [HttpGet("geraete")]
    public async Task<ActionResult<IReadOnlyList<StickGeraet>>> Geraete(CancellationToken ct)
    {
        try
        {
            var liste = await _stickDienst.GeraeteAsync(ct);
            return Ok(liste);
        }
        catch (StickFehler f)
        {
            
            // The client gets the exception text instead of a device list.
            return StatusCode(503, f.Message);
        }
    }

    [HttpPost("start")]
    public async Task<ActionResult<RestResponse>> Start([FromBody] StartAnfrage a)
    {
        var erg = await _stickDienst.StartenAsync(a.Kennung);
        return Ok(erg);
    }

    /// <summary>
    ///     Aktueller Zustand des Sticks.
    /// </summary>
    [HttpGet("status")]
    public async Task<ActionResult<StickStatus>> Status()
    {
        var status = await _stickDienst.StatusAsync();
        return Ok(status);
    }

    /// <summary>
    /// Bricht den laufenden Vorgang am Stick ab.
    /// </summary>
    [HttpPost("abbruch")]
    public async Task<ActionResult<RestResponse>> Abbruch()
    {
        var erg = await _stickDienst.AbbrechenAsync();
        return Ok(erg);
    }

}
