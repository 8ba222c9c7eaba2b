/*
 * Provides the test doubles for installation and tests the install service against them.
 * OsAntworten stands in for IOsToolsService, recording each tool call as one command line and each
 * root write by path. Empfaenger is a local HTTP listener that queues every request. InstallTests
 * covers drive selection, a full UEFI install from migration data, the partition script, and the
 * takeover of network, VPN and second-register settings, checked through the recorded calls and
 * files. Only Installinfo_waehlt_nie_die_Platte_des_laufenden_Systems asks the running program
 * about the real root device.
 */
using System.Net;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services;
using PrisaVan.Services.Install;

namespace PrisaVan.Tests;

/// <summary>Antwortet wie die Werkzeuge des Systems, ohne eines zu starten; schreibt nichts.</summary>
public class OsAntworten : DispatchProxy
{
    /// <summary>
    /// One entry per tool call, in call order, as program followed by its arguments.
    /// </summary>
    public List<string> Aufrufe { get; } = new();
    /// <summary>
    /// Content by target path; a later write to the same path replaces the earlier one.
    /// </summary>
    public Dictionary<string, string> Geschrieben { get; } = new();
    /// <summary>
    /// Maps the recorded command line to the output the fake returns; empty by default.
    /// </summary>
    public Func<string, string> Ausgabe { get; set; } = _ => "";
    public SystemDUnit Unit { get; set; } = new();

    /// <summary>
    /// Dispatches by member name: writes, unit status and package version get their own answers.
    /// Every other call is taken as a tool call whose first argument is the program and whose
    /// second is the argument array.
    /// </summary>
    protected override object? Invoke(MethodInfo? m, object?[]? a)
    {
        // The lock keeps the list and the dictionary consistent if calls arrive from several
        // threads.
        lock (Aufrufe)
        {
            // The assignment yields the written text, so the task is true whenever the content is
            // not null.
            if (m!.Name == "WriteFileAsRootAsync") return Task.FromResult((Geschrieben[(string)a![0]!] = (string)a[1]!) != null);
            if (m.Name == "GetUnitStatusAsync") return Task.FromResult<SystemDUnit?>(Unit);
            if (m.Name == "get_PackageVersion") return "1.0";
            // For example, ("sudo", ["wipefs", "-a"]) is recorded as "sudo wipefs -a"; a null
            // argument array leaves the program alone.
            Aufrufe.Add(string.Join(" ", [(string)a![0]!, .. (string[]?)a[1] ?? []]));
            // The output is chosen from the line just recorded.
            return Task.FromResult(new ProcessResult { Output = Ausgabe(Aufrufe[^1]) });
        }
    }

    public static (IOsToolsService, OsAntworten) Neu()
    {
        // The proxy is the same object under both types, so the cast gives access to the recording
        // properties.
        var os = Create<IOsToolsService, OsAntworten>();
        return (os, (OsAntworten)(object)os);
    }
}

/// <summary>Eigener HTTP-Empfänger auf 127.0.0.1: liefert Inhalte je Pfad (sonst 404) und merkt sich die Anfragen.</summary>
public sealed class Empfaenger : IDisposable
{
    private readonly HttpListener _l = new();
    /// <summary>
    /// Random.Next excludes its upper bound, so the port lies between 20000 and 59999.
    /// </summary>
    public string Url { get; } = $"http://127.0.0.1:{Random.Shared.Next(20000, 60000)}/";
    /// <summary>
    /// Unbounded, so the listener loop never waits on a reader.
    /// </summary>
    public Channel<(string Pfad, string Inhalt)> Anfragen { get; } = Channel.CreateUnbounded<(string, string)>();

    /// <summary>
    /// Without a content function every path answers 200 with an empty body. With one, a null
    /// result means 404.
    /// </summary>
    public Empfaenger(Func<string, byte[]?>? inhalt = null)
    {
        _l.Prefixes.Add(Url);
        _l.Start();
        // The loop is not awaited; it runs until the listener is closed.
        _ = Task.Run(async () =>
        {
            while (_l.IsListening)
            {
                var k = await _l.GetContextAsync();
                var pfad = k.Request.Url!.AbsolutePath;
                // The body is read and queued before answering, so requests that get a 404 are
                // recorded too.
                Anfragen.Writer.TryWrite((pfad, await new StreamReader(k.Request.InputStream).ReadToEndAsync()));
                var daten = inhalt?.Invoke(pfad);
                // For example, inhalt returning null for /x gives 404, while no inhalt at all
                // gives 200.
                k.Response.StatusCode = inhalt is null || daten is not null ? 200 : 404;
                k.Response.ContentLength64 = daten?.Length ?? 0;
                // HEAD gets the length header but no body.
                if (daten is not null && k.Request.HttpMethod != "HEAD") await k.Response.OutputStream.WriteAsync(daten);
                k.Response.Close();
            }
        });
    }

