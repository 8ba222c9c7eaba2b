/*
 * Manages the DeviceBridge section of the current configuration and the tools around it. It
 * reports status and lists serial ports. It filters the firewall status output and generates
 * random secrets, and it starts or rechecks pairing through an optional BridgePairingClient.
 * SetConfig first checks that a secret can be derived for the candidate, then normalises and
 * validates the devices. It keeps the stored Pairing and saves only when every check passes.
 */
using System.Security.Cryptography;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services.DeviceBridge;
using Microsoft.AspNetCore.Mvc;

namespace PrisaVan.Controllers;

/// <summary>
/// Serielle Geraete (z.B. Schankanlagen-Magnetventil) per TCP fuer Server-Module
/// oeffnen. Die Kasse konfiguriert die Bruecke hier.
///
/// CONTROLLER_RESPONSETYPE_NEUTRAL: interne Steuerung, bewusst kein FingerPrint.
/// </summary>
[ApiController]
[Route("devicebridge-api")]
public class DeviceBridgeController : ControllerBase {
	private readonly ILogger<DeviceBridgeController> _logger;
	private readonly DeviceBridgeService _dienst;
	private readonly IConfigService _configService;
	private readonly IOsToolsService _osTools;
	private readonly BridgePairingClient? _kopplung;

	/// <summary>
	/// kopplung defaults to null, and both pairing endpoints answer 500 while it is absent.
	/// </summary>
	public DeviceBridgeController(ILogger<DeviceBridgeController> logger, DeviceBridgeService dienst, IConfigService configService, IOsToolsService osTools, BridgePairingClient? kopplung = null) {
		_logger = logger;
		_dienst = dienst;
		_configService = configService;
		_osTools = osTools;
		_kopplung = kopplung;
	}

	// CONTROLLER_RESPONSETYPE_NEUTRAL
	[HttpGet("status")]
	public ActionResult<object> GetStatus() {
		var cfg = _configService.CurrentConfig;
		// A null Schankanlagen list counts as empty. VerwaisteCom lists each non-blank ComDevice.
		// GeheimnisGesetzt only tells whether Geheimnis yields a value and never includes the
		// secret.
		var schanken = cfg.Schankanlagen ?? new List<SchankConfig>();
		var verwaist = schanken.Where(s => !string.IsNullOrWhiteSpace(s.ComDevice))
			.Select(s => s.ComDevice)
			.ToList();
		return Ok(new {
			Bruecke = cfg.DeviceBridge,
			GeheimnisGesetzt = _dienst.Geheimnis(cfg) != null,
			Pairing = cfg.DeviceBridge.Pairing,
			Geraete = _dienst.Status(),
			VerwaisteCom = verwaist,
		});
	}

	// CONTROLLER_RESPONSETYPE_NEUTRAL
	[HttpGet("ports")]
	public ActionResult<IEnumerable<string>> GetPorts() => Ok(System.IO.Ports.SerialPort.GetPortNames().OrderBy(p => p));

	// CONTROLLER_RESPONSETYPE_NEUTRAL
	[HttpGet("ufw")]
	public async Task<ActionResult<object>> GetUfw() {
		// A null output counts as empty. Lines are split, trimmed and emptied out, and only those
		// containing "3000" are kept. Aktiv depends only on the text "Status: active".
		var result = await _osTools.RunProgAsync("sudo", new[] { "ufw", "status" });
		var regeln = (result.Output ?? string.Empty)
			.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.Where(z => z.Contains("3000"))
			.ToList();
		return Ok(new {
			Aktiv = (result.Output ?? "").Contains("Status: active"),
			Regeln = regeln,
		});
	}

	/// <summary>24 Zeichen, URL-sicher.</summary>
	// CONTROLLER_RESPONSETYPE_NEUTRAL
	[HttpPost("secret/generate")]
	public ActionResult<object> GenerateSecret() {
		// 32 random bytes give 44 Base64 characters with one '=' pad. After the URL-safe
		// replacement and trimming, 43 remain, and the first 24 are returned.
		var bytes = RandomNumberGenerator.GetBytes(32);
		var b64 = Convert.ToBase64String(bytes)
			.Replace('+', '-').Replace('/', '_').TrimEnd('=');
		return Ok(new { Geheimnis = b64[..24] });
	}

