using Microsoft.AspNetCore.Mvc;

using PrisaVan.Services.AutoUpdate;

namespace PrisaVan.Controllers;

/// <summary>
/// Getrennte Kassensoftware: sie meldet „bin gerade ungenutzt" / „Update
/// ausstehend". Nur vom Geraet selbst (Loopback) — das Melderecht ist lokal, nicht
/// netzweit.
/// </summary>
[ApiController]
[Route("rest/anzeige-meldung")]
public class AnzeigeMeldungController : ControllerBase
{
    private readonly AnzeigeMeldung _meldung;

    public AnzeigeMeldungController(AnzeigeMeldung meldung)
    {
        _meldung = meldung;
    }

    /// <summary>
    /// Meldung der getrennt laufenden Kassensoftware. Browser-Anfragen (mit
    /// Origin-Kopf) und Anfragen von anderen Geraeten werden abgelehnt.
    /// </summary>
    [HttpPost]
    public IActionResult Melde([FromBody] AnzeigeMeldungAnfrage anfrage)
    {
        // Requests that carry an Origin header come from a browser. They are rejected before the
        // address check, so a page open on the device itself cannot send reports.
        if (Request.Headers.ContainsKey("Origin"))
            return StatusCode(StatusCodes.Status403Forbidden, new { Status = "browser_verboten" });

        // The effective address takes the x-real-ip header into account, so a request forwarded by
        // a local proxy is judged by its real client. A null result counts as not local.
        var effektiv = Middleware.AdminZugriffPolicy.EffektiveAdresse(
            HttpContext.Connection.RemoteIpAddress,
            Request.Headers["x-real-ip"].ToString());

        if (effektiv is null || !System.Net.IPAddress.IsLoopback(effektiv))
            return StatusCode(StatusCodes.Status403Forbidden, new { Status = "nur_lokal" });

        // A negative idle time is rejected. Zero is accepted, meaning the device is in use right
        // now.
        if (anfrage.LeerlaufSekunden < 0)
            return BadRequest(new { Status = "ungueltig" });

        _meldung.Melde(anfrage.LeerlaufSekunden, anfrage.ShellVeraltet);
        return Ok(new { Ok = true });
    }
}

/// <summary>
/// Meldung der getrennt laufenden Kassensoftware
/// (<c>POST /rest/anzeige-meldung</c>): ausstehendes Update (<see cref="ShellVeraltet"/>)
/// und/oder wie lange das Geraet schon nicht mehr gebraucht wird (<see cref="LeerlaufSekunden"/>).
/// </summary>
public sealed record AnzeigeMeldungAnfrage(int LeerlaufSekunden, bool ShellVeraltet);
