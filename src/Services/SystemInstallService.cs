using System.Globalization;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PrisaVan.Interfaces;
using PrisaVan.Services.Install;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

/// <summary>
/// Installation des Kassensystems vom Live-System aus auf die eingebaute Platte: Laufwerk wählen,
/// partitionieren, das Live-System kopieren, Kernel, initramfs und Bootloader einrichten, übernehmen,
/// was das Altsystem vor dem Umzug gesichert hat, und zum Schluss nachweisen, dass der geschriebene
/// Bootpfad stimmt. Erst ein bestandener Nachweis hängt das Ziel aus; scheitert etwas, bleibt es
/// eingehängt, damit die Fehlermarke darauf landet.
/// </summary>
/// <remarks>
/// Umzugsordner (neben <see cref="BootModus.Datei"/>), vom Altsystem vor dem kexec geschrieben:
/// <c>boot.json</c> (gemessener Start), <c>system-connections/</c> (NetworkManager-Profile),
/// <c>dhcp-uebernahme.json</c>, <c>dikasvpn.ovpn</c> mit den Dateien unter <c>opt/</c> (das alte
/// <c>/opt</c>) und <c>DikasConfig.json</c>. Fehlt der Ordner, ist es eine Neuinstallation.
/// </remarks>
public sealed class SystemInstallService : ISystemInstallService
{
    /// <summary>Kleinste Platte, die als Installationsziel zählt (schließt eMMC-Bootbereiche aus).</summary>
    internal const long MindestGroesse = 8_000_000_000L;
    internal const string WurzelLabel = "ZENRONO";
    internal const string EspLabel = "ZENRONO_EFI";
    /// <summary>Dateisystem-Namen, an denen ein Kassensystem auf der Platte erkannt wird.</summary>
    private static readonly string[] KassenLabels = ["ZENRONO", "DIKAS", "PRISAVAN"];
    internal const string EspTyp = "C12A7328-F81F-11D2-BA4B-00A0C93EC93B";
    internal const string WurzelTyp = "4F68BCE3-E8CD-4DB1-96E7-FBCAF984B709";
    internal const string LsblkSpalten = "NAME,PATH,TYPE,TRAN,RM,RO,SIZE,FSTYPE,LABEL,MOUNTPOINTS";
    internal const string LoaderEintrag = "zenrono.conf";

    private readonly ILogger<SystemInstallService> _log;
    private readonly IOsToolsService _os;

    /// <summary>Wurzel des Live-Systems, die kopiert wird.</summary>
    internal string Quelle { get; init; } = "/";
    /// <summary>Hier wird die neue Wurzel eingehängt (Umzugsziel).</summary>
    internal string Ziel { get; init; } = Path.GetDirectoryName(AutoInstallService.UmzugFehlerDatei)!;
    /// <summary>Was das Altsystem vor dem Umzug gesichert hat.</summary>
    internal string Umzug { get; init; } = Path.GetDirectoryName(BootModus.Datei)!;
    /// <summary>Gibt es diesen Ordner, lief das Live-System unter UEFI.</summary>
    internal string EfiMerkmal { get; init; } = "/sys/firmware/efi";
    internal string SyslinuxOrdner { get; init; } = "/usr/lib/syslinux/bios";

    public SystemInstallService(ILogger<SystemInstallService> log, IOsToolsService os)
    {
        _log = log;
        _os = os;
    }

    public InstallDriveInfo GetInstallInfo() => ErmittelnAsync().GetAwaiter().GetResult();

    public IObservable<string> InstallSystem(bool force, bool i915) =>
        Observable.Create<string>((beobachter, ct) => InstallierenAsync(force, i915, beobachter.OnNext, ct));

    private async Task<InstallDriveInfo> ErmittelnAsync()
    {
        var r = await _os.RunProgAsync("lsblk", ["-J", "-b", "-o", LsblkSpalten], null, TimeSpan.FromSeconds(15));
        if (r.ExitCode != 0)
        {
            _log.LogWarning("Installationslaufwerk: lsblk fehlgeschlagen ({Exit}): {Fehler}", r.ExitCode, r.Error.Trim());
            return new InstallDriveInfo();
        }
        return LaufwerkWaehlen(r.Output, Ziel);
    }

