/*
 * Picks the USB disks that may serve as a target stick from lsblk JSON, using fstab entries parsed
 * from findmnt JSON. FstabEintraege runs first and turns the findmnt result into entries,
 * resolving device-path sources through symlinks. Ermitteln then walks the top-level lsblk devices
 * and keeps only USB disks. It drops any disk that it, or one of its child partitions, marks as
 * system, reserved-mount or reserved-device. Each remaining disk is listed with a flag saying
 * whether it is suitable and, if not, a reason text.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using PrisaVan.Interfaces;
using PrisaVan.Models;

namespace PrisaVan.Services;

/// <summary>Auswahl der als Stick geeigneten Geräte aus lsblk.</summary>
public static class StickKandidaten
{
    /// <summary>
    /// Ermitteln reads the lowercase forms of these columns. BenenntGeraet looks up uuid, label,
    /// partuuid and partlabel by the lowercased fstab tag, so those columns must stay in the list;
    /// size must arrive as a JSON integer or the disk is skipped.
    /// </summary>
    public const string LsblkSpalten = "NAME,PATH,TYPE,TRAN,SIZE,VENDOR,MODEL,SERIAL,UUID,LABEL,PARTUUID,PARTLABEL,MOUNTPOINTS";
    /// <summary>
    /// JSON output with SOURCE, TARGET and FSTYPE yields the "filesystems" array that
    /// FstabEintraege parses.
    /// </summary>
    public static readonly string[] FindmntFstabArgumente = ["--fstab", "--tab-file", "/etc/fstab", "-J", "-o", "SOURCE,TARGET,FSTYPE"];

    /// <summary>
    /// A device mounted here or below, or bound here by fstab, is never offered.
    /// </summary>
    private const string TseMount = "/mnt/tse";

    /// <summary>
    /// IstTse compares these case-insensitively with uuid, label, vendor and model (spaces in the
    /// model become underscores) of the disk or any child; one hit excludes the disk.
    /// </summary>
    private const string TseUuid = "5AFD-8706";
    private const string TseLabel = "SWISSBIT";
    private const string TseVendor = "Swissbit";
    private const string TseModel = "USB_TSE";

    /// <summary>
    /// Exact mountpoints that mark a system disk, including the swap marker lsblk prints.
    /// </summary>
    private static readonly string[] Gesperrt = ["/", "/boot", "/boot/efi", "[SWAP]"];

    public const string UnzulaessigeKennung = "Kennung enthält unzulässige Zeichen";
    public const string InFstab = "Dauerhaft eingebunden (steht in /etc/fstab)";
    /// <summary>
    /// Tag names of TAG=value fstab sources that BenenntGeraet matches against lsblk columns; the
    /// tag name must match exactly, in upper case.
    /// </summary>
    private static readonly string[] FstabMerkmale = ["UUID", "LABEL", "PARTUUID", "PARTLABEL"];


    /// <summary>Zeichen, die ein Volumenname oder der fstab-Spiegel tragen darf.</summary>
    public static bool ZeichenOk(string s) => s.All(c => c < 128 && (char.IsAsciiLetterOrDigit(c) || "/._:@#+=|-".Contains(c)));

    /// <summary>Ersatzkennung für einen unzulässigen Herkunftswert.</summary>
    private static string ErsatzSeriennummer(string roh) =>
        "ungueltig-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(roh)))[..8].ToLowerInvariant();

    /// <summary>Kennung aus Pfad, Seriennummer und Größe.</summary>
    public static string KennungVon(string pfad, string seriennummer, long groesse) => $"{pfad}|{seriennummer?.Trim() ?? ""}|{groesse}";

    /// <summary>
    /// The three exclusions run first, so excluded disks never appear in the result. A disk bound
    /// by fstab is then listed as unsuitable, before the serial is checked. An unusable serial
    /// comes next, then size, so for a 4000000000-byte ISO an 8000000000-byte stick is suitable and
    /// a 2000000000-byte one gets "zu klein". The fstab collection must not be null because Any is
    /// called on it.
    /// </summary>
    public static IReadOnlyList<StickGeraet> Ermitteln(string lsblkJson, long isoGroesse, IReadOnlyCollection<FstabEintrag> fstab)
    {
        var ergebnis = new List<StickGeraet>();
        // Empty or unparsable output yields an empty list, the same as no devices found.
        if (string.IsNullOrWhiteSpace(lsblkJson)) return ergebnis;
        JsonDocument doc;
        try { doc = JsonDocument.Parse(lsblkJson); }
        catch (JsonException) { return ergebnis; }
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return ergebnis;
            if (!doc.RootElement.TryGetProperty("blockdevices", out var geraete) || geraete.ValueKind != JsonValueKind.Array) return ergebnis;
            foreach (var d in geraete.EnumerateArray())
            {
                if (d.ValueKind != JsonValueKind.Object) continue;
                if (Text(d, "type") != "disk" || Text(d, "tran") != "usb") continue;
                // Each check recurses into children, so a disk is dropped when any partition
                // triggers it.
                if (HaengtAnSystem(d) || IstTse(d) || FstabTsePlatz(d, fstab)) continue;
                var pfad = Text(d, "path");
                // The path becomes part of the id, so it must pass ZeichenOk.
                if (string.IsNullOrEmpty(pfad) || !ZeichenOk(pfad) || !d.TryGetProperty("size", out var gr) || gr.ValueKind != JsonValueKind.Number || !gr.TryGetInt64(out var groesse)) continue;
                var hersteller = (Text(d, "vendor").Trim() + " " + Text(d, "model").Trim()).Trim();
                if (hersteller.Length == 0) hersteller = "USB-Stick";
                var roh = Text(d, "serial").Trim();
                if (InFstabBenannt(d, fstab))
                    ergebnis.Add(new StickGeraet(ZeichenOk(roh) ? KennungVon(pfad, roh, groesse) : KennungVon(pfad, ErsatzSeriennummer(roh), groesse), hersteller, groesse, false, InFstab));
                else if (!ZeichenOk(roh))
                    ergebnis.Add(new StickGeraet(KennungVon(pfad, ErsatzSeriennummer(roh), groesse), hersteller, groesse, false, UnzulaessigeKennung));
                else
                {
                    var geeignet = groesse >= isoGroesse;
                    // The untrimmed serial is passed here, but KennungVon trims it, e.g.
                    // "/dev/sdb", "ABC " and 8000 give "/dev/sdb|ABC|8000".
                    ergebnis.Add(new StickGeraet(KennungVon(pfad, Text(d, "serial"), groesse), hersteller, groesse, geeignet, geeignet ? null : "zu klein"));
                }
            }
            return ergebnis;
        }
    }

    /// <summary>
    /// Exit code 1 with no stdout and no stderr counts as an fstab with no entries. Any other
    /// nonzero exit, any stderr text, empty output, malformed JSON, or a single entry lacking a
    /// string source or target returns null for the whole result.
    /// </summary>
    public static IReadOnlyList<FstabEintrag> FstabEintraege(ProcessResult r, Func<string, string>? aufloesen = null)
    {
        if (r.ExitCode == 1 && string.IsNullOrWhiteSpace(r.Output) && string.IsNullOrWhiteSpace(r.Error)) return [];
        if (r.ExitCode != 0 || !string.IsNullOrWhiteSpace(r.Error) || string.IsNullOrWhiteSpace(r.Output)) return null;
        // The resolver can be injected; by default it resolves links on the real filesystem.
        aufloesen ??= SymlinkZiel;
        try
        {
            using var doc = JsonDocument.Parse(r.Output);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            if (!doc.RootElement.TryGetProperty("filesystems", out var fsys) || fsys.ValueKind != JsonValueKind.Array) return null;
            var liste = new List<FstabEintrag>();
            foreach (var f in fsys.EnumerateArray())
            {
                if (f.ValueKind != JsonValueKind.Object) return null;
                if (!f.TryGetProperty("source", out var src) || src.ValueKind != JsonValueKind.String) return null;
                if (!f.TryGetProperty("target", out var ziel) || ziel.ValueKind != JsonValueKind.String) return null;
                var quelle = src.GetString()!;
                // Only absolute-path sources are resolved; TAG=value sources keep null.
                var aufgeloest = quelle.StartsWith('/') ? aufloesen(quelle) : null;
                liste.Add(new FstabEintrag(quelle, ziel.GetString()!, Text(f, "fstype"), aufgeloest));
            }
            return liste;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Follows the whole link chain to its final target and returns null for a non-link or on IO,
    /// permission or argument errors.
    /// </summary>
    private static string? SymlinkZiel(string pfad)
    {
        try { return new FileInfo(pfad).ResolveLinkTarget(true)?.FullName; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>
    /// Missing or non-string properties, such as JSON null, read as an empty string.
    /// </summary>
    private static string Text(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    private static bool HaengtAnSystem(JsonElement d)
    {
        foreach (var m in Einhaengepunkte(d))
        {
            if (Array.Exists(Gesperrt, x => x == m) || m.StartsWith("/run/archiso", StringComparison.Ordinal)) return true;
            // The prefix needs the trailing slash, so "/mnt/tse/data" matches but "/mnt/tsex" does
            // not.
            if (m == TseMount || m.StartsWith(TseMount + "/", StringComparison.Ordinal)) return true;
        }
        return Kinder(d).Any(HaengtAnSystem);
    }

    private static bool FstabTsePlatz(JsonElement d, IReadOnlyCollection<FstabEintrag> fstab)
    {
        // Targets are normalized first, so "/mnt//tse/" in fstab still counts as the reserved
        // mount.
        if (fstab.Any(e => IstTseZiel(Normalisiert(e.Ziel)) && BenenntGeraet(e, d))) return true;
        return Kinder(d).Any(k => FstabTsePlatz(k, fstab));
    }

    private static bool IstTseZiel(string p) => p == TseMount || p.StartsWith(TseMount + "/", StringComparison.Ordinal);

    private static bool InFstabBenannt(JsonElement d, IReadOnlyCollection<FstabEintrag> fstab)
    {
        // Either a current mountpoint that fstab also lists or an fstab source naming the device
        // counts; child partitions are checked recursively.
        foreach (var m in Einhaengepunkte(d)) { var nm = Normalisiert(m); if (fstab.Any(e => Normalisiert(e.Ziel) == nm)) return true; }
        if (fstab.Any(e => BenenntGeraet(e, d))) return true;
        return Kinder(d).Any(k => InFstabBenannt(k, fstab));
    }

    private static IEnumerable<string> Einhaengepunkte(JsonElement d) =>
        d.TryGetProperty("mountpoints", out var mp) && mp.ValueKind == JsonValueKind.Array ? mp.EnumerateArray().Where(m => m.ValueKind == JsonValueKind.String).Select(m => m.GetString()!) : [];

    internal static string Normalisiert(string pfad)
    {
        // Collapses runs of slashes and strips a trailing slash except on root, e.g. "//mnt//tse/"
        // becomes "/mnt/tse" and "///" becomes "/".
        var sauber = Regex.Replace(pfad, "/+", "/");
        return sauber.Length > 1 ? sauber.TrimEnd('/') : sauber;
    }

    private static bool BenenntGeraet(FstabEintrag e, JsonElement d)
    {
        var gleich = e.Quelle.IndexOf('=');
        // A TAG=value source is compared, with quotes and whitespace removed and ignoring case,
        // against the lsblk column named by the lowercased tag; both sides must be non-empty. For
        // example, UUID="ab-12" matches uuid "AB-12".
        if (gleich > 0 && Array.Exists(FstabMerkmale, m => m == e.Quelle[..gleich]))
        {
            var wert = e.Quelle[(gleich + 1)..].Trim().Trim('"', '\'').Trim();
            var merkmal = Text(d, e.Quelle[..gleich].ToLowerInvariant()).Trim();
            return wert.Length > 0 && merkmal.Length > 0 && merkmal.Equals(wert, StringComparison.OrdinalIgnoreCase);
        }
        // Other sources match the device path directly or through their resolved symlink target.
        var gerät = Text(d, "path");
        return gerät.Length > 0 && (e.Quelle == gerät || e.Aufgeloest == gerät);
    }

    private static bool IstTse(JsonElement d)
        => Text(d, "vendor").Trim().Equals(TseVendor, StringComparison.OrdinalIgnoreCase)
           || Text(d, "model").Trim().Replace(' ', '_').Equals(TseModel, StringComparison.OrdinalIgnoreCase)
           || Text(d, "uuid").Trim().Equals(TseUuid, StringComparison.OrdinalIgnoreCase)
           || Text(d, "label").Trim().Equals(TseLabel, StringComparison.OrdinalIgnoreCase)
           || Kinder(d).Any(IstTse);

    /// <summary>
    /// Non-object children are ignored, and a missing array yields none.
    /// </summary>
    private static IEnumerable<JsonElement> Kinder(JsonElement d)
        => d.TryGetProperty("children", out var c) && c.ValueKind == JsonValueKind.Array ? c.EnumerateArray().Where(k => k.ValueKind == JsonValueKind.Object) : [];
}
