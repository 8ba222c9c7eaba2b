/*
 * Drives pacman through sudo to query, download and install packages and to carry out a full
 * system upgrade. Calls that install packages, and the upgrade, first wait for a free db.lck in
 * SperreAbwartenAsync and then run through GeschuetztAsync. GeschuetztAsync repairs the database,
 * records running services and prior versions, runs pacman via a wrapper script, and restores
 * services in a finally block. The -Sy refresh and the download also wait for the lock, but they
 * call pacman directly. StandAsync also consults the VersionsSperre and may rewrite its file. The
 * upgrade runs these steps in order: remove old runtimes, set the pin, refresh the keyring,
 * snapshot the package list, and run -Syu with one retry on file conflicts; comparing package
 * lists afterwards decides whether the pin is finalised or withdrawn.
 */
using System.Text.RegularExpressions;
using PrisaVan.Interfaces;
using PrisaVan.Services.Update;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services.AutoUpdate;

public partial class PacmanPaketQuelle : IPaketQuelle
{
    /// <summary>Takt und Versuchsobergrenze gegen eine belegte db.lck: 60 Prüfungen im
    /// Abstand von 10 Sekunden, ein Item liegt also höchstens zehn Minuten fest; der
    /// nächste Lauf versucht es wieder. Konstruktor-Parameter, damit der Warte-Pfad ohne
    /// Minuten-Wartezeit geprüft werden kann.</summary>
    internal static readonly TimeSpan SperrTaktStandard = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Default for sperrVersuche; the constructor raises any value below 1 to 1.
    /// </summary>
    internal const int SperrVersucheStandard = 60;

    /// <summary>Die Repo-Namen unserer eigenen Pakete.</summary>
    internal static readonly string[] UnsereRepos = ["main", "beta"];

    private readonly ILogger<PacmanPaketQuelle> _logger;
    private readonly IOsToolsService _os;
    /// <summary>
    /// Built in the constructor from the same os service, logger and local database path, so
    /// healing, service snapshots and version bookkeeping work on the same pacman database.
    /// </summary>
    private readonly UpdateSchutz _schutz;
    private readonly VersionsSperre _sperre;
    private readonly TimeSpan _sperrTakt;
    private readonly int _sperrVersuche;

    /// <summary>Der Basis-Pin, gesetzt vor dem Basissprung und danach abgeschlossen
    /// oder zurückgenommen.</summary>
    internal const string BasisPin = "/opt/prisavan/scripts/basis-pin.sh";

    /// <summary>Die Bereinigung alter Laufzeiten vor dem Basissprung.</summary>
    internal const string AltlastenEntfernen = "/opt/prisavan/scripts/altlasten-entfernen.sh";

    /// <summary>
    /// Read by ModuleDesLaufendenKernelsDa to get the running kernel's release string, which must
    /// exist as a subfolder of ModulWurzel.
    /// </summary>
    internal const string OsRelease = "/proc/sys/kernel/osrelease";
    internal const string ModulWurzel = "/usr/lib/modules";

    /// <summary>
    /// Script run by CacheStutzenAsync, whose failure is only logged as a warning.
    /// </summary>
    internal const string PaketCacheStutzen = "/opt/prisavan/scripts/paket-cache-stutzen.sh";

