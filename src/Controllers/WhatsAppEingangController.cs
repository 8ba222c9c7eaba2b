using PrisaVan.Middleware;
using PrisaVan.Services.HardwareAgent;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Primitives;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace PrisaVan.Controllers;

/// <summary>
/// Der Eingang des WhatsApp-Kanals: eingehende Bestellungen kommen über
/// <c>POST /rest/whatsapp/inbound</c> und werden an die Cloud weitergereicht.
/// </summary>
/// <remarks>
/// Angenommen wird nur ohne <c>Origin</c>-Header (kein Browser), von diesem Rechner (die
/// effektive Adresse nach <c>AdminZugriffPolicy</c> ist Loopback) und mit dem Geheimnis im
/// <c>X-Agent-Secret</c>-Header, verglichen in fester Zeit. Ist der Kanal aus oder gar kein
/// Geheimnis bekannt, weist die Box jeden zurück statt jeden anzunehmen.
/// </remarks>
[ApiController]
[Route("rest/whatsapp")]
public class WhatsAppEingangController : ControllerBase
{
    private readonly AgentWhatsApp _whatsapp;
    private readonly ILogger<WhatsAppEingangController> _logger;

    public WhatsAppEingangController(AgentWhatsApp whatsapp, ILogger<WhatsAppEingangController> logger)
    {
        _whatsapp = whatsapp;
        _logger = logger;
    }

    /// <summary>Nimmt eine Bestellung entgegen und leitet sie an die Cloud weiter.</summary>
    /// <response code="200">Bestellung angenommen.</response>
    /// <response code="400">Absender oder Text leer.</response>
    /// <response code="401">Geheimnis falsch.</response>
    /// <response code="403">Browser, fremder Absender oder der WhatsApp-Kanal ist aus.</response>
    /// <response code="503">Nicht angenommen oder die Weitergabe an die Cloud ist gescheitert
    /// (siehe <c>grund</c>).</response>
    [HttpPost("inbound")]
    public async Task<IActionResult> Eingang([FromBody] WhatsAppEingangAnfrage anfrage, CancellationToken ct)
    {
        // A browser request always carries Origin, so refusing it first keeps web pages on this
        // machine from posting orders, whatever secret they send.
        if (Request.Headers.ContainsKey("Origin"))
        {
            return StatusCode(403, new { fehler = "browser_verboten" });
        }

        // Herkunft wie bei AdminZugriffPolicy: Verbindungsadresse plus x-real-ip des Proxys.
        var verbindung = HttpContext.Connection.RemoteIpAddress;
        var herkunft = AdminZugriffPolicy.EffektiveAdresse(verbindung, Request.Headers["x-real-ip"].ToString());
        // A null address (unknown peer) counts as foreign; only loopback after the proxy header is
        // applied may continue.
        if (herkunft == null || !IPAddress.IsLoopback(herkunft))
        {
            _logger.LogWarning(
                "WhatsApp-Eingang abgewiesen: Absender {Adresse} ist nicht dieser Rechner.",
                herkunft?.ToString() ?? "unbekannt");
            return StatusCode(403, new { fehler = "nur_lokal" });
        }

        // Checked after the origin test so foreign senders learn nothing about whether the channel
        // is on.
        var geheimnis = _whatsapp.Geheimnis();
        // With no secret known every request is refused, so an unset secret never means "accept
        // all".
        if (!_whatsapp.Aktiv || geheimnis == null)
        {
            return StatusCode(403, new { fehler = "nicht_aktiv" });
        }

        var gesendetesGeheimnis = Request.Headers["X-Agent-Secret"].ToString();
        // FixedTimeEquals compares in time independent of where the bytes first differ; a missing
        // header becomes an empty string and fails the comparison.
        if (!CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(geheimnis), Encoding.UTF8.GetBytes(gesendetesGeheimnis)))
        {
            return Unauthorized(new { fehler = "unauthorized" });
        }

        // Validated only after authentication, so unauthenticated callers get 401/403, never 400.
        if (string.IsNullOrWhiteSpace(anfrage.CustomerPhone) || string.IsNullOrWhiteSpace(anfrage.Text))
        {
            return BadRequest(new { fehler = "ungueltig" });
        }

        try
        {
            var antwort = await _whatsapp.LeiteEingangWeiterAsync(
                anfrage.CustomerPhone, anfrage.Text, anfrage.MessageId ?? "", ct);
            return antwort.Angenommen ? Ok(new { angenommen = true }) : StatusCode(503, new { angenommen = false, grund = antwort.Grund });
        }
        catch (Exception ex) when (ex is InvalidOperationException or HubException)
        {
            _logger.LogWarning(ex, "WhatsApp-Eingang konnte nicht an die Cloud weitergegeben werden.");
            return StatusCode(503, new { angenommen = false, grund = ex.Message });
        }
    }
}
