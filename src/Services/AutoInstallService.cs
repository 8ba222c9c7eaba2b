using System.Reactive.Linq;
using Zenrono.HardwareAgent.Core;
using PrisaVan.Interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

/// <summary>
/// This hosted service runs the unattended install once at startup when auto-install is requested.
/// It shows progress on tty1, writes failure markers, reports to the hardware-test server and
/// reboots on success.
/// </summary>
public class AutoInstallService : IHostedService
{
    private readonly ILogger<AutoInstallService> _logger;
	private readonly IConfigService _configService;
	private readonly IOsToolsService _osTools;
	private readonly ISystemInstallService _systemInstallService;
	private readonly Func<HttpClient> _httpFabrik;
	private readonly Func<string> _cmdlineLeser;
	private readonly TimeSpan _neustartPause;
	private const int ProgressBarWidth = 50; // Total width of progress bar in characters
	// Anzahl der gemerkten letzten Installationsmeldungen für die Hardwaretest-Meldung.
	private const int MeldungZeilen = 40;
	// Fehlermarke bei Installationsabbruch.
	internal const string FehlerDatei = "/run/zenrono-install.fehler";
	// Neustart-Skript am installierten System.
	internal const string NeustartSkript = "/opt/prisavan/scripts/live-neustart.sh";
	internal const string NeustartBefehl = "sudo /opt/prisavan/scripts/live-neustart.sh";
	// Fehlermarke im gemounteten Umzugsziel.
	internal const string UmzugFehlerDatei = "/mnt/zenrono-umzug/install.fehler";

	public AutoInstallService(
		ILogger<AutoInstallService> logger,
		IConfigService configService,
		IOsToolsService osTools,
		ISystemInstallService systemInstallService,
		Func<HttpClient>? httpFabrik = null,
		Func<string>? cmdlineLeser = null,
		TimeSpan? neustartPause = null)
    {
		_logger = logger;
		_configService = configService;
		_osTools = osTools;
		_systemInstallService = systemInstallService;
		_httpFabrik = httpFabrik ?? (() => new HttpClient { Timeout = TimeSpan.FromSeconds(30) });
		_cmdlineLeser = cmdlineLeser ?? (() => File.Exists("/proc/cmdline") ? File.ReadAllText("/proc/cmdline") : "");
		_neustartPause = neustartPause ?? TimeSpan.FromSeconds(3);
    }

	public Task StartAsync(CancellationToken cancellationToken)
	{
		_logger.LogInformation("AutoInstallService starting - IsAutoInstall={IsAutoInstall}, IsIso={IsIso}, IsRescue={IsRescue}",
			_configService.IsAutoInstall, _configService.IsIso, _configService.IsRescueSystem);

		// Only run if installer="auto" parameter was passed
		if (!_configService.IsAutoInstall)
		{
			_logger.LogInformation("Auto-install mode not active, skipping");
			return Task.CompletedTask;
		}

		_logger.LogInformation("Auto-install mode detected, starting installation...");

		// Fire and forget - don't block other initialization
		_ = Task.Run(() => RunAutoInstallAsync(), cancellationToken);

		return Task.CompletedTask;
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		return Task.CompletedTask;
	}