    /// <summary>Grundaufruf aller pacman-Läufe, die Datenbank oder Pakete verändern:
    /// heilt vorher die Datenbank, merkt die Vorversionen vor und stellt danach die
    /// laufenden Dienste wieder her — auch wenn der Lauf abstürzt.</summary>
    private async Task<ProcessResult> GeschuetztAsync(string? folgtPaket, string[] pacmanArgs,
        TimeSpan? zeitlimit = null)
    {
        // If healing fails, a synthetic ExitCode 1 is returned before the try block, so pacman
        // never runs and no service restoration or takeover happens.
        if (!await _schutz.HeilenAsync(z => _logger.LogInformation("{Zeile}", z), folgtPaket))
            return new ProcessResult { ExitCode = 1,
                Error = "pacman-Datenbank beschaedigt und nicht reparierbar — nichts eingespielt" };

        // The snapshot is taken before the run so that WiederherstellenAsync can bring back
        // exactly the services that were running beforehand.
        var diensteVorher = await _schutz.LaufendeDiensteAsync();

        // folgtPaket is null for multi-package installs, file installs and -Syu, so the prior
        // versions then are not tied to a single package.
        var vorversionen = UpdateSchutz.VorversionFuer(folgtPaket);

        await _schutz.VormerkenAsync(vorversionen, z => _logger.LogInformation("{Zeile}", z));

        try
        {
            // Callers pass pacman arguments without the program name; the wrapper script comes
            // first. zeitlimit is only set by SyuAsync and is null otherwise.
            return await _os.RunProgAsync("/usr/bin/sudo", [
                "/opt/prisavan/scripts/pacman-abgekoppelt.sh", ..pacmanArgs,
            ], null, zeitlimit);
        }
        finally
        {
            // Die Wiederherstellung kommt auch dann, wenn der Lauf abstürzt.
            await _schutz.WiederherstellenAsync(diensteVorher,
                z => _logger.LogWarning("{Zeile}", z));

            // Runs after service restoration, in the finally block, so it also runs when the
            // pacman call throws.
            await _schutz.UebernehmenAsync(vorversionen, z => _logger.LogInformation("{Zeile}", z));
        }
    }

    /// <summary>
    /// Production entry point; it fixes the local pacman database path and the file that holds
    /// locked versions, and keeps the default check interval and count.
    /// </summary>
    public PacmanPaketQuelle(ILogger<PacmanPaketQuelle> logger, IOsToolsService os)
        : this(logger, os, "/var/lib/pacman/local", new VersionsSperre("/var/lib/prisavan/gesperrte-version")) { }

    internal PacmanPaketQuelle(ILogger<PacmanPaketQuelle> logger, IOsToolsService os, string lokalDb,
        VersionsSperre sperre, TimeSpan? sperrTakt = null, int sperrVersuche = SperrVersucheStandard)
    {
        _logger = logger;
        _os = os;
        _schutz = new UpdateSchutz(os, logger, lokalDb);
        _sperre = sperre;
        // A null interval falls back to 10 seconds.
        _sperrTakt = sperrTakt ?? SperrTaktStandard;
        // Zero or negative counts become 1, so at least one lock check is always made.
        _sperrVersuche = Math.Max(1, sperrVersuche);
    }

    /// <summary>Wartet, bis fremde pacman-Läufe die Paketdatenbank loslassen.</summary>
    private async Task<bool> SperreAbwartenAsync(string was, LogLevel stufe = LogLevel.Error)
    {
        // Returns false once _sperrVersuche checks, _sperrTakt apart, have all found the lock
        // taken; with the defaults that is 60 × 10 s.
        var frei = await PacmanSperre.PacmanSperreAbwartenAsync(_os, null, _sperrTakt, _sperrVersuche);
        // The caller picks the level: Warning for -Sy and downloads, the default Error for
        // installs and the upgrade.
        if (!frei)
            _logger.Log(stufe,
                "{Was} nicht gestartet: ein anderer pacman-Lauf haelt die Paket-Datenbank (db.lck) seit {Pruefungen} Pruefungen im Abstand von {Takt} — neuer Versuch beim naechsten Durchgang",
                was, _sperrVersuche, _sperrTakt);
        return frei;
    }

    /// <summary>Nur <c>pacman -Sy</c>.</summary>
    public async Task<bool> DatenbankAktualisierenAsync()
    {
        // -Sy runs directly through sudo pacman, not through GeschuetztAsync, so there is no
        // healing, version recording or service restoration here.
        if (!await SperreAbwartenAsync("pacman -Sy", LogLevel.Warning)) return false;
        var ergebnis = await _os.RunProgAsync("/usr/bin/sudo", ["pacman", "-Sy", "--noconfirm"]);
        if (ergebnis.ExitCode != 0)
            _logger.LogWarning("pacman -Sy fehlgeschlagen ({Exit}): {Fehler}",
                ergebnis.ExitCode, PacmanAusgabe.Grund(ergebnis));
        return ergebnis.ExitCode == 0;
    }

