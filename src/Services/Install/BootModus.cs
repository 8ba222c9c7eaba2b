/*
 * Reads a measured boot record from JSON, decides the firmware mode against the live system, and
 * checks boot setups that are already written: syslinux under BIOS, systemd-boot under UEFI, plus
 * the versions of the kernel, initramfs and module directory. Aus validates the record first, and
 * Waehlen takes its result. The helpers pull single facts from sfdisk dumps, kernel command lines,
 * syslinux configurations, fstab text and kernel images. Each Nachweis method gathers defect
 * messages in a list instead of stopping at the first one, so an empty list means none of its
 * checks found a problem.
 */
namespace PrisaVan.Services.Install;

/// <summary>
/// Boot-Modus des Rechners vor dem Umzug: die gemessenen Werte aus boot.json,
/// die Wahl zwischen gemessenem Modus und dem des Live-Systems, und die Nachweise,
/// dass der geschriebene Bootpfad stimmt. Weicht der Live-Modus ab, gilt der
/// gemessene, und die Abweichung geht als Hinweis weiter.
/// </summary>
public static class BootModus
{
    public const string Datei = "/mnt/dikas-umzug/boot.json";

    /// <summary>
    /// Die Werte, die das Feld mbr in einer boot.json haben kann. Alles andere bricht das Lesen ab.
    /// </summary>
    static readonly string[] MbrWerte = ["grub", "syslinux", "leer", "unbekannt"];