    /// <summary>
    /// Die erste eingebaute, beschreibbare Platte ab <see cref="MindestGroesse"/>, von der nichts
    /// eingehängt ist (außer unter dem eigenen Ziel): kein USB, kein Wechselmedium, kein zram, kein
    /// Loop-Gerät, nicht das laufende System und nicht das Live-Medium.
    /// </summary>
    internal static InstallDriveInfo LaufwerkWaehlen(string lsblkJson, string zielOrdner)
    {
        var info = new InstallDriveInfo();
        try
        {
            using var doc = JsonDocument.Parse(lsblkJson);
            if (!doc.RootElement.TryGetProperty("blockdevices", out var geraete) || geraete.ValueKind != JsonValueKind.Array)
                return info;
            foreach (var d in geraete.EnumerateArray())
            {
                if (Text(d, "type") != "disk" || Text(d, "name").StartsWith("zram", StringComparison.Ordinal)) continue;
                if (Ja(d, "rm") || Ja(d, "ro") || Text(d, "tran") == "usb") continue;
                if (Groesse(d) < MindestGroesse || Eingehaengt(d, zielOrdner)) continue;
                info.Drive = Text(d, "path");
                info.DriveFound = info.Drive.StartsWith("/dev/", StringComparison.Ordinal);
                if (!info.DriveFound) continue;
                info.HasOldSystem = Teile(d).Any(t => KassenLabels.Any(l =>
                    Text(t, "label").StartsWith(l, StringComparison.OrdinalIgnoreCase)));
                return info;
            }
        }
        catch (JsonException)
        {
        }
        return new InstallDriveInfo();
    }