    /// <summary>Installierte und verfügbare Version eines Pakets; eine nach Rückstufung
    /// gesperrte Version wird nicht angeboten.</summary>
    public async Task<PaketStand> StandAsync(string paket)
    {
        // Query only, so there is no lock wait; both queries always run, even if the first one
        // fails.
        var installiert = await _os.RunProgAsync("/usr/bin/sudo", ["pacman", "-Qi", paket]);
        var rohNeu = await _os.RunProgAsync("/usr/bin/sudo", ["pacman", "-Si", paket]);
        // A non-zero exit (not installed, or not in any sync database) yields null for that side.
        var ist = installiert.ExitCode == 0 ? VersionAus(installiert.Output) : null;
        var neu = rohNeu.ExitCode == 0 ? VersionAus(rohNeu.Output) : null;

        // The lock is lifted first, based on the installed version; the file is rewritten without
        // this package's entry, and the message is logged only if the root write reports success.
        if (_sperre.IstErledigt(paket, ist) && await _os.WriteFileAsRootAsync(_sperre.Datei, _sperre.OhnePaket(paket)))
            _logger.LogInformation("Auto-Update: Sperre für {Paket} aufgehoben — {Version} ist neuer als die gesperrte Version.",
                paket, ist);

        // Checked after the lift, so a lock that has just been cleared no longer hides the offered
        // version.
        if (_sperre.IstGesperrt(paket, neu, out var gesperrt))
        {
            _logger.LogInformation(
                "Auto-Update: {Paket} {Version} wird nicht eingespielt — Version {Gesperrt} ist nach Rückstufung gesperrt, die nächste Version wird wieder installiert.",
                paket, neu, gesperrt);
            // Clearing neu makes PaketStand report no available version, so the locked version is
            // not offered.
            neu = null;
        }

        return new PaketStand(paket, ist, neu);
    }

    /// <summary>Holt alle Pakete in einem <c>pacman -Sw</c>-Lauf.</summary>
    public async Task<bool> LadeAsync(IReadOnlyCollection<string> pakete)
    {
        // An empty set succeeds at once, without a lock wait or a pacman call.
        if (pakete.Count == 0) return true;
        if (!await SperreAbwartenAsync("Herunterladen von " + string.Join(", ", pakete), LogLevel.Warning))
            return false;

        // -Sw only downloads into the cache; installing is left to SpieleEinAsync or
        // SpieleGemeinsamEinAsync.
        string[] argumente = ["pacman", "-Sw", "--noconfirm", .. pakete];
        var ergebnis = await _os.RunProgAsync("/usr/bin/sudo", argumente);
        if (ergebnis.ExitCode != 0)
            _logger.LogWarning("Herunterladen fehlgeschlagen ({Exit}): {Fehler}",
                ergebnis.ExitCode, PacmanAusgabe.Grund(ergebnis));
        return ergebnis.ExitCode == 0;
    }

    /// <summary>Spielt in einem <c>pacman -S</c>-Lauf ein. Holt die Pakete selbst.</summary>
    public async Task<bool> SpieleEinAsync(string paket)
    {
        if (!await SperreAbwartenAsync("Einspielen von " + paket)) return false;

        // The package name is passed as folgtPaket so that healing and prior-version recording
        // refer to this package.
        var ergebnis = await GeschuetztAsync(paket, ["-S", "--noconfirm", paket]);
        if (ergebnis.ExitCode != 0)
            _logger.LogError("Einspielen von {Paket} fehlgeschlagen ({Exit}): {Fehler}",
                paket, ergebnis.ExitCode, PacmanAusgabe.Grund(ergebnis));
        return ergebnis.ExitCode == 0;
    }

