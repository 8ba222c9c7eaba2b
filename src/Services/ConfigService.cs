using System.Text.Json;
using System.Diagnostics;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using PrisaVan.Interfaces;
using PrisaVan.Models;

namespace PrisaVan.Services;

public partial class ConfigService : IConfigService, IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };

    private readonly ILogger<ConfigService> _logger;
    private readonly string _configFile;
    private readonly FileSystemWatcher _fileWatcher;
    private readonly Subject<AppConfig> _configSubject = new Subject<AppConfig>();
    private AppConfig _config;
    private volatile bool _disposed;

    /// <summary>
    /// Was zuletzt an die Abonnenten gemeldet wurde, als serialisierte Zeichenkette.
    /// Ein gleicher Stand wird nicht noch einmal gemeldet.
    /// </summary>
    private string? _gemeldeterStand;

    /// <summary>
    /// Die Rolle, mit der der Dienst gestartet wurde.
    /// </summary>
    private readonly AppRolle _startRolle;

    /// <summary>
    /// Gesetzt, wenn der Dienst als Client gestartet wurde und die Datei keine ausdrueckliche
    /// gueltige Rolle traegt: Dann wird beim Schreiben die Rolle "client" festgeschrieben.
    /// </summary>
    private bool _clientFestschreiben;

    /// <summary>
    /// Ist seit dem Start eine prisavan.json gueltig geladen oder neu angelegt worden?
    /// Nur wenn nicht, sperrt eine unlesbare Datei das Speichern.
    /// </summary>
    private bool _gueltigGeladen;

    /// <summary>
    /// Gesetzt, wenn prisavan.json beim Start NICHT lesbar war und die Werkseinstellungen im Speicher
    /// stehen. Der Wert ist die Sicherungskopie der defekten Datei (ggf. mit Zeitstempel).
    /// <para/>
    /// Solange das gesetzt ist, weigert sich <see cref="SchreibeConfig"/>, die prisavan.json zu
    /// ueberschreiben: Die Werkseinstellungen haben weder CouchDB-Passwort noch Lizenzschluessel
    /// noch Sync-Server. Die kaputte Datei wird gesichert; der Dienst laeuft weiter, damit man
    /// ihn erreichen und die Datei von Hand reparieren kann.
    /// </summary>
    private string? _schreibsperre;
    private const string SicherungGescheitert = "(Sicherung gescheitert)";

    /// <summary>
    /// Ist die kaputte prisavan.json schon einmal gesichert worden? Sonst legt JEDER Neuladen-Versuch
    /// bei einer dauerhaft unlesbaren Datei eine weitere Sicherung an.
    /// </summary>
    private bool _defektGesichert;

    /// <summary>
    /// Gibt es eine Schreibsperre — also prisavan.json war beim Start defekt und die Werkseinstellungen
    /// haben die Datei bisher nicht ueberschrieben?
    /// </summary>
    public bool SpeichernGesperrt => _schreibsperre != null;

    /// <summary>
    /// Wohin prisavan.json beim Start weggesichert wurde, oder null, wenn die Sicherung scheiterte.
    /// </summary>
    public string? DefektSicherung => _schreibsperre is { } s && s != SicherungGescheitert ? s : null;

    /// <summary>
    /// Wie lange (in ms) auf sudo chown gewartet wird.
    /// </summary>
    private const int ChownZeitlimit = 10_000;

    public IObservable<AppConfig> ConfigObservable { get; }
    public bool IsIso { get; private set; }
    public bool IsAutoInstall { get; private set; }
    public bool IsRescueSystem { get; private set; }
    public bool Is915 { get; private set; }

    public AppConfig CurrentConfig => _config;

    /// <summary>
    /// Pfad der Konfigurationsdatei.
    /// </summary>
    internal string ConfigFilePath => _configFile;

    /// <summary>
    /// Runs Load synchronously, so a missing file is created and a readable one migrated and
    /// written back before the constructor returns; the watcher is only attached afterwards.
    /// </summary>
    public ConfigService(ILogger<ConfigService> logger, string? configFile = null,
        AppRolle startRolle = AppRolle.Server)
    {
        _logger = logger;
        _configFile = configFile ?? AppPaths.ConfigFile;
        _startRolle = startRolle;
        _config = new AppConfig();
        IsIso = GetIsIso();
        _logger.LogInformation("Config AutoInstall: {AutoInstall}", IsAutoInstall);
        Load();

        // Wir pushen den aktuellen Stand an Abonnenten
        _configSubject.OnNext(_config);

        // Wir geben ein IObservable zurück, das bei jeder Subscription den aktuellen Stand pusht,
        // unabhängig wann der Subscriber kommt (auch für spätere Lazy-Subscriber)
        ConfigObservable = Observable.Create<AppConfig>(observer =>
        {
            // Each new subscriber first gets the current config, then the shared subject, so a
            // late subscriber never waits for the next change to see a value.
            observer.OnNext(_config);
            return _configSubject.Subscribe(observer);
        });

        // set up File Watcher
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(_configFile));
            var file = Path.GetFileName(_configFile);

            // Without an existing directory no watcher is created and _fileWatcher stays null;
            // reloads then only happen through explicit calls, and Dispose copes with null.
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            {
                _fileWatcher = new FileSystemWatcher(dir, file)
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size
                };

                _fileWatcher.Changed += OnConfigFileChanged;
                _fileWatcher.EnableRaisingEvents = true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not set up file watcher for config file");
        }
    }

    internal void OnConfigFileChanged(object sender, FileSystemEventArgs e)
    {
        try
        {
            // Gives the writer a moment to finish; an event arriving after Dispose is dropped
            // instead of publishing on a disposed subject.
            Thread.Sleep(100); // wait to release file
            if (_disposed)
            {
                return;
            }

            Neuladen();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reloading config after file change");
        }
    }

    /// <summary>
    /// Liest die prisavan.json unter der Aenderungssperre neu ein und meldet einen geaenderten
    /// Stand an die Abonnenten.
    /// </summary>
    internal void Neuladen()
    {
        var geaendert = false;
        // Load runs under the same lock as Update, so a reload cannot interleave with an
        // in-progress change-and-write; publishing happens after the lock is released.
        lock (_aenderungsSperre)
        {
            geaendert = Load();
        }

        if (geaendert)
        {
            _configSubject.OnNext(_config);
        }
    }

    private bool GetIsIso()
    {
        var res = false;
        // Only present on Linux; elsewhere all boot flags stay false and the service behaves as a
        // normal installation.
        if (File.Exists("/proc/cmdline"))
        {
            try
            {
                var cmd = File.ReadAllText("/proc/cmdline");
                res = cmd.Contains("archisobasedir");
                if (cmd.Contains("i915.modeset=0") || cmd.Contains("nomodeset"))
                {
                    Is915 = true;
                }

                if (cmd.Contains("systemd.unit=multi-user.target"))
                {
                    IsAutoInstall = true;
                }

                // A rescue system counts as an ISO boot and auto install, whichever of the two
                // markers is found.
                if (cmd.Contains("systemd.mount-extra=LABEL=scratch:/var/tmp:ext4"))
                {
                    _logger.LogInformation("Rescue System detected");
                    IsAutoInstall = true;
                    IsRescueSystem = true;
                    res = true;
                }
                if (File.Exists("/opt/prisavan/rescue.txt"))
                {
                    _logger.LogInformation("Rescue System detected");
                    IsAutoInstall = true;
                    IsRescueSystem = true;
                    res = true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in IsIso detection");
            }
        }
        return res;
    }

    /// <summary>
    /// Liest die prisavan.json ein. Meldet NICHT selbst; gibt zurueck, ob sich der Stand geaendert hat.
    /// </summary>
    private bool Load()
    {
        var changed = false;

        if (File.Exists(_configFile))
        {
            _logger.LogInformation("Config file loaded");
            try
            {
                var jsonText = File.ReadAllText(_configFile);
                // A literal JSON null yields default settings rather than an exception, so it
                // counts as readable and clears the write lock.
                var loaded = JsonSerializer.Deserialize<AppConfig>(jsonText) ?? new AppConfig();

                // Die Rolle wird aus dem geparsten Dokument gelesen, nicht aus der Eigenschaft.
                using (var doc = JsonDocument.Parse(jsonText))
                {
                    // Whether the file carries an explicit valid role decides if a client-started
                    // service must pin "client" on every later save.
                    loaded = RolleFestschreiben(loaded, AppRolleLeser.HatAusdruecklichGueltigeRolle(doc.RootElement));
                }

                // Wir aktualisieren die Config (Migrationen, Defaults, ...)
                loaded = UpdateDataConfig(loaded);

                // States are compared as serialized JSON because AppConfig is compared by
                // reference; only a real difference replaces _config and is reported.
                var newJson = JsonSerializer.Serialize(loaded, JsonOptions);
                var currentJson = JsonSerializer.Serialize(_config, JsonOptions);

                // Eine wieder lesbare Datei hebt die Schreibsperre auf.
                if (_schreibsperre != null)
                {
                    _logger.LogWarning(
                        "prisavan.json ist wieder lesbar — Speichern wieder erlaubt (Sicherung bleibt: {Sicherung}).",
                        _schreibsperre);
                }

                // A file readable again lifts the write lock before the migration write below,
                // otherwise that write would be refused.
                _schreibsperre = null;
                _defektGesichert = false;
                _gueltigGeladen = true;

                if (newJson != currentJson)
                {
                    _config = loaded;
                    changed = true;

                    // Migration: Schreibe die korrigierte Config zurück
                    SchreibeConfig(_config, out _);
                }

                // Den gemeldeten Stand fuehren wir auch, wenn sich nichts geaendert hat.
                _gemeldeterStand = JsonSerializer.Serialize(_config, JsonOptions);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading config file");

                // prisavan.json existiert, ist aber nicht lesbar. Darum vorher sichern und
                // bis zur Reparatur nichts mehr über sie schreiben.
                var sicherung = SichereDefekteDatei();
                // The lock is only set while nothing valid has been loaded since start and the
                // service is not a client; after a good load the in-memory state is still the real
                // one and may be saved.
                if (!_gueltigGeladen && _startRolle != AppRolle.Client)
                {
                    _schreibsperre = sicherung ?? SicherungGescheitert;
                    _logger.LogError(
                        "prisavan.json ist unlesbar ({Pfad}), der Dienst laeuft mit Werkseinstellungen. " +
                        "Speichern ist GESPERRT, bis die Datei wieder lesbar ist — sonst gingen CouchDB-Passwort, " +
                        "Lizenzschluessel und Sync-Server verloren. Sicherung: {Sicherung}. " +
                        "Datei von Hand reparieren (oder die Sicherung zurueckkopieren).",
                        _configFile, _schreibsperre);
                }
                // Keeps _clientFestschreiben in force for the in-memory state when the file could
                // not be read.
                RolleFestschreiben(_config, false);
            }
        }
        else
        {
            // Keine Konfigurationsdatei vorhanden: Erstelle einen frischen Standard
            var freshConfig = new AppConfig
            {
                DruckportsNurLan = true
            };
            // A fresh file counts as validly loaded, so a later corrupt file does not lock saving.
            _config = UpdateDataConfig(RolleFestschreiben(freshConfig, false));
            _gueltigGeladen = true;

            // Schreibe die erstellte Datei auf die Festplatte
            SchreibeConfig(_config, out _);
            _gemeldeterStand = JsonSerializer.Serialize(_config, JsonOptions);

            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Sichert die nicht lesbare prisavan.json, bevor sie überschrieben werden kann.
    /// Gibt den Zielpfad zurück — oder &lt;null&gt;, wenn die Sicherung scheiterte.
    /// </summary>
    private string? SichereDefekteDatei()
    {
        // Returns the earlier backup path so repeated reloads of a still-broken file create only
        // one backup; the flag is reset once the file reads again.
        if (_defektGesichert)
        {
            return _schreibsperre;
        }

        // Example name: prisavan.json.defekt-20240131-142501; a collision within the same second
        // gets nine more characters, a dash and eight hex digits.
        var ziel = $"{_configFile}.defekt-{DateTime.Now:yyyyMMdd-HHmmss}";
        try
        {
            // Gibt's schon eine Sicherung mit dieser Sekunde, einen Zufallszusatz
            // anhängen, statt sie zu überschreiben.
            if (File.Exists(ziel)) ziel += $"-{Guid.NewGuid():N}"[..9];
            // overwrite:false, so an existing backup is never replaced; a copy failure returns
            // null and the lock then holds the marker text.
            File.Copy(_configFile, ziel, false);
            _defektGesichert = true;
            _logger.LogWarning("Unlesbare prisavan.json gesichert: {Sicherung}", ziel);
            return ziel;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unlesbare prisavan.json konnte nicht gesichert werden: {Pfad}", _configFile);
            return null;
        }
    }

    /// <summary>
    /// Legt fest, ob auf einem als Client gestarteten Dienst die Rolle "client" festgeschrieben wird,
    /// und schreibt sie in die Config, wenn die Datei keine ausdrueckliche gueltige Rolle traegt.
    /// </summary>
    private AppConfig RolleFestschreiben(AppConfig config, bool ausdruecklich)
    {
        // Reset on every call, so only the most recent load decides whether the role is pinned.
        _clientFestschreiben = _startRolle == AppRolle.Client && !ausdruecklich;
        if (_clientFestschreiben && AppRolleLeser.Deute(config.Role, out _) != AppRolle.Client)
        {
            _logger.LogWarning(
                "prisavan-Rolle: {Pfad} traegt keine gueltige Rolle ({Wert}), gestartet ist client — es wird \"client\" geschrieben.",
                _configFile, config.Role);
            config.Role = "client";
        }
        return config;
    }

    public void Save(AppConfig config)
    {
        TrySave(config);
    }

    /// <summary>
    /// Aendert die aktuelle Config unter der Aenderungssperre und schreibt sie.
    /// Gemeldet wird erst nach dem Verlassen der Sperre.
    /// </summary>
    public void Update(Action<AppConfig> aendern)
    {
        ArgumentNullException.ThrowIfNull(aendern);
        string? json;
        bool geschrieben;
        lock (_aenderungsSperre)
        {
            var config = _config;
            aendern(config);
            // The change edits the live _config in place; if writing fails, memory keeps the edit
            // even though the file does not.
            geschrieben = SchreibeConfig(config, out json);
        }

        // Gemeldet wird ausserhalb der Sperre.
        if (geschrieben)
        {
            Melde(json);
        }
    }

    /// <summary>
    /// Speichert die Config und gibt ein Erfolgssignal zurück.
    /// Versucht bei Berechtigungsfehler (z.B. nach apt install) automatisch chown über sudo.
    /// </summary>
    public bool TrySave(AppConfig config)
    {
        string? json;
        lock (_aenderungsSperre)
        {
            if (!SchreibeConfig(config, out json))
            {
                return false;
            }
        }
        Melde(json);
        return true;
    }

    /// <summary>
    /// Die Sperre, unter der die Zustellkette <see cref="_meldeKette"/> verlaengert wird.
    /// </summary>
    private readonly object _meldeSperre = new object();

    /// <summary>
    /// Die letzte ausstehende Zustellung an die Abonnenten.
    /// </summary>
    private Task _meldeKette = Task.CompletedTask;

    /// <summary>
    /// Die Sperre, unter der die Config gelesen, geaendert und geschrieben wird.
    /// </summary>
    private readonly object _aenderungsSperre = new object();

    /// <summary>
    /// Meldet die geaenderte Konfiguration an die Abonnenten, sofern sich der Stand gegenueber der
    /// letzten Meldung geaendert hat. Die Zustellung wird an die Zustellkette angehaengt und laeuft
    /// ausserhalb der Sperre.
    /// </summary>
    private void Melde(string? json)
    {
        // Ein bereits gemeldeter Stand wird nicht noch einmal zugestellt.
        if (string.Equals(Interlocked.Exchange(ref _gemeldeterStand, json), json, StringComparison.Ordinal))
        {
            return;
        }

        lock (_meldeSperre)
        {
            // Chaining continuations delivers reports one at a time, in call order, off the
            // caller's thread; each delivery sends whatever _config is current at that moment.
            _meldeKette = _meldeKette.ContinueWith(_ =>
            {
                try
                {
                    if (!_disposed)
                    {
                        _configSubject.OnNext(_config);
                    }
                }
                catch (Exception ex)
                {
                    // Catching here keeps a faulted delivery from breaking the chain for later
                    // reports.
                    _logger.LogError(ex, "Ein Config-Abonnent hat die Meldung einer Aenderung nicht verarbeitet");
                }
            }, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Gibt die letzte ausstehende Zustellung zurück.
    /// </summary>
    internal Task MeldungenAbgeschlossen()
    {
        lock (_meldeSperre)
        {
            return _meldeKette;
        }
    }

    /// <summary>
    /// Schreibt die Config auf die Festplatte.
    /// Versucht bei Berechtigungsfehler (z.B. nach apt install) automatisch chown via sudo.
    /// </summary>
    private bool SchreibeConfig(AppConfig config, out string? json)
    {
        json = null;
        // Every write path, migration writes included, is refused while the lock is set, so
        // factory defaults can never replace the unreadable file.
        if (_schreibsperre != null)
        {
            _logger.LogError(
                "Config NICHT gespeichert: prisavan.json war beim Start unlesbar, der Laufzeitstand sind " +
                "Werkseinstellungen (Sicherung: {Sicherung}). Erst die Datei reparieren.",
                _schreibsperre);
            return false;
        }

        _logger.LogInformation("Saving config");

        // Gleiche Sicherung wie im Ladevorgang: Ein als Client gestarteter Dienst ohne ausdrueckliche
        // Rolle schreibt die Rolle "client".
        if (_clientFestschreiben && AppRolleLeser.Deute(config.Role, out _) != AppRolle.Client)
        {
            _logger.LogWarning(
                "prisavan-Rolle: Speichern mit Rolle {Wert} auf einem als client gestarteten Rechner ohne " +
                "ausdrueckliche Rolle — es wird \"client\" geschrieben.",
                config.Role);
            config.Role = "client";
        }

        try
        {
            json = JsonSerializer.Serialize(config, JsonOptions);
            WriteConfigFile(json);
            // _config is replaced only after the file was written successfully.
            _config = config;
            return true;
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogWarning(ex, "Config save failed, trying to take ownership: {Path}", _configFile);
            if (TryFixConfigPermissions())
            {
                try
                {
                    // Serialized again because json was already set by the failed attempt but the
                    // write did not happen.
                    json = JsonSerializer.Serialize(config, JsonOptions);
                    WriteConfigFile(json);
                    _config = config;
                    return true;
                }
                catch (Exception exRetry)
                {
                    _logger.LogError(exRetry, "Error saving config after permission fix");
                    return false;
                }
            }
            _logger.LogError(ex, "Error saving config");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving config");
            return false;
        }
    }

    private void WriteConfigFile(string json)
    {
        // Atomar schreiben: Temp-Datei im selben Verzeichnis, dann rename.
        SchreibeAtomar(_configFile, json);
    }

    /// <summary>
    /// Schreibt eine Textdatei atomar: Der Inhalt gelangt vollständig in eine Temp-Datei
    /// im selben Verzeichnis, die dann per Rename auf die Zieldatei gelegt wird —
    /// damit kommt nie eine halbe oder leere Fassung auf die Festplatte.
    /// </summary>
    internal static void SchreibeAtomar(string pfad, string inhalt, Action? vorDemErsetzen = null)
    {
        var vollerPfad = Path.GetFullPath(pfad);
        var verzeichnis = Path.GetDirectoryName(vollerPfad) ?? ".";
        // Temp file in the same directory so the move is a rename on one file system; the leading
        // dot and GUID keep it hidden and unique, and CreateNew never reuses an existing file.
        var temp = Path.Combine(verzeichnis, $".{Path.GetFileName(vollerPfad)}.{Guid.NewGuid():N}.tmp");
        var dateioptionen = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None
        };

        // Die Rechte der bestehenden Zieldatei werden beim Erstellen der Temp-Datei übernommen.
        UnixFileMode? vorhandeneRechte = null;
        if (!OperatingSystem.IsWindows() && File.Exists(vollerPfad))
        {
            // The existing file's mode is copied so replacing it does not loosen or tighten
            // access; a new file gets the default mode.
            vorhandeneRechte = File.GetUnixFileMode(vollerPfad);
            dateioptionen.UnixCreateMode = vorhandeneRechte.Value;
        }

        try
        {
            using (var stream = new FileStream(temp, dateioptionen))
            {
                stream.Write(System.Text.Encoding.UTF8.GetBytes(inhalt));
                // Flushing to disk before the rename means a crash leaves either the old or the
                // complete new file.
                stream.Flush(flushToDisk: true);
            }

            // Die umask greift beim Erstellen; darum die Rechte danach noch einmal exakt setzen.
            if (vorhandeneRechte is { } rechte && !OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(temp, rechte);
            }

            vorDemErsetzen?.Invoke();
            // Retries on access denial only on Windows, where another reader holding the target
            // can briefly block the replace; six tries with 80 ms between them.
            ErsetzeMitWiederholung(() => File.Move(temp, vollerPfad, true),
                wiederholeBeiVerwehrung: OperatingSystem.IsWindows(), versuche: 6, pauseMs: 80);
        }
        finally
        {
            // Cleans up the temp file if writing or the move failed; after a successful move it no
            // longer exists.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Versucht unter Linux, per sudo chown den Besitz der Config-Datei zu übernehmen.
    /// </summary>
    private bool TryFixConfigPermissions()
    {
        if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
        {
            return false;
        }

        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "/usr/bin/sudo",
                ArgumentList = { "chown", $"prisavan:prisavan", _configFile },
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var p = new System.Diagnostics.Process { StartInfo = psi };
            p.Start();

            // WaitForExit() OHNE Zeitlimit haengt, wenn sudo interaktiv nach einem Passwort fragt.
            if (!p.WaitForExit(ChownZeitlimit))
            {
                _logger.LogWarning(
                    "chown für {Path} hängt seit {Sekunden} s — es wird abgebrochen. Die Konfiguration bleibt " +
                    "ungeschrieben; das ist besser als ein Dienst, der darauf wartet.",
                    _configFile, ChownZeitlimit / 1000);
                // Kills the whole process tree; a failing kill is ignored because the method
                // returns false either way.
                try { p.Kill(true); } catch { }
                return false;
            }

            if (p.ExitCode != 0)
            {
                _logger.LogWarning("chown failed for {Path}", _configFile);
                return false;
            }

            _logger.LogInformation("Config ownership updated for {Path}", _configFile);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error fixing config permissions");
            return false;
        }
    }

    private AppConfig UpdateDataConfig(AppConfig config)
    {
        // Setze ID wenn nicht vorhanden
        if (string.IsNullOrEmpty(config.SystemId))
        {
            config.SystemId = SystemIdentity.CreateId();
        }

        // Always forced on, whatever the file contains.
        config.PrintServer = true;

        if (IsIso)
        {
            config.AllowSystemInstall = true;
            config.AllowAppInstall = false;
        }
        else
        {
            config.AllowSystemInstall = false;
            if (config.IsLocalServer || config.IsTargetServer)
            {
                config.AllowAppInstall = false;
            }
            else
            {
                config.AllowAppInstall = true;
            }

            if (config.IsLocalServer)
            {
                // A local server always targets itself, overriding any stored URL.
                config.TargetServerUrl = "https://127.0.0.1";
            }
            if (string.IsNullOrEmpty(config.TargetServerUrl))
            {
                config.IsTargetServer = false;
            }
        }

        // Fehlende Listen und Einstellungen anlegen
        config.Schankanlagen ??= new List<SchankConfig>();
        config.SyncServer ??= new List<string>();
        config.AutoUpdate ??= new AutoUpdateConfig();

        if (string.IsNullOrEmpty(config.Addimat))
        {
            // Stored as the string "false", not a boolean.
            config.Addimat = "false";
        }
        return config;
    }

    /// <summary>
    /// Gibt den Datei-Beobachter und die Meldungsquelle frei.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _fileWatcher?.Dispose();
        _configSubject.Dispose();
        // The flag is set only after disposing; a delivery already queued checks it and stops
        // publishing.
        _disposed = true;
    }
}
