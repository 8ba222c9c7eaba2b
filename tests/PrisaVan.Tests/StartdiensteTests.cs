/*
 * Integration tests against the shared running program (the "Programm" collection) for what its
 * start-up services do: the box's hosts entry, the customer VPN check and its watchdog, the VPN
 * config migration check, and which background services each role gets. Start-up runs
 * asynchronously and writes to the fixture's shared log list, so tests first poll until an
 * expected start-up line appears and then count log lines by prefix. Without systemd or WireGuard,
 * the tests assert the failure messages the services log.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services;

namespace PrisaVan.Tests;

/// <summary>Was beim Start läuft: Host-Einträge, Kunden-VPN, die Dienste je Rolle. systemd und
/// WireGuard gibt es hier nicht; die Dienste melden das, wie ihr Code es tut.</summary>
[Collection("Programm")]
public class StartdiensteTests(ProgrammFixture programm)
{
    /// <summary>
    /// Resolves a service from the fixture's web application factory and throws if it is not
    /// registered.
    /// </summary>
    private T Dienst<T>() where T : notnull => programm.Fabrik.Services.GetRequiredService<T>();
    /// <summary>
    /// Counts log lines with the given prefix. The lock is needed because the program's loggers
    /// append to the same list from other threads.
    /// </summary>
    private int Geloggt(string anfang) { lock (programm.Protokoll) return programm.Protokoll.Count(z => z.StartsWith(anfang)); }

    [Fact]
    public async Task Host_Eintrag_der_Box_steht_nach_dem_Start_in_der_hosts_Datei()
    {
        // The expected host name comes from the configured system id in lower case, e.g. id "AB12"
        // gives "zenrono-ab12.local".
        var name = $"zenrono-{Dienst<IConfigService>().CurrentConfig.SystemId.ToLowerInvariant()}.local";
        // The hosts file is written after start-up, so wait for the name before comparing the
        // whole content.
        await GeraeteTests.Warte(() => File.ReadAllText(programm.Hosts).Contains(name));
        // The localhost line must stay, and the box line is tagged "# prisavan". The exact match
        // together with the single log line shows the entry was written once.
        Assert.Equal($"127.0.0.1\tlocalhost\n127.0.0.1\t{name}\t# prisavan\n", File.ReadAllText(programm.Hosts));
        Assert.Equal(1, Geloggt($"Host-Einträge in {programm.Hosts} geschrieben: {name} -> 127.0.0.1"));
    }

    /// <summary>
    /// Cases: an empty file gains the entry. A file already up to date gives null, meaning nothing
    /// to write. An old tagged line is replaced and "B" becomes lower case, while untagged lines
    /// stay. A blank id removes the tagged line altogether.
    /// </summary>
    [Theory]
    [InlineData("", "a", "127.0.0.1\tzenrono-a.local\t# prisavan\n")]
    [InlineData("127.0.0.1 localhost\n127.0.0.1\tzenrono-a.local\t# prisavan\n", "a", null)]
    [InlineData("1.2.3.4 alt # prisavan\n::1 localhost", "B", "127.0.0.1\tzenrono-b.local\t# prisavan\n::1 localhost\n")]
    [InlineData("127.0.0.1 localhost\n127.0.0.1\tzenrono-a.local\t# prisavan\n", " ", "127.0.0.1 localhost\n")]
    public void Host_Eintraege_abgleichen(string hosts, string systemId, string? neu) =>
        Assert.Equal(neu, HostEintraegeDienst.Abgleichen(hosts, HostEintraegeDienst.Eintraege(systemId)));

    [Fact]
    public async Task Kunden_Vpn_beim_Start_ohne_systemd_und_ohne_Konfiguration()
    {
        // Without systemd the VPN status cannot be read, and the monitor logs that at start.
        await GeraeteTests.Warte(() => Geloggt("Kunden-VPN-Status konnte nicht gelesen werden") > 0);
        var monitor = Dienst<CustomerVpnMonitorService>();
        // Runs as many checks as the watchdog needs for a restart. The test expects no restart
        // message, since every status read fails here.
        for (var i = 0; i < CustomerVpnWatchdog.FailuresUntilRestart; i++) await monitor.CheckAsync(default);
        Assert.Equal(0, Geloggt("Kunden-VPN ist dreimal"));
        // Ohne /etc/openvpn/client/customer.conf gibt es nichts umzustellen.
        Assert.True(await Dienst<IOsToolsService>().MigrateCustomerVpnToSyncKeyAsync("kasse1", "sync-zugang"));
    }

    /// <summary>
    /// Each input character is one probe ('+' up, anything else down), and each output character
    /// shows whether RegisterProbe asked for a restart. "------" restarts at the third and sixth
    /// failure, so the count starts over after a restart. In "--+---+" the up probe clears the two
    /// earlier failures, so the next restart comes only after three new ones.
    /// </summary>
    [Theory]
    [InlineData("------", "--x--x")]
    [InlineData("--+---+", "-----x-")]
    public void Kunden_Vpn_Wachhund(string pruefungen, string neustarts)
    {
        var wachhund = new CustomerVpnWatchdog();
        Assert.Equal(neustarts, string.Concat(pruefungen.Select(p => wachhund.RegisterProbe(p == '+') ? 'x' : '-')));
    }

    /// <summary>
    /// Only the comment-only file and the second case are expected to need no change; CRLF line
    /// ends are accepted there.
    /// </summary>
    [Theory]
    [InlineData("# alt\n; auch alt\n", false)]
    [InlineData("remote h 31195 udp\r\nauth-user-pass\nkeepalive 10 60\nkey-direction 1", false)]
    [InlineData("remote h 31195\nauth-user-pass\nkey k.key", true)]
    [InlineData("remote h 1194\nauth-user-pass", true)]
    [InlineData("remote h:31195\nauth-user-pass", true)]
    [InlineData("remote h 31195\nauth-user-pass\npersist-tun", true)]
    [InlineData("remote h 31195", true)]
    public void Kunden_Vpn_Umstellung_noetig(string konf, bool noetig) =>
        Assert.Equal(noetig, CustomerVpnConfigMigration.NeedsSyncKeyMigration(konf));

    [Fact]
    public async Task Server_startet_couchdb_und_meldet_die_Selbstheilung_einmal_je_Boot()
    {
        // Without systemd, the server role's attempt to start couchdb fails and is logged exactly
        // once.
        await GeraeteTests.Warte(() => Geloggt("Rolle server: couchdb.service liess sich nicht starten") == 1);
        Assert.Contains(typeof(SelbstheilungsMelder), Hintergrunddienste.Fuer(AppRolle.Server, false));
        Assert.DoesNotContain(typeof(ServerDiensteStartService), Hintergrunddienste.Fuer(AppRolle.Server, true));

        var ordner = Directory.CreateTempSubdirectory("prisavan-heilung-").FullName;
        File.WriteAllText(Path.Combine(ordner, "boot_id"), "b1\n");
        File.WriteAllText(Path.Combine(ordner, "bericht.json"), """
            {"bootId":"b1","phasen":{"frueh":{"befunde":[{"stufe":"warnung","schritt":"netz","text":"DNS repariert","geheilt":true}]}}}
            """);
        // Two reporter instances over the same files stand for two program starts within one boot.
        // gemeldet.txt must stop the second one from reporting again, so the finding is logged
        // once in total.
        for (var lauf = 0; lauf < 2; lauf++)
        {
            // All paths are injected, so the test controls the boot id, the report and the record
            // of what was reported.
            var melder = new SelbstheilungsMelder(Dienst<ILogger<SelbstheilungsMelder>>(), Path.Combine(ordner, "bericht.json"),
                Path.Combine(ordner, "boot_id"), Path.Combine(ordner, "gemeldet.txt"), TimeSpan.FromMilliseconds(50), 3);
            await melder.StartAsync(default);
            await Task.Delay(300);
            await melder.StopAsync(default);
        }
        Assert.Equal(1, Geloggt("Selbstheilung nach Neustart (frueh/netz, geheilt): DNS repariert"));
        Directory.Delete(ordner, true);
    }

    [Fact]
    public async Task Client_haelt_dikasnext_und_couchdb_an()
    {
        Assert.Contains(typeof(ClientRuhendeDiensteService), Hintergrunddienste.Fuer(AppRolle.Client, false));
        Assert.DoesNotContain(typeof(HostEintraegeDienst), Hintergrunddienste.Fuer(AppRolle.Client, true));

        // Starts the client-role service directly and awaits ExecuteTask, so its pass has finished
        // before the log is checked. Each of the two services is reported as not stopped exactly
        // once.
        var dienst = new ClientRuhendeDiensteService(Dienst<ILogger<ClientRuhendeDiensteService>>(), Dienst<IOsToolsService>());
        await dienst.StartAsync(default);
        await dienst.ExecuteTask!;
        Assert.Equal(1, Geloggt("Rolle client: dikasnext nicht angehalten"));
        Assert.Equal(1, Geloggt("Rolle client: couchdb nicht angehalten"));
    }
}