    /// <summary>Die installierten Pakete unserer Repos, ohne die, die auch ein anderes
    /// Repo aus <c>pacman-conf --repo-list</c> führt. Ist eine Liste nicht lesbar,
    /// bleibt das Ergebnis leer.</summary>
    public async Task<IReadOnlyList<string>> UnserePaketeAsync()
    {
        // Runs without sudo; a failure here ends with an empty list.
        var pacmanConf = await _os.RunProgAsync("/usr/bin/pacman-conf", ["--repo-list"]);
        if (pacmanConf.ExitCode != 0)
        {
            _logger.LogWarning("pacman-conf --repo-list fehlgeschlagen ({Exit}): {Fehler}",
                pacmanConf.ExitCode, PacmanAusgabe.Grund(pacmanConf));
            return [];
        }

        var repos = Zeilen(pacmanConf.Output);
        // Exact ordinal match: for a repo list core, extra, main, eigeneRepos is [main] and
        // fremdeRepos is [core, extra].
        var eigeneRepos = repos.Where(r => UnsereRepos.Contains(r, StringComparer.Ordinal)).ToList();
        var fremdeRepos = repos.Except(eigeneRepos, StringComparer.Ordinal).ToList();
        // If none of our repos is configured, there is nothing to list and no further pacman call
        // is made.
        if (eigeneRepos.Count == 0)
            return [];

        // -Slq prints only the package names in the given repos, one per line.
        var imRepo = await _os.RunProgAsync("/usr/bin/sudo", ["pacman", "-Slq", .. eigeneRepos]);
        var installiert = await _os.RunProgAsync("/usr/bin/sudo", ["pacman", "-Qq"]);
        // If either list fails, the result is empty; the log shows the reason from the repo
        // listing if that one failed, otherwise from -Qq.
        if (imRepo.ExitCode != 0 || installiert.ExitCode != 0)
        {
            _logger.LogWarning("Paketliste unserer Repos nicht lesbar: {Fehler}",
                PacmanAusgabe.Grund(imRepo.ExitCode != 0 ? imRepo : installiert));
            return [];
        }

        var inBasis = new HashSet<string>(StringComparer.Ordinal);
        // With no foreign repos, inBasis stays empty and no third pacman call is made.
        if (fremdeRepos.Count > 0)
        {
            var basis = await _os.RunProgAsync("/usr/bin/sudo", ["pacman", "-Slq", .. fremdeRepos]);
            if (basis.ExitCode != 0)
            {
                _logger.LogWarning("Paketliste der Basis nicht lesbar: {Fehler}", PacmanAusgabe.Grund(basis));
                return [];
            }
            inBasis.UnionWith(Zeilen(basis.Output));
        }

        var istInstalliert = new HashSet<string>(Zeilen(installiert.Output), StringComparer.Ordinal);
        // Example: repo lines kasse, tse, kasse, with both installed and tse also in a foreign
        // repo, give [kasse]; Distinct removes the duplicate that appears when both main and beta
        // carry a package.
        return Zeilen(imRepo.Output)
            .Where(n => istInstalliert.Contains(n) && !inBasis.Contains(n))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Die Zielpakete, zu denen <c>pacman -S --print</c> die Pakete auflöst;
    /// <c>null</c>, wenn die Auflösung scheitert.</summary>
    public async Task<IReadOnlyList<string>?> ZieleAsync(IReadOnlyCollection<string> pakete)
    {
        // An empty input gives an empty list, not null, so null only signals a failed resolution.
        if (pakete.Count == 0) return [];
        // --print with format %n prints only the resolved target names and installs nothing; it
        // runs without a lock wait.
        string[] argumente = ["pacman", "-S", "--print", "--print-format", "%n", "--noconfirm", .. pakete];
        var ergebnis = await _os.RunProgAsync("/usr/bin/sudo", argumente);
        if (ergebnis.ExitCode != 0)
        {
            _logger.LogWarning("Vorab-Aufloesung fehlgeschlagen ({Exit}): {Fehler}",
                ergebnis.ExitCode, PacmanAusgabe.Grund(ergebnis));
            return null;
        }
        // Zeilen drops pacman's :: status lines and any line containing a space, leaving only the
        // name lines.
        return Zeilen(ergebnis.Output);
    }

    /// <summary>Spielt alle Pakete in einem gemeinsamen <c>pacman -S</c>-Lauf ein.</summary>
    public async Task<bool> SpieleGemeinsamEinAsync(IReadOnlyCollection<string> pakete)
    {
        // An empty set succeeds at once, without a lock wait or a pacman call.
        if (pakete.Count == 0) return true;
        if (!await SperreAbwartenAsync("Einspielen von " + string.Join(", ", pakete))) return false;

        string[] argumente = ["-S", "--noconfirm", .. pakete];
        // No single package, so folgtPaket is null.
        var ergebnis = await GeschuetztAsync(null, argumente);
        if (ergebnis.ExitCode != 0)
            _logger.LogError("Einspielen von {Pakete} fehlgeschlagen ({Exit}): {Fehler}",
                string.Join(", ", pakete), ergebnis.ExitCode, PacmanAusgabe.Grund(ergebnis));
        return ergebnis.ExitCode == 0;
    }

    /// <summary>
    /// Null counts as empty; entries are trimmed (which also removes \r) and empty ones dropped.
    /// Lines starting with :: or containing a space are discarded, so ":: Synchronizing" or
    /// "warning: x" vanish and single-token names remain.
    /// </summary>
    private static List<string> Zeilen(string text) =>
        (text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(z => !z.StartsWith("::", StringComparison.Ordinal) && !z.Contains(' '))
            .ToList();

    /// <summary>Die im lokalen System stehende Version, wenn das Paket installiert ist.</summary>
    public async Task<string?> InstallierteVersionAsync(string paket)
    {
        // Same query as the first half of StandAsync, but without the version lock check.
        var installiert = await _os.RunProgAsync("/usr/bin/sudo", ["pacman", "-Qi", paket]);
        return installiert.ExitCode == 0 ? VersionAus(installiert.Output) : null;
    }

    public async Task<bool> SpieleDateiEinAsync(string paketDatei)
    {
        if (!await SperreAbwartenAsync("Einspielen der freigegebenen Datei " + paketDatei)) return false;

        // -U installs the given local package file.
        var ergebnis = await GeschuetztAsync(null, ["-U", "--noconfirm", paketDatei]);
        if (ergebnis.ExitCode != 0)
            _logger.LogError("Einspielen der freigegebenen Datei {Datei} fehlgeschlagen ({Exit}): {Fehler}",
                paketDatei, ergebnis.ExitCode, PacmanAusgabe.Grund(ergebnis));
        return ergebnis.ExitCode == 0;
    }

    /// <summary>Basissprung: entfernt alte Laufzeiten, setzt den Basis-Pin, frischt den
    /// Schlüsselbund auf und führt <c>pacman -Syu</c> aus, bei Dateikonflikten mit einem
    /// zweiten Anlauf.</summary>
    public async Task<bool> SystemAktualisierenAsync()
    {
        // Waits with Error level; if the lock stays taken, no step of the upgrade runs.
        if (!await SperreAbwartenAsync("Basissprung (pacman -Syu)")) return false;

        // Failure is only logged, and the upgrade continues.
        await AltlastenEntfernenAsync();

        // Scheitert das Setzen des Pins, wird der Lauf nicht begonnen.
        var pin = await _os.RunProgAsync("/usr/bin/sudo", [BasisPin, "setzen"]);
        if (pin.ExitCode != 0)
        {
            _logger.LogError("Basissprung nicht begonnen: der neue Basis-Pin liess sich nicht setzen ({Exit}): {Grund}",
                pin.ExitCode, string.IsNullOrWhiteSpace(pin.Output) ? PacmanAusgabe.Grund(pin) : pin.Output.Trim());
            return false;
        }

        // -Syy forces a reload of all sync databases and installs the keyring; failure is only
        // warned, and the upgrade continues.
        var schluessel = await _os.RunProgAsync("/usr/bin/sudo", ["pacman", "-Syy", "--noconfirm", "archlinux-keyring"]);
        if (schluessel.ExitCode != 0)
            _logger.LogWarning("Basissprung: archlinux-keyring nicht aufgefrischt ({Exit}): {Fehler} — das -Syu läuft trotzdem an, kann aber an der Signaturprüfung scheitern.",
                schluessel.ExitCode, PacmanAusgabe.Grund(schluessel));

        // Paketliste vor dem Lauf, um einen Lauf ohne Wirkung von einem Teil-Absturz
        // zu unterscheiden.
        var vorher = await PaketlisteAsync();

        // On success the pin is finalised; the exit code of that finalise call is not checked.
        if (await SyuMitZweitanlaufAsync())
        {
            await _os.RunProgAsync("/usr/bin/sudo", [BasisPin, "abschliessen"]);
            var modulDa = ModuleDesLaufendenKernelsDa(OsRelease, ModulWurzel);
            // Only an explicit false is logged; null (kernel version unreadable or empty) stays
            // silent.
            if (modulDa == false)
                _logger.LogError(
                    "Basissprung: die Module des laufenden Kernels fehlen nach dem -Syu ({Wurzel}) — neu eingesteckte USB-Geraete (TSE-Stick, USB-Seriell) laden erst nach einem Neustart der Kasse.",
                    ModulWurzel);
            return true;
        }

        var nachher = await PaketlisteAsync();

        // The full -Q outputs are compared as strings; if they are identical, nothing was
        // installed, so the pin is withdrawn and -Syy reloads the databases.
        if (vorher is not null && vorher == nachher)
        {
            // Nichts eingespielt: der Pin wird zurückgenommen.
            await _os.RunProgAsync("/usr/bin/sudo", [BasisPin, "zuruecknehmen"]);
            var falle = await _os.RunProgAsync("/usr/bin/sudo", ["pacman", "-Syy", "--noconfirm"]);
            _logger.LogInformation("Basissprung: nichts eingespielt — Basis-Pin zurueckgenommen, Paketdatenbank {Ergebnis}.",
                falle.ExitCode == 0 ? "wieder auf dem alten Stand"
                                    : $"NICHT neu geladen ({falle.ExitCode}: {PacmanAusgabe.Grund(falle)})");
            return false;
        }

        // Both lists are readable but differ: the upgrade installed part of the packages, so the
        // pin is kept and finalised.
        if (vorher is not null && nachher is not null)
        {
            // Teil-Absturz: der Pin bleibt, der naechste Lauf vollendet den Sprung.
            await _os.RunProgAsync("/usr/bin/sudo", [BasisPin, "abschliessen"]);
            _logger.LogError("Basissprung: das -Syu hat teilweise eingespielt, bevor es abbrach — der neue Basis-Pin bleibt, der naechste Versuch vollendet den Sprung. Bis dahin ist die Box gemischt (alte und neue Pakete).");
            return false;
        }

        // Paketliste nicht lesbar — ob eingespielt wurde, ist unbekannt.
        _logger.LogError("Basissprung gescheitert, die Paketliste war nicht lesbar — ob schon eingespielt wurde, ist unbekannt; Basis-Pin und Sicherung bleiben, der naechste Versuch entscheidet.");
        // Reached when either snapshot is null; pin and backup are left untouched.
        return false;
    }

    private async Task AltlastenEntfernenAsync()
    {
        // The script's output, when not blank, is joined into one line; otherwise pacman's error
        // reason is used.
        var ergebnis = await _os.RunProgAsync("/usr/bin/sudo", [AltlastenEntfernen]);
        var zeile = string.IsNullOrWhiteSpace(ergebnis.Output)
            ? PacmanAusgabe.Grund(ergebnis)
            : ergebnis.Output.Trim().Replace('\n', ' ');
        if (ergebnis.ExitCode != 0)
        {
            _logger.LogError("Basissprung: alte Laufzeiten (Electron/.NET) nicht entfernt ({Exit}): {Grund} — der Sprung laeuft trotzdem, sie werden mitgehoben.",
                ergebnis.ExitCode, zeile);
            return;
        }
        _logger.LogInformation("Basissprung: alte Laufzeiten (Electron/.NET): {Ergebnis}", zeile);
    }

    private async Task<string?> PaketlisteAsync()
    {
        // -Q lists every installed package with its version; null on failure, which callers treat
        // as unknown.
        var ergebnis = await _os.RunProgAsync("/usr/bin/sudo", ["pacman", "-Q"]);
        return ergebnis.ExitCode == 0 ? ergebnis.Output : null;
    }

    /// <summary><c>pacman -Syu</c>; scheitert es an Dateikonflikten, werden die löschbaren
    /// Konfliktverzeichnisse entfernt und der Lauf einmal wiederholt.</summary>
    private async Task<bool> SyuMitZweitanlaufAsync()
    {
        var ergebnis = await SyuAsync();
        if (ergebnis.ExitCode == 0) return true;

        // Any failure other than a file conflict ends the upgrade without a retry.
        if (!PacmanKonflikte.IstDateiKonflikt(ergebnis.Error))
        {
            _logger.LogError("Basissprung (pacman -Syu) fehlgeschlagen ({Exit}): {Fehler}",
                ergebnis.ExitCode, PacmanAusgabe.Grund(ergebnis));
            return false;
        }

        // Conflict paths that are not offered for deletion are only logged, for manual checking.
        foreach (var verworfen in PacmanKonflikte.Verworfen(ergebnis.Error))
            _logger.LogWarning("Basissprung: Dateikonflikt in {Pfad} — außerhalb von /usr/ wird unbeaufsichtigt nichts gelöscht, hier muss jemand von Hand nachsehen.", verworfen);
        var verzeichnisse = PacmanKonflikte.Verzeichnisse(ergebnis.Error);
        // If no deletable directory remains, a retry would hit the same conflict, so the method
        // stops here.
        if (verzeichnisse.Count == 0)
        {
            _logger.LogError("Basissprung (pacman -Syu) an Dateikonflikten gescheitert ({Exit}), keines der Verzeichnisse ist unbeaufsichtigt löschbar: {Fehler}",
                ergebnis.ExitCode, PacmanAusgabe.Grund(ergebnis));
            return false;
        }

        foreach (var verzeichnis in verzeichnisse)
        {
            _logger.LogWarning("Basissprung: entferne Konfliktverzeichnis {Pfad} für den zweiten Anlauf.", verzeichnis);
            // A failed removal is only warned; the second run starts anyway.
            var rm = await _os.RunProgAsync("/usr/bin/sudo", ["rm", "-rf", verzeichnis]);
            if (rm.ExitCode != 0)
                _logger.LogWarning("Basissprung: {Pfad} ließ sich nicht entfernen ({Exit}): {Fehler}",
                    verzeichnis, rm.ExitCode, rm.Error);
        }
        // Exactly one retry: a conflict in the second run is not handled again.
        var zweitanlauf = await SyuAsync();
        if (zweitanlauf.ExitCode != 0)
            _logger.LogError("Basissprung (pacman -Syu) auch im zweiten Anlauf fehlgeschlagen ({Exit}): {Fehler}",
                zweitanlauf.ExitCode, PacmanAusgabe.Grund(zweitanlauf));
        return zweitanlauf.ExitCode == 0;
    }

    /// <summary>Ob der Modulordner des laufenden Kernels unter <paramref name="modulWurzel"/>
    /// existiert; <c>null</c>, wenn die Kernelversion nicht lesbar oder leer ist.</summary>
    internal static bool? ModuleDesLaufendenKernelsDa(string osrelease, string modulWurzel)
    {
        try
        {
            // Example: an osrelease of 6.1.0 leads to a check of ModulWurzel/6.1.0.
            var kernel = File.ReadAllText(osrelease).Trim();
            return kernel.Length == 0 ? null : Directory.Exists(Path.Combine(modulWurzel, kernel));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The only run that passes a time limit; install runs use none.
    /// </summary>
    private Task<ProcessResult> SyuAsync() =>
        GeschuetztAsync(null, ["-Syu", "--noconfirm"], IOsToolsService.SyuZeitlimit);

    public async Task CacheStutzenAsync()
    {
        var ergebnis = await _os.RunProgAsync("/usr/bin/sudo", [PaketCacheStutzen]);
        if (ergebnis.ExitCode != 0)
            _logger.LogWarning("Paket-Cache nicht gestutzt ({Exit}): {Fehler}",
                ergebnis.ExitCode, PacmanAusgabe.Grund(ergebnis));
    }

    /// <summary>Version aus der pacman-Paketausgabe — immer die erste <c>Version</c>-Zeile,
    /// also die des Pakets selbst.</summary>
    internal static string? VersionAus(string ausgabe)
    {
        // The first matching line wins; in -Qi/-Si output that is the package's own Version field.
        foreach (var zeile in ausgabe.Split('\n'))
        {
            var treffer = VersionZeile().Match(zeile);
            if (treffer.Success) return treffer.Groups[1].Value.Trim();
        }
        return null;
    }

    /// <summary>
    /// Matches optional indent, Version or version, optional spaces, a colon, and captures the next
    /// token: "Version : 2.4.1-1" gives 2.4.1-1, while "Versions :" does not match.
    /// </summary>
    [GeneratedRegex(@"^\s*[Vv]ersion\s*:\s*(\S+)", RegexOptions.CultureInvariant)]
    private static partial Regex VersionZeile();
}
