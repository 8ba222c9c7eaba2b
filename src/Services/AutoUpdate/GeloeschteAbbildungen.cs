using System.Text.RegularExpressions;

namespace PrisaVan.Services.AutoUpdate;

/// <summary>
/// Nach einem pacman-Lauf noch laufende Programme, die geloeschte Programmdateien
/// unter /usr oder /opt abbilden (ermittelt aus /proc/[pid]/maps, dort "(deleted)"),
/// samt Zuordnung zu ihren systemd-Diensten und der Reihenfolge der Neustarts.
/// </summary>
internal static class GeloeschteAbbildungen
{
    /// <summary>
    /// The pattern needs a space before the path and "(deleted)" at the line end; with Multiline,
    /// "$" matches before "\n" only, which is why callers strip "\r" first.
    /// </summary>
    internal const string MusterGeloescht = " /(usr|opt)/.* \\(deleted\\)$";

    private static readonly Regex GeloeschtRegex = new(MusterGeloescht, RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Dienste, die vor allen anderen neu gestartet werden.
    /// </summary>
    internal static readonly string[] ZuErst = ["couchdb"];

    /// <summary>
    /// Dienste fuer den Rueckfall.
    /// </summary>
    internal static readonly string[] Rueckfall = ["couchdb", "dikasnext", "dikaszvt"];

    /// <summary>
    /// Dienste, die nicht neu gestartet werden. Eintraege auf '-' oder '@' gelten
    /// als Praefix, alle anderen fuer den Namen selbst sowie fuer "name-..." und "name@...".
    /// </summary>
    private static readonly string[] NieNeuStarten =
    [
        "prisavan", "dbus", "dbus-broker", "systemd-", "getty@", "serial-getty@",
        "user@", "display-manager", "lightdm", "sddm", "gdm", "ly", "greetd",
        "lxdm", "nodm", "xdm", "slim", "polkit", "NetworkManager", "iwd",
        "wpa_supplicant", "dhcpcd", "openvpn", "wg-quick@", "sshd",
        "zenrono-ttyd", "zenrono-hardware-watchdog", "zenrono-vpn",
        "zenrono-update-fortsetzen", "zenrono-basis-beim-start", "zenrono-hwtest-nachlauf"
    ];

    /// <summary>
    /// Ob dieser Dienst neu gestartet werden darf.
    /// </summary>
    internal static bool DarfNeuStarten(string unit)
        => !NieNeuStarten.Any(n =>
               n.EndsWith('-') || n.EndsWith('@')
                   ? unit.StartsWith(n, StringComparison.Ordinal)
                   : unit == n || unit.StartsWith(n + "-", StringComparison.Ordinal)
                               || unit.StartsWith(n + "@", StringComparison.Ordinal));

    /// <summary>
    /// Ob der Inhalt einer maps-Datei geloeschte Dateien unter /usr oder /opt abbildet.
    /// </summary>
    internal static bool BildetGeloeschteDateienAb(string maps)
        => GeloeschtRegex.IsMatch(maps.Replace("\r", string.Empty));

    /// <summary>
    /// Der systemd-Dienst eines Prozesses aus dessen cgroup-Datei (nur unter /system.slice/),
    /// ohne die Endung ".service"; sonst null.
    /// </summary>
    internal static string? DienstAusCgroup(string cgroup)
    {
        // Each line reads "hierarchy:controllers:path"; only the unified cgroup v2 entry "0::" is
        // used, other hierarchies are skipped.
        foreach (var zeile in cgroup.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string? pfad = zeile.StartsWith("0::", StringComparison.Ordinal) ? zeile[3..] : null;
            if (pfad is null || !pfad.StartsWith("/system.slice/", StringComparison.Ordinal))
            {
                continue;
            }
            // The first ".service" segment wins, e.g. "/system.slice/couchdb.service/x" gives
            // "couchdb"; a slice path without one yields null rather than trying later lines.
            var service = pfad.Split('/', StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(s => s.EndsWith(".service", StringComparison.Ordinal));
            return service is null ? null : service[..^".service".Length];
        }
        return null;
    }

    /// <summary>
    /// Die Neustart-Reihenfolge: erlaubte Dienste ohne Doppelte, zuerst die aus
    /// <see cref="ZuErst"/>, danach die uebrigen ordinal sortiert.
    /// </summary>
    internal static IReadOnlyList<string> Reihenfolge(IEnumerable<string> dienste)
    {
        // Filtering happens before deduplication, so a forbidden unit never counts as present for
        // the ZuErst check below.
        var unsereDienste = dienste.Where(DarfNeuStarten).Distinct(StringComparer.Ordinal).ToList();
        // ZuErst keeps its own order and is emitted only when present; e.g. ["sshd", "b",
        // "couchdb", "a"] becomes ["couchdb", "a", "b"] because sshd is never restarted.
        return ZuErst.Where(unsereDienste.Contains).Concat(
            unsereDienste.Where(d => !ZuErst.Contains(d)).OrderBy(d => d, StringComparer.Ordinal)).ToList();
    }

    /// <summary>
    /// Der Dienst jedes Prozesses unter /proc, nach PID.
    /// </summary>
    internal static IReadOnlyDictionary<int, string> DiensteAusProc()
    {
        var dienste = new Dictionary<int, string>();
        foreach (var ordner in Directory.EnumerateDirectories("/proc"))
        {
            // Only numeric entries are processes; "self", "sys" and similar are skipped.
            if (!int.TryParse(Path.GetFileName(ordner), out var pid))
            {
                continue;
            }
            // A process can exit or deny access between enumeration and reading, so those errors
            // skip just that PID.
            try
            {
                if (DienstAusCgroup(File.ReadAllText(Path.Combine(ordner, "cgroup"))) is { } dienst)
                {
                    dienste[pid] = dienst;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return dienste;
    }

    /// <summary>
    /// Die PID aus einem Pfad der Form /proc/[pid]/maps; sonst null.
    /// </summary>
    internal static int? PidAusMapsPfad(string zeile)
    {
        // Leading and trailing slashes vanish with RemoveEmptyEntries, so "/proc/42/maps" and
        // "proc/42/maps/" both give 42; any other segment count gives null.
        var teile = zeile.Trim().Split('/', StringSplitOptions.RemoveEmptyEntries);
        return teile.Length == 3 && teile[0] == "proc" && teile[2] == "maps" && int.TryParse(teile[1], out var pid) ? pid : null;
    }
}