    private async Task InstallierenAsync(bool force, bool i915, Action<string> melde, CancellationToken ct)
    {
        // Reste eines abgebrochenen Laufs aushängen (das Ziel bleibt nach einem Fehler eingehängt).
        await Sudo("umount", "-R", Ziel);
        var info = await ErmittelnAsync();
        if (!info.DriveFound) throw new InvalidOperationException("Kein Installationslaufwerk gefunden");
        if (info.HasOldSystem && !force)
            throw new InvalidOperationException($"Auf {info.Drive} liegt bereits ein Kassensystem – Installation nur nach Bestätigung");
        var platte = info.Drive;
        melde($"Installationslaufwerk: {platte}{(info.HasOldSystem ? " (altes Kassensystem wird überschrieben)" : "")}");

        // Erst lesen, was übernommen wird, dann die Platte löschen.
        var umzug = UmzugLesen(Umzug, Directory.Exists(EfiMerkmal));
        foreach (var zeile in umzug.Meldungen) melde(zeile);
        var efi = umzug.Boot.Efi;
        var tabelle = umzug.Gemessen?.PtTyp ?? (efi ? "gpt" : "dos");
        var (version, suffix) = KernelMessen(Quelle);
        melde($"Kernel {version}");
        ct.ThrowIfCancellationRequested();

        melde($"Partitioniere {platte} ({tabelle})");
        await Pflicht("wipefs", "-a", platte);
        await Pflicht("sh", "-c", "printf '%s' \"$2\" | sfdisk --wipe always --wipe-partitions always \"$1\"", "sh", platte,
            PartitionsSkript(efi, tabelle, umzug.Gemessen?.EspPartuuid));
        await Sudo("udevadm", "settle");
        var layout = await LayoutLesenAsync(platte);
        if (layout.Partitions.Count != (efi ? 2 : 1))
            throw new InvalidOperationException($"{platte} zeigt {layout.Partitions.Count} Partitionen statt {(efi ? 2 : 1)}");
        var wurzel = layout.Partitions[^1];
        var esp = efi ? layout.Partitions[0] : null;

        melde("Lege Dateisysteme an");
        if (esp is not null) await Pflicht("mkfs.fat", "-F", "32", "-n", EspLabel, esp.Device);
        await Pflicht("mkfs.ext4", "-F", "-q", "-L", WurzelLabel, wurzel.Device);
        foreach (var p in layout.Partitions)
        {
            p.Uuid = (await Pflicht("blkid", "-p", "-s", "UUID", "-o", "value", p.Device)).Output.Trim();
            p.PartUuid = (await Pflicht("blkid", "-p", "-s", "PART_ENTRY_UUID", "-o", "value", p.Device)).Output.Trim();
        }

        var boot = Path.Combine(Ziel, "boot");
        await Pflicht("mkdir", "-p", Ziel);
        await Pflicht("mount", wurzel.Device, Ziel);
        if (esp is not null)
        {
            await Pflicht("mkdir", "-p", boot);
            await Pflicht("mount", esp.Device, boot);
        }

        melde("Kopiere das System");
        await KopierenAsync(melde);

        melde("Richte das System ein");
        var fstab = Fstab(wurzel.Uuid, esp?.Uuid);
        if (esp is not null && !BootModus.FstabHatBoot(fstab, esp.Uuid))
            throw new InvalidOperationException("Die geplante fstab hängt /boot nicht an die ESP");
        await Schreibe(Path.Combine(Ziel, "etc/fstab"), fstab);
        // Reste des Live-Systems: der archiso-Hook im initramfs und die Maschinenkennung.
        await Pflicht("rm", "-f", Path.Combine(Ziel, "etc/mkinitcpio.conf.d/archiso.conf"), Path.Combine(Ziel, "etc/machine-id"));
        await Pflicht("cp", Path.Combine(Quelle, "usr/lib/modules", version, "vmlinuz"), Path.Combine(boot, $"vmlinuz-linux{suffix}"));
        await Pflicht("arch-chroot", Ziel, "mkinitcpio", "-k", version, "-g", $"/boot/initramfs-linux{suffix}.img");

        melde($"Richte den Bootloader ein ({(efi ? "systemd-boot" : "syslinux")})");
        var optionen = $"root=UUID={wurzel.Uuid} rw quiet" + (i915 ? " i915.modeset=0" : "");
        if (efi)
        {
            // Nach einem kexec sind die EFI-Variablen nicht beschreibbar: der gemessene NVRAM-Eintrag
            // zeigt schon auf systemd-boot, der Rückfallpfad fängt alles andere.
            await Pflicht(umzug.Boot.Gemessen
                ? ["bootctl", "--esp-path=" + boot, "--no-variables", "install"]
                : ["bootctl", "--esp-path=" + boot, "install"]);
            await Schreibe(Path.Combine(boot, "loader/loader.conf"), $"default {LoaderEintrag}\ntimeout 0\n");
            await Schreibe(Path.Combine(boot, "loader/entries", LoaderEintrag), LoaderText(suffix, optionen));
        }
        else
        {
            var syslinux = Path.Combine(boot, "syslinux");
            await Pflicht("mkdir", "-p", syslinux);
            await Pflicht("sh", "-c", "cp \"$1\"/*.c32 \"$2\"/", "sh", SyslinuxOrdner, syslinux);
            await Pflicht("extlinux", "--install", syslinux);
            await Schreibe(Path.Combine(syslinux, "syslinux.cfg"), SyslinuxText(suffix, optionen));
            await Pflicht("dd", "bs=440", "count=1", "conv=notrunc", "if=" + MbrCode(tabelle), "of=" + platte);
        }

        await UmzugSchreibenAsync(umzug, melde);

        melde("Prüfe den Bootpfad");
        var maengel = await NachweisenAsync(platte, layout, efi, tabelle, umzug.Gemessen, suffix);
        if (maengel.Count > 0)
            throw new InvalidOperationException("Bootnachweis fehlgeschlagen: " + string.Join("; ", maengel));

        await Sudo("sync");
        await Pflicht("umount", "-R", Ziel);
        melde("System installiert");
    }