    /// <summary>
    /// WaitAsync throws a TimeoutException if nothing arrives within 60 s.
    /// </summary>
    public async Task<(string Pfad, string Inhalt)> Naechste() => await Anfragen.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(60));
    public void Dispose() => _l.Close();
}

[Collection("Programm")]
public class InstallTests(ProgrammFixture programm)
{
    // Ein Gerät, wie lsblk -J -b (util-linux 2.38) es schreibt, mit einer Partition.
    static string Platte(string name, string tran = "nvme", long groesse = 256_060_514_304, string rm = "false", string label = "", string mount = "null") =>
        $"{{\"name\":\"{name}\",\"path\":\"/dev/{name}\",\"type\":\"disk\",\"tran\":\"{tran}\",\"rm\":{rm},\"ro\":false,\"size\":{groesse},\"mountpoints\":[null]," +
        $"\"children\":[{{\"path\":\"/dev/{name}1\",\"type\":\"part\",\"label\":\"{label}\",\"mountpoints\":[{mount}]}}]}}";

    public static TheoryData<string, string, bool> Geraete => new()
    {
        // Live-Stick und eMMC-Bootbereich fallen weg.
        { Platte("sdb", "usb", 16_000_000_000, "true") + "," + Platte("mmcblk0boot0", "mmc", 4_194_304) + "," + Platte("nvme0n1"), "/dev/nvme0n1", false },
        // Die Platte des laufenden Systems, zram und Loop-Geräte nie.
        { Platte("zram0", "", 0) + "," + Platte("vda", "", mount: "\"/\"") + ",{\"name\":\"loop0\",\"path\":\"/dev/loop0\",\"type\":\"loop\",\"size\":3e11}", "", false },
        // Ein Kassensystem wird erkannt; ein Rest unter dem eigenen Ziel belegt die Platte nicht.
        { Platte("sda", "sata", label: "ZENRONO", mount: "\"/mnt/zenrono-umzug\""), "/dev/sda", true },
        { Platte("sda", "sata", rm: "\"1\""), "", false },
    };

    [Theory]
    [MemberData(nameof(Geraete))]
    public void Laufwerkswahl(string geraete, string laufwerk, bool altesSystem)
    {
        var info = SystemInstallService.LaufwerkWaehlen($"{{\"blockdevices\":[{geraete}]}}", "/mnt/zenrono-umzug");
        // DriveFound is expected to be true exactly when a drive name is returned.
        Assert.Equal((laufwerk, laufwerk != "", altesSystem), (info.Drive, info.DriveFound, info.HasOldSystem));
    }

    [Fact]
    public async Task Installinfo_waehlt_nie_die_Platte_des_laufenden_Systems()
    {
        // Uses the real service of the running program; the root source comes from findmnt.
        var info = programm.Fabrik.Services.GetRequiredService<ISystemInstallService>().GetInstallInfo();
        var wurzel = (await programm.Fabrik.Services.GetRequiredService<IOsToolsService>().RunProgAsync("findmnt", ["-no", "SOURCE", "/"])).Output;
        // StartsWith also catches a partition of the chosen disk carrying /, e.g. drive /dev/sda
        // with root /dev/sda2.
        Assert.False(info.DriveFound && wurzel.StartsWith(info.Drive), $"{info.Drive} trägt /");
    }

