/*
 * Exposes the update agent over rest/update: a status snapshot, reading and changing the update
 * channel, and triggering a check or an immediate install. Status combines three sources: the
 * saved config (enabled flag, channel), the persisted update state (versions, last check, result)
 * and live values from the agent. Write operations report outcome through RestResponse.IsOk with
 * HTTP 200 rather than through status codes.
 */
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services.Update;
using Microsoft.AspNetCore.Mvc;

namespace PrisaVan.Controllers;

[ApiController]
[Route("rest/update")]
public class UpdateController : ControllerBase
{
    private readonly ILogger<UpdateController> _logger;
    private readonly IConfigService _configService;
    private readonly UpdateStateStore _stateStore;
    private readonly WindowsUpdateAgentService _agent;

    public UpdateController(
        ILogger<UpdateController> logger,
        IConfigService configService,
        UpdateStateStore stateStore,
        WindowsUpdateAgentService agent)
    {
        _logger = logger;
        _configService = configService;
        _stateStore = stateStore;
        _agent = agent;
    }

    [HttpGet("status")]
    public ActionResult<UpdateStatusResponse> GetStatus()
    {
        var config = _configService.CurrentConfig;
        var state = _stateStore.Load();
        return Ok(new UpdateStatusResponse
        {
            Enabled = config.UpdateAgentEnabled,
            Automatisch = config.UpdateAgentEnabled && _agent.AutomatischAktiv,
            Channel = config.UpdateChannel,
            CurrentVersion = state.CurrentVersion,
            PendingVersion = state.PendingVersion,
            LastCheckUtc = state.LastCheckUtc,
            LastResult = state.LastResult,
            FeedVersion = _agent.LastFeedVersion,
            InstalledVersion = _agent.InstalledVersion
        });
    }

    [HttpGet("channel")]
    public ActionResult<RestResponse> GetChannel()
        => Ok(new RestResponse { IsOk = true, Message = _configService.CurrentConfig.UpdateChannel });

    [HttpPost("channel")]
    public ActionResult<RestResponse> SetChannel([FromBody] UpdateChannelRequest request)
    {
        // Input is normalised before validation, e.g. " Beta " becomes "beta". A missing channel
        // yields null and is rejected below.
        var channel = request.Channel?.Trim().ToLowerInvariant();
        // Only "stable" and "beta" are accepted; anything else returns IsOk false without touching
        // the config.
        if (channel is not ("stable" or "beta"))
        {
            return Ok(new RestResponse { IsOk = false, Message = "Ungültiger Kanal. Nur 'stable' oder 'beta' erlaubt." });
        }

        var config = _configService.CurrentConfig;
        config.UpdateChannel = channel;
        // The new channel is already assigned to the config object before saving. A failed save is
        // reported to the caller as IsOk false.
        if (!_configService.TrySave(config))
        {
            _logger.LogWarning("UpdateController: Kanal-Wechsel auf {Channel} konnte nicht persistiert werden", channel);
            return Ok(new RestResponse { IsOk = false, Message = "Konfiguration konnte nicht gespeichert werden" });
        }

        return Ok(new RestResponse { IsOk = true, Message = $"Kanal auf {channel} gesetzt" });
    }

    [HttpPost("check-now")]
    public ActionResult<RestResponse> CheckNow()
    {
        // TryStartCheckNow returns false when a check is already running, so a second request does
        // not start a parallel run. Here it only checks, without installing.
        if (!_agent.TryStartCheckNow(installImmediately: false))
        {
            return Ok(new RestResponse { IsOk = false, Message = "Update-Check läuft bereits" });
        }

        return Ok(new RestResponse { IsOk = true, Message = "Update-Check gestartet" });
    }

    [HttpPost("install-now")]
    public ActionResult<RestResponse> InstallNow()
    {
        // Uses the same start gate as CheckNow, so this is refused while any check runs. The flag
        // asks the agent to install a found update immediately.
        if (!_agent.TryStartCheckNow(installImmediately: true))
        {
            return Ok(new RestResponse { IsOk = false, Message = "Update-Check läuft bereits" });
        }

        return Ok(new RestResponse { IsOk = true, Message = "Sofortaktualisierung gestartet" });
    }
}

/// <summary>
/// Response body of GET rest/update/status. Enabled and Channel come from config, the state fields
/// from UpdateStateStore, and FeedVersion and InstalledVersion from the agent.
/// </summary>
public class UpdateStatusResponse
{
    public bool Enabled { get; set; }
    public bool Automatisch { get; set; }
    public string Channel { get; set; } = string.Empty;
    public string? CurrentVersion { get; set; }
    public string? InstalledVersion { get; set; }
    public string? PendingVersion { get; set; }
    public DateTime? LastCheckUtc { get; set; }
    public string? LastResult { get; set; }
    public string? FeedVersion { get; set; }
}

/// <summary>
/// Request body of POST rest/update/channel. Channel may be null or padded and is normalised by
/// SetChannel.
/// </summary>
public class UpdateChannelRequest
{
    public string? Channel { get; set; }
}
