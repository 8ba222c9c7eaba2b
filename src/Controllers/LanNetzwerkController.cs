/*
 * Passes HTTP requests for the LAN interfaces to LanNetzwerkService: one overview read and two
 * writes, a static IPv4 address or DHCP. Both writes go through Antwort, which turns a reported
 * error into a 400 response.
 */
using PrisaVan.Services.Netzwerk;
using Microsoft.AspNetCore.Mvc;

namespace PrisaVan.Controllers;

/// <summary>
/// LAN-Setup: Uebersicht der Schnittstellen, feste IPv4-Adresse oder DHCP setzen.
/// </summary>
[ApiController]
[Route("rest/netzwerk/lan")]
public class LanNetzwerkController : ControllerBase
{
    private readonly LanNetzwerkService _dienst;

    public LanNetzwerkController(LanNetzwerkService dienst)
    {
        _dienst = dienst;
    }

    [HttpGet("status")]
    public async Task<ActionResult<LanUebersicht>> Status()
        => Ok(await _dienst.UebersichtAsync());

    [HttpPost("fest")]
    public async Task<ActionResult<LanErgebnis>> Fest([FromBody] LanFestEingabe eingabe)
    {
        var ergebnis = await _dienst.FestSetzenAsync(eingabe);
        return Antwort(ergebnis);
    }

    [HttpPost("dhcp")]
    public async Task<ActionResult<LanErgebnis>> Dhcp([FromBody] LanDhcpEingabe eingabe)
    {
        var ergebnis = await _dienst.DhcpSetzenAsync(eingabe);
        return Antwort(ergebnis);
    }

    /// <summary>
    /// 400 mit dem Ergebnis, wenn ein Fehler gemeldet ist, sonst 200.
    /// </summary>
    private ActionResult<LanErgebnis> Antwort(LanErgebnis erg)
    {
        // Only Fehler decides the status, and the whole result is sent either way, so clients read
        // the same body shape for success and failure.
        if (erg.Fehler != null)
            return BadRequest(erg);
        return Ok(erg);
    }
}
