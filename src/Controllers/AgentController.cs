using System.Linq;
using System.Net;
using System.Text.Json;
using PrisaVan.Interfaces;
using PrisaVan.Middleware;
using PrisaVan.Models;
using PrisaVan.Services.HardwareAgent;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Controllers;

/// <summary>
/// Koppelung des Hardware-Agenten: Die Shell meldet den Agenten an die Cloud — Endpunkt
/// und Geräetetoken kommen per POST hier an, der Agent koppelt die Verbindung neu.
/// Der Geräetetoken wird nie protokolliert.
/// Der Endpunkt ist anonym, aber dreifach eingegrenzt: kein Browser (Origin), nur von
/// diesem Rechner (Loopback), und die Adresse nur gegen die Freigabeliste.
/// </summary>
[ApiController]
[Route("rest/agent")]
public class AgentController : ControllerBase
{
    /// <summary>
    /// Holds the current configuration and persists changes. The pairing keeps only what TrySave
    /// writes.
    /// </summary>
    private readonly IConfigService _config;
    /// <summary>
    /// Control handle of the hardware agent, used to reconnect after a pairing and to report the
    /// connection state.
    /// </summary>
    private readonly IHardwareAgentSteuerung _agent;
    private readonly ILogger<AgentController> _logger;

    public AgentController(IConfigService config, IHardwareAgentSteuerung agent, ILogger<AgentController> logger)
    {
        _config = config;
        _agent = agent;
        _logger = logger;
    }

    /// <summary>
    /// Die Shell reicht hier ihre Koppeldaten herein. Die Adresse wird einmal geprüft —
    /// gegen <c>AgentAllowedHosts</c> und <c>AgentVerboteneHosts</c>; gespeichert und
    /// verbunden wird immer die geprüfte Form.
    /// </summary>
    [HttpPost("pairing")]
    public async Task<IActionResult> Koppeln([FromBody] AgentPairingAnfrage anfrage, CancellationToken ct)
    {
        // Ein Browser-Kontext darf die Shell nicht überschreiben (Herkunfts-Bindung):
        // jeder Request mit Origin-Header kommt von einer Seite, nie von der Shell.
        if (Request.Headers.ContainsKey("Origin"))
        {
            // Only the Origin value is logged; the request body and its device token are never
            // written.
            _logger.LogWarning("Agent-Kopplung abgewiesen: Anfrage aus einem Browser (Origin {Origin}).", Request.Headers.Origin.ToString());
            return StatusCode(StatusCodes.Status403Forbidden,
                new AgentPairingFehler("BROWSER_VERBOTEN", "Die Kopplung nimmt nur die Kassen-Shell auf diesem Rechner an, keine Webseite."));
        }
        // Nur der Rechner selbst (effektive eingehende Adresse nach x-real-ip): ein Kunde
        // in einem lokalen Netz darf die Kasse nicht auf eine fremde Cloud umleiten.
        var herkunft = AdminZugriffPolicy.EffektiveAdresse(
            HttpContext.Connection.RemoteIpAddress,
            Request.Headers["x-real-ip"].ToString());
        // Without a resolvable source address the request is rejected like any non-loopback
        // sender.
        if (herkunft is null || !IPAddress.IsLoopback(herkunft))
        {
            _logger.LogWarning("Agent-Kopplung abgewiesen: Absender {Adresse} ist nicht dieser Rechner.",
                herkunft?.ToString() ?? "unbekannt");
            return StatusCode(StatusCodes.Status403Forbidden,
                new AgentPairingFehler("NUR_LOKAL", "Die Kopplung ist nur von diesem Rechner aus erlaubt."));
        }
        // The token format is checked before the URL check, so a malformed token never reaches the
        // configuration.
        if (!AgentTokenFormat.IstGueltig(anfrage.DeviceToken))
            return BadRequest(new AgentPairingFehler("TOKEN_UNGUELTIG",
                "Das Geraetetoken hat kein gueltiges Format."));

        var config = _config.CurrentConfig;
        // Only the URL that comes back checked in url is used from here on; anfrage.CloudUrl is
        // not read again.
        if (!AgentCloudUrlPruefung.Pruefe(
            anfrage.CloudUrl,
            config.AgentAllowedHosts,
            config.AgentVerboteneHosts,
            anfrage.EigenerHost,
            out var url,
            out var grund))
        {
            _logger.LogWarning("Agent-Kopplung abgewiesen: {Grund}", grund);
            return BadRequest(new AgentPairingFehler("URL_NICHT_ERLAUBT", grund!));
        }
        // Tiefe Kopie der aktuellen Konfiguration.
        var neu = JsonSerializer.Deserialize<AppConfig>(JsonSerializer.Serialize(config))!;
        // The copy keeps the current configuration unchanged until TrySave succeeds.
        neu.AgentCloudUrl = url;
        // Die bestätigte Cloud wird automatisch Freigabe, falls noch kein Muster sie abdeckt.
        var hostName = new Uri(url).IdnHost;
        // Ein Host mit Platzhalter oder Leerzeichen taugt nicht als Freigabe-Eintrag.
        var passt = (neu.AgentAllowedHosts ?? []).Any(m => AgentCloudUrlPruefung.PasstMuster(hostName, m));
        if (!passt)
        {
            // This check only runs when no existing pattern matches. A host that an allow-list
            // pattern already covers is accepted even if it contains these characters.
            if (hostName.Contains('*') || hostName.Any(char.IsWhiteSpace))
            {
                _logger.LogWarning("Agent-Kopplung abgewiesen: Host {Host} ist als Freigabe-Eintrag ungeeignet.", hostName);
                return BadRequest(new AgentPairingFehler("URL_NICHT_ERLAUBT",
                    "Der Host ist als Freigabe-Eintrag ungeeignet (Platzhalter oder Leerzeichen)."));
            }
            // Appends to a new list and creates one if it was null, so the original configuration
            // is never modified.
            neu.AgentAllowedHosts = [.. neu.AgentAllowedHosts ?? [], hostName];
        }
        neu.AgentDeviceToken = anfrage.DeviceToken;
        // Eine frisch akzeptierte Kopplung hebt eine alte Sperrung auf.
        neu.AgentGesperrtUtc = null;
        // Both block markers are cleared, so the newly paired cloud starts from an unblocked
        // state.
        neu.AgentAbgewiesenUtc = null;

        // Erst die Datei schreiben; scheitert das, wird die Kopplung nicht übernommen.
        if (!_config.TrySave(neu))
        {
            // Only the URL is logged, never the token.
            _logger.LogError("Agent-Kopplung mit {Url}: prisavan.json nicht geschrieben — Kopplung nicht uebernommen.", url);
            return StatusCode(StatusCodes.Status500InternalServerError,
                new AgentPairingFehler("NICHT_GESPEICHERT", "Die Kopplung konnte nicht gespeichert werden."));
        }
        _logger.LogInformation("Hardware-Agent gekoppelt mit {Url} (Token wird nicht protokolliert).", url);

        // Jede erfolgreiche Kopplung baut die Verbindung des Agenten sofort neu auf.
        await _agent.NeuVerbindenAsync(CancellationToken.None);
        // Connected is read after the reconnect has finished. Its value can be false even though
        // the pairing is already saved. The reconnect uses CancellationToken.None, so a client
        // that drops the request does not cancel it.
        return Ok(new AgentPairingAntwort(url, _agent.Connected));
    }
}
