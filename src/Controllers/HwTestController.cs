using PrisaVan.Interfaces;
using PrisaVan.Models;
using Microsoft.AspNetCore.Mvc;

namespace PrisaVan.Controllers;

/// <summary>Hardware-Testmodus: starten, Zustand abfragen, beenden.</summary>
// CONTROLLER_RESPONSETYPE_NEUTRAL: interne Steuerung zwischen zwei Geraeten im
// selben Betrieb, bewusst kein FingerPrint.
[ApiController]
[Route("rest/hwtest")]
public class HwTestController : ControllerBase {
	private readonly IHwTestService _dienst;

	public HwTestController(IHwTestService dienst) { _dienst = dienst; }

	/// <summary>Hardware-Testmodus fuer die angegebene Stundenzahl starten.</summary>
	[HttpPost("start/{stunden:int}")]
	public async Task<ActionResult<RestResponse>> Start(int stunden)
		=> Ok(await _dienst.StartenAsync(stunden));

	/// <summary>Aktueller Zustand des Hardware-Testmodus.</summary>
	[HttpGet("status")]
	public async Task<ActionResult<HwTestStatus>> Status()
		=> Ok(await _dienst.StatusAsync());

	/// <summary>
	/// Ends the hardware test mode and returns the service response unchanged.
	/// </summary>
	[HttpPost("stop")]
	public async Task<ActionResult<RestResponse>> Stop()
		=> Ok(await _dienst.StoppenAsync());
}