	internal async Task RunAutoInstallAsync()
	{
		bool isError = false;
		bool inProgressMode = false; // true while a progress bar is drawing in place on the last TTY line
		// Letzte Installationsmeldungen für die Hardwaretest-Meldung.
		var protokoll = new Queue<string>();
		// This is a local function so that both the message callback and the error path append to
		// the same bounded queue.
		void MeldungMerken(string zeile)
		{
			// Only the newest MeldungZeilen messages are kept, and the oldest is dropped first.
			protokoll.Enqueue(zeile);
			while (protokoll.Count > MeldungZeilen) protokoll.Dequeue();
		}

		// Check if we're running in rescue system - if so, skip TTY operations
		var skipTty = _configService.IsRescueSystem;
		_logger.LogInformation("RunAutoInstallAsync started, skipTty={SkipTty}", skipTty);

		// Fehlermarke eines früheren Laufs entfernen.
		await _osTools.RunProgAsync("sudo", ["rm", "-f", FehlerDatei]);

		try
		{
			if (!skipTty)
			{
				// Ensure TTY1 is accessible
				_logger.LogInformation("Setting up TTY1 permissions");
				// Exit codes are only logged. A failed chown or chmod does not stop the install.
				var chownResult = await _osTools.RunProgAsync("sudo", ["chown", "root:prisavan", "/dev/tty1"]);
				var chmodResult = await _osTools.RunProgAsync("sudo", ["chmod", "660", "/dev/tty1"]);
				_logger.LogInformation("TTY1 permissions set: chown={ChownExit}, chmod={ChmodExit}",
					chownResult.ExitCode, chmodResult.ExitCode);
			}

			// CPU detection
			var lscpuResult = await _osTools.RunProgAsync("lscpu", []);
			// The CPU model from lscpu selects the i915 variant. The set_915 parameter can force
			// it on but never off.
			var is915 = lscpuResult.Output.Contains("J4125 CPU") || lscpuResult.Output.Contains("i5-8350U CPU");

			// Override via set_915=true parameter (safeguard for similar CPUs)
			if (_configService.Is915)
			{
				is915 = true;
			}

			if (!skipTty)
			{
				// Clear TTY1 screen and display version header
				await WriteTtyLineAsync("\x1b[2J\x1b[H"); // ANSI clear screen + home cursor
				await WriteTtyLineAsync("");
				await WriteTtyLineAsync($"  ********* PrisaVan Install {_osTools.PackageVersion} *********");
				await WriteTtyLineAsync("");
			}

			_logger.LogInformation("Starting installation process, i915={Is915}", is915);

			if (!skipTty)
			{
				await WriteTtyLineAsync("  Starting installation...");
			}

			try
			{
				await _systemInstallService.InstallSystem(false, is915).Select(message => Observable.FromAsync(async () =>
				{
					// Fortschrittsmeldungen (#PROGRESS:<0-100>) überschreiben eine Zeile am Bildschirm;
					// ein negativer Fortschritt beendet den Fortschrittsbalken.
					if (message.StartsWith("#PROGRESS:"))
					{
						// 10 is the length of "#PROGRESS:". A suffix that does not parse as an
						// integer is silently ignored.
						var progressText = message.Substring(10);
						if (int.TryParse(progressText, out var progress))
						{
							if (progress < 0)
							{
								// Fortschrittsbalken verlassen.
								if (inProgressMode && !skipTty)
								{
									await WriteTtyLineAsync("");
								}
								inProgressMode = false;
							}
							else
							{
								// Fortschrittszeile in derselben Bildschirmzeile fortschreiben.
								inProgressMode = true;
								if (!skipTty)
								{
									await WriteProgressBarAsync(progress);
								}
							}
						}
					}
					else
					{
						// Regular message - use newline for normal output
						if (inProgressMode && !skipTty)
						{
							await WriteTtyLineAsync("");
							inProgressMode = false;
						}
						_logger.LogInformation("Install: {Message}", message);
						MeldungMerken(message);
						if (!skipTty)
						{
							await WriteTtyLineAsync($"  {message}");
						}
					}
				})).Concat().DefaultIfEmpty();
			}
			catch (Exception ex)
			{
				// isError stops the success branch below, so a failed install never reboots. The
				// failure markers stay for inspection.
				isError = true;
				_logger.LogError(ex, "Installation error");
				MeldungMerken($"Fehler: {ex.Message}");
				await FehlerMeldenAsync(ex.Message);
				if (!skipTty)
				{
					if (inProgressMode)
					{
						await WriteTtyLineAsync("");
					}
					await WriteTtyLineAsync($"\n\n  Fehler: {ex.Message}");
				}
			}

			// HW-Test-Installationsmeldung vor dem Neustart senden.
			var gemeldet = await HwTestMeldenAsync(erfolg: !isError, meldung: string.Join('\n', protokoll));

			if (!isError)
			{
				_logger.LogInformation(gemeldet ? "Installation completed (Hardwaretest), rebooting..." : "Installation completed, rebooting...");

				if (!skipTty)
				{
					await WriteTtyLineAsync("");
					await WriteTtyLineAsync("  *** Installation completed successfully! ***");
					await WriteTtyLineAsync("  *** Rebooting in 3 seconds... ***");
				}

				// The screen text says 3 seconds, which matches only the default pause.
				await Task.Delay(_neustartPause);

				// Neustart über das Neustart-Skript; scheitert es, direkter reboot.
				var reboot = await _osTools.RunProgAsync("sudo", [NeustartSkript]);
				// If the restart script exits non-zero, a plain reboot is tried instead. Its
				// result is not checked.
				if (reboot.ExitCode != 0)
				{
					_logger.LogError("live-neustart.sh scheiterte (Exit {Exit}): {Ausgabe} — reboot",
						reboot.ExitCode, reboot.Output);
					await _osTools.RunProgAsync("sudo", ["reboot"]);
				}
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Auto-install failed: {Message}", ex.Message);

			if (!skipTty)
			{
				// The install runs detached, so an error while writing to the TTY is only logged
				// and not rethrown.
				try
				{
					await WriteTtyLineAsync($"\n\n  FATAL ERROR: {ex.Message}");
				}
				catch (Exception ex2)
				{
					_logger.LogDebug(ex2, "Error writing fatal error to TTY");
				}
			}
		}
	}

	// Fehlermarke(n) mit der Fehlermeldung schreiben; die zweite nur, wenn das
	// Umzugsziel gemountet ist.
	private async Task FehlerMeldenAsync(string meldung)
    {
		var zeilen = "Installation abgebrochen, kein Neustart: " + meldung + "\n";

		var ok = await _osTools.WriteFileAsRootAsync(FehlerDatei, zeilen);
		if (!ok)
		{
			_logger.LogError("Fehlermarke {Datei} nicht geschrieben", FehlerDatei);
		}

		// The second marker is written only when the move target's directory exists, meaning the
		// target is mounted.
		if (!Directory.Exists(Path.GetDirectoryName(UmzugFehlerDatei)))
			return;
		if (await _osTools.WriteFileAsRootAsync(UmzugFehlerDatei, zeilen))
			return;

		_logger.LogError("Fehlermarke {Datei} nicht geschrieben", UmzugFehlerDatei);
	}

	// HW-Test-Installationsmeldung senden, falls die Kernel-Befehlszeile die Parameter
	// dafür enthält. Liefert true, wenn die Parameter vorhanden waren.
	private async Task<bool> HwTestMeldenAsync(bool erfolg, string meldung)
	{
		string cmdline;
		try
		{
			cmdline = _cmdlineLeser();
		}
		catch (IOException ex)
		{
			_logger.LogWarning(ex, "Hardwaretest-Meldung: /proc/cmdline nicht lesbar");
			return false;
		}

		// Parse returns null when the boot line lacks the hardware-test parameters, and then
		// nothing is sent.
		var parameter = HwTestInstallMeldung.Parse(cmdline);
		if (parameter == null)
			return false;

		try
		{
			using var http = _httpFabrik();
			// The client built by default has its own 30 s timeout, so whichever limit expires
			// first ends the request.
			using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
			if (await HwTestInstallMeldung.MeldenAsync(http, cmdline, erfolg,
				_osTools.PackageVersion, meldung, cts.Token))
			{
				_logger.LogInformation("Hardwaretest-Installationsmeldung gesendet (erfolg={Erfolg})", erfolg);
			}
			else
			{
				_logger.LogWarning("Hardwaretest-Installationsmeldung vom Server abgelehnt (erfolg={Erfolg})", erfolg);
			}
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
		{
			_logger.LogWarning(ex, "Hardwaretest-Installationsmeldung fehlgeschlagen");
		}

		// True only means the boot line asked for a report. A rejected or failed send still
		// returns true.
		return true;
	}
	
	// Write a line to TTY1 with proper line ending
	// Uses printf to avoid newline issues
	private async Task WriteTtyLineAsync(string message)
	{
		try
		{
			// Escape the message for shell
			var escapedMessage = message
				.Replace("\\", "\\\\")
				.Replace("\"", "\\\"")
				.Replace("$", "\\$")
				.Replace("`", "\\`");
			
			// Use printf to write message followed by newline to /dev/tty1
			await _osTools.RunProgAsync("sh", ["-c",
				$"printf \"%s\\n\" \"{escapedMessage}\" > /dev/tty1"]);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error writing to TTY: {Message}", message);
		}
	}

	// Write progress bar to TTY1 with carriage return (stays on same line)
	// Uses \r to return to line start, allowing subsequent writes to overwrite
	private async Task WriteProgressBarAsync(int percent)
	{
		try
		{
			// Calculate filled and empty portions
			int filled = (int)((percent / 100.0) * ProgressBarWidth);
			int empty = ProgressBarWidth - filled;
			
			// Build progress bar: [====>     ] 45%
			string filledBar = new string('=', filled > 0 ? filled - 1 : 0);
			if (filled > 0)
			{
				filledBar += ">";
			}
			string emptyBar = new string(' ', empty);
			// The bar goes through printf as its format string, so the percent sign must be
			// doubled to print one literal "%". {percent,3} right-aligns the number in three
			// columns, so the line keeps the same length as it is redrawn.
			string progressBar = $"  Update: [{filledBar}{emptyBar}] {percent,3}%%";
			
			// Write without newline - just \r at the start to overwrite current line
			await _osTools.RunProgAsync("sh", ["-c",
				$"printf \"\\r{progressBar}\" > /dev/tty1"]);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error writing progress bar to TTY");
		}
	}
}
