using PrisaVan.Interfaces;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services.Update;

/// <summary>
/// Schutz fuer das Paket-Update.
/// <list type="bullet">
///   <item>Vor dem Update: pacman-Sperre (db.lck) pruefen und freien Platz auf / messen.</item>
///   <item>Halbe Eintraege der pacman-Datenbank (abgebrochene Installation) beiseitelegen,
///   mit <c>-S --dbonly</c> neu anlegen und das Paket neu einspielen.</item>
///   <item>Vorversionen der Pakete sichern, damit «Auf vorherige Version zurück» moeglich ist.</item>
///   <item>Dienste, die vor dem Update liefen, danach wieder starten.</item>
/// </list>
/// </summary>
public sealed class UpdateSchutz
{
    public const string Abgekoppelt = "/opt/prisavan/scripts/pacman-abgekoppelt.sh";
    public const string EintragBeiseite = "/opt/prisavan/scripts/pacman-eintrag-beiseite.sh";
    /// <summary>Skript, das Vorversionen vormerkt und nach der Installation uebernimmt.</summary>
    public const string VorversionSichern = "/opt/prisavan/scripts/vorversion-sichern.sh";
    public const string Downgrade = "/opt/prisavan/scripts/zenrono-downgrade.sh";
    /// <summary>Mindestens noetiger freier Platz auf / (1 GB).</summary>
    public const long MindestPlatzBytes = 1L << 30;

    /// <summary>Pakete, fuer die eine Vorversion gesichert wird.</summary>
    public static readonly string[] VorversionPakete = ["dikasnext", "prisavan10", "dikasweb"];

    private readonly IOsToolsService _os;
    private readonly ILogger _logger;
    private readonly string _lokalDb;
    private readonly Func<long> _freierPlatz;

    /// <summary>Die Pakete, deren Vorversion gesichert werden soll: mit Paketnamen nur
    /// dieses eine (falls es dazugehoert), sonst alle aus <see cref="VorversionPakete"/>.</summary>
    public static string[] VorversionFuer(string? paket) =>
        paket is null ? VorversionPakete : VorversionPakete.Contains(paket) ? [paket] : [];

    /// <summary>Merkt die Vorversion der Pakete <b>vor</b> der Installation vor.</summary>
    public Task VormerkenAsync(string[] pakete, Action<string> log) =>
        VorversionAsync("vormerken", pakete, log);

    /// <summary>Uebernimmt die gemerkten Staende <b>nach</b> der Installation.</summary>
    public Task UebernehmenAsync(string[] pakete, Action<string> log) =>
        VorversionAsync("uebernehmen", pakete, log);

