/*
 * Tests for UfwService, which turns the config into ufw firewall rules. UfwMitschrift is a
 * DispatchProxy for IOsToolsService that records ufw command lines and answers them itself,
 * forwarding other calls to a real service when one is given. FesteConfig supplies a fixed config.
 * Together they let the tests check the exact command order and how the service reacts to rejected
 * rules and different status outputs.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services;

namespace PrisaVan.Tests;

/// <summary>Schreibt ufw-Aufrufe mit, statt die Firewall der Testmaschine umzubauen; der Rest geht an Echt.</summary>
public class UfwMitschrift : DispatchProxy
{
    /// <summary>
    /// Receives all non-ufw calls; null in the unit tests.
    /// </summary>
    public IOsToolsService? Echt;
    public List<string> Befehle { get; } = [];
    /// <summary>
    /// Output returned for "ufw status". The default shows the base ports open for Anywhere.
    /// </summary>
    public string Status = "Status: active\n22,80,443/tcp  ALLOW IN  Anywhere\n";
    /// <summary>
    /// Decides which command lines get exit code 1.
    /// </summary>
    public Func<string, bool> Abgelehnt = _ => false;

    public static UfwMitschrift Neu(IOsToolsService? echt = null)
    {
        // DispatchProxy.Create returns the interface type; the double cast reaches the proxy
        // object to set its fields.
        var m = (UfwMitschrift)(object)Create<IOsToolsService, UfwMitschrift>();
        m.Echt = echt;
        return m;
    }

    /// <summary>Fuers Programm im Test.</summary>
    public static void Einsetzen(IServiceCollection s)
    {
        // Registers a recorder that wraps the program's real OS service, and builds UfwService on
        // the recorder instead.
        s.AddSingleton(sp => Neu(sp.GetRequiredService<IOsToolsService>()));
        s.AddSingleton<IUfwService>(sp => ActivatorUtilities.CreateInstance<UfwService>(sp, (IOsToolsService)sp.GetRequiredService<UfwMitschrift>()));
    }

    /// <summary>
    /// Takes a snapshot under the lock, since the service may add commands while a test reads.
    /// </summary>
    public string[] Kopie() { lock (Befehle) return [.. Befehle]; }

    protected override object? Invoke(MethodInfo? methode, object?[]? a)
    {
        // Intercepts only RunProgAsync calls whose arguments include "ufw". The recorded line is
        // everything after "ufw", e.g. ["x", "ufw", "allow", "5353/udp"] becomes "allow 5353/udp".
        if (methode!.Name == nameof(IOsToolsService.RunProgAsync) && a![1] is string[] args && args.Contains("ufw"))
        {
            var zeile = string.Join(' ', args.SkipWhile(x => x != "ufw").Skip(1));
            lock (Befehle) Befehle.Add(zeile);
            return Task.FromResult(new ProcessResult { ExitCode = Abgelehnt(zeile) ? 1 : 0, Output = zeile == "status" ? Status : "" });
        }
        // Without a real service only IsLinux is answered (false). Any other call throws, so
        // unexpected calls show up.
        if (Echt is null) return methode.Name == "get_IsLinux" ? false : throw new NotSupportedException(methode.Name);
        // Rethrows the inner exception with its original stack instead of the reflection wrapper;
        // the trailing throw is never reached.
        try { return methode.Invoke(Echt, a); }
        catch (TargetInvocationException ex) { ExceptionDispatchInfo.Throw(ex.InnerException!); throw; }
    }
}

public class UfwTests
{
    public class FesteConfig : DispatchProxy
    {
        public AppConfig Config = new();
        /// <summary>
        /// Any member other than CurrentConfig throws.
        /// </summary>
        protected override object? Invoke(MethodInfo? m, object?[]? a) => m!.Name == "get_CurrentConfig" ? Config : throw new NotSupportedException(m.Name);
    }

    private static (UfwService, UfwMitschrift) Dienst(AppConfig config)
    {
        var cfg = DispatchProxy.Create<IConfigService, FesteConfig>();
        ((FesteConfig)(object)cfg).Config = config;
        var os = UfwMitschrift.Neu();
        return (new UfwService(NullLogger<UfwService>.Instance, cfg, (IOsToolsService)os, () => false), os);
    }

    [Fact]
    public async Task Regelplan_oeffnet_3000_nur_fuer_erlaubte_Server_und_5984_3040_fuer_Sync_Peers()
    {
        // Blank entries in SyncServer and AllowFrom are expected to be skipped, and the Schank
        // entry without a port adds none.
        var (dienst, os) = Dienst(new AppConfig
        {
            AllowVnc = true,
            Schankanlagen = [new SchankConfig { TcpPort = 4001 }, new SchankConfig()],
            SyncServer = ["10.1.1.1", ""],
            AutoSyncPeers = [new AutoSyncPeer { Ip = "10.1.1.2" }],
            DeviceBridge = new DeviceBridgeConfig { Enabled = true, AllowFrom = ["10.1.1.3", " "] },
        });

        await dienst.UpdateUfwAsync();

        // Expected order: reset, tunnel interfaces allowed, one collective TCP rule with the base
        // ports, VNC and the Schank port, then the UDP rule. After that, the sync server gets full
        // access, the peer only 5984 and 3040, and the bridge source only 3000. Finally deny
        // incoming, enable, and check the status.
        Assert.Equal([
            "--force reset", "logging off", "allow in on tun0", "allow in on tun1", "allow 22,80,443,5900,4001/tcp",
            "allow 5353/udp", "allow from 10.1.1.1",
            "allow from 10.1.1.2 to any port 5984 proto tcp", "allow from 10.1.1.2 to any port 3040 proto tcp",
            "allow from 10.1.1.3 to any port 3000 proto tcp", "default deny incoming", "--force enable", "status",
        ], os.Kopie());
    }

    [Fact]
    public void Neue_Sync_Peers_und_Server_bauen_die_Regeln_neu()
    {
        var (dienst, _) = Dienst(new AppConfig());
        // Records an empty config as the last applied state. A new peer or server must count as a
        // change; an equal empty config must not.
        dienst.SetzeLetztenStand(new AppConfig());
        Assert.True(dienst.NeedsUpdate(new AppConfig { AutoSyncPeers = [new AutoSyncPeer { Ip = "10.1.1.2" }] }));
        Assert.True(dienst.NeedsUpdate(new AppConfig { SyncServer = ["10.1.1.1"] }));
        Assert.False(dienst.NeedsUpdate(new AppConfig()));
    }

    /// <summary>
    /// The collective rule and one single port are rejected, so the service retries port by port.
    /// If only the Schank port fails, the status still shows the base ports for Anywhere and the
    /// firewall stays on. If the status lacks them for Anywhere, it is disabled again. If a base
    /// port fails, the firewall is never enabled and the last command is the remaining single port.
    /// </summary>
    [Theory]
    [InlineData("4001", "Status: active\n22,80,443,4001/tcp  ALLOW  Anywhere\n", "status")]  // Schank-Port fehlt: trotzdem an
    [InlineData("4001", "Status: active\n22,80,443/tcp  ALLOW IN  10.0.0.0/8\n", "--force disable")]  // nicht fuer Anywhere offen: wieder aus
    [InlineData("80", "", "allow 4001/tcp")]  // Basisport zu: bleibt aus, sonst ausgesperrt
    public async Task Abgelehnte_Sammelregel_wird_Port_fuer_Port_versucht(string kaputt, string status, string zuletzt)
    {
        var (dienst, os) = Dienst(new AppConfig { Schankanlagen = [new SchankConfig { TcpPort = 4001 }] });
        os.Status = status;
        os.Abgelehnt = z => z == "allow 22,80,443,4001/tcp" || z == $"allow {kaputt}/tcp";

        await dienst.UpdateUfwAsync();

        // The single 443 rule shows the retry happened.
        Assert.Contains("allow 443/tcp", os.Kopie());
        Assert.Equal(zuletzt, os.Kopie()[^1]);
    }
}