    [Fact]
    public async Task Umzug_unter_UEFI_legt_die_gemessene_ESP_an_und_prueft_den_Bootpfad()
    {
        var w = Directory.CreateTempSubdirectory("install-").FullName;
        // The live tree holds one module directory with pkgbase and an empty vmlinuz; the
        // assertions below expect boot files named vmlinuz-linux-lts.
        var (umzug, ziel, kern) = (Path.Combine(w, "umzug"), Path.Combine(w, "ziel"), Directory.CreateDirectory(Path.Combine(w, "live/usr/lib/modules/6.6.8-1-lts")).FullName);
        Directory.CreateDirectory(umzug);
        // The measured previous boot: UEFI, GPT and the PARTUUID of its ESP.
        File.WriteAllText(Path.Combine(umzug, "boot.json"), """{"efi":true,"pttype":"gpt","mbr":"leer","esp_partuuid":"0FC63DAF-8483-4772-8E79-3D69D8477DE4"}""");
        File.WriteAllText(Path.Combine(kern, "pkgbase"), "linux-lts\n");
        File.WriteAllText(Path.Combine(kern, "vmlinuz"), "");
        var (os, werkzeuge) = OsAntworten.Neu();
        // Unprivileged lsblk shows one disk with a labelled partition. Privileged lsblk shows two
        // partitions. The PARTUUID and UUID queries give p1 the measured PARTUUID and a FAT-style
        // UUID, and give p2 the root UUID.
        werkzeuge.Ausgabe = a => a switch
        {
            _ when a.StartsWith("lsblk") => $"{{\"blockdevices\":[{Platte("nvme0n1", label: "DIKAS")}]}}",
            _ when a.StartsWith("sudo lsblk") => """{"blockdevices":[{"type":"disk","children":[{"path":"/dev/nvme0n1p1","type":"part"},{"path":"/dev/nvme0n1p2","type":"part"}]}]}""",
            _ when a.Contains("PART_ENTRY") => a.EndsWith("p1") ? "0fc63daf-8483-4772-8e79-3d69d8477de4\n" : "",
            _ when a.Contains("-s UUID") => a.EndsWith("p1") ? "ABCD-1234\n" : "5e1f\n",
            _ when a.StartsWith("sudo sfdisk -d") => "label: gpt\n",
            _ => "",
        };
        // All paths point into the temp directory. The hint checked below expects the live system
        // to count as BIOS with this EfiMerkmal.
        var dienst = new SystemInstallService(NullLogger<SystemInstallService>.Instance, os)
        { Quelle = Path.Combine(w, "live"), Umzug = umzug, Ziel = ziel, EfiMerkmal = Path.Combine(w, "bios") };
        var zeilen = new List<string>();

        // The first argument is the confirmation; without it the run stops on the existing system
        // before anything is wiped.
        var ohne = await Assert.ThrowsAsync<InvalidOperationException>(() => dienst.InstallSystem(false, true).ForEachAsync(zeilen.Add));
        Assert.DoesNotContain(werkzeuge.Aufrufe, a => a.Contains("wipefs"));
        // The confirmed run goes through every step and fails only at the boot check, because the
        // fake tools wrote nothing to disk.
        var fehler = await Assert.ThrowsAsync<InvalidOperationException>(() => dienst.InstallSystem(true, true).ForEachAsync(zeilen.Add));

        Assert.Equal("Auf /dev/nvme0n1 liegt bereits ein Kassensystem – Installation nur nach Bestätigung", ohne.Message);
        Assert.Contains(zeilen, z => z.StartsWith("Hinweis: Live-System meldet BIOS, Ubuntu lief vor dem kexec unter UEFI"));
        // Distinct privileged programs in order of first use, with housekeeping tools filtered
        // out, which fixes the order of the install steps.
        Assert.Equal(["wipefs", "sh", "mkfs.fat", "mkfs.ext4", "mount", "rsync", "cp", "arch-chroot", "bootctl", "sfdisk"],
            werkzeuge.Aufrufe.Where(a => a.StartsWith("sudo ")).Select(a => a.Split(' ')[1])
                .Where(b => b is not ("umount" or "udevadm" or "blkid" or "mkdir" or "du" or "rm" or "lsblk")).Distinct());
        // The script is passed after the disk. The measured PARTUUID reappears in lower case on
        // the 512 MiB first partition, followed by the root partition.
        Assert.EndsWith("/dev/nvme0n1 label: gpt\nsize=512MiB, type=C12A7328-F81F-11D2-BA4B-00A0C93EC93B, uuid=0fc63daf-8483-4772-8e79-3d69d8477de4\n" +
                        "type=4F68BCE3-E8CD-4DB1-96E7-FBCAF984B709\n", werkzeuge.Aufrufe.Single(a => a.Contains("sfdisk --wipe")));
        Assert.Contains($"sudo bootctl --esp-path={ziel}/boot --no-variables install", werkzeuge.Aufrufe);
        // Built from the fake UUID answers: root on ext4 from p2, /boot as vfat from p1.
        Assert.Equal("UUID=5e1f / ext4 rw,relatime 0 1\nUUID=ABCD-1234 /boot vfat rw,relatime,fmask=0022,dmask=0022 0 2\n", werkzeuge.Geschrieben[$"{ziel}/etc/fstab"]);
        var eintrag = werkzeuge.Geschrieben[$"{ziel}/boot/loader/entries/zenrono.conf"];
        Assert.EndsWith("options root=UUID=5e1f rw quiet i915.modeset=0\n", eintrag);
        // The written entry, with both boot files marked present, yields no findings, so the later
        // failure comes only from the files missing on disk.
        Assert.Empty(BootModus.NachweisEfi(true, true, eintrag, "5e1f", new Dictionary<string, bool> { ["vmlinuz-linux-lts"] = true, ["initramfs-linux-lts.img"] = true }, "-lts", []));
        // Hier wurde nichts wirklich geschrieben: der Nachweis scheitert, und das Ziel bleibt für
        // die Fehlermarke eingehängt (ausgehängt wurde nur zu Beginn jedes Laufs).
        Assert.StartsWith("Bootnachweis fehlgeschlagen: /boot/EFI/BOOT/BOOTX64.EFI ist nicht systemd-boot", fehler.Message);
        Assert.Contains("/boot/vmlinuz-linux-lts ist kein lesbares Kernel-Abbild", fehler.Message);
        Assert.Equal(2, werkzeuge.Aufrufe.Count(a => a == $"sudo umount -R {ziel}"));
    }