    /// <summary>Liest die Übernahmequellen des Umzugsordners; ohne Ordner nur der Startmodus des Live-Systems.</summary>
    internal static UmzugsDaten UmzugLesen(string ordner, bool liveEfi)
    {
        string? Lies(string name) => File.Exists(Path.Combine(ordner, name)) ? File.ReadAllText(Path.Combine(ordner, name)) : null;
        var meldungen = new List<string>();
        var da = Directory.Exists(ordner);

        // Eine unlesbare boot.json bricht ab: ein geratener Startmodus ließe die Box nicht starten.
        var gemessen = da ? BootModus.Aus(Lies("boot.json")) : null;
        var boot = BootModus.Waehlen(gemessen, liveEfi);
        meldungen.Add($"Startmodus: {(boot.Efi ? "UEFI" : "BIOS")} ({(boot.Gemessen ? "gemessen" : "Live-System")})");
        if (boot.Warnung is not null) meldungen.Add("Hinweis: " + boot.Warnung);
        var keinVpn = new VpnUebernahmeErgebnis(null, null, null, null, []);
        if (!da) return new UmzugsDaten(boot, null, [], keinVpn, new ClientRollenErgebnis(null, []), meldungen);

        var nm = Path.Combine(ordner, "system-connections");
        var profile = Directory.Exists(nm)
            ? Directory.GetFiles(nm).Select(f => new NmProfilDatei(Path.GetFileName(f), File.ReadAllText(f))).ToList()
            : [];
        var netz = new List<NetzUebernahmeErgebnis> { NetzUebernahme.Uebersetze(profile) };
        if (Lies("dhcp-uebernahme.json") is { } dhcp)
            netz.Add(NetzUebernahme.AusDhcpListe(dhcp, netz[0].Dateien.Select(d => d.Mac).ToList()));
        foreach (var n in netz)
            meldungen.AddRange([.. n.Dateien.Select(d => d.Meldung), .. n.Warnungen, .. n.Hinweise]);

        var vpn = VpnUebernahme.Aus(Lies("dikasvpn.ovpn"), Path.Combine(ordner, "opt"));
        meldungen.AddRange(vpn.Warnungen);
        if (vpn.CustomerConf is not null) meldungen.Add($"Kunden-VPN übernommen ({vpn.Dateien.Count} Dateien)");

        var rolle = ClientRolle.Aus(Lies("DikasConfig.json"));
        meldungen.AddRange(rolle.Warnungen);
        if (rolle.TargetServerUrl is not null) meldungen.Add($"Zweitkasse: Server {rolle.TargetServerUrl} eingetragen");

        return new UmzugsDaten(boot, gemessen, netz.SelectMany(n => n.Dateien).ToList(), vpn, rolle, meldungen);
    }

