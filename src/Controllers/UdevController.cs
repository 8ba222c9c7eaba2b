/*
 * Receives hotplug notifications for printers, TSE devices and Baltech NFC readers over POST
 * rest/udev/add and rest/udev/remove. Each endpoint logs the event, hands the handling to a
 * fire-and-forget background task and answers "ok" at once, so the caller never sees the result or
 * errors of the device handling. Add events wait one second before handling, while remove events
 * are handled right away. Printer events on either side only raise the shared print-device signal.
 * TSE events go to the activation service. Baltech add events either enable the reader in the
 * saved config or start the reader.
 */
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services;
using Microsoft.AspNetCore.Mvc;

namespace PrisaVan.Controllers;

[ApiController]
[Route("rest/udev")]
public class UdevController : ControllerBase
{
    private readonly ILogger<UdevController> _logger;
    private readonly IOsToolsService _osToolsService;
    private readonly IConfigService _configService;
    private readonly INfcReader? _nfcBaltechService;
    private readonly ITseActivationService _tseActivation;
    private readonly DruckGeraeteSignal _druckSignal;

    public UdevController(
        ILogger<UdevController> logger, 
        IOsToolsService osToolsService,
        IConfigService configService,
        IEnumerable<INfcReader> nfcReaders,
        ITseActivationService tseActivation,
        DruckGeraeteSignal druckSignal)
    {
        _logger = logger;
        _osToolsService = osToolsService;
        _configService = configService;
        // Picks the reader by matching "Baltech" in its runtime type name. If no registered reader
        // matches, this stays null and the Baltech start step in AddDevice is skipped.
        _nfcBaltechService = nfcReaders.FirstOrDefault(r => r.GetType().Name.Contains("Baltech"));
        _tseActivation = tseActivation;
        _druckSignal = druckSignal;
    }

    [HttpPost("add")]
    public ActionResult<string> AddDevice([FromBody] UdevDevice device)
    {
        // This catch only covers logging and scheduling the task. Failures inside the task are
        // caught and logged by its own handler.
        try
        {
            _logger.LogDebug("Add Device: {Device} {Devname}", device.Device, device.Devname);
            _ = Task.Run(async () =>
            {
                try
                {
                    // Handling starts one second after the request has already returned "ok".
                    await Task.Delay(1000);

                    if (DruckGeraeteSignal.IstDruckgeraet(device.Device))
                    {
                        _logger.LogInformation("Drucker add: {Device}", device.Device);
                        _druckSignal.Melden();
                        return;
                    }
                    else if (device.Device.ToLowerInvariant() == "tse")
                    {
                        _logger.LogInformation("TSE add: {Devname}", device.Devname);
                        await _tseActivation.OnTsePluggedAsync(device.Devname);
                        return;
                    }
                    else if (device.Device.ToLowerInvariant() != "baltech")
                    {
                        return;
                    }

                    _logger.LogInformation("Baltech: {Devname}", device.Devname);

                    var config = _configService.CurrentConfig;

                    // On the first Baltech add with the reader disabled in config, the flag is
                    // only switched on and saved. The reader is not started in that call, only on
                    // a later add event.
                    if (!config.NfcBaltech)
                    {
                        config.NfcBaltech = true;
                        _configService.Save(config);
                        return;
                    }

                    _nfcBaltechService?.Start();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error processing device add");
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in AddDevice");
        }

        return Ok("ok");
    }

    [HttpPost("remove")]
    public ActionResult<string> RemoveDevice([FromBody] UdevDevice device)
    {
        try
        {
            _logger.LogDebug("Remove Device: {Device} {Devname}", device.Device, device.Devname);
            _ = Task.Run(async () =>
            {
                try
                {
                    // Unlike AddDevice there is no one-second delay, and devices other than
                    // printers and TSE are silently ignored, including Baltech readers.
                    if (DruckGeraeteSignal.IstDruckgeraet(device.Device))
                    {
                        _logger.LogInformation("Drucker remove: {Device}", device.Device);
                        _druckSignal.Melden();
                        return;
                    }
                    else if (device.Device.ToLowerInvariant() == "tse")
                    {
                        _logger.LogInformation("TSE remove: {Devname}", device.Devname);
                        await _tseActivation.OnTseUnpluggedAsync();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Fehler bei Device-Remove");
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in RemoveDevice");
        }

        return Ok("ok");
    }
}