    /// <summary>
    /// A dos table under UEFI takes its label-id from the PARTUUID prefix (1a2b3c4d-01 gives
    /// 0x1a2b3c4d) and adds a type-ef partition. GPT without UEFI yields a single root partition
    /// marked LegacyBIOSBootable.
    /// </summary>
    [Theory]
    [InlineData(true, "dos", "1a2b3c4d-01", "label: dos\nlabel-id: 0x1a2b3c4d\nsize=512MiB, type=ef\ntype=83\n")]
    [InlineData(false, "gpt", null, "label: gpt\ntype=4F68BCE3-E8CD-4DB1-96E7-FBCAF984B709, attrs=\"LegacyBIOSBootable\"\n")]
    public void Partitionsplan_folgt_der_gemessenen_Tabelle(bool efi, string tabelle, string? espPartuuid, string skript) =>
        Assert.Equal(skript, SystemInstallService.PartitionsSkript(efi, tabelle, espPartuuid));

    [Fact]
    public async Task Uebernahme_von_Netz_VPN_und_Zweitkasse_landet_im_Ziel()
    {
        var w = Directory.CreateTempSubdirectory("umzug-").FullName;
        void Datei(string name, string inhalt)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(w, "umzug", name))!);
            File.WriteAllText(Path.Combine(w, "umzug", name), inhalt);
        }
        // Measured BIOS with dos and grub; daten.Boot.Efi is expected false although liveEfi is
        // true.
        Datei("boot.json", """{"efi":false,"pttype":"dos","mbr":"grub"}""");
        Datei("system-connections/Kabel.nmconnection",
            "[connection]\nid=Kabel\ntype=ethernet\n[ethernet]\nmac-address=AA:BB:CC:00:11:22\n[ipv4]\nmethod=manual\naddress1=192.168.10.5/24,192.168.10.1\n");
        // Only one DHCP file is expected, so the lease whose MAC matches the static connection,
        // differing only in case, adds none of its own.
        Datei("dhcp-uebernahme.json", """[{"mac":"aa:bb:cc:00:11:22","adresse":"192.168.10.9","praefix":24},{"mac":"aa:bb:cc:00:11:33","adresse":"172.16.0.7","praefix":16,"dns":["10.8.0.1"]}]""");
        // Each file contains its own name, so the copies can be checked by content.
        foreach (var n in new[] { "ca.crt", "box.crt", "box.key" }) Datei("opt/dikas/vpn/" + n, n);
        // The expected result uses local file names for ca, cert and key, drops the up line, and
        // reports that in Meldungen.
        Datei("dikasvpn.ovpn", "client\nca /opt/dikas/vpn/ca.crt\ncert /opt/dikas/vpn/box.crt\nkey /opt/dikas/vpn/box.key\nup /etc/openvpn/up.sh\n");
        Datei("DikasConfig.json", """{"IsServer":false,"Ip":"192.168.10.2"}""");

        var daten = SystemInstallService.UmzugLesen(Path.Combine(w, "umzug"), liveEfi: true);
        var ziel = Path.Combine(w, "ziel");
        var os = programm.Fabrik.Services.GetRequiredService<IOsToolsService>();
        // Runs against the real tools service into the temp target; progress lines are discarded.
        await new SystemInstallService(NullLogger<SystemInstallService>.Instance, os) { Ziel = ziel }.UmzugSchreibenAsync(daten, _ => { });

        Assert.False(daten.Boot.Efi);
        Assert.Contains(daten.Meldungen, m => m.StartsWith("Kunden-VPN: 'up' nicht uebernommen"));
        Assert.Equal(["10-uebernommen-1.network", "10-uebernommen-dhcp-1.network"],
            Directory.GetFiles(Path.Combine(ziel, "etc/systemd/network")).Select(Path.GetFileName).Order());
        var vpn = Path.Combine(ziel, "etc/openvpn/client");
        Assert.Equal("box.key", File.ReadAllText(Path.Combine(vpn, "customer.key")));
        // The key must be readable and writable by its owner only.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(vpn, "customer.key")));
        Assert.Equal("client\nca ca-bundle.pem\ncert customer.crt\nkey customer.key\n", File.ReadAllText(Path.Combine(vpn, "customer.conf")));
        Assert.Contains("\"TargetServerUrl\": \"https://192.168.10.2\"", File.ReadAllText(Path.Combine(ziel, "opt/prisavan/prisavan.json")));
    }
}