    private async Task VorversionAsync(string modus, string[] pakete, Action<string> log)
    {
        // An empty list means no tracked package is involved, so the script is not started at all.
        if (pakete.Length == 0) return;
        try
        {
            var res = await _os.RunProgAsync("/usr/bin/sudo", [VorversionSichern, modus, .. pakete]);
            // Missing output is treated as empty; known prefixes are reworded for the user, any
            // other line is passed on unchanged.
            foreach (var zeile in (res.Output ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                log(zeile.StartsWith("VORGEMERKT ", StringComparison.Ordinal)
                    ? "Vorversion gesichert: " + zeile[11..]
                    : zeile.StartsWith("VORVERSION ", StringComparison.Ordinal)
                        ? "Für „Auf vorherige Version zurück“ bereit: " + zeile[11..]
                        : zeile);
            // A failed backup only logs a warning; the update continues without a previous version
            // to roll back to.
            if (res.ExitCode != 0)
                _logger.LogWarning("vorversion-sichern {Modus} Exit {Exit}: {Fehler}", modus, res.ExitCode, res.Error);
        }
        catch (Exception e)
        {
            // Errors are swallowed so a failing backup script never aborts the update itself.
            _logger.LogWarning(e, "vorversion-sichern {Modus} gescheitert", modus);
        }
    }

    // freierPlatz decouples the disk check from DriveInfo so the tests run without a
    // real root filesystem. Argument only for tests; production asks the operating
    // system itself.
    public UpdateSchutz(IOsToolsService os, ILogger logger,
        string lokalDb = "/var/lib/pacman/local", Func<long>? freierPlatz = null)
    {
        _os = os;
        _logger = logger;
        _lokalDb = lokalDb;
        _freierPlatz = freierPlatz ?? (static () => new DriveInfo("/").AvailableFreeSpace);
    }

    /// <summary>
    /// Prueft vor dem Update, ob pacman frei ist, genug Platz da ist und die
    /// Paketdatenbank keine halben Eintraege hat. Liefert bei Fehlschlag eine
    /// deutsche Begruendung.
    ///
    /// folgtPaket: wird dieses Paket ohnehin gleich eingespielt, repariert
    /// <see cref="HeilenAsync"/> nur seinen Datenbankeintrag.
    /// </summary>
    public async Task<(bool Ok, string? Grund)> VorabpruefungAsync(Action<string> log, string? folgtPaket = null)
    {
        // 1. Laufendes pacman oder zurueckgelassenes db.lck.
        if (!await _os.EnsurePacmanDbUnlockedAsync(log))
            return (false, "pacman läuft noch (db.lck) — bitte später erneut versuchen");

        // 2. Genug freier Platz fuer das Update.
        long frei;
        // The delegate defaults to DriveInfo on "/" but tests inject their own; any exception it
        // throws is treated as an unmeasurable disk.
        try { frei = _freierPlatz(); }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Freier Platz auf / nicht messbar — Update laeuft ohne Platzpruefung");
            // An unmeasurable disk must not block the update, so the check is skipped by assuming
            // unlimited space rather than failing.
            frei = long.MaxValue;
        }
        // MindestPlatzBytes is 1 GiB; the message prints MB by integer division, so 1073741823
        // free bytes reports "1023 MB frei".
        if (frei < MindestPlatzBytes)
            return (false, $"zu wenig freier Speicher ({frei / (1024 * 1024)} MB frei, mindestens {1024} MB nötig)");

        // 3. Halbe Datenbankeintraege reparieren, bevor pacman mit ihnen arbeitet.
        if (!await HeilenAsync(log, folgtPaket))
            return (false, "die Paketdatenbank hat einen beschädigten Eintrag, der sich nicht reparieren ließ (Protokoll /var/log/zenrono-pacman.log)");

        return (true, null);
    }

    /// <summary>
    /// Repariert halbe Datenbankeintraege, bevor pacman mit ihnen arbeitet. Gibt true
    /// zurueck, wenn kein halber Eintrag uebrig ist.
    ///
    /// Je Eintrag: beiseitelegen, mit <c>-Sy --dbonly</c> neu anlegen und, sofern das
    /// Paket nicht <paramref name="folgtPaket"/> ist, mit <c>-S</c> neu einspielen.
    /// </summary>
    public async Task<bool> HeilenAsync(Action<string> log, string? folgtPaket = null)
    {
        // Entries are repaired one at a time and the first failure returns false, leaving later
        // broken entries untouched for the next run.
        foreach (var eintrag in PacmanLokalDb.KaputteEintraege(_lokalDb))
        {
            var paket = PacmanLokalDb.PaketName(eintrag);
            _logger.LogWarning("pacman-DB: halber Eintrag {Eintrag} (desc fehlt oder leer) — wird repariert", eintrag);
            log($"Paketdatenbank: beschädigter Eintrag {eintrag} (abgebrochene Installation) — wird repariert...");

            // 1. Beiseitelegen, nicht loeschen.
            var weg = await _os.RunProgAsync("/usr/bin/sudo", [EintragBeiseite, eintrag]);
            log((weg.Output ?? "").Trim());
            if (weg.ExitCode != 0)
            {
                _logger.LogError("pacman-DB: {Eintrag} nicht beiseitegelegt (Exit {Exit}): {Fehler}",
                    eintrag, weg.ExitCode, weg.Error);
                log($"FEHLER: Eintrag {eintrag} ließ sich nicht beiseitelegen (Exit {weg.ExitCode}).");
                return false;
            }

            // 2. Datenbankeintrag neu anlegen, ohne die Dateien anzufassen.
            var anlegen = await _os.RunProgAsync("/usr/bin/sudo",
                [Abgekoppelt, "-Sy", "--dbonly", "--noconfirm", paket], null, TimeSpan.FromMinutes(30));
            // A non-zero exit here stops the repair before the package is reinstalled, because
            // reinstalling without a database entry would fail anyway.
            if (anlegen.ExitCode != 0)
            {
                _logger.LogError("pacman-DB: -S --dbonly {Paket} scheiterte (Exit {Exit}): {Fehler}",
                    paket, anlegen.ExitCode, anlegen.Error);
                log($"FEHLER: Datenbank-Eintrag für {paket} ließ sich nicht neu anlegen (Exit {anlegen.ExitCode}).");
                return false;
            }

            // 3. Folgt das Paket ohnehin gleich, spielt der Aufrufer es ein; sonst hier neu einspielen.
            if (paket == folgtPaket)
            {
                log($"Paketdatenbank für {paket} repariert, das Paket wird gleich neu eingespielt.");
            }
            else
            {
                // Both pacman calls go through the Abgekoppelt wrapper under sudo with a
                // thirty-minute limit, since a full reinstall can take long.
                var einspielen = await _os.RunProgAsync("/usr/bin/sudo",
                    [Abgekoppelt, "-S", "--noconfirm", paket], null, TimeSpan.FromMinutes(30));
                if (einspielen.ExitCode != 0)
                {
                    _logger.LogError("pacman-DB: Neueinspielen von {Paket} scheiterte (Exit {Exit}): {Fehler}",
                        paket, einspielen.ExitCode, einspielen.Error);
                    log($"FEHLER: {paket} ließ sich nach der Reparatur nicht neu einspielen (Exit {einspielen.ExitCode}).");
                    return false;
                }
                _logger.LogWarning("pacman-DB: {Paket} repariert und neu eingespielt", paket);
                log($"Paketdatenbank für {paket} repariert und Paket neu eingespielt.");
            }
        }
        // True also when the database had no broken entries at all.
        return true;
    }

    /// <summary>
    /// Dienste, deren Zustand vor dem Update gemerkt und danach wiederhergestellt wird.
    /// </summary>
    public static readonly string[] KassenDienste = ["couchdb", "dikasnext", "dikasweb", "dikaszvt", "nginx"];

    /// <summary>
    /// Welche der <see cref="KassenDienste"/> gerade laufen.
    /// </summary>
    public async Task<IReadOnlyList<string>> LaufendeDiensteAsync()
    {
        var laufend = new List<string>();
        // Statuses are queried one after another; a service whose status cannot be read counts as
        // not running and will not be restarted later.
        foreach (var d in KassenDienste)
        {
            // Nur ein erfolgreich abgefragter, aktiver Dienst zaehlt als laufend.
            try
            {
                var st = await _os.GetUnitStatusAsync(d);
                if (st.AbfrageGeglueckt && st.Active) laufend.Add(d);
            }
            catch (Exception e) { _logger.LogDebug(e, "Status {Dienst} nicht lesbar", d); }
        }
        return laufend;
    }

    /// <summary>
    /// Startet die Dienste, die vor dem Update liefen und jetzt nicht mehr laufen,
    /// wieder — <b>nur</b> diese; lief einer vorher nicht, wird er auch nach dem
    /// Update nicht gestartet.
    /// </summary>
    public async Task WiederherstellenAsync(IReadOnlyList<string> vorher, Action<string> log)
    {
        foreach (var d in vorher)
        {
            try
            {
                // Only services from the earlier snapshot are touched, so a service stopped on
                // purpose before the update stays stopped.
                var st = await _os.GetUnitStatusAsync(d);
                // Ist die Abfrage nicht geglueckt, wird der Start trotzdem versucht.
                if (st.AbfrageGeglueckt && st.Active) continue;
                // A failed start is logged but does not stop the loop; the remaining services are
                // still tried.
                if (await _os.SystemdAsync(d, SystemdAction.Start))
                {
                    _logger.LogWarning("Dienst {Dienst} lief nach dem Update nicht mehr — wieder gestartet", d);
                    log($"Dienst {d} lief nach dem Update nicht mehr und wurde wieder gestartet.");
                }
                else
                {
                    _logger.LogError("Dienst {Dienst} lief nach dem Update nicht mehr und liess sich nicht starten", d);
                    log($"FEHLER: Dienst {d} läuft nicht und ließ sich nicht starten.");
                }
            }
            catch (Exception e) { _logger.LogError(e, "Wiederherstellen von {Dienst} gescheitert", d); }
        }
    }
}