    /// <summary>Die gemessene Firmware des Rechners aus boot.json; <c>null</c>, wenn es keine gibt.</summary>
    public static GemessenerBoot? Aus(string? json)
    {
        // A missing record returns null, which Waehlen treats as "not measured". Present but
        // invalid content throws instead, so a broken file is never taken as an absent one.
        if (json is null) return null;
        try
        {
            // The document is disposed at the end of the try block. Every value is pulled out as a
            // bool or a string before the return, so nothing points into it afterwards.
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var wurzel = doc.RootElement;
            if (wurzel.ValueKind != System.Text.Json.JsonValueKind.Object)
                throw new InvalidOperationException("boot.json ist kein Objekt");
            // efi must be a JSON boolean. The string "true" or a missing field aborts the read.
            if (!wurzel.TryGetProperty("efi", out var efiFeld) ||
                efiFeld.ValueKind is not (System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False))
                throw new InvalidOperationException("boot.json: efi fehlt oder ist kein true/false");

            // A missing or non-string pttype becomes null, fails the dos/gpt pattern, and shows up
            // as empty quotes in the message.
            var pttype = wurzel.TryGetProperty("pttype", out var ptFeld) && ptFeld.ValueKind == System.Text.Json.JsonValueKind.String
                ? ptFeld.GetString() : null;
            if (pttype is not ("dos" or "gpt"))
                throw new InvalidOperationException($"boot.json: Partitionstabelle '{pttype}' nicht dos/gpt");
            var mbr = wurzel.TryGetProperty("mbr", out var mbrFeld) && mbrFeld.ValueKind == System.Text.Json.JsonValueKind.String
                ? mbrFeld.GetString() : null;
            // The comparison is case-sensitive, so "GRUB" is rejected while "grub" is accepted.
            if (mbr is null || !Array.Exists(MbrWerte, w => w == mbr))
                throw new InvalidOperationException($"boot.json: MBR-Kennung '{mbr}' unbekannt");
            // Fehlt der Wert oder ist er kein true/false, bleibt er unbekannt.
            bool? sb = wurzel.TryGetProperty("secureboot", out var sbFeld)
                ? sbFeld.ValueKind switch
                {
                    System.Text.Json.JsonValueKind.True => true,
                    System.Text.Json.JsonValueKind.False => false,
                    _ => null,
                }
                : null;
            // The field is optional, and a non-string value counts as absent. A present value must
            // be exactly four hex digits: "0003" passes, while "3" and "00030" throw.
            var nvramDikas = wurzel.TryGetProperty("nvram_dikas", out var nvramFeld) && nvramFeld.ValueKind == System.Text.Json.JsonValueKind.String
                ? nvramFeld.GetString() : null;
            if (nvramDikas is not null &&
                !System.Text.RegularExpressions.Regex.IsMatch(nvramDikas, "^[0-9A-Fa-f]{4}$"))
                throw new InvalidOperationException($"boot.json: nvram_dikas '{nvramDikas}' ist keine Boot-Nummer");
            // The directory is read only from a loader object. Allowed are 1 to 64 letters,
            // digits, underscores and hyphens, so "arch" passes, while "../x" or "a/b" throw
            // because neither slash nor dot is allowed.
            var loaderVz = wurzel.TryGetProperty("loader", out var loaderFeld)
                && loaderFeld.ValueKind == System.Text.Json.JsonValueKind.Object
                && loaderFeld.TryGetProperty("verzeichnis", out var vzFeld)
                && vzFeld.ValueKind == System.Text.Json.JsonValueKind.String
                ? vzFeld.GetString() : null;
            if (loaderVz is not null &&
                !System.Text.RegularExpressions.Regex.IsMatch(loaderVz, "^[A-Za-z0-9_-]{1,64}$"))
                throw new InvalidOperationException($"boot.json: Loader-Verzeichnis '{loaderVz}' unzulaessig");
            // The PARTUUID is checked only for length and character set (8 to 36 hex digits or
            // hyphens). It is lowercased in the result, so later comparisons need not care about
            // case.
            var espUuid = wurzel.TryGetProperty("esp_partuuid", out var espFeld)
                && espFeld.ValueKind == System.Text.Json.JsonValueKind.String
                ? espFeld.GetString() : null;
            if (espUuid is not null &&
                !System.Text.RegularExpressions.Regex.IsMatch(espUuid, "^[0-9A-Fa-f-]{8,36}$"))
                throw new InvalidOperationException($"boot.json: esp_partuuid '{espUuid}' ist keine PARTUUID");
            // The null-forgiving operators rest on the checks above, which throw whenever pttype
            // or mbr is null.
            return new GemessenerBoot(efiFeld.GetBoolean(), pttype!, mbr!, sb, nvramDikas, loaderVz,
                espUuid?.ToLowerInvariant());
        }
        catch (System.Text.Json.JsonException ex)
        {
            // Syntax errors are rewrapped so that callers see one exception type for every kind of
            // invalid record, with the parser error kept as inner exception.
            throw new InvalidOperationException($"boot.json nicht lesbar: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Without a measurement the live mode is used and the second flag is false. With a measurement
    /// the measured mode always wins and the flag is true.
    /// </summary>
    public static BootWahl Waehlen(GemessenerBoot? gemessen, bool liveEfi)
    {
        if (gemessen is null) return new BootWahl(liveEfi, false, null);
        string? hinweis = null;
        // Example: measured Efi=true with liveEfi=false gives BootWahl(true, true, hint
        // "Live-System meldet BIOS, … unter UEFI"). Matching modes give no hint.
        if (gemessen.Efi != liveEfi)
            hinweis = $"Live-System meldet {(liveEfi ? "UEFI" : "BIOS")}, Ubuntu lief vor dem kexec unter " +
                      $"{(gemessen.Efi ? "UEFI" : "BIOS")} — der gemessene Modus gilt";
        return new BootWahl(gemessen.Efi, true, hinweis);
    }

    // ----- Fakten aus dem Maschinenraum, gezaehlt vor dem Hinschreiben -----

    /// <summary>Bootbar markierte Partitionen laut sfdisk-Dump.</summary>
    public static IReadOnlyList<string> BootbarePartitionen(string sfdiskDump)
    {
        var bootbar = new List<string>();
        // Each line is trimmed, which also drops a trailing \r. Only lines that start with "/dev/"
        // and contain " : " count, so header lines such as "label: gpt" are skipped.
        foreach (var rohZeile in sfdiskDump.Split('\n'))
        {
            var zeile = rohZeile.Trim();
            var trenner = zeile.IndexOf(" : ", StringComparison.Ordinal);
            if (!zeile.StartsWith("/dev/", StringComparison.Ordinal) || trenner < 0) continue;
            // Example: "/dev/sda1 : start=2048, size=…, type=83, bootable" yields the fields
            // "start=2048", "size=…", "type=83", "bootable". The trimming lets "bootable" match
            // exactly, and "/dev/sda1" is added.
            var felder = zeile[(trenner + 3)..].Split(',').Select(z => z.Trim()).ToList();
            // DOS: "bootable". GPT: "attrs=…" mit LegacyBIOSBootable — dieselbe
            // Markierung fuer den BIOS-Start.
            if (felder.Contains("bootable") ||
                felder.Any(f => f.StartsWith("attrs=", StringComparison.Ordinal) &&
                                f.Contains("LegacyBIOSBootable", StringComparison.Ordinal)))
                bootbar.Add(zeile[..trenner].Trim());
        }
        return bootbar;
    }

    /// <summary>Die Partitionstabelle (label:) aus einem sfdisk-Dump.</summary>
    public static string? TabellenTyp(string sfdiskDump)
    {
        // Multiline anchors make the first "label: …" line match. The value is returned unchecked,
        // not limited to dos or gpt.
        var treffer = System.Text.RegularExpressions.Regex.Match(sfdiskDump,
            "^label:\\s*(\\S+)\\s*$",
            System.Text.RegularExpressions.RegexOptions.Multiline |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        return treffer.Success ? treffer.Groups[1].Value : null;
    }

    /// <summary>Die erste root=-Angabe eines Boot-Eintrags, oder <c>null</c>.</summary>
    public static string? RootAngabe(string text)
    {
        // root= must stand at a line start or after whitespace, so "myroot=x" does not match,
        // while "quiet root=UUID=ab12" yields "UUID=ab12". Only the first occurrence is returned.
        var treffer = System.Text.RegularExpressions.Regex.Match(text,
            "(?:^|\\s)root=(\\S+)",
            System.Text.RegularExpressions.RegexOptions.Multiline |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        return treffer.Success ? treffer.Groups[1].Value : null;
    }

    /// <summary>
    /// Die UUID der Wurzel aus dem <c>img_dev=/dev/disk/by-uuid/…</c>-Eintrag der Kernelzeile;
    /// <c>null</c>, wenn er fehlt.
    /// </summary>
    public static string? WurzelUuidAusKernelZeile(string kernelZeile)
    {
        // The UUID must be followed by whitespace or the end of the string, so a longer token does
        // not match partially. Example: "img_dev=/dev/disk/by-uuid/ABCD-1234 rw" yields
        // "abcd-1234".
        var treffer = System.Text.RegularExpressions.Regex.Match(kernelZeile,
            "(?:^|\\s)img_dev=/dev/disk/by-uuid/([0-9A-Fa-f-]{8,36})(?:\\s|$)");
        return treffer.Success ? treffer.Groups[1].Value.ToLowerInvariant() : null;
    }

    /// <summary>
    /// Welche von zwei Partitionen die gemessene Wurzel-UUID traegt (Index 0 oder 1);
    /// die andere ist /boot. Ohne gemessene Wurzel-UUID gibt es kein Ergebnis.
    /// </summary>
    public static (int Index, string? Fehler) Ext4BootZuordnen(IReadOnlyList<string> uuids, string? wurzelUuid)
    {
        // Every failure returns index -1 with a message. Success returns the index with a null
        // message.
        if (uuids.Count != 2) return (-1, $"{uuids.Count} Partitionen statt 2");
        if (wurzelUuid is null)
            return (-1, "Wurzel nicht gemessen (kein img_dev=/dev/disk/by-uuid/… in der Kernelzeile) — " +
                        "ext4 /boot + ext4 / nur im Fernumbau");
        // Null entries become empty strings and are rejected. Trimming and lowercasing make the
        // later match case-insensitive. The measured UUID is only lowercased, not trimmed.
        var norm = uuids.Select(x => (x ?? "").Trim().ToLowerInvariant()).ToList();
        if (norm.Any(x => x.Length == 0))
            return (-1, "UUID einer Partition nicht lesbar");
        // With equal UUIDs, IndexOf would always return 0 and the partitions could not be told
        // apart.
        if (norm[0] == norm[1])
            return (-1, $"beide Partitionen tragen dieselbe UUID {norm[0]} — nicht unterscheidbar");
        // Example: uuids ["AAAA-1111", "bbbb-2222"] and wurzelUuid "BBBB-2222" give index 1, so
        // partition 0 is /boot.
        var wurzelIndex = norm.IndexOf(wurzelUuid.ToLowerInvariant());
        if (wurzelIndex >= 0) return (wurzelIndex, null);
        return (-1, $"keine der beiden Partitionen ({string.Join(", ", norm)}) traegt die gemessene Wurzel-UUID {wurzelUuid}");
    }

    /// <summary>Die geplante fstab haengt /boot an die als Boot-Partition angenommene UUID.</summary>
    public static bool FstabHatBoot(string fstab, string bootUuid) =>
        fstab.Split('\n').Select(z => z.Trim()).Where(z => z.Length > 0 && !z.StartsWith('#'))
            .Select(z => System.Text.RegularExpressions.Regex.Split(z, "\\s+"))
            .Any(f => f.Length >= 2 && f[1] == "/boot" &&
                      (f[0] == "UUID=" + bootUuid || f[0] == "UUID=\"" + bootUuid + "\""));

    // ----- Nachweise gegen das bereits Geschriebene -----

    /// <summary>
    /// Boot-Nachweis unter BIOS.
    /// </summary>
    /// <param name="mbr440Sha">SHA-256 der ersten 440 Bytes der Ziel-Disk.</param>
    /// <param name="bootPartition">Die Partition, die als bootbar markiert sein muss.</param>
    /// <param name="syslinuxCfg">Geschriebene syslinux.cfg, oder <c>null</c>.</param>
    public static IReadOnlyList<string> NachweisBios(string mbr440Sha, string syslinuxMbrSha,
        string sfdiskDump, string bootPartition, string? syslinuxCfg,
        string rootUuid, IReadOnlyDictionary<string, bool> vorhanden, string kernelSuffix)
    {
        var maengel = new List<string>();
        // A blank measured hash counts as a defect on its own, so two blank hashes never pass as
        // equal. Otherwise the comparison ignores case and surrounding whitespace.
        if (string.IsNullOrWhiteSpace(mbr440Sha) ||
            !string.Equals(mbr440Sha.Trim(), syslinuxMbrSha.Trim(), StringComparison.OrdinalIgnoreCase))
            maengel.Add("MBR enthaelt nicht den syslinux-Bootcode (alter Bootloader waere noch aktiv)");

        // The check passes only if bootPartition, compared as an exact string such as "/dev/sda1",
        // is the single bootable partition. An extra bootable partition is reported separately.
        var bootbar = BootbarePartitionen(sfdiskDump);
        if (!bootbar.Contains(bootPartition))
            maengel.Add($"{bootPartition} ist nicht als bootbar markiert (bootbar: " +
                        (bootbar.Count == 0 ? "keine" : string.Join(", ", bootbar)) + ")");
        else if (bootbar.Count > 1)
            maengel.Add($"mehrere bootbare Partitionen: {string.Join(", ", bootbar)}");

        // The keys of vorhanden are paths relative to /boot, and a missing key counts like false.
        // With kernelSuffix "-lts" the names are "vmlinuz-linux-lts" and
        // "initramfs-linux-lts.img".
        foreach (var rel in new[] { "syslinux/ldlinux.sys", "vmlinuz-linux" + kernelSuffix, "initramfs-linux" + kernelSuffix + ".img" })
            if (!vorhanden.TryGetValue(rel, out var da) || !da) maengel.Add($"/boot/{rel} fehlt");

        // Without a config, eintrag stays null and PruefeEintrag reports "syslinux.cfg fehlt". A
        // config without a resolvable DEFAULT entry returns early, skipping the entry checks.
        var eintrag = syslinuxCfg is null ? null : SyslinuxStandardEintrag(syslinuxCfg);
        if (syslinuxCfg is not null && eintrag is null)
        {
            maengel.Add("syslinux.cfg: DEFAULT-Eintrag nicht gefunden");
            return maengel;
        }
        // Kernel and initramfs paths are expected one directory up, next to the syslinux directory
        // that holds ldlinux.sys.
        PruefeEintrag(maengel, "syslinux.cfg", eintrag, rootUuid, kernelSuffix, "LINUX ../", "INITRD ../");
        return maengel;
    }

    /// <summary>Boot-Nachweis unter UEFI.</summary>
    /// <param name="rueckfallIstSystemdBoot">Die Firmware laedt <c>EFI/BOOT/BOOTX64.EFI</c> ohne NVRAM-Eintrag.</param>
    /// <param name="dikasLoaderIstSystemdBoot"><c>EFI/systemd/systemd-bootx64.efi</c> ist das Ziel des NVRAM-Eintrags.</param>
    /// <param name="alteBootziele">Dateien unter <c>EFI/</c>, die ein alter NVRAM-Eintrag noch starten wuerde.</param>
    public static IReadOnlyList<string> NachweisEfi(bool rueckfallIstSystemdBoot, bool dikasLoaderIstSystemdBoot,
        string? loaderEintrag, string rootUuid, IReadOnlyDictionary<string, bool> vorhanden, string kernelSuffix,
        IReadOnlyList<string> alteBootziele)
    {
        // All checks run without an early return. Each file in alteBootziele adds its own message.
        var maengel = new List<string>();
        if (!rueckfallIstSystemdBoot)
            maengel.Add("/boot/EFI/BOOT/BOOTX64.EFI ist nicht systemd-boot (Firmware ohne NVRAM-Eintrag faende den Arch-Bootloader nicht)");
        if (!dikasLoaderIstSystemdBoot)
            maengel.Add("/boot/EFI/systemd/systemd-bootx64.efi ist nicht systemd-boot (Ziel des NVRAM-Eintrags DIKAS)");
        foreach (var datei in alteBootziele)
            maengel.Add($"/boot/EFI/{datei} liegt noch als Bootziel auf der ESP (ein alter NVRAM-Eintrag startete den alten GRUB)");
        foreach (var rel in new[] { "vmlinuz-linux" + kernelSuffix, "initramfs-linux" + kernelSuffix + ".img" })
            if (!vorhanden.TryGetValue(rel, out var da) || !da) maengel.Add($"/boot/{rel} fehlt");
        // Loader entries name the kernel from the ESP root, hence the "linux /" and "initrd /"
        // prefixes.
        PruefeEintrag(maengel, "loader entry", loaderEintrag, rootUuid, kernelSuffix, "linux /", "initrd /");
        return maengel;
    }

    /// <summary>
    /// Appends to the caller's list. A null text adds only "&lt;name&gt; fehlt". Otherwise the
    /// root= values are deduplicated: several distinct values are a defect even if one is correct,
    /// and a single value must equal "UUID=" + rootUuid exactly, including case.
    /// </summary>
    static void PruefeEintrag(List<string> maengel, string name, string? text, string rootUuid,
        string kernelSuffix, string linuxPraefix, string initrdPraefix)
    {
        if (text is null) { maengel.Add($"{name} fehlt"); return; }
        var wurzeln = System.Text.RegularExpressions.Regex
            .Matches(text, "(?:^|\\s)root=(\\S+)", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.CultureInvariant)
            .Select(m => m.Groups[1].Value).Distinct().ToList();
        if (wurzeln.Count > 1) maengel.Add($"{name}: mehrere root= ({string.Join(", ", wurzeln)})");
        else if (wurzeln.Count == 0 || wurzeln[0] != "UUID=" + rootUuid)
            maengel.Add($"{name}: root={(wurzeln.Count == 0 ? "(fehlt)" : wurzeln[0])} statt UUID={rootUuid}");
        // Runs of spaces and tabs collapse to one space, and the search ignores case, so "linux
        // ../vmlinuz-linux" matches the prefix "LINUX ../".
        var normiert = System.Text.RegularExpressions.Regex.Replace(text, "[ \\t]+", " ");
        if (!normiert.Contains(linuxPraefix + "vmlinuz-linux" + kernelSuffix, StringComparison.OrdinalIgnoreCase))
            maengel.Add($"{name}: startet nicht vmlinuz-linux{kernelSuffix}");
        if (!normiert.Contains(initrdPraefix + "initramfs-linux" + kernelSuffix + ".img", StringComparison.OrdinalIgnoreCase))
            maengel.Add($"{name}: laedt nicht initramfs-linux{kernelSuffix}.img");
    }

    /// <summary>Der Eintrag, der bei Zeitablauf anspringt — der Abschnitt bis zum naechsten LABEL.</summary>
    public static string? SyslinuxStandardEintrag(string cfg)
    {
        // The first DEFAULT line wins. Its label is regex-escaped and matched case-insensitively
        // against LABEL lines.
        var zeilen = cfg.Split('\n').Select(z => z.TrimEnd('\r')).ToList();
        var standard = zeilen.Select(z => System.Text.RegularExpressions.Regex.Match(z, "^\\s*DEFAULT\\s+(\\S+)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase)).FirstOrDefault(m => m.Success)?.Groups[1].Value;
        if (standard is null) return null;
        var start = zeilen.FindIndex(z => System.Text.RegularExpressions.Regex.IsMatch(z,
            "^\\s*LABEL\\s+" + System.Text.RegularExpressions.Regex.Escape(standard) + "\\s*$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase));
        if (start < 0) return null;
        // The section starts after the LABEL line and ends before the next LABEL line or at the
        // end. Example: "DEFAULT arch / LABEL arch / LINUX ../vmlinuz-linux / LABEL alt" yields
        // "LINUX ../vmlinuz-linux". A label followed directly by another LABEL yields an empty
        // string, not null.
        var abschnitt = zeilen.Skip(start + 1).TakeWhile(z => !System.Text.RegularExpressions.Regex.IsMatch(z,
            "^\\s*LABEL\\s", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
        return string.Join("\n", abschnitt);
    }

    // ----- Kernel und Modulverzeichnis, gemessen statt erraten -----

    /// <summary>
    /// Versionsnummer eines bzImage: der Zeiger auf den Kernel-Versionsstring im Header,
    /// und der String selbst bis zum ersten Leerzeichen. <c>null</c> heisst: kein
    /// lesbares Abbild.
    /// </summary>
    public static string? KernelVersionAusBzImage(byte[] bild)
    {
        // Uses the x86 boot protocol header: the "HdrS" signature at offset 514, and a 16-bit
        // field at offset 526 that gives the version string's offset relative to 512. The 528-byte
        // minimum makes that field readable.
        if (bild.Length < 528 || System.Text.Encoding.ASCII.GetString(bild, 514, 4) != "HdrS")
            return null;
        int versatz = System.BitConverter.ToUInt16(bild, 526) + 512;
        // A zero field (offset 512) means no version string, and an offset at or past the end
        // cannot be read.
        if (versatz <= 512 || versatz >= bild.Length) return null;
        int ende = Array.IndexOf(bild, (byte)0, versatz);
        // The string runs to the first zero byte, or to the end of the image if there is none, and
        // the version is the part before the first space.
        var text = System.Text.Encoding.ASCII.GetString(bild, versatz, (ende < 0 ? bild.Length : ende) - versatz);
        var versions = text.Split(' ', 2)[0];
        // Beginnt der Text mit einem Leerzeichen, ist es keine Versionsnummer.
        return versions.Length == 0 ? null : versions;
    }

    /// <summary>
    /// Versionsnummer einer initramfs: was <c>lsinitcpio</c> im Archiv nachweist.
    /// </summary>
    public static string? KernelVersionAusLsinitcpio(string ausgabe)
    {
        var treffer = System.Text.RegularExpressions.Regex.Match(ausgabe,
            @"Kernel:\s*(\S+)", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        // Output "Kernel: X" yields X. The literal "unknown" counts as no version.
        return treffer.Success && treffer.Groups[1].Value != "unknown" ? treffer.Groups[1].Value : null;
    }

    /// <summary>
    /// Kernel, Initramfs und Modulverzeichnis muessen zur selben Versionsnummer gehoeren.
    /// </summary>
    public static IReadOnlyList<string> NachweisKernel(byte[] vmlinuz, long initramfsGroesse,
        int lsinitcpioExit, string lsinitcpioAusgabe, IEnumerable<string> modulVerzeichnisse, string kernelSuffix)
    {
        var maengel = new List<string>();
        var kernelVersion = KernelVersionAusBzImage(vmlinuz);
        if (kernelVersion is null) maengel.Add($"/boot/vmlinuz-linux{kernelSuffix} ist kein lesbares Kernel-Abbild");

        // A missing or empty initramfs ends the check early, because the lsinitcpio result would
        // say nothing about it.
        if (initramfsGroesse <= 0) { maengel.Add($"/boot/initramfs-linux{kernelSuffix}.img fehlt oder ist leer"); return maengel; }
        var initramfsVersion = KernelVersionAusLsinitcpio(lsinitcpioAusgabe);
        if (lsinitcpioExit != 0 || initramfsVersion is null)
            maengel.Add($"lsinitcpio liest /boot/initramfs-linux{kernelSuffix}.img nicht (Exit {lsinitcpioExit}): {lsinitcpioAusgabe.Trim()}");

        var verzeichnisse = modulVerzeichnisse.ToList();
        if (kernelVersion is not null && initramfsVersion is not null && kernelVersion != initramfsVersion)
            maengel.Add($"vmlinuz ist {kernelVersion}, die initramfs gehoert zu {initramfsVersion}");
        // The kernel's version is the reference, with the initramfs version as fallback. Module
        // directory names must equal it exactly. Example: version "K" with directories ["J"] adds
        // a defect listing J. With neither version readable, the module check is skipped.
        var soll = kernelVersion ?? initramfsVersion;
        if (soll is not null && !verzeichnisse.Contains(soll))
            maengel.Add($"kein Modulverzeichnis /usr/lib/modules/{soll} (vorhanden: {(verzeichnisse.Count == 0 ? "keins" : string.Join(", ", verzeichnisse))})");
        return maengel;
    }
}
