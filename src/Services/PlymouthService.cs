using PrisaVan.Interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services {
	/// <summary>
	/// Blendet den Plymouth-Bootsplash genau EINMAL ueber den Gesamtstart ein – nicht bei
	/// einem Neustart von prisavan im laufenden System.
	/// </summary>
	/// <remarks>
	/// Ein laufendes System hat den Status "running". Im Bootvorgang ist er bereits
	/// verfuegbar, wenn prisavan startet ("initializing" bzw. "starting"). Wird prisavan
	/// im laufenden System neu gestartet, muesste bis zum UI-ready-Signal (3 min) ein
	/// Bootsplash den Bildschirm sperren. Darum wird er dann unterdrueckt.
	///
	/// Zusaetzlich traegt prisavan eine Boot-Marke in /run, die den Erststart markiert.
	/// /run ist bei einem normalen Boot tmpfs und damit beim Booten leer. Die Prozessstart-Zeit
	/// gilt nur fuer das Sicherheitsnetz, falls /run nicht neu angelegt wurde.
	/// </remarks>
	public class PlymouthService : BackgroundService, IPlymouthService {
		private const string PlymouthUnit = "plymouth-quit.service";
		private const string PlymouthBin = "/usr/bin/plymouth";
		private const string PlymouthdBin = "/usr/bin/plymouthd";
		private const string SudoBin = "/usr/bin/sudo";
		private const string SystemctlBin = "/usr/bin/systemctl";

		/// <summary>Boot-Marke, liegt in /run und ueberlebt daher keinen Reboot</summary>
		public const string StandardBootMarke = "/run/prisavan/bootsplash-gezeigt";

		private const string LocalServerUrl = "http://127.0.0.1";
		private static readonly TimeSpan LocalServerTimeout = TimeSpan.FromSeconds(25);
		private static readonly TimeSpan ZustandZeitlimit = TimeSpan.FromSeconds(5);
		private static readonly TimeSpan ProgressUpdateInterval = TimeSpan.FromMilliseconds(500);
		private static readonly string[] UiReadyUrls = new[] {
			$"{LocalServerUrl}/",
			$"{LocalServerUrl}/index.html",
			$"{LocalServerUrl}:3000/",
			$"{LocalServerUrl}:3000/index.html"
		};

		private readonly ILogger<PlymouthService> _logger;
		private readonly IOsToolsService _osToolsService;
		private readonly IConfigService _configService;
		private readonly IHostEnvironment _hostEnvironment;

		private int _sysinfoNotified;
		private int _uiReadyNotified;
		private int _plymouthStopped;

		private readonly TaskCompletionSource<bool> _sysinfoTcs =
			new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		private readonly TaskCompletionSource<bool> _uiReadyTcs =
			new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

		/// <summary>Pfad der Boot-Marke</summary>
		internal string BootMarke { get; init; } = StandardBootMarke;

		/// <summary>Pfad der displaykey-Datei, die beim Erststart neu geschrieben wird</summary>
		internal string DisplayKeyDatei { get; init; } = "/run/prisavan/displaykey";

		/// <summary>Startzeit dieses Prozesses; ist 'displaykey' aelter, stammt er von einem frueheren Start</summary>
		internal DateTime ProzessStartUtc { get; init; } = ProzessStart();

		/// <summary>Wie lange hoechstens auf das UI-ready-Signal gewartet wird</summary>
		internal TimeSpan UiReadyHoechstens { get; init; } = TimeSpan.FromMinutes(3);

		/// <summary>Wartezeit nach dem UI-ready-Signal, bevor der lokale Server geprueft wird</summary>
		internal TimeSpan UiReadyVerzoegerung { get; init; } = TimeSpan.FromMilliseconds(4000);

		/// <summary>Wie lange der Bootsplash nach 'quit --retain-splash' stehen bleibt</summary>
		internal TimeSpan RetainSplashVerzoegerung { get; init; } = TimeSpan.FromMilliseconds(1500);

		public PlymouthService(
			ILogger<PlymouthService> logger,
			IOsToolsService osToolsService,
			IConfigService configService,
			IHostEnvironment hostEnvironment) {
			_logger = logger;
			_osToolsService = osToolsService;
			_configService = configService;
			_hostEnvironment = hostEnvironment;
		}

		/// <summary>Wird von der LastChecks-Komponente aufgerufen, wenn sysinfo abgefragt wird</summary>
		public void NotifySysinfoRequest() {
			// Exchange lets only the first call complete the task and log; later or concurrent
			// calls do nothing.
			if (Interlocked.Exchange(ref _sysinfoNotified, 1) == 0) {
				_logger.LogInformation("First /rest/sysinfo request received");
				_sysinfoTcs.TrySetResult(true);
			}
		}

		/// <summary>Von der UI-Seite im Browser aufgerufen, sobald sie geladen ist</summary>
		public void NotifyUiReady() {
			// Same once-only guard as for sysinfo, so the UI can report ready repeatedly without
			// side effects.
			if (Interlocked.Exchange(ref _uiReadyNotified, 1) == 0) {
				_logger.LogInformation("UI ready signal received");
				_uiReadyTcs.TrySetResult(true);
			}
		}

		/// <summary>Hauptloop für Bootsplash-Einblendung</summary>
		protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
			// Auf Nicht-Linux-Systemen ist Plymouth nicht verfuegbar
			if (!_osToolsService.IsLinux) {
				return;
			}

			// In Development-Umgebung den Bootsplash NIE ausloesen, um das Laufsystem nicht zu stören
			if (_hostEnvironment.IsDevelopment()) {
				_logger.LogInformation("Development-Umgebung erkannt, Plymouth wird nicht gestartet");
				return;
			}

			// Auto-Install-Modus: Plymouth NIE einblenden. Der plymouth-quit.service wird
			// maskiert und Plymouth sofort beendet.
			if (_configService.IsAutoInstall) {
				// Masking first keeps the unit from interfering; the immediate stop then ends any
				// splash the boot already started.
				await _osToolsService.SystemdAsync(PlymouthUnit, SystemdAction.Mask);
				await StopPlymouthImmediateAsync();
				return;
			}

			// Nur einblenden, wenn es sich um den Gesamtstart handelt. Bei einem
			// Neustart von prisavan im laufenden System wuerde der Bootsplash sonst bis
			// zum UI-ready-Signal (bis zu 3 min) den Bildschirm sperren und Plymouth hart
			// beenden, waehrend prisavan laeuft.
			var systemZustand = await SystemZustandAsync();
			var schonGestartet = SchonGestartetInDiesemBoot();
			if (!IstBootvorgang(systemZustand, schonGestartet)) {
				_logger.LogInformation(
					"prisavan startet im laufenden System neu (systemd: {Zustand}, schon gestartet in diesem Boot: {Marke}) — kein Bootsplash",
					systemZustand?.Trim() is { Length: > 0 } z ? z : "unbekannt",
					schonGestartet);
				await _osToolsService.SystemdAsync(PlymouthUnit, SystemdAction.Mask);
				await StopPlymouthImmediateAsync("laufendes System");
				return;
			}

			// The marker is written before the splash is shown, so a restart during the wait
			// already counts as "started in this boot". A failed write is only logged and the
			// splash still appears.
			MarkeSetzen();

			await EnsurePlymouthRunningAsync();

			// plymouth-quit.service beim Booten maskieren, sonst wuerde er Plymouth
			// beenden, lange bevor die UI reagiert
			await _osToolsService.SystemdAsync(PlymouthUnit, SystemdAction.Mask);

			try {
				// Auf UI-ready-Signal warten (max. 3 min), sonst nach Zeitlimit trotzdem beenden
				try {
					// WaitAsync throws TimeoutException after UiReadyHoechstens and
					// OperationCanceledException on shutdown; the outer catch swallows the latter,
					// so shutdown leaves the splash to whoever stops the host.
					await _uiReadyTcs.Task.WaitAsync(UiReadyHoechstens, stoppingToken);
				} catch (TimeoutException) {
					_logger.LogWarning("Kein UI-ready nach {Sekunden} s — Bootsplash wird trotzdem beendet", (int)UiReadyHoechstens.TotalSeconds);
					await StopPlymouthAsync();
					return;
				}

				if (stoppingToken.IsCancellationRequested) {
					return;
				}

				_logger.LogInformation("Starting Plymouth progress animation");
				// Not awaited on purpose: the animation runs alongside the delay and the server
				// check, and ends itself at 99 or on cancellation.
				var progressTask = SendPlymouthProgressAsync(stoppingToken);
				await Task.Delay(UiReadyVerzoegerung, stoppingToken);

				if (stoppingToken.IsCancellationRequested) {
					return;
				}

				var serverReady = await WaitForLocalServerAsync(stoppingToken);
				if (stoppingToken.IsCancellationRequested) {
					return;
				}
				// The splash is stopped even when no URL answered, so the screen never stays
				// locked past this point.
				if (!serverReady) {
					_logger.LogWarning("UI URL not reachable before timeout");
				}
				await StopPlymouthAsync();
			} catch (OperationCanceledException) {
				// Service wurde heruntergefahren
			} catch (Exception ex) {
				_logger.LogError(ex, "Error in PlymouthService");
			}
		}

		/// <summary>Beendet Plymouth, laesst den Bootsplash dabei noch kurz stehen</summary>
		private async Task StopPlymouthAsync() {
			// Both stop paths share this flag, so whichever runs first wins and the other returns
			// without calling plymouth again.
			if (Interlocked.Exchange(ref _plymouthStopped, 1) != 0) {
				return;
			}

			if (_osToolsService.IsLinux) {
				// Quitting with --retain-splash first leaves the last frame visible for
				// RetainSplashVerzoegerung; the plain quit afterwards releases the screen.
				await _osToolsService.RunProgAsync(SudoBin, new[] { PlymouthBin, "quit", "--retain-splash" });
				await Task.Delay(RetainSplashVerzoegerung);
				await _osToolsService.RunProgAsync(SudoBin, new[] { PlymouthBin, "quit" });
			}

			await _osToolsService.SystemdAsync(PlymouthUnit, SystemdAction.Stop);
			_logger.LogInformation("Plymouth stopped");
		}

		/// <summary>Beendet Plymouth ohne Animation, z.B. im laufenden System oder im Auto-Install-Modus</summary>
		private async Task StopPlymouthImmediateAsync(string grund = "auto-install mode") {
			if (Interlocked.Exchange(ref _plymouthStopped, 1) != 0) {
				return;
			}

			if (_osToolsService.IsLinux) {
				await _osToolsService.RunProgAsync(SudoBin, new[] { PlymouthBin, "quit" });
			}

			await _osToolsService.SystemdAsync(PlymouthUnit, SystemdAction.Stop);
			_logger.LogInformation("Plymouth stopped immediately ({Grund})", grund);
		}

		/// <summary>
		/// Ist systemd im Bootvorgang? systemd meldet dann "initializing" noch vor der
		/// Initialisierung des Systemdienste-Managers, danach "starting", im laufenden Betrieb "running".
		/// Bei gesetzter Boot-Marke gilt prisavan als bereits gestartet.
		/// </summary>
		internal static bool IstBootvorgang(string? systemZustand, bool markeVorhanden) {
			if (markeVorhanden) {
				return false;
			}
			var zustand = systemZustand?.Trim();
			// Only these two states count as a boot; "running", "degraded", null from a failed
			// systemctl call and any other text all suppress the splash. A set marker wins over
			// every state.
			return zustand == "initializing" || zustand == "starting";
		}

		/// <summary>Liest den systemd-Status. Bei nicht ermittelbarem Wert ist systemctl kaputt oder fehlt</summary>
		private async Task<string?> SystemZustandAsync() {
			try {
				var ergebnis = await _osToolsService.RunProgAsync(
					SystemctlBin, new[] { "is-system-running" }, zeitlimit: ZustandZeitlimit);
				return ergebnis.Output;
			} catch (Exception e) {
				_logger.LogWarning(e, "systemctl is-system-running nicht lesbar — kein Bootsplash");
				return null;
			}
		}

		/// <summary>Hat prisavan in diesem Boot schon einmal auf einem Bildschirm etwas gezeigt?</summary>
		private bool SchonGestartetInDiesemBoot() {
			try {
				if (File.Exists(BootMarke)) {
					return true;
				}
				// Boot-Marke ist weg (z.B. / auf Platte statt tmpfs): displaykey wird beim
				// Erststart neu geschrieben, beim Neustart nicht
				return File.Exists(DisplayKeyDatei)
					&& File.GetLastWriteTimeUtc(DisplayKeyDatei) < ProzessStartUtc - TimeSpan.FromSeconds(2);
			} catch (Exception e) {
				// Im Zweifel nicht einblenden — der Bootsplash wuerde ZU haeufig erscheinen
				_logger.LogWarning(e, "Boot-Marke nicht pruefbar — kein Bootsplash");
				// Returning true here suppresses the splash, because a splash that blocks a
				// running system for minutes is worse than a missing one.
				return true;
			}
		}

		/// <summary>Wann der laufende Prozess gestartet wurde — daran wird erkannt, ob 'displaykey' von diesem Start stammt</summary>
		private static DateTime ProzessStart() {
			try {
				// Converted to UTC so it compares with GetLastWriteTimeUtc.
				return System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime();
			} catch {
				// Ohne Startzeit hilft nur die Boot-Marke
				return DateTime.MinValue;
			}
		}

		/// <summary>Schreibt die Boot-Marke ins /run-Verzeichnis</summary>
		private void MarkeSetzen() {
			try {
				var verzeichnis = Path.GetDirectoryName(BootMarke);
				if (!string.IsNullOrEmpty(verzeichnis)) {
					Directory.CreateDirectory(verzeichnis);
				}
				using (File.Create(BootMarke)) {
				}
			} catch (Exception e) {
				_logger.LogWarning(e, "Boot-Marke {Pfad} nicht schreibbar", BootMarke);
			}
		}


		/// <summary>Simuliert Fortschritt bis 99% solange Plymouth angezeigt wird</summary>
		private async Task SendPlymouthProgressAsync(CancellationToken stoppingToken) {
			if (!_osToolsService.IsLinux) {
				return;
			}

			try {
				int progress = 0;
				while (!stoppingToken.IsCancellationRequested && progress < 99) {
					await _osToolsService.RunProgAsync(SudoBin, new[] { PlymouthBin, "system-update", $"--progress={progress}" });
					// Steps of 5 from 0 reach 95 and are then capped at 99, so the loop sends 0,
					// 5, … 95 and stops after about 10 s at a 500 ms interval, without ever
					// sending 99 itself.
					progress = Math.Min(progress + 5, 99);
					await Task.Delay(ProgressUpdateInterval, stoppingToken);
				}
			} catch {
				// Bei Fehlern ignorieren
			}
		}

		/// <summary>Stellt sicher, dass plymouthd läuft</summary>
		private async Task EnsurePlymouthRunningAsync() {
			if (!_osToolsService.IsLinux) {
				return;
			}

			var pingResult = await _osToolsService.RunProgAsync(SudoBin, new[] { PlymouthBin, "--ping" });
			// A non-zero ping exit code means no daemon answered, so plymouthd is started in boot
			// mode before the splash is shown.
			if (pingResult.ExitCode != 0) {
				_logger.LogInformation("Starting plymouthd");
				await _osToolsService.RunProgAsync(
					SudoBin,
					new[] { PlymouthdBin, "--mode=boot", "--pid-file=/run/plymouth/pid", "--attach-to-session" }
				);
			}

			await _osToolsService.RunProgAsync(SudoBin, new[] { PlymouthBin, "--show-splash" });
			await _osToolsService.RunProgAsync(SudoBin, new[] { PlymouthBin, "system-update", "--progress=0" });
		}

		/// <summary>Wartet bis eine lokale URL erreichbar ist (Timeout 25 s)</summary>
		private async Task<bool> WaitForLocalServerAsync(CancellationToken stoppingToken) {
			var start = DateTime.UtcNow;

			// With up to four 1 s checks plus a 1 s pause per round, the 25 s limit is checked
			// only between rounds and can run over by a few seconds.
			while (DateTime.UtcNow - start < LocalServerTimeout) {
				if (stoppingToken.IsCancellationRequested) {
					return false;
				}

				foreach (var url in UiReadyUrls) {
					// Each URL gets 1000 ms and one try; the first one that answers ends the wait,
					// so the listed order sets the preference.
					if (await _osToolsService.CheckUrlAsync(url, 1000, 1)) {
						return true;
					}
				}

				try {
					await Task.Delay(1000, stoppingToken);
				} catch (OperationCanceledException) {
					return false;
				}
			}

			return false;
		}
	}
}
