/*
 * Runs a hardware burn-in. The public start validates the hours and moves to the TimeSpan
 * overload, which launches stress-ng and long SMART self-tests, then hands both to LaufenAsync on
 * a background task. LaufenAsync reads the load output, polls the disks until their tests finish
 * or a deadline passes, turns the collected findings into a verdict and posts a report.
 * StatusAsync, StoppenAsync, Dispose and the background run share all mutable state under one
 * lock, and any finding from any step makes the verdict "nicht bestanden".
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using Zenrono.HardwareAgent.Core;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

/// <summary>
/// Hardware-Testmodus: Dauerlast mit stress-ng über die gewählte Stundenzahl, daneben der lange
/// SMART-Selbsttest jeder Platte (smartctl). Nach der Last wartet der Test auf die Selbsttests, fällt
/// das Urteil aus Lastergebnis und SMART-Befunden und schickt den Bericht an die Hardwaretest-Maschine,
/// wenn die Kernel-Befehlszeile eine nennt. Phasen: "last", "smart", "fertig", "abgebrochen".
/// </summary>
public sealed class HwTestService : IHwTestService, IDisposable
{
    /// <summary>
    /// Upper bound for the public start; the lower bound is one hour.
    /// </summary>
    internal const int MaxStunden = 72;
    internal const string Bestanden = "bestanden";
    internal const string NichtBestanden = "nicht bestanden";

    /// <summary>Abfragetakt der SMART-Selbsttests.</summary>
    internal TimeSpan SmartTakt { get; init; } = TimeSpan.FromMinutes(1);
    /// <summary>So lange wartet der Test nach der Last höchstens auf die Selbsttests.</summary>
    internal TimeSpan SmartHoechstens { get; init; } = TimeSpan.FromHours(4);

    private readonly IOsToolsService _os;
    private readonly ILogger<HwTestService> _log;
    private readonly Func<string> _cmdlineLeser;
    private readonly Func<HttpClient> _httpFabrik;
    private readonly TimeProvider _zeit;

    /// <summary>
    /// Guards every field below it, because API calls and the background run read and write them
    /// from different threads.
    /// </summary>
    private readonly object _sperre = new();
    private bool _laeuft;
    private string? _phase;
    private DateTimeOffset _lastEnde;
    private string? _urteil;
    /// <summary>
    /// Replaced by a new list at each start rather than cleared, and copied before it is handed
    /// out, so a returned status never changes afterwards.
    /// </summary>
    private List<string> _befunde = [];
    private string? _versand;
    private string? _auftrag;
    private IReadOnlyList<HwTestSmartWarten> _smart = [];
    private IReadOnlyList<string> _platten = [];
    /// <summary>
    /// Identifies the current run: the error path of LaufenAsync compares its own source against it
    /// and ignores a failure from a run that is no longer current.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Process? _last;

    public HwTestService(IOsToolsService os, ILogger<HwTestService> log, Func<string>? cmdlineLeser = null,
        Func<HttpClient>? httpFabrik = null, TimeProvider? zeit = null)
    {
        _os = os;
        _log = log;
        // Without an injected reader the kernel command line is read from /proc/cmdline, or an
        // empty string is used when that file is absent.
        _cmdlineLeser = cmdlineLeser ?? (() => File.Exists("/proc/cmdline") ? File.ReadAllText("/proc/cmdline") : "");
        // The default factory creates a client with a 30-second timeout; each report gets its own
        // client, which is disposed after sending.
        _httpFabrik = httpFabrik ?? (() => new HttpClient { Timeout = TimeSpan.FromSeconds(30) });
        _zeit = zeit ?? TimeProvider.System;
    }

    /// <summary>
    /// 0 or 73 hours give an error response without touching state; 8 hours become a TimeSpan of 8
    /// h.
    /// </summary>
    public Task<RestResponse> StartenAsync(int stunden) =>
        stunden is < 1 or > MaxStunden
            ? Task.FromResult(Antwort(false, $"Die Testdauer muss zwischen 1 und {MaxStunden} Stunden liegen."))
            : StartenAsync(TimeSpan.FromHours(stunden));

    internal async Task<RestResponse> StartenAsync(TimeSpan dauer)
    {
        // Checking and setting _laeuft in one locked step means two concurrent starts cannot both
        // proceed. The reset happens before any await, so status shows phase "last" at once.
        lock (_sperre)
        {
            if (_laeuft) return Antwort(false, "Der Hardwaretest läuft bereits.");
            _laeuft = true;
            _phase = "last";
            _urteil = null;
            _versand = null;
            _befunde = [];
            _smart = [];
            _lastEnde = _zeit.GetUtcNow() + dauer;
        }

        var auftrag = HwTestInstallMeldung.Parse(LiesCmdline())?.Auftrag;
        var platten = await PlattenAsync();
        Process last;
        try
        {
            var start = new ProcessStartInfo("stress-ng")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // The timeout is given in whole seconds, so 8 h becomes "28800s".
            foreach (var a in new[] { "--cpu", "0", "--vm", "1", "--vm-bytes", "50%", "--verify",
                         "--timeout", $"{(long)dauer.TotalSeconds}s", "--metrics-brief" })
                start.ArgumentList.Add(a);
            // A missing executable surfaces as Win32Exception, which is handled below.
            last = Process.Start(start)!;
        }
        catch (Win32Exception ex)
        {
            _log.LogError(ex, "Hardwaretest: stress-ng nicht startbar");
            // Clearing the flag lets a later start succeed after this failure.
            lock (_sperre)
            {
                _laeuft = false;
                _phase = null;
            }
            return Antwort(false, "Der Lasttest ist nicht startbar (stress-ng fehlt).");
        }

        // Die langen Selbsttests laufen in der Platte selbst, neben der Last.
        foreach (var platte in platten)
        {
            // Only the lowest three bits of the exit code count as a failed start: exit 2 yields a
            // finding, exit 64 does not, because 64 & 0b111 is 0.
            var r = await _os.RunProgAsync("sudo", ["smartctl", "-t", "long", platte]);
            if ((r.ExitCode & 0b111) != 0) Befund($"SMART-Selbsttest auf {platte} nicht startbar (Exit {r.ExitCode})");
        }

        // The source and the process are published only after all self-tests were started.
        var cts = new CancellationTokenSource();
        lock (_sperre)
        {
            _auftrag = auftrag;
            _platten = platten;
            _cts = cts;
            _last = last;
        }
        _log.LogInformation("Hardwaretest gestartet: {Dauer} Last, Platten {Platten}, Auftrag {Auftrag}",
            dauer, string.Join(", ", platten), auftrag ?? "-");
        // The caller gets its response immediately; the run continues on the thread pool.
        _ = Task.Run(() => LaufenAsync(last, platten, cts));
        return Antwort(true, $"Hardwaretest gestartet ({dauer.TotalHours:0.##} h)");
    }

    public Task<HwTestStatus> StatusAsync()
    {
        lock (_sperre)
        {
            // Remaining minutes are rounded up and never negative: 90 seconds left give 2, and an
            // overdue end gives 0. Outside phase "last" no value is reported.
            int? rest = _phase == "last"
                ? (int)Math.Max(0, Math.Ceiling((_lastEnde - _zeit.GetUtcNow()).TotalMinutes)) : null;
            // The findings list is copied; _smart can be passed as is because it is only ever
            // replaced, never changed in place.
            return Task.FromResult(new HwTestStatus(_laeuft, _phase, rest, _urteil, _befunde.ToList(), _versand,
                _auftrag, _smart));
        }
    }

    public async Task<RestResponse> StoppenAsync()
    {
        CancellationTokenSource cts;
        Process? last;
        IReadOnlyList<string> platten;
        lock (_sperre)
        {
            // The phase is set to "abgebrochen" before cancelling, and _smart is emptied, so
            // status reflects the stop right away.
            if (!_laeuft || _cts is null) return Antwort(false, "Es läuft kein Hardwaretest.");
            cts = _cts;
            last = _last;
            platten = _platten;
            _laeuft = false;
            _phase = "abgebrochen";
            _smart = [];
        }

        // Erst die Last beenden, dann den Lauf: der gibt den Prozess danach frei.
        try
        {
            // Killing the whole tree ends any child processes of stress-ng too.
            // InvalidOperationException covers a process that already exited or was disposed.
            last?.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // schon beendet
        }
        cts.Cancel();
        // Stops the SMART self-tests started on each disk of this run.
        foreach (var platte in platten)
            await _os.RunProgAsync("sudo", ["smartctl", "-X", platte]);
        _log.LogWarning("Hardwaretest abgebrochen");
        return Antwort(true, "Hardwaretest beendet");
    }

    /// <summary>Beim Beenden des Dienstes läuft keine Last ohne Besitzer weiter.</summary>
    public void Dispose()
    {
        Process? last;
        // Only a load belonging to a running test is killed.
        lock (_sperre) last = _laeuft ? _last : null;
        try
        {
            last?.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // schon beendet
        }
    }

    private async Task LaufenAsync(Process last, IReadOnlyList<string> platten, CancellationTokenSource cts)
    {
        var ct = cts.Token;
        try
        {
            // Beide Kanäle zugleich lesen, sonst blockiert stress-ng an einem vollen Kanal.
            var ausgaben = await Task.WhenAll(last.StandardOutput.ReadToEndAsync(ct), last.StandardError.ReadToEndAsync(ct));
            await last.WaitForExitAsync(ct);
            if (last.ExitCode != 0)
            {
                // Takes the last trimmed line mentioning "fail" or "error" from both streams, so
                // the finding carries the most recent failure message.
                var zeile = string.Join('\n', ausgaben).Split('\n').Select(z => z.Trim()).LastOrDefault(z => z.Contains("fail") || z.Contains("error"));
                Befund($"Lasttest: stress-ng endete mit Exit {last.ExitCode}" + (zeile is null ? "" : ": " + zeile));
            }

            lock (_sperre)
            {
                // Cancellation is checked inside the lock, so a stop already requested throws
                // before the phase can become "smart".
                ct.ThrowIfCancellationRequested();
                _phase = "smart";
            }
            // Works on a copy; the inner loop iterates over a further copy because it removes
            // disks while iterating.
            var offen = platten.ToList();
            // The deadline is counted from the end of the load, not from the start.
            var bis = _zeit.GetUtcNow() + SmartHoechstens;
            while (offen.Count > 0)
            {
                var warten = new List<HwTestSmartWarten>();
                foreach (var platte in offen.ToList())
                {
                    // A disk whose test is still running stays in the list with its remaining
                    // percentage. Any other disk leaves the list, and its output is checked for
                    // findings.
                    var r = await _os.RunProgAsync("sudo", ["smartctl", "-H", "-c", "-l", "selftest", platte]);
                    if (SelbsttestRest(r.Output) is int rest)
                    {
                        warten.Add(new HwTestSmartWarten(platte, rest));
                        continue;
                    }
                    offen.Remove(platte);
                    foreach (var b in SmartBefunde(platte, r.Output)) Befund(b);
                }
                // Publishes the disks still waiting so that StatusAsync can show them.
                lock (_sperre) _smart = warten;
                if (offen.Count == 0) break;
                // When the deadline passes, every unfinished disk becomes a finding, which fails
                // the verdict.
                if (_zeit.GetUtcNow() >= bis)
                {
                    foreach (var platte in offen) Befund($"SMART-Selbsttest auf {platte} nach {SmartHoechstens.TotalHours:0.#} h nicht fertig");
                    break;
                }
                // The delay uses the injected TimeProvider so that tests can advance time, and it
                // ends early on cancellation.
                await Task.Delay(SmartTakt, _zeit, ct);
            }

            string urteil;
            List<string> befunde;
            lock (_sperre)
            {
                ct.ThrowIfCancellationRequested();
                _smart = [];
                // No findings at all means "bestanden"; any finding, including an unstartable
                // self-test or a timeout, means "nicht bestanden".
                urteil = _urteil = _befunde.Count == 0 ? Bestanden : NichtBestanden;
                befunde = _befunde.ToList();
            }
            _log.LogInformation("Hardwaretest: {Urteil} ({Befunde})", urteil, string.Join("; ", befunde));

            // Sent outside the lock because it waits on the network.
            var versand = await BerichtSendenAsync(urteil, befunde);
            lock (_sperre)
            {
                ct.ThrowIfCancellationRequested();
                _versand = versand;
                _phase = "fertig";
                _laeuft = false;
            }
        }
        catch (OperationCanceledException)
        {
            // StoppenAsync hat den Zustand schon gesetzt.
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Hardwaretest: unerwarteter Fehler");
            lock (_sperre)
            {
                // Ignores the failure when this run was stopped or is no longer the current one,
                // so the state of a newer run is not overwritten.
                if (_cts != cts || ct.IsCancellationRequested) return;
                _befunde.Add("Hardwaretest abgebrochen: " + ex.Message);
                _urteil = NichtBestanden;
                _phase = "fertig";
                _laeuft = false;
            }
        }
        finally
        {
            // The run owns the process and frees it however it ended.
            last.Dispose();
        }
    }

    /// <summary>Bericht an die Testmaschine; <c>null</c>, wenn die Befehlszeile keine nennt.</summary>
    private async Task<string?> BerichtSendenAsync(string urteil, List<string> befunde)
    {
        // The command line is read again at send time. Without parameters no report is sent and
        // _versand stays null.
        var parameter = HwTestInstallMeldung.Parse(LiesCmdline());
        if (parameter is null) return null;
        try
        {
            using var http = _httpFabrik();
            using var antwort = await http.PostAsJsonAsync(HwTestInstallMeldung.Adresse(parameter, "ergebnis"),
                new { auftrag = parameter.Auftrag, urteil, befunde, version = _os.PackageVersion });
            return antwort.IsSuccessStatusCode ? "gesendet" : $"abgelehnt (HTTP {(int)antwort.StatusCode})";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _log.LogWarning(ex, "Hardwaretest: Bericht nicht gesendet");
            return "fehlgeschlagen: " + ex.Message;
        }
    }

    /// <summary>Die Platten, die smartctl findet; ohne smartctl keine (als Befund vermerkt).</summary>
    private async Task<IReadOnlyList<string>> PlattenAsync()
    {
        try
        {
            var r = await _os.RunProgAsync("sudo", ["smartctl", "--scan"]);
            if (r.ExitCode == 0)
            {
                // Keeps the first space-separated token of each line when it starts with "/dev/",
                // without duplicates: "/dev/sda -d sat" yields "/dev/sda".
                return r.Output.Split('\n').Select(z => z.Split(' ', 2)[0].Trim())
                    .Where(p => p.StartsWith("/dev/", StringComparison.Ordinal)).Distinct().ToList();
            }
            // A nonzero exit leaves the disk list empty but records a finding, so the test cannot
            // pass.
            Befund($"SMART nicht prüfbar: smartctl --scan endete mit Exit {r.ExitCode}");
        }
        catch (Win32Exception)
        {
            Befund("SMART nicht prüfbar: sudo/smartctl fehlt");
        }
        return [];
    }

    /// <summary>Verbleibende Prozent eines laufenden Selbsttests (ATA oder NVMe), sonst <c>null</c>.</summary>
    internal static int? SelbsttestRest(string ausgabe)
    {
        // ATA: "in progress" followed on the same or the next line by "90% of test remaining"
        // gives 90. NVMe: "in progress (35% completed)" gives 65.
        var ata = Regex.Match(ausgabe, @"in progress[^\n]*\n?[^\n]*?(\d{1,3})% of test remaining");
        if (ata.Success) return int.Parse(ata.Groups[1].Value);
        var nvme = Regex.Match(ausgabe, @"Self-test status:[^\n]*in progress \((\d{1,3})% completed\)");
        return nvme.Success ? 100 - int.Parse(nvme.Groups[1].Value) : null;
    }

    /// <summary>
    /// Befunde einer Platte nach dem Selbsttest: Gesamturteil FAILED und ein jüngster Selbsttest,
    /// der nicht fehlerfrei abschloss.
    /// </summary>
    internal static IReadOnlyList<string> SmartBefunde(string platte, string ausgabe)
    {
        var befunde = new List<string>();
        if (Regex.IsMatch(ausgabe, @"self-assessment test result:\s*FAILED"))
            befunde.Add($"SMART-Gesamturteil {platte}: FAILED");
        // ATA: "# 1  Extended offline    Completed without error  00% …", NVMe: " 0   Extended   Completed without error …"
        var eintrag = Regex.Match(ausgabe, @"^(?:#[ \t]*1|[ \t]*0)[ \t]+(?:Extended|Short)(?: offline)?[ \t]+(.+?)(?:[ \t]{2,}|$)",
            RegexOptions.Multiline);
        if (!eintrag.Success)
            befunde.Add($"SMART-Selbsttest {platte}: kein Ergebnis im Protokoll");
        else if (!eintrag.Groups[1].Value.StartsWith("Completed without error", StringComparison.Ordinal))
            befunde.Add($"SMART-Selbsttest {platte}: {eintrag.Groups[1].Value}");
        return befunde;
    }

    private void Befund(string text)
    {
        _log.LogWarning("Hardwaretest-Befund: {Befund}", text);
        // Called from the start path and from the background run alike, hence the lock.
        lock (_sperre) _befunde.Add(text);
    }

    private string LiesCmdline()
    {
        try
        {
            return _cmdlineLeser();
        }
        catch (IOException)
        {
            // An unreadable command line is treated like an empty one.
            return "";
        }
    }

    private static RestResponse Antwort(bool ok, string text) => new() { IsOk = ok, Message = text };
}
