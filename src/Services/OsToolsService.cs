/*
 * Gives the rest of the program one way to the operating system. Every external program starts in
 * LaufAsync, directly and without a shell, with output collected and a time limit; work as root
 * goes through sudo. Installed package versions are read once from pacman and cached under a lock.
 * The update, app update and downgrade streams share PacmanStrom: it waits for the pacman
 * database, runs UpdateSchutz checks around the actual pacman call, restores services in a finally
 * block and ends with a "quit <exit>" line. The customer VPN migration tests a rewritten
 * configuration in a timed probe connection and writes the real files only if that succeeds.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using PrisaVan.Controllers;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services.AutoUpdate;
using PrisaVan.Services.Update;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

/// <summary>
/// Der Weg zum Betriebssystem: Programme starten, systemd, pacman, Mounts, Dateien als root,
/// Systemzustand und das Kunden-VPN — über die Werkzeuge des Systems selbst (sudo, systemctl,
/// pacman, mount, ...).
/// </summary>
public sealed class OsToolsService : IOsToolsService
{
    /// <summary>
    /// Absolute paths, because the process is started without a shell. Calls as root pass the real
    /// command as sudo's first argument, for example sudo cp or sudo systemctl.
    /// </summary>
    private const string Sudo = "/usr/bin/sudo";
    private const string Systemctl = "/usr/bin/systemctl";
    private const string Pacman = "/usr/bin/pacman";

    /// <summary>Rückgabewert eines Laufs, der sein Zeitlimit überschritten hat und beendet wurde
    /// (wie bei <c>timeout</c> aus den coreutils).</summary>
    internal const int ZeitlimitExitCode = 124;

    /// <summary>
    /// While this file exists, pacman treats its database as locked. EnsurePacmanDbUnlockedAsync
    /// removes it only if no pacman process is running.
    /// </summary>
    private const string PacmanSperrDatei = "/var/lib/pacman/db.lck";
    private const string PaketCacheStandard = "/var/cache/pacman/pkg";

    /// <summary>Die Pakete, deren installierte Version gelesen wird.</summary>
    private static readonly string[] VersionsPakete = ["prisavan", "prisavan10", "dikasweb", "dikasnext", "dikaszvt"];

    /// <summary>
    /// Both units are instances of the same template. VpnAutostartAsync and SetupVpn weigh the
    /// support unit against the customer unit.
    /// </summary>
    private const string KundenVpnUnit = "openvpn-client@customer";
    private const string SupportVpnUnit = "openvpn-client@client";
    private const string VpnOrdner = "/etc/openvpn/client";
    private const string KundenVpnKonf = VpnOrdner + "/customer.conf";
    private const string KundenVpnZugang = VpnOrdner + "/customer.auth";
    /// <summary>
    /// ProbeKonf is a bare file name because openvpn runs with --cd VpnOrdner. ProbeZugang is a
    /// full path, because it is written through sudo and embedded in the probe configuration.
    /// </summary>
    private const string ProbeKonf = CustomerVpnConfigMigration.ProbeDevice + ".conf";
    private const string ProbeZugang = VpnOrdner + "/" + CustomerVpnConfigMigration.ProbeDevice + ".auth";
    /// <summary>So lange darf die Testverbindung des Kunden-VPNs laufen.</summary>
    private const int ProbeSekunden = 30;

    /// <summary>Zeitlimit kurzer Abfragen (systemctl show, pacman -Q, ...).</summary>
    private static readonly TimeSpan AbfrageZeitlimit = TimeSpan.FromSeconds(30);
    /// <summary>Zeitlimit einer systemctl-Aktion: ein Start wartet, bis die Unit oben ist.</summary>
    private static readonly TimeSpan SystemdZeitlimit = TimeSpan.FromMinutes(5);

    /// <summary>
    /// One shared client for all URL checks. Its 5-second timeout bounds each single attempt in
    /// CheckUrlAsync, not the whole series of retries.
    /// </summary>
    private static readonly HttpClient UrlPruefer = new() { Timeout = TimeSpan.FromSeconds(5) };

    private readonly ILogger<OsToolsService> _logger;
    /// <summary>Einhängepunkt des TSE-Sticks; ein Test gibt einen eigenen Ordner.</summary>
    private readonly string _tsePunkt;

    /// <summary>
    /// Guards only the swap of the _versionen reference. A published dictionary is never changed
    /// afterwards, so readers can use it outside the lock.
    /// </summary>
    private readonly object _versionsSperre = new();
    /// <summary>
    /// Stays null until the first ReadVersions. After that it is never null again, because
    /// ReadVersionsAsync assigns it even when pacman is missing.
    /// </summary>
    private IReadOnlyDictionary<string, string>? _versionen;

    /// <summary>
    /// Without a test argument the mount point of the fstab line is used, so MountTseAsync and the
    /// fstab entry agree.
    /// </summary>
    public OsToolsService(ILogger<OsToolsService> logger, string tseEinhaengepunkt = TseFstab.Einhaengepunkt)
    {
        _logger = logger;
        _tsePunkt = tseEinhaengepunkt;
    }

    public bool IsLinux => OperatingSystem.IsLinux();

    // ----------------------------- Versionen -----------------------------

    public string PackageVersion => Version(ArchPackageName) ?? string.Empty;

    /// <summary>
    /// Any installed version counts. A missing package gives null, and ArchPackageName then falls
    /// back to the other package name.
    /// </summary>
    public bool IsPrisaVan10Installed => Version("prisavan10") != null;

    public string ArchPackageName => IsPrisaVan10Installed ? "prisavan10" : "prisavan";

    public string ZenronoWebLocalVersion => Version("dikasweb") ?? "0.0.0";

    public string ZenronoNextLocalVersion => Version("dikasnext") ?? "0.0.0";

    public string ZenronoZVTVersion => Version("dikaszvt") ?? "0.0.0";

    /// <summary>
    /// Same value as ZenronoZVTVersion, under a second spelling of the name.
    /// </summary>
    public string ZenronoZvtVersion => ZenronoZVTVersion;

    /// <summary>Die installierte Version eines Pakets; beim ersten Zugriff werden die Versionen gelesen.</summary>
    private string? Version(string paket)
    {
        // The cached reference is copied under the lock. Two callers that both see null may both
        // read the versions; the later result replaces the earlier one, and both hold the same
        // content.
        IReadOnlyDictionary<string, string>? versionen;
        lock (_versionsSperre) versionen = _versionen;
        if (versionen is null)
        {
            ReadVersions();
            lock (_versionsSperre) versionen = _versionen;
        }
        // The null-forgiving operator holds because ReadVersions has just assigned _versionen,
        // unless it threw.
        return versionen!.GetValueOrDefault(paket);
    }

    /// <summary>
    /// Blocks the calling thread until pacman has answered, up to AbfrageZeitlimit.
    /// </summary>
    public void ReadVersions() => ReadVersionsAsync().GetAwaiter().GetResult();

    public async Task ReadVersionsAsync()
    {
        // Starts empty. On Windows, or when pacman is missing, it stays empty, and the properties
        // above fall back to "" or "0.0.0".
        var versionen = new Dictionary<string, string>(StringComparer.Ordinal);
        // Windows kennt kein pacman: dort bleiben die Vorgaben.
        if (IsLinux)
        {
            // Only a missing program (Win32Exception) is caught here. A non-zero exit is ignored
            // on purpose, because the lines of installed packages still arrive.
            try
            {
                // pacman -Q meldet nicht installierte Pakete auf stderr (Exit 1); die installierten
                // stehen trotzdem als "name version" in der Ausgabe.
                var ergebnis = await RunProgAsync(Pacman, ["-Q", .. VersionsPakete], zeitlimit: AbfrageZeitlimit);
                // Only standard output is parsed. For example, "foo 1.2-3" gives foo → 1.2-3;
                // error lines about missing packages are in Error and never reach this loop.
                foreach (var (paket, version) in PaketZeilen(ergebnis.Output))
                    versionen[paket] = version;
            }
            catch (Win32Exception ex)
            {
                _logger.LogDebug(ex, "Paketversionen nicht lesbar: pacman fehlt");
            }
        }
        lock (_versionsSperre) _versionen = versionen;
    }

    /// <summary>Zeilen "name version" aus <c>pacman -Q</c>.</summary>
    private static IEnumerable<(string Paket, string Version)> PaketZeilen(string ausgabe) =>
        ausgabe.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(z => z.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(t => t.Length == 2)
            .Select(t => (t[0], t[1]));

    // ----------------------------- Programme -----------------------------

    public Task<ProcessResult> RunProgAsync(string program, string[]? args = null, IDictionary<string, string>? env = null, TimeSpan? zeitlimit = null)
        => LaufAsync(program, args, env, zeitlimit, null);

    /// <summary>
    /// Startet das Programm ohne Shell und ohne Eingabe (eine Passwortfrage von sudo scheitert
    /// sofort, statt zu hängen), sammelt Ausgabe und Fehlerausgabe zeilenweise und reicht jede
    /// Zeile, sobald sie kommt, an <paramref name="zeile"/> weiter. Läuft es über das Zeitlimit,
    /// wird der ganze Prozessbaum beendet; das Ergebnis trägt dann <see cref="ZeitlimitExitCode"/>
    /// und einen Hinweis in der Fehlerausgabe, die bis dahin gelesene Ausgabe bleibt erhalten.
    /// Lässt sich das Programm nicht starten, fliegt die <see cref="Win32Exception"/> zum Aufrufer.
    /// </summary>
    internal async Task<ProcessResult> LaufAsync(string program, string[]? args, IDictionary<string, string>? env,
        TimeSpan? zeitlimit, Action<string>? zeile)
    {
        // A null limit becomes the interface default. Timeout.InfiniteTimeSpan disables the limit
        // further down.
        var frist = zeitlimit ?? IOsToolsService.StandardZeitlimit;
        // Standard input is redirected only so it can be closed right after the start. A prompt
        // that waits for input, such as sudo's password question, then reads end-of-file and fails
        // at once.
        var start = new ProcessStartInfo(program)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // ArgumentList passes each element as its own argument with no quoting or shell parsing,
        // so a path with spaces stays one argument.
        foreach (var arg in args ?? []) start.ArgumentList.Add(arg);
        if (env != null)
            foreach (var (name, wert) in env) start.Environment[name] = wert;

        var ausgabe = new StringBuilder();
        var fehler = new StringBuilder();
        var sperre = new object();
        // Both output handlers call this. A null text marks the end of that stream and is not
        // recorded.
        void Aufnehmen(StringBuilder ziel, string? text)
        {
            if (text is null) return;
            // Eine Sperre für beide Kanäle: die Zeilen gehen nacheinander weiter, nie gleichzeitig.
            lock (sperre)
            {
                // Each line gets a '\n', including a last line that had none, so Output and Error
                // always end with a newline when they are not empty.
                ziel.Append(text).Append('\n');
                zeile?.Invoke(text);
            }
        }

        // Disposing the process frees its handles. It does not kill a process that is still
        // running.
        using var prozess = new Process { StartInfo = start };
        prozess.OutputDataReceived += (_, e) => Aufnehmen(ausgabe, e.Data);
        prozess.ErrorDataReceived += (_, e) => Aufnehmen(fehler, e.Data);

        _logger.LogDebug("Starte {Programm} {Argumente}", program, string.Join(' ', start.ArgumentList));
        // A program that cannot be found throws Win32Exception here; it goes to the caller, and
        // the builders stay empty.
        prozess.Start();
        prozess.StandardInput.Close();
        // The asynchronous line reading can only begin after Start. It has to begin before the
        // wait, or a full pipe buffer could stall the child.
        prozess.BeginOutputReadLine();
        prozess.BeginErrorReadLine();

        var abgelaufen = false;
        // With an infinite limit the token source never fires, and the wait lasts until the
        // process ends.
        using (var zeit = frist == Timeout.InfiniteTimeSpan ? new CancellationTokenSource() : new CancellationTokenSource(frist))
        {
            try
            {
                // Wartet auch, bis Ausgabe und Fehlerausgabe zu Ende gelesen sind.
                await prozess.WaitForExitAsync(zeit.Token);
            }
            catch (OperationCanceledException)
            {
                // Killing the whole tree also ends children, for example the program sudo started,
                // and not just the direct child.
                abgelaufen = true;
                try { prozess.Kill(entireProcessTree: true); }
                catch (Exception ex) { _logger.LogWarning(ex, "{Programm} ließ sich nicht beenden", program); }
                // Kurze Nachfrist, damit die letzten Zeilen noch ankommen; ein Enkel, der die Kanäle
                // offen hält, hält hier nicht auf.
                using var nachfrist = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                // After the kill the wait gets at most 5 more seconds. A grandchild that still
                // holds the pipes can then cut off the last lines, but it cannot block the return.
                try { await prozess.WaitForExitAsync(nachfrist.Token); }
                catch (OperationCanceledException) { }
            }
        }

        var ergebnis = new ProcessResult();
        // The handlers may still append after a timeout, so the builders are read under the same
        // lock they write under.
        lock (sperre)
        {
            ergebnis.Output = ausgabe.ToString();
            ergebnis.Error = fehler.ToString();
        }
        if (abgelaufen)
        {
            // After a timeout the real exit code may not exist yet. The fixed value 124 lets
            // callers tell a timeout apart, and the note in Error names the limit.
            ergebnis.ExitCode = ZeitlimitExitCode;
            ergebnis.Error += $"Zeitlimit von {frist} überschritten — {program} wurde beendet.\n";
            _logger.LogWarning("{Programm} {Argumente} lief über das Zeitlimit von {Zeitlimit} und wurde beendet",
                program, string.Join(' ', start.ArgumentList), frist);
        }
        else
        {
            // Only read on this path, where the process is known to have exited.
            ergebnis.ExitCode = prozess.ExitCode;
        }
        return ergebnis;
    }

    // ----------------------------- systemd -----------------------------

    public async Task<bool> SystemdAsync(string unit, SystemdAction action)
    {
        // The enum name, lowercased, becomes the systemctl verb: SystemdAction.Restart becomes
        // "restart".
        var befehl = action.ToString().ToLowerInvariant();
        try
        {
            // Runs through sudo with the long limit, because a start waits until the unit is up.
            var ergebnis = await RunProgAsync(Sudo, ["systemctl", befehl, unit], zeitlimit: SystemdZeitlimit);
            // Any non-zero exit is logged with its error output and reported as false. A missing
            // sudo also gives false instead of an exception.
            if (ergebnis.ExitCode == 0) return true;
            _logger.LogWarning("systemctl {Aktion} {Unit} fehlgeschlagen ({Exit}): {Fehler}",
                befehl, unit, ergebnis.ExitCode, ergebnis.Error.Trim());
        }
        catch (Win32Exception ex)
        {
            _logger.LogWarning(ex, "systemctl {Aktion} {Unit} nicht ausführbar", befehl, unit);
        }
        return false;
    }

    /// <summary>Liefert immer eine Unit; war <c>systemctl show</c> nicht lesbar, ist
    /// <see cref="SystemDUnit.AbfrageGeglueckt"/> false.</summary>
    public async Task<SystemDUnit?> GetUnitStatusAsync(string unit)
    {
        // This object is returned on every path. Its fields are only filled when systemctl show
        // answered with a non-empty ActiveState.
        var status = new SystemDUnit { Name = unit };
        try
        {
            // Runs without sudo; reading state needs no root. The output comes as lines such as
            // "ActiveState=active" and "UnitFileState=enabled".
            var ergebnis = await RunProgAsync(Systemctl,
                ["show", unit, "--property=ActiveState,UnitFileState", "--no-pager"], zeitlimit: AbfrageZeitlimit);
            if (ergebnis.ExitCode != 0)
            {
                _logger.LogDebug("systemctl show {Unit} fehlgeschlagen ({Exit}): {Fehler}", unit, ergebnis.ExitCode, ergebnis.Error.Trim());
                return status;
            }

            var werte = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var zeile in ergebnis.Output.Split('\n'))
            {
                // Splits at the first '=' only, so a value that contains '=' stays whole.
                var teile = zeile.Split('=', 2);
                if (teile.Length == 2) werte[teile[0].Trim()] = teile[1].Trim();
            }
            // A missing or empty ActiveState counts as a failed query, so AbfrageGeglueckt is not
            // set.
            if (!werte.TryGetValue("ActiveState", out var zustand) || zustand.Length == 0) return status;

            status.Zustand = zustand;
            // A unit that is reloading still counts as running.
            status.Active = zustand is "active" or "reloading";
            // The runtime-only enable counts as enabled. Any other state, or a missing
            // UnitFileState, gives false.
            status.Enabled = werte.GetValueOrDefault("UnitFileState") is "enabled" or "enabled-runtime";
            status.AbfrageGeglueckt = true;
        }
        catch (Win32Exception ex)
        {
            _logger.LogDebug(ex, "systemctl fehlt — Status von {Unit} nicht lesbar", unit);
        }
        return status;
    }

    /// <summary>
    /// The enable/disable result and the optional start/stop result are combined with &amp;=, and
    /// both steps always run. If enable fails but start succeeds, the result is false.
    /// </summary>
    public async Task<bool> UpdateServiceAsync(string name, bool enable, bool? active = null)
    {
        var ok = await SystemdAsync(name, enable ? SystemdAction.Enable : SystemdAction.Disable);
        if (active is { } aktiv)
            ok &= await SystemdAsync(name, aktiv ? SystemdAction.Start : SystemdAction.Stop);
        return ok;
    }

    // ----------------------------- Systemzustand -----------------------------

    public SystemStatus GetSystemStatus()
    {
        // Cross-platform defaults from the runtime. On Linux, uptime and kernel version are then
        // overwritten with the values from /proc.
        var status = new SystemStatus
        {
            CpuCount = Environment.ProcessorCount,
            Uptime = Environment.TickCount64 / 1000d,
            Platform = OperatingSystem.IsLinux() ? "linux" : OperatingSystem.IsWindows() ? "windows" : RuntimeInformation.OSDescription,
            Arch = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            Hostname = Environment.MachineName,
            KernelVersion = Environment.OSVersion.Version.ToString(),
        };

        if (!IsLinux)
        {
            // Windows has no /proc, so the GC's view of memory stands in. Free memory is total
            // minus the current load.
            var speicher = GC.GetGCMemoryInfo();
            status.TotalMem = speicher.TotalAvailableMemoryBytes;
            status.FreeMem = speicher.TotalAvailableMemoryBytes - speicher.MemoryLoadBytes;
            status.CpuModel = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
            return status;
        }

        try
        {
            // Values in /proc/meminfo are in kB. For example, "MemTotal: 16314680 kB" becomes
            // 16314680 × 1024 = 16706232320 bytes. MemAvailable is used for free memory, not
            // MemFree.
            foreach (var zeile in File.ReadLines("/proc/meminfo"))
            {
                // "MemTotal:  16314680 kB"
                var teile = zeile.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Lines whose second field is not a number are skipped, so the loop does not stop
                // on an unexpected line.
                if (teile.Length < 2 || !long.TryParse(teile[1], out var kb)) continue;
                if (teile[0] == "MemTotal:") status.TotalMem = kb * 1024;
                else if (teile[0] == "MemAvailable:") status.FreeMem = kb * 1024;
            }
            // Takes the text after the colon of the first "model name" line. With no such line,
            // CpuModel stays null.
            status.CpuModel = File.ReadLines("/proc/cpuinfo")
                .Where(z => z.StartsWith("model name", StringComparison.Ordinal))
                .Select(z => z[(z.IndexOf(':') + 1)..].Trim())
                .FirstOrDefault();
            // The first field of /proc/uptime is seconds since boot, always with a dot. That is
            // why the invariant culture is used.
            status.Uptime = double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], CultureInfo.InvariantCulture);
            status.KernelVersion = File.ReadAllText("/proc/sys/kernel/osrelease").Trim();
            // The first three fields of /proc/loadavg are the 1, 5 and 15 minute load.
            var last = File.ReadAllText("/proc/loadavg").Split(' ');
            for (var i = 0; i < 3; i++)
                status.LoadAvg[i] = double.Parse(last[i], CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            // Values read before the error stay in the result. Only the fields after the failing
            // file keep their defaults.
            _logger.LogWarning(ex, "Systemzustand unter /proc nicht vollständig lesbar");
        }
        return status;
    }

    /// <summary>
    /// Freier Platz im Wurzeldateisystem. Im Live-Modus ist / das Overlay, dessen freier Platz der
    /// des beschreibbaren Overlay-Bereichs ist; installiert ist es die Systempartition.
    /// </summary>
    public Task<double> GetFreeSpaceAsync()
    {
        // On Windows this is the root of the drive that holds the system directory.
        var wurzel = OperatingSystem.IsWindows() ? Path.GetPathRoot(Environment.SystemDirectory)! : "/";
        try
        {
            // Bytes become MiB: 2147483648 bytes gives 2048.
            return Task.FromResult(new DriveInfo(wurzel).AvailableFreeSpace / 1024d / 1024d);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Freier Platz auf {Wurzel} nicht messbar", wurzel);
            // On failure 0 is returned, the same as a full disk.
            return Task.FromResult(0d);
        }
    }

    // ----------------------------- Dateien und Mounts -----------------------------

    /// <summary>
    /// Schreibt über eine eigene Zwischendatei und <c>sudo cp</c>: eine vorhandene Datei behält
    /// Besitzer und Rechte, eine neue bekommt 644. Verzeichnisse werden nicht angelegt.
    /// </summary>
    public Task<bool> WriteFileAsRootAsync(string path, string content) => SchreibeAlsRootAsync(path, content, null);

    /// <summary>Mit <paramref name="modus"/> über <c>sudo install -m</c>, sonst über <c>sudo cp</c>.</summary>
    private async Task<bool> SchreibeAlsRootAsync(string pfad, string inhalt, string? modus)
    {
        // Catches file errors and a missing sudo, so callers only ever get true or false.
        try
        {
            // Ein Windows-Dienst läuft mit Systemrechten und schreibt selbst.
            if (OperatingSystem.IsWindows())
            {
                // On Windows the file is written directly, without a temporary file and without
                // applying modus.
                await File.WriteAllTextAsync(pfad, inhalt);
                return true;
            }

            // The temporary file belongs to this process, so it can be written without root; only
            // the copy to the target needs sudo.
            var zwischen = Path.GetTempFileName();
            try
            {
                await File.WriteAllTextAsync(zwischen, inhalt);
                // cp keeps owner and mode of an existing target. A new target takes the source's
                // mode, so the temporary file is set to 644 first; install -m sets the mode given
                // in modus instead.
                File.SetUnixFileMode(zwischen, UnixFileMode.UserRead | UnixFileMode.UserWrite
                    | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
                // The "--" ends option parsing, so a path that starts with '-' is taken as a file
                // name.
                string[] befehl = modus is null ? ["cp", "--", zwischen, pfad] : ["install", "-m", modus, "--", zwischen, pfad];
                var ergebnis = await RunProgAsync(Sudo, befehl, zeitlimit: AbfrageZeitlimit);
                if (ergebnis.ExitCode == 0) return true;
                _logger.LogError("{Pfad} nicht als root geschrieben ({Exit}): {Fehler}", pfad, ergebnis.ExitCode, ergebnis.Error.Trim());
                return false;
            }
            finally
            {
                // Removes the temporary file on success and on failure. An error here reaches the
                // catch below.
                File.Delete(zwischen);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            _logger.LogError(ex, "{Pfad} nicht als root geschrieben", pfad);
            return false;
        }
    }

    /// <summary>Liest eine Datei mit <c>sudo cat</c>; null, wenn es sie nicht gibt oder sie nicht lesbar ist.</summary>
    private async Task<string?> LiesAlsRootAsync(string pfad)
    {
        try
        {
            // Only standard output is returned. A missing file gives a non-zero exit from cat and
            // so null.
            var ergebnis = await RunProgAsync(Sudo, ["cat", "--", pfad], zeitlimit: AbfrageZeitlimit);
            return ergebnis.ExitCode == 0 ? ergebnis.Output : null;
        }
        catch (Win32Exception ex)
        {
            _logger.LogDebug(ex, "{Pfad} nicht lesbar: sudo fehlt", pfad);
            return null;
        }
    }

    /// <summary>Hängt den TSE-Stick nach <see cref="TseFstab.Einhaengepunkt"/> ein (umask=000, wie die
    /// fstab-Zeile); hängt dort schon ein anderes Gerät, wird es vorher gelöst.</summary>
    public async Task<bool> MountTseAsync(string srcPath)
    {
        // An exact string comparison of the source: if the same device is already mounted there,
        // nothing is done.
        var eingehaengt = EingehaengtAn(_tsePunkt);
        if (eingehaengt == srcPath) return true;
        if (eingehaengt != null)
        {
            _logger.LogInformation("TSE: an {Punkt} hängt noch {Alt} — wird gelöst", _tsePunkt, eingehaengt);
            // A lazy unmount detaches the mount point at once, even while it is still busy. Its
            // exit code is ignored; the mount that follows decides the result.
            try { await RunProgAsync(Sudo, ["umount", "-l", _tsePunkt], zeitlimit: AbfrageZeitlimit); }
            catch (Win32Exception ex) { _logger.LogWarning(ex, "TSE: umount nicht ausführbar"); }
        }
        return await MountDriveAsync(srcPath, _tsePunkt, "umask=000");
    }

    /// <summary>Die Quelle, die an <paramref name="punkt"/> eingehängt ist (aus /proc/self/mounts); sonst null.</summary>
    private static string? EingehaengtAn(string punkt)
    {
        try
        {
            // /proc/self/mounts writes a space as \040, and only that escape is decoded.
            // LastOrDefault picks the newest mount on the point, the one that covers the others.
            return File.ReadLines("/proc/self/mounts")
                .Select(z => z.Split(' '))
                .Where(t => t.Length > 1 && t[1].Replace("\\040", " ") == punkt)
                .Select(t => t[0].Replace("\\040", " "))
                .LastOrDefault();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public async Task<bool> MountDriveAsync(string srcPath, string targetPath, string? mountOptions = null, string? fsType = null)
    {
        try
        {
            // Creates the mount point and any missing parents as root. It succeeds if the
            // directory already exists.
            var ordner = await RunProgAsync(Sudo, ["mkdir", "-p", "--", targetPath], zeitlimit: AbfrageZeitlimit);
            if (ordner.ExitCode != 0)
            {
                _logger.LogWarning("Einhängepunkt {Ziel} nicht anlegbar ({Exit}): {Fehler}", targetPath, ordner.ExitCode, ordner.Error.Trim());
                return false;
            }

            // For example, fsType "vfat" and options "umask=000" build: sudo mount -t vfat -o
            // umask=000 -- src target. Blank values leave out their flag.
            var befehl = new List<string> { "mount" };
            if (!string.IsNullOrWhiteSpace(fsType)) befehl.AddRange(["-t", fsType]);
            if (!string.IsNullOrWhiteSpace(mountOptions)) befehl.AddRange(["-o", mountOptions]);
            befehl.AddRange(["--", srcPath, targetPath]);
            var ergebnis = await RunProgAsync(Sudo, [.. befehl], zeitlimit: AbfrageZeitlimit);
            if (ergebnis.ExitCode == 0)
            {
                _logger.LogInformation("{Quelle} nach {Ziel} eingehängt", srcPath, targetPath);
                return true;
            }
            _logger.LogWarning("mount {Quelle} {Ziel} fehlgeschlagen ({Exit}): {Fehler}", srcPath, targetPath, ergebnis.ExitCode, ergebnis.Error.Trim());
        }
        catch (Win32Exception ex)
        {
            _logger.LogWarning(ex, "mount {Quelle} nicht ausführbar", srcPath);
        }
        return false;
    }

    /// <summary>
    /// The configuration is written indented through the root write path. An existing file keeps
    /// its owner and mode.
    /// </summary>
    public Task<bool> SaveWebConfigFileAsync(ZenronoServerConfig config, string targetPath = "/opt/dikasweb/config.json")
        => WriteFileAsRootAsync(targetPath, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));

    public async Task<bool> CheckUrlAsync(string url, int intervalMs, int maxRetries, CancellationToken cancellationToken = default)
    {
        // At least one attempt. With maxRetries 3 and intervalMs 500 there are up to three
        // requests, with a 500 ms pause between them and no pause after the last.
        var versuche = Math.Max(1, maxRetries);
        for (var versuch = 1; ; versuch++)
        {
            try
            {
                // Reads only the headers, because only the status code matters. Disposing the
                // response drops the body.
                using var antwort = await UrlPruefer.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                if (antwort.IsSuccessStatusCode) return true;
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { }

            if (versuch >= versuche)
            {
                _logger.LogDebug("{Url} nach {Versuche} Versuchen nicht erreichbar", url, versuche);
                return false;
            }
            // A negative interval is treated as no pause. Cancellation during the pause throws to
            // the caller.
            await Task.Delay(Math.Max(0, intervalMs), cancellationToken);
        }
    }

    // ----------------------------- pacman -----------------------------

    /// <summary>
    /// Frei, wenn es keine db.lck gibt. Liegt sie da und läuft pacman, bleibt sie (false); läuft
    /// keines, ist sie zurückgelassen und wird entfernt.
    /// </summary>
    public async Task<bool> EnsurePacmanDbUnlockedAsync(Action<string>? log = null)
    {
        // Without the lock file the database is free, and no process scan is needed.
        if (!File.Exists(PacmanSperrDatei)) return true;

        // A running pacman may hold the lock on purpose, so the file is then left alone.
        var laeufe = PacmanProzesse();
        if (laeufe.Count > 0)
        {
            log?.Invoke($"pacman läuft noch (PID {string.Join(", ", laeufe)}) — die Paket-Datenbank ist gesperrt.");
            return false;
        }

        log?.Invoke("Zurückgelassene pacman-Sperre (db.lck) ohne laufendes pacman — wird entfernt...");
        try
        {
            // The -f flag keeps a file that vanished in the meantime from failing the removal.
            var ergebnis = await RunProgAsync(Sudo, ["rm", "-f", PacmanSperrDatei], zeitlimit: AbfrageZeitlimit);
            if (ergebnis.ExitCode == 0)
            {
                _logger.LogWarning("Zurückgelassene pacman-Sperre {Datei} entfernt", PacmanSperrDatei);
                return true;
            }
            log?.Invoke($"db.lck ließ sich nicht entfernen ({ergebnis.ExitCode}): {ergebnis.Error.Trim()}");
        }
        catch (Win32Exception ex)
        {
            log?.Invoke($"db.lck ließ sich nicht entfernen: {ex.Message}");
        }
        return false;
    }

    /// <summary>Die PIDs laufender pacman-Prozesse (aus /proc/[pid]/comm).</summary>
    private static List<int> PacmanProzesse()
    {
        var pids = new List<int>();
        // Only numeric directory names under /proc are processes. A process can end between
        // listing and reading; the IOException is then ignored.
        foreach (var ordner in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(ordner), out var pid)) continue;
            try
            {
                // comm holds the executable's short name, so a process named exactly pacman
                // matches and wrappers do not.
                if (File.ReadAllText(Path.Combine(ordner, "comm")).Trim() == "pacman") pids.Add(pid);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return pids;
    }

    /// <summary>
    /// Three steps inside the shared pacman frame: refresh the keyring, run -Syu, and on file
    /// conflicts remove the listed directories and retry exactly once.
    /// </summary>
    public IObservable<string> UpgradeSystem() =>
        PacmanStrom(null, UpdateSchutz.VorversionFuer(null), false, async melde =>
        {
            melde("Aktualisiere archlinux-keyring...");
            // A keyring failure is only a warning; the system update goes on. With no limit given,
            // the default time limit applies.
            var schluessel = await LaufAsync(Sudo, ["pacman", "-Sy", "--noconfirm", "archlinux-keyring"], null, null, melde);
            if (schluessel.ExitCode != 0)
                melde($"Warnung: archlinux-keyring nicht aktualisiert ({schluessel.ExitCode}) — das Systemupdate läuft trotzdem.");

            melde("Systemupdate (pacman -Syu)...");
            // Uses the separate -Syu limit and goes through UpdateSchutz.Abgekoppelt, unlike the
            // keyring call.
            var syu = await LaufAsync(Sudo, [UpdateSchutz.Abgekoppelt, "-Syu", "--noconfirm"], null, IOsToolsService.SyuZeitlimit, melde);
            // Success, or a failure that is not a file conflict, ends here with pacman's exit
            // code.
            if (syu.ExitCode == 0 || !PacmanKonflikte.IstDateiKonflikt(syu.Error)) return syu.ExitCode;

            // Dateikonflikte: die löschbaren Verzeichnisse entfernen und einmal wiederholen.
            foreach (var verworfen in PacmanKonflikte.Verworfen(syu.Error))
                melde($"Übergehe {verworfen}: außerhalb von /usr/ wird nichts gelöscht — hier muss jemand von Hand nachsehen.");
            var verzeichnisse = PacmanKonflikte.Verzeichnisse(syu.Error);
            // If the conflicts name no removable directories, there is no second attempt, and the
            // first exit code stands.
            if (verzeichnisse.Count == 0) return syu.ExitCode;
            foreach (var verzeichnis in verzeichnisse)
            {
                melde($"Entferne {verzeichnis}...");
                // A failed removal is only reported. The second -Syu run then shows whether the
                // conflict remains.
                var rm = await RunProgAsync(Sudo, ["rm", "-rf", verzeichnis]);
                if (rm.ExitCode != 0) melde($"Warnung: Konnte {verzeichnis} nicht entfernen: {rm.Error.Trim()}");
            }
            melde("Systemupdate, zweiter Anlauf...");
            // The exit code of the second run is final; there is no third.
            syu = await LaufAsync(Sudo, [UpdateSchutz.Abgekoppelt, "-Syu", "--noconfirm"], null, IOsToolsService.SyuZeitlimit, melde);
            return syu.ExitCode;
        });

    /// <summary>Mit <paramref name="restartService"/> werden danach die Dienste neu gestartet, die
    /// noch gelöschte Programmdateien abbilden.</summary>
    public IObservable<string> UpgradeApp(string appName, bool restartService = true) =>
        PacmanStrom(appName, UpdateSchutz.VorversionFuer(appName), restartService, async melde =>
        {
            // Only the named package is synced and updated. The frame restarts affected services
            // afterwards if restartService is set.
            melde($"Aktualisiere {appName}...");
            var ergebnis = await LaufAsync(Sudo, [UpdateSchutz.Abgekoppelt, "-Sy", "--noconfirm", appName], null, null, melde);
            return ergebnis.ExitCode;
        });

    /// <summary>Spielt die Vorversion aus <see cref="VorversionenAsync"/> über das Downgrade-Skript ein.</summary>
    public IObservable<string> DowngradeApp(string paket) =>
        Observable.Create<string>(async (beobachter, abbruch) =>
        {
            // With no older package file in the cache, the stream ends with this error before
            // anything starts.
            var vorversion = (await VorversionenAsync()).FirstOrDefault(v => v.Paket == paket)
                ?? throw new InvalidOperationException($"Für {paket} liegt auf diesem Gerät keine Vorversion vor.");
            beobachter.OnNext($"Zurück auf {paket} {vorversion.Version}...");
            // Passes an empty list of previous versions, so nothing is marked or taken over, and
            // no services are restarted. ForEachAsync forwards every line to the outer subscriber.
            await PacmanStrom(paket, [], false, async melde =>
            {
                var ergebnis = await LaufAsync(Sudo, [UpdateSchutz.Downgrade, paket, vorversion.Datei], null, null, melde);
                return ergebnis.ExitCode;
            }).ForEachAsync(beobachter.OnNext, abbruch);
        });

    /// <summary>
    /// Rahmen der pacman-Ströme: wartet auf die Paket-Datenbank, prüft vorab (Platz, halbe
    /// Einträge), merkt die Vorversionen vor, lässt <paramref name="lauf"/> laufen und stellt danach
    /// die Dienste wieder her — auch wenn der Lauf abstürzt. Die letzte Zeile ist
    /// <c>quit &lt;Exit&gt;</c>; was den Lauf verhindert, kommt als Fehler.
    /// </summary>
    internal IObservable<string> PacmanStrom(string? folgtPaket, string[] vorversionen, bool neuStarten,
        Func<Action<string>, Task<int>> lauf) =>
        Observable.Create<string>(async (beobachter, abbruch) =>
        {
            // Every line from the frame and from the run goes straight to the subscriber, in
            // order.
            Action<string> melde = beobachter.OnNext;
            // If waiting for the database fails or is cancelled, nothing has run yet, and the
            // stream ends with an error.
            if (!await this.PacmanSperreAbwartenAsync(melde, abbruch: abbruch))
                throw new InvalidOperationException("Ein anderer pacman-Lauf hält die Paket-Datenbank — es wurde nichts gestartet. Bitte später erneut versuchen.");

            // A fresh UpdateSchutz for each run. A failed pre-check stops the stream with its
            // reason before any pacman call.
            var schutz = new UpdateSchutz(this, _logger);
            var (ok, grund) = await schutz.VorabpruefungAsync(melde, folgtPaket);
            if (!ok) throw new InvalidOperationException($"Nicht gestartet: {grund}");

            // The running services are recorded before the run, so the finally block can bring
            // back the same set even when lauf throws.
            var diensteVorher = await schutz.LaufendeDiensteAsync();
            await schutz.VormerkenAsync(vorversionen, melde);
            int exit;
            try
            {
                // The result is pacman's exit code. An exception in lauf skips the success steps
                // below and reaches the subscriber after the restore.
                exit = await lauf(melde);
            }
            finally
            {
                await schutz.WiederherstellenAsync(diensteVorher, melde);
                await schutz.UebernehmenAsync(vorversionen, melde);
            }

            // Services are restarted only after a successful run and only when the caller asked
            // for it.
            if (neuStarten && exit == 0) await VeralteteDiensteNeuStartenAsync(melde);
            // On normal completion this is always the last line before the stream completes.
            melde($"quit {exit}");
        });

    /// <summary>
    /// Je Paket aus <see cref="UpdateSchutz.VorversionPakete"/> die neueste Paketdatei im pacman-Cache,
    /// die älter als die installierte Version ist.
    /// </summary>
    public async Task<IReadOnlyList<VorversionInfo>> VorversionenAsync()
    {
        // Has no catch, so a missing pacman throws to the caller. Packages that are not installed
        // just produce no line.
        var installiert = await RunProgAsync(Pacman, ["-Q", .. UpdateSchutz.VorversionPakete], zeitlimit: AbfrageZeitlimit);
        var caches = await PaketCachesAsync();
        var liste = new List<VorversionInfo>();
        foreach (var (paket, version) in PaketZeilen(installiert.Output))
        {
            VorversionInfo? beste = null;
            foreach (var cache in caches.Where(Directory.Exists))
            {
                // This pattern also matches signatures and other packages whose names start with
                // the same prefix; VersionAusPaketDatei sorts those out.
                foreach (var datei in Directory.EnumerateFiles(cache, paket + "-*.pkg.tar*"))
                {
                    var alt = VersionAusPaketDatei(Path.GetFileName(datei), paket);
                    // Only versions strictly older than the installed one count. Installed 2.1-1
                    // with cache files 2.1-1, 2.0-3 and 2.0-1 gives 2.0-3.
                    if (alt is null || PacmanVersion.Vergleiche(alt, version) >= 0) continue;
                    if (beste is null || PacmanVersion.IstNeuer(alt, beste.Version)) beste = new VorversionInfo(paket, alt, datei);
                }
            }
            if (beste != null) liste.Add(beste);
        }
        return liste;
    }

    /// <summary>Die Cache-Ordner aus <c>pacman-conf CacheDir</c>, sonst der Standard.</summary>
    private async Task<IReadOnlyList<string>> PaketCachesAsync()
    {
        try
        {
            // pacman-conf prints one cache directory per line. An empty result or a failed run
            // falls back to the standard cache.
            var ergebnis = await RunProgAsync("/usr/bin/pacman-conf", ["CacheDir"], zeitlimit: AbfrageZeitlimit);
            var ordner = ergebnis.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (ergebnis.ExitCode == 0 && ordner.Length > 0) return ordner;
        }
        catch (Win32Exception ex)
        {
            _logger.LogDebug(ex, "pacman-conf fehlt — Standard-Cache {Cache}", PaketCacheStandard);
        }
        return [PaketCacheStandard];
    }

    /// <summary>
    /// Die Version aus <c>name-pkgver-pkgrel-arch.pkg.tar.*</c> (pkgver-pkgrel); null bei einer
    /// Signatur oder einem anderen Paket, dessen Name mit <paramref name="paket"/> beginnt.
    /// </summary>
    private static string? VersionAusPaketDatei(string datei, string paket)
    {
        // Paket "foo" with the file "foo-1.2-3-x86_64.pkg.tar.zst" gives "1.2-3". The file
        // "foo-bar-1.0-1-any.pkg.tar.zst" leaves four parts after "foo-", so it gives null.
        if (!datei.StartsWith(paket + "-", StringComparison.Ordinal) || datei.EndsWith(".sig", StringComparison.Ordinal))
            return null;
        var rest = datei[(paket.Length + 1)..];
        var ende = rest.IndexOf(".pkg.tar", StringComparison.Ordinal);
        if (ende < 0) return null;
        var teile = rest[..ende].Split('-');
        return teile.Length == 3 ? teile[0] + "-" + teile[1] : null;
    }

    // ----------------------------- Nachlauf -----------------------------

    /// <summary>
    /// Nachlauf eines Updates: startet die Dienste neu, die noch gelöschte Programmdateien abbilden,
    /// und stellt den Autostart von Support- und Kunden-VPN ein.
    /// </summary>
    public async Task UpdateNachlaufAsync()
    {
        // Does nothing off Linux, where there are no /proc maps and no systemd units.
        if (!IsLinux) return;
        void Melde(string zeile) => _logger.LogInformation("Update-Nachlauf: {Zeile}", zeile);
        await VeralteteDiensteNeuStartenAsync(Melde);
        await VpnAutostartAsync(Melde);
    }

    /// <summary>
    /// Die Dienste, deren Prozesse noch gelöschte Dateien unter /usr oder /opt abbilden, in der
    /// Reihenfolge von <see cref="GeloeschteAbbildungen.Reihenfolge"/> neu starten. Was selbst nicht
    /// lesbar ist, prüft <c>sudo grep</c>; scheitert auch das, gelten die laufenden Rückfall-Dienste.
    /// </summary>
    private async Task VeralteteDiensteNeuStartenAsync(Action<string> melde)
    {
        // Maps process IDs to their service names. Each process's memory map is checked for
        // mappings of deleted files.
        var dienste = GeloeschteAbbildungen.DiensteAusProc();
        var betroffen = new List<string>();
        var unlesbar = new List<int>();
        foreach (var (pid, dienst) in dienste)
        {
            try
            {
                // A map that cannot be read for lack of rights goes to the sudo check. An
                // IOException means the process has ended, and it is skipped.
                if (GeloeschteAbbildungen.BildetGeloeschteDateienAb(File.ReadAllText($"/proc/{pid}/maps")))
                    betroffen.Add(dienst);
            }
            catch (UnauthorizedAccessException) { unlesbar.Add(pid); }
            catch (IOException) { }
        }

        if (unlesbar.Count > 0)
        {
            var sicher = false;
            try
            {
                // grep -l prints only the names of matching maps files. -s hides errors about
                // unreadable files, and -E uses the extended pattern.
                var suche = await RunProgAsync(Sudo,
                    ["grep", "-lsE", GeloeschteAbbildungen.MusterGeloescht, .. unlesbar.Select(p => $"/proc/{p}/maps")],
                    zeitlimit: AbfrageZeitlimit);
                // Each printed path is turned back into its process ID, then into its service.
                foreach (var zeile in suche.Output.Split('\n'))
                    if (GeloeschteAbbildungen.PidAusMapsPfad(zeile) is { } pid && dienste.TryGetValue(pid, out var dienst))
                        betroffen.Add(dienst);
                // grep: 0 mit Treffern, 1 ohne; alles andere heißt, es wurde nicht sicher gelesen.
                sicher = suche.ExitCode is 0 or 1;
            }
            catch (Win32Exception ex)
            {
                _logger.LogWarning(ex, "Abbildungen der Dienste nicht prüfbar");
            }
            if (!sicher)
            {
                melde("Abbildungen nicht vollständig lesbar — die laufenden Kassendienste werden sicherheitshalber neu gestartet.");
                // Adds only the fallback services that are running now, that is, present among the
                // processes found.
                betroffen.AddRange(GeloeschteAbbildungen.Rueckfall.Where(dienste.Values.Contains));
            }
        }

        // Restarts happen in the order Reihenfolge gives. A failed restart is reported, and the
        // loop goes on with the next service.
        foreach (var dienst in GeloeschteAbbildungen.Reihenfolge(betroffen))
        {
            melde($"Starte {dienst} neu (bildet noch gelöschte Programmdateien ab)...");
            if (!await SystemdAsync(dienst, SystemdAction.Restart))
                melde($"FEHLER: {dienst} ließ sich nicht neu starten.");
        }
    }

    // ----------------------------- Kunden-VPN -----------------------------

    /// <summary>Autostart nach <see cref="CustomerVpnAutostart"/> — nur, wenn ein Kunden-VPN eingerichtet ist.</summary>
    private async Task VpnAutostartAsync(Action<string> melde)
    {
        // Without a readable customer configuration there is no customer VPN, and the autostart is
        // left alone.
        if (await LiesAlsRootAsync(KundenVpnKonf) is null) return;

        // The null-forgiving operator holds because GetUnitStatusAsync always returns an object.
        var support = (await GetUnitStatusAsync(SupportVpnUnit))!;
        var kunde = (await GetUnitStatusAsync(KundenVpnUnit))!;
        // If either query failed, no decision is made, so an unknown state never switches
        // anything.
        if (!support.AbfrageGeglueckt || !kunde.AbfrageGeglueckt)
        {
            melde("VPN-Zustand nicht lesbar — der Autostart bleibt, wie er ist.");
            return;
        }

        // The steps run in a fixed order: support autostart off, customer stopped, customer
        // autostart on. Their systemctl results are not checked.
        var plan = CustomerVpnAutostart.Decide(support.Active, support.Enabled, kunde.Active, kunde.Enabled);
        if (plan.DisableSupportAutostart)
        {
            melde("Support-VPN: Autostart wird ausgeschaltet.");
            await SystemdAsync(SupportVpnUnit, SystemdAction.Disable);
        }
        if (plan.StopCustomer)
        {
            melde("Support-VPN läuft — das Kunden-VPN wird angehalten.");
            await SystemdAsync(KundenVpnUnit, SystemdAction.Stop);
        }
        if (plan.EnableCustomerAutostart)
        {
            melde("Kunden-VPN: Autostart wird eingeschaltet.");
            await SystemdAsync(KundenVpnUnit, SystemdAction.Enable);
        }
    }

    public IObservable<string> SetupVpn(SystemLicense license) =>
        Observable.Create<string>(async (beobachter, abbruch) =>
        {
            beobachter.OnNext("Richte das Kunden-VPN ein...");
            // Checked before any file is touched, so a bad license leaves the device unchanged.
            if (!CustomerVpnConfigMigration.CanAttempt(license.OnlineName, license.SyncLink))
                throw new InvalidOperationException("Die Lizenz nennt keinen Online-Namen oder Sync-Link — das Kunden-VPN lässt sich nicht einrichten.");
            if (await LiesAlsRootAsync(KundenVpnKonf) is null)
                throw new InvalidOperationException($"Keine Kunden-VPN-Konfiguration ({KundenVpnKonf}) auf diesem Gerät.");

            beobachter.OnNext("Stelle die VPN-Identität auf den Sync-Link der Lizenz um...");
            // Returns true when nothing needed migrating, so an already migrated device passes
            // this step.
            if (!await MigrateCustomerVpnToSyncKeyAsync(license.OnlineName, license.SyncLink))
                throw new InvalidOperationException("Die Kunden-VPN-Identität ließ sich nicht umstellen (Testverbindung gescheitert oder Dateien nicht schreibbar).");

            // The customer VPN is started only if neither VPN is running after the autostart step.
            await VpnAutostartAsync(beobachter.OnNext);
            var kunde = (await GetUnitStatusAsync(KundenVpnUnit))!;
            var support = (await GetUnitStatusAsync(SupportVpnUnit))!;
            if (!kunde.Active && !support.Active)
            {
                beobachter.OnNext("Starte das Kunden-VPN...");
                if (!await SystemdAsync(KundenVpnUnit, SystemdAction.Start))
                    throw new InvalidOperationException($"{KundenVpnUnit} ließ sich nicht starten.");
            }
            beobachter.OnNext("Kunden-VPN eingerichtet.");
        });

    /// <summary>
    /// Ohne Kunden-VPN oder mit schon umgestellter Konfiguration gibt es nichts zu tun (true). Sonst
    /// wird die neue Konfiguration erst in einer Testverbindung geprüft und nur bei Erfolg
    /// übernommen; ein laufendes Kunden-VPN wird dann neu gestartet.
    /// </summary>
    public async Task<bool> MigrateCustomerVpnToSyncKeyAsync(string onlineName, string syncLink)
    {
        // False off Linux, so SetupVpn fails with its message there.
        if (!IsLinux) return false;
        var konf = await LiesAlsRootAsync(KundenVpnKonf);
        // No configuration, or one already migrated, counts as done and returns true.
        if (konf is null || !CustomerVpnConfigMigration.NeedsSyncKeyMigration(konf)) return true;
        if (!CustomerVpnConfigMigration.CanAttempt(onlineName, syncLink))
        {
            _logger.LogWarning("Kunden-VPN: Umstellung auf den Sync-Link ohne Online-Namen oder Sync-Link nicht möglich");
            return false;
        }
        // The probe needs the CA file. Without a ca line the migration stops before anything is
        // written.
        var ca = CaPfad(konf);
        if (ca is null)
        {
            _logger.LogWarning("Kunden-VPN: {Konf} nennt keine CA-Datei — keine Testverbindung möglich", KundenVpnKonf);
            return false;
        }

        // The target configuration, the credentials and the probe configuration are all built in
        // memory first. Only the probe files are written before the test.
        var ziel = SyncKeyKonfiguration(konf);
        var zugang = CustomerVpnConfigMigration.BuildCredentials(onlineName, syncLink);
        var probe = CustomerVpnConfigMigration.BuildProbeConfig(ziel, ca, ProbeZugang)!;
        try
        {
            ProcessResult? test = null;
            // Both probe files get mode 600. The test only runs if both writes succeeded, and it
            // has two limits: timeout ends openvpn as root after 30 s, and the outer limit is 15 s
            // longer as a backstop.
            if (await SchreibeAlsRootAsync(ProbeZugang, zugang, "600")
                && await SchreibeAlsRootAsync(Path.Combine(VpnOrdner, ProbeKonf), probe, "600"))
            {
                // openvpn läuft nach dem Aufbau weiter: timeout beendet es als root.
                test = await RunProgAsync(Sudo,
                    ["timeout", ProbeSekunden.ToString(CultureInfo.InvariantCulture), "openvpn", "--cd", VpnOrdner, "--config", ProbeKonf],
                    zeitlimit: TimeSpan.FromSeconds(ProbeSekunden + 15));
            }
            // The probe files are removed whatever the outcome, before the result is judged. The
            // exit code of rm is ignored.
            await RunProgAsync(Sudo, ["rm", "-f", "--", Path.Combine(VpnOrdner, ProbeKonf), ProbeZugang], zeitlimit: AbfrageZeitlimit);

            // Success is judged from openvpn's standard output. A skipped test (null) counts as
            // failure.
            if (test is null || !CustomerVpnConfigMigration.ProbeSucceeded(test.Output))
            {
                _logger.LogWarning("Kunden-VPN: Testverbindung mit dem Sync-Link gescheitert — die Konfiguration bleibt unverändert. {Fehler}",
                    test?.Error.Trim());
                return false;
            }

            // The credentials are written before the configuration. If the second write fails, the
            // result is false, and the new credentials remain next to the old configuration.
            if (!await SchreibeAlsRootAsync(KundenVpnZugang, zugang, "600")
                || !await SchreibeAlsRootAsync(KundenVpnKonf, ziel, "600"))
                return false;
            _logger.LogInformation("Kunden-VPN auf den Sync-Link von {OnlineName} umgestellt", onlineName);

            // Only a running customer VPN is restarted. An inactive one returns true and picks up
            // the new configuration on its next start.
            var status = (await GetUnitStatusAsync(KundenVpnUnit))!;
            return !status.Active || await SystemdAsync(KundenVpnUnit, SystemdAction.Restart);
        }
        catch (Win32Exception ex)
        {
            _logger.LogWarning(ex, "Kunden-VPN: Umstellung nicht ausführbar");
            return false;
        }
    }

    /// <summary>Die CA-Datei der Konfiguration, relativ zu <see cref="VpnOrdner"/> aufgelöst.</summary>
    private static string? CaPfad(string konf) =>
        VpnZeilen(konf).Where(z => IstDirektive(z.Trim(), "ca"))
            .Select(z => Path.Combine(VpnOrdner, z.Trim()[2..].Trim()))
            .FirstOrDefault();

    /// <summary>
    /// Die Konfiguration mit Sync-Link-Zugang: ohne Zertifikat, Schlüssel (auch eingebettet) und
    /// persist-tun, jede <c>remote</c>-Zeile auf <see cref="CustomerVpnConfigMigration.SyncKeyPort"/>,
    /// dazu <c>auth-user-pass</c> mit der Zugangsdatei.
    /// </summary>
    private static string SyncKeyKonfiguration(string konf)
    {
        // A single pass over the lines: inline cert and key blocks are skipped, conflicting
        // directives are dropped, and remote lines get the new port.
        var zeilen = new List<string>();
        string? block = null;
        foreach (var zeile in VpnZeilen(konf))
        {
            var z = zeile.Trim();
            if (block != null)
            {
                // Inside an inline block every line is dropped up to and including the matching
                // closing tag.
                if (z == $"</{block}>") block = null;
                continue;
            }
            if (z is "<cert>" or "<key>")
            {
                // Takes the tag name out of "<cert>" or "<key>", so the closing tag "</cert>" or
                // "</key>" can be recognized.
                block = z[1..^1];
                continue;
            }
            // An existing auth-user-pass line is dropped as well, so only the one appended at the
            // end remains.
            if (IstDirektive(z, "cert") || IstDirektive(z, "key") || IstDirektive(z, "persist-tun") || IstDirektive(z, "auth-user-pass"))
                continue;
            if (IstDirektive(z, "remote"))
            {
                var teile = z.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
                // A bare "remote" with no host is kept unchanged.
                if (teile.Length >= 2)
                {
                    // The host stays and the old port is replaced: "remote h 1000 tcp" becomes
                    // "remote h", then SyncKeyPort, then "tcp". A line with only a host gets the
                    // port added.
                    zeilen.Add(string.Join(' ', [teile[0], teile[1], CustomerVpnConfigMigration.SyncKeyPort, .. teile.Skip(3)]));
                    continue;
                }
            }
            // Lines that are kept stay untrimmed, in their original form.
            zeilen.Add(zeile);
        }
        // Trailing empty lines are cut. The result always ends with one auth-user-pass line that
        // points at KundenVpnZugang, plus a newline.
        return string.Join("\n", zeilen).TrimEnd('\n') + "\nauth-user-pass " + KundenVpnZugang + "\n";
    }

    /// <summary>
    /// CRLF line ends are normalized first, so a Windows-edited file splits into the same lines.
    /// </summary>
    private static string[] VpnZeilen(string konf) => konf.Replace("\r\n", "\n").Split('\n');

    /// <summary>
    /// The directive must be the whole line or be followed by a space or tab. That is why
    /// "key-direction" does not count as "key".
    /// </summary>
    private static bool IstDirektive(string zeile, string direktive) =>
        zeile == direktive || zeile.StartsWith(direktive + " ", StringComparison.Ordinal)
                           || zeile.StartsWith(direktive + "\t", StringComparison.Ordinal);
}