    /// <summary>Schreibt die Übernahme ins eingehängte Ziel: networkd-Dateien, Kunden-VPN, Server der Zweitkasse.</summary>
    internal async Task UmzugSchreibenAsync(UmzugsDaten umzug, Action<string> melde)
    {
        if (umzug.Netz.Count > 0)
        {
            var netzOrdner = Path.Combine(Ziel, "etc/systemd/network");
            await Pflicht("mkdir", "-p", netzOrdner);
            foreach (var datei in umzug.Netz)
                await Schreibe(Path.Combine(netzOrdner, datei.Dateiname), datei.Inhalt);
        }

        if (umzug.Vpn.CustomerConf is { } conf)
        {
            var vpnOrdner = Path.Combine(Ziel, "etc/openvpn/client");
            await Pflicht("mkdir", "-p", vpnOrdner);
            foreach (var datei in umzug.Vpn.Dateien)
                await Pflicht("install", "-m", datei.Modus, "--", datei.Quelle, Path.Combine(vpnOrdner, datei.Name));
            var konf = Path.Combine(vpnOrdner, VpnUebernahme.ConfName);
            await Schreibe(konf, conf);
            await Pflicht("chmod", "600", konf);
        }

        if (umzug.Rolle.TargetServerUrl is { } url)
        {
            var datei = Path.Combine(Ziel, "opt/prisavan/prisavan.json");
            var json = (File.Exists(datei) ? JsonNode.Parse(await File.ReadAllTextAsync(datei)) as JsonObject : null) ?? new JsonObject();
            json["TargetServerUrl"] = url;
            json["IsTargetServer"] = true;
            json["IsLocalServer"] = false;
            await Pflicht("mkdir", "-p", Path.GetDirectoryName(datei)!);
            await Schreibe(datei, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        melde($"Übernahme geschrieben: {umzug.Netz.Count} Netzdateien, Kunden-VPN {(umzug.Vpn.CustomerConf is null ? "nein" : "ja")}, " +
              $"Server {umzug.Rolle.TargetServerUrl ?? "unverändert"}");
    }

    /// <summary>Kopiert das Live-System; der Fortschritt folgt dem Füllstand des Ziels.</summary>
    private async Task KopierenAsync(Action<string> melde)
    {
        var du = await Sudo("du", "-sxb", Quelle);
        long.TryParse(du.Output.Split('\t', ' ')[0], NumberStyles.None, CultureInfo.InvariantCulture, out var gesamt);
        var kopie = Sudo(TimeSpan.FromHours(2), "rsync", "-aAXHx", "--numeric-ids", "--exclude=/boot/*", "--exclude=/mnt/*",
            Quelle.TrimEnd('/') + "/", Ziel + "/");
        var gemeldet = -1;
        while (gesamt > 0 && await Task.WhenAny(kopie, Task.Delay(TimeSpan.FromSeconds(2))) != kopie)
        {
            var df = await Sudo("df", "-B1", "--output=used", Ziel);
            var zeilen = df.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (zeilen.Length < 2 || !long.TryParse(zeilen[^1], out var belegt)) continue;
            var prozent = (int)Math.Clamp(belegt * 100 / gesamt, 0, 99);
            if (prozent == gemeldet) continue;
            gemeldet = prozent;
            melde($"#PROGRESS:{prozent}");
        }
        var r = await kopie;
        melde("#PROGRESS:-1");
        // 24: Dateien verschwanden während des Kopierens (Laufzeitdateien des Live-Systems).
        if (r.ExitCode is not (0 or 24))
            throw new InvalidOperationException($"rsync fehlgeschlagen (Exit {r.ExitCode}): {ErsteZeile(r.Error)}");
    }

    /// <summary>Kernel des Live-Systems: das Modulverzeichnis mit vmlinuz und pkgbase ("linux", "linux-lts").</summary>
    internal static (string Version, string Suffix) KernelMessen(string quelle)
    {
        var module = Path.Combine(quelle, "usr/lib/modules");
        foreach (var vz in (Directory.Exists(module) ? Directory.GetDirectories(module) : []).Order(StringComparer.Ordinal))
        {
            var pkgbase = Path.Combine(vz, "pkgbase");
            if (!File.Exists(pkgbase) || !File.Exists(Path.Combine(vz, "vmlinuz"))) continue;
            var paket = File.ReadAllText(pkgbase).Trim();
            if (paket.StartsWith("linux", StringComparison.Ordinal))
                return (Path.GetFileName(vz), paket["linux".Length..]);
        }
        throw new InvalidOperationException($"Kein Kernel im Live-System ({module})");
    }

    internal static string PartitionsSkript(bool efi, string tabelle, string? espPartuuid)
    {
        var gpt = tabelle == "gpt";
        var s = new StringBuilder($"label: {tabelle}\n");
        if (!efi)
            return s.Append(gpt ? $"type={WurzelTyp}, attrs=\"LegacyBIOSBootable\"\n" : "type=83, bootable\n").ToString();
        // Die ESP bekommt die gemessene PARTUUID, damit der NVRAM-Eintrag sie wiederfindet (GPT:
        // die GUID der Partition, DOS: Plattenkennung-Partitionsnummer).
        if (!gpt && espPartuuid is { Length: 11 } dos && dos.EndsWith("-01", StringComparison.Ordinal))
            s.Append($"label-id: 0x{dos[..8]}\n");
        s.Append("size=512MiB, type=").Append(gpt ? EspTyp : "ef");
        if (gpt && espPartuuid is { Length: 36 }) s.Append(", uuid=").Append(espPartuuid);
        return s.Append('\n').Append("type=").Append(gpt ? WurzelTyp : "83").Append('\n').ToString();
    }

    internal static string Fstab(string wurzelUuid, string? espUuid) =>
        $"UUID={wurzelUuid} / ext4 rw,relatime 0 1\n" +
        (espUuid is null ? "" : $"UUID={espUuid} /boot vfat rw,relatime,fmask=0022,dmask=0022 0 2\n");

    internal static string LoaderText(string suffix, string optionen) =>
        $"title   Zenrono\nlinux   /vmlinuz-linux{suffix}\ninitrd  /initramfs-linux{suffix}.img\noptions {optionen}\n";

    internal static string SyslinuxText(string suffix, string optionen) =>
        $"DEFAULT zenrono\nPROMPT 0\nTIMEOUT 0\n\nLABEL zenrono\n    LINUX ../vmlinuz-linux{suffix}\n" +
        $"    APPEND {optionen}\n    INITRD ../initramfs-linux{suffix}.img\n";

    private string MbrCode(string tabelle) => Path.Combine(SyslinuxOrdner, tabelle == "gpt" ? "gptmbr.bin" : "mbr.bin");

    /// <summary>Die Partitionen der Platte in Tabellenreihenfolge.</summary>
    private async Task<DiskLayout> LayoutLesenAsync(string platte)
    {
        var r = await Pflicht("lsblk", "-J", "-o", "PATH,TYPE", platte);
        var layout = new DiskLayout { Disk = platte };
        using var doc = JsonDocument.Parse(r.Output);
        foreach (var d in doc.RootElement.GetProperty("blockdevices").EnumerateArray())
            layout.Partitions.AddRange(Teile(d).Where(t => Text(t, "type") == "part").Select(t => new Partition { Device = Text(t, "path") }));
        return layout;
    }

    /// <summary>Nachweise gegen das Geschriebene: Tabelle, Bootloader samt Eintrag, Kernel und Module.</summary>
    private async Task<List<string>> NachweisenAsync(string platte, DiskLayout layout, bool efi, string tabelle,
        GemessenerBoot? gemessen, string suffix)
    {
        var maengel = new List<string>();
        var boot = Path.Combine(Ziel, "boot");
        var wurzel = layout.Partitions[^1];
        var dump = (await Sudo("sfdisk", "-d", platte)).Output;
        if (BootModus.TabellenTyp(dump) is var typ && typ != tabelle)
            maengel.Add($"Partitionstabelle {typ ?? "unlesbar"} statt {tabelle}");
        var vorhanden = new[] { "syslinux/ldlinux.sys", $"vmlinuz-linux{suffix}", $"initramfs-linux{suffix}.img" }
            .ToDictionary(r => r, r => File.Exists(Path.Combine(boot, r)));
        string? LiesOderNull(string pfad) => File.Exists(pfad) ? File.ReadAllText(pfad) : null;

        if (efi)
        {
            var sdboot = Path.Combine(Quelle, "usr/lib/systemd/boot/efi/systemd-bootx64.efi");
            var efiOrdner = Path.Combine(boot, "EFI");
            var alte = Directory.Exists(efiOrdner)
                ? Directory.GetFiles(efiOrdner, "*", SearchOption.AllDirectories)
                    .Select(f => Path.GetRelativePath(efiOrdner, f))
                    .Where(f => f.EndsWith(".efi", StringComparison.OrdinalIgnoreCase)
                                && !f.StartsWith("BOOT/", StringComparison.OrdinalIgnoreCase)
                                && !f.StartsWith("systemd/", StringComparison.OrdinalIgnoreCase)).ToList()
                : [];
            maengel.AddRange(BootModus.NachweisEfi(Gleich(Path.Combine(efiOrdner, "BOOT/BOOTX64.EFI"), sdboot),
                Gleich(Path.Combine(efiOrdner, "systemd/systemd-bootx64.efi"), sdboot),
                LiesOderNull(Path.Combine(boot, "loader/entries", LoaderEintrag)), wurzel.Uuid, vorhanden, suffix, alte));
            if (gemessen?.EspPartuuid is { } soll && !string.Equals(layout.Partitions[0].PartUuid, soll, StringComparison.OrdinalIgnoreCase))
                maengel.Add($"ESP trägt PARTUUID {layout.Partitions[0].PartUuid} statt der gemessenen {soll} (der NVRAM-Eintrag fände sie nicht)");
        }
        else
        {
            maengel.AddRange(BootModus.NachweisBios(await Sha440Async(platte), await Sha440Async(MbrCode(tabelle)), dump,
                wurzel.Device, LiesOderNull(Path.Combine(boot, "syslinux/syslinux.cfg")), wurzel.Uuid, vorhanden, suffix));
        }

        var vmlinuz = Path.Combine(boot, $"vmlinuz-linux{suffix}");
        var initramfs = new FileInfo(Path.Combine(boot, $"initramfs-linux{suffix}.img"));
        var lsinit = initramfs.Exists ? await Sudo("lsinitcpio", "-a", initramfs.FullName) : new ProcessResult { ExitCode = 1 };
        var module = Path.Combine(Ziel, "usr/lib/modules");
        maengel.AddRange(BootModus.NachweisKernel(File.Exists(vmlinuz) ? await File.ReadAllBytesAsync(vmlinuz) : [],
            initramfs.Exists ? initramfs.Length : 0, lsinit.ExitCode, lsinit.Output,
            Directory.Exists(module) ? Directory.GetDirectories(module).Select(Path.GetFileName).OfType<string>() : [], suffix));
        return maengel;
    }

    /// <summary>SHA-256 der ersten 440 Bytes (Bootcode im MBR).</summary>
    private async Task<string> Sha440Async(string pfad) =>
        (await Sudo("sh", "-c", "head -c 440 \"$1\" | sha256sum", "sh", pfad)).Output.Split(' ')[0];

    private static bool Gleich(string a, string b)
    {
        if (!File.Exists(a) || !File.Exists(b)) return false;
        using var x = File.OpenRead(a);
        using var y = File.OpenRead(b);
        return SHA256.HashData(x).AsSpan().SequenceEqual(SHA256.HashData(y));
    }

    private async Task Schreibe(string pfad, string inhalt)
    {
        await Pflicht("mkdir", "-p", Path.GetDirectoryName(pfad)!);
        if (!await _os.WriteFileAsRootAsync(pfad, inhalt))
            throw new InvalidOperationException($"{pfad} nicht geschrieben");
    }

    private Task<ProcessResult> Sudo(params string[] args) => Sudo(null, args);

    private Task<ProcessResult> Sudo(TimeSpan? zeitlimit, params string[] args) =>
        _os.RunProgAsync("sudo", args, null, zeitlimit);

    private async Task<ProcessResult> Pflicht(params string[] args)
    {
        var r = await Sudo(args);
        if (r.ExitCode != 0)
            throw new InvalidOperationException($"{args[0]} fehlgeschlagen (Exit {r.ExitCode}): {ErsteZeile(r.Error)}");
        return r;
    }

    private static string ErsteZeile(string text) =>
        text.Split('\n').Select(z => z.Trim()).FirstOrDefault(z => z.Length > 0) ?? "keine Meldung";

    private static IEnumerable<JsonElement> Teile(JsonElement d) =>
        d.TryGetProperty("children", out var k) && k.ValueKind == JsonValueKind.Array
            ? k.EnumerateArray().SelectMany(t => Teile(t).Prepend(t))
            : [];

    private static bool Eingehaengt(JsonElement d, string zielOrdner) =>
        Teile(d).Prepend(d).Any(t =>
            (t.TryGetProperty("mountpoints", out var m) && m.ValueKind == JsonValueKind.Array ? m.EnumerateArray().ToArray() :
             t.TryGetProperty("mountpoint", out var e) ? [e] : [])
            .Any(p => p.ValueKind == JsonValueKind.String && p.GetString() is { } pfad
                      && pfad != zielOrdner && !pfad.StartsWith(zielOrdner + "/", StringComparison.Ordinal)));

    private static string Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    /// <summary>lsblk nennt Schalter je nach Version als true/false oder "1"/"0".</summary>
    private static bool Ja(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.String && v.GetString() == "1"));

    private static long Groesse(JsonElement e) =>
        !e.TryGetProperty("size", out var v) ? 0
        : v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n
        : v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var s) ? s : 0;
}