	// CONTROLLER_RESPONSETYPE_NEUTRAL
	[HttpPost("config")]
	public IActionResult SetConfig([FromBody] DeviceBridgeConfig neu) {
		if (neu.Enabled) {
			var cfg0 = _configService.CurrentConfig;
			// Test gegen die Kandidat-Konfiguration, ohne sie vorher zu speichern.
			var alt = cfg0.DeviceBridge;
			// The candidate sits in the live configuration object only for the Geheimnis check and
			// is put back before either outcome, so a rejected candidate never stays there.
			cfg0.DeviceBridge = neu;
			var geht = _dienst.Geheimnis(cfg0) != null;
			cfg0.DeviceBridge = alt;
			if (!geht)
				return BadRequest(new { Meldung = "Die Bruecke braucht ein Geheimnis. Auf dieser Kasse laesst sich keines ableiten (HardwareAgentMasterSecret leer) — trage eines ein oder lass eines erzeugen, und setze denselben Wert in der Schankanlagen-Einstellung des Servers." });
		}
		// Null AllowFrom entries become empty strings rather than being removed, so the count
		// logged later includes them.
		for (int i = 0; i < neu.AllowFrom.Count; i++) neu.AllowFrom[i] = neu.AllowFrom[i]?.Trim() ?? string.Empty;
		foreach (var g in neu.Devices) {
			g.Alias = g.Alias?.Trim() ?? string.Empty;
			g.Device = g.Device?.Trim() ?? string.Empty;
			if (string.IsNullOrWhiteSpace(g.Alias))
				return BadRequest(new { Meldung = "Jedes Geraet braucht einen Namen." });
			// Checking stops at the first bad device. 'com3', 'Combi' and 'a/b' are refused and
			// 'schank1' passes. Entries trimmed before a refusal are not saved.
			if (g.Alias.Contains('/') || g.Alias.Contains('\\') || g.Alias.Contains("..") || g.Alias.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
				return BadRequest(new { Meldung = $"'{g.Alias}' sieht aus wie ein Geraetepfad. Der Name ist frei waehlbar (z. B. schank1); das Geraet steht daneben." });
		}

		// Das Pairing-Ergebnis bleibt unangetastet (eigener Endpoint setzt es) —
		// hier wird nur die von Hand pflegbare Konfiguration uebernommen.
		var cfg = _configService.CurrentConfig;
		neu.Pairing = cfg.DeviceBridge.Pairing;
		cfg.DeviceBridge = neu;
		if (!_configService.TrySave(cfg))
			return StatusCode(500, new { Meldung = "Konfiguration konnte nicht gespeichert werden." });
		_logger.LogInformation("Geraete-Bruecke: Konfiguration gespeichert ({Anzahl} Geraete, {Server} Server)", neu.Devices.Count, neu.AllowFrom.Count);
		return Ok(new { Ok = true });
	}

	// CONTROLLER_RESPONSETYPE_NEUTRAL
	[HttpPost("kopplung/start")]
	public async Task<IActionResult> KopplungStart([FromBody] KopplungStartAnfrage anfrage, CancellationToken ct) {
		if (_kopplung == null)
			return StatusCode(500, new { Meldung = "Kopplung ist auf dieser Box nicht verfuegbar." });
		// A blank address is refused before any pairing call. Whatever KoppelnAsync reports comes
		// back as 200.
		if (string.IsNullOrWhiteSpace(anfrage.ServerAddress))
			return BadRequest(new { Meldung = "Bitte die Adresse des Servers eintragen." });
		var ergebnis = await _kopplung.KoppelnAsync(anfrage.ServerAddress!, ct);
		return Ok(ergebnis);
	}

	/// <summary>Wartende Kopplung nachpruefen.</summary>
	// CONTROLLER_RESPONSETYPE_NEUTRAL
	[HttpPost("kopplung/nachfassen")]
	public async Task<IActionResult> KopplungNachfassen(CancellationToken ct) {
		if (_kopplung == null)
			return StatusCode(500, new { Meldung = "Kopplung ist auf dieser Box nicht verfuegbar." });
		// This needs no input, and the result of NachfassenAsync is returned as 200 whatever it
		// contains.
		var ergebnis = await _kopplung.NachfassenAsync(ct);
		return Ok(ergebnis);
	}

	public class KopplungStartAnfrage {
		public string ServerAddress { get; set; } = string.Empty;
	}
}
