/*
 * Tests the CouchDB layer, replication watcher and peer sync as wired by the running program, plus
 * pure unit tests of the token signer, prefix normalization, peer planner and staged watcher
 * healing. Integration tests resolve shared services from the program fixture and give each
 * database, document or tenant a random suffix so tests against the shared local CouchDB server do
 * not collide. The healing test swaps CouchDB and the reachability probe for DispatchProxy fakes
 * and drives time with a settable clock.
 */
using System.Net;
using System.Reactive.Linq;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services;
using PrisaVan.Services.Replikation;

namespace PrisaVan.Tests;

/// <summary>
/// Die CouchDB-Schicht, der Replikationswaechter und der Peer-Sync, wie das Programm sie verdrahtet,
/// gegen den CouchDB-Platzhalter auf 127.0.0.1:5984 (stubs/couchdb, .ci/run startet ihn).
/// </summary>
[Collection("Programm")]
public class CouchTests(ProgrammFixture programm)
{
    /// <summary>
    /// Services come from the program's own container, so tests share its instances and
    /// configuration.
    /// </summary>
    private T Dienst<T>() where T : notnull => programm.Fabrik.Services.GetRequiredService<T>();

    /// <summary>
    /// Appends the first 8 characters of a hyphen-free GUID, e.g. "job" plus 8 hex digits.
    /// </summary>
    private static string Name(string art) => art + Guid.NewGuid().ToString("N")[..8];

    private async Task<ICouchDbService> CouchAsync()
    {
        var couch = Dienst<ICouchDbService>();
        // Polls every 300 ms for up to 30 s.
        Assert.True(await couch.WarteAufBereitschaftAsync(TimeSpan.FromSeconds(30), TimeSpan.FromMilliseconds(300), default),
            "CouchDB-Platzhalter antwortet nicht (stubs/couchdb: npm ci && npm start)");
        // Wartet einen Neustart ab, den der Peer-Sync des Programms beim Start ausloest.
        Assert.True(await couch.EnsureCouchBindAddressAsync());
        return couch;
    }

    [Fact]
    public async Task Datenbanken_werden_angelegt_gefuellt_kopiert_gezaehlt_geloescht_und_Replikationen_geschrieben()
    {
        var couch = await CouchAsync();
        var p = Name("job");
        string quelle = p + "_maindb", kopie = p + "test_maindb";
        // Refused because CouchDB database names must start with a lowercase letter.
        Assert.False(await couch.CreateLocalDatabaseAsync("Gross_maindb"));
        Assert.True(await couch.CreateLocalDatabaseAsync(quelle));
        // DatabaseName carries spaces, uppercase letters and a trailing underscore on purpose;
        // ConvertLicense later has to normalize it.
        Assert.True(await couch.PatchLocalDocumentAsync(quelle, "systemlic", new Dictionary<string, object>
        {
            ["OnlineName"] = p, ["DatabaseName"] = $" {p.ToUpperInvariant()}Cloud_ ", ["SyncLink"] = "geheim",
            ["DBUrl"] = "http://127.0.0.1:5984/", ["SingleDb"] = true,
        }));
        Assert.True(await couch.PatchLocalDocumentAsync(quelle, "bon1", new Dictionary<string, object> { ["Betrag"] = 12 }));
        Assert.True(await couch.CopyLocalDatabaseAsync(quelle, kopie));
        // Both databases hold the two documents written before the copy.
        Assert.Equal((2L, 2L), (await couch.GetLocalDocCountAsync(quelle), await couch.GetLocalDocCountAsync(kopie)));
        // The design document goes into the source only, after the copy.
        Assert.True(await couch.PatchLocalDocumentAsync(quelle, "_design/bons", new Dictionary<string, object>
        {
            ["views"] = new { alle = new { map = "function (doc) { emit(doc._id, 1); }" } },
        }));
        var fortschritt = new List<IndexFortschritt>();
        // Builds every view index with a two-minute limit, reporting progress per database.
        var indizes = await couch.IndizesAufbauenAsync(fortschritt.Add, TimeSpan.FromMinutes(2), default);
        Assert.True(indizes.Fertig && indizes.Views >= 1, indizes.Grund);
        Assert.Contains(fortschritt, f => f.Aktuell == quelle);

        var job = couch.ConvertLicense(await couch.GetLocalLicenseAsync(kopie));
        // The cloud prefix comes out trimmed, lowercased and without trailing underscore, DBUrl
        // loses its trailing slash, and SingleDb leaves maindb as the only database.
        Assert.Equal((p, p + "cloud", "http://127.0.0.1:5984", "maindb"),
            (job.LocalPrefix, job.CloudPrefix, job.SourceUrl, Assert.Single(job.Databases)));
        // These methods return observables; awaiting ToList subscribes and waits until they
        // complete, so their work is done before the next assert.
        await couch.SyncDatabase(job).ToList();
        Assert.Equal([quelle + "_pull", quelle + "_push"], (await couch.FindReplicatorDocsMentioningAsync(p + "_")).Order());
        await couch.RemoveAllReplicationsForTenant(job).ToList();
        Assert.Empty(await couch.FindReplicatorDocsMentioningAsync(p + "_"));

        Assert.True(await couch.DropLocalDatabaseAsync(kopie));
        Assert.True(await couch.DropLocalDatabaseAsync(quelle));
        // A missing database is counted as -1.
        Assert.Equal(-1, await couch.GetLocalDocCountAsync(quelle));
    }

    [Fact]
    public async Task Waechter_sieht_die_gestoerte_Replikation_deutet_sie_und_erneuert_ihr_Dokument()
    {
        var couch = await CouchAsync();
        var id = Name("kaputt");
        // Die Quelle ist ein geschlossener Port dieses Rechners: die Replikation stuerzt ab.
        Assert.True(await couch.PatchLocalDocumentAsync("_replicator", id, new Dictionary<string, object>
        {
            ["source"] = "http://127.0.0.1:9/fehlt", ["target"] = "http://127.0.0.1:5984/" + id, ["continuous"] = true,
        }));
        // The revision is kept to prove later that the watcher rewrote the document.
        var rev = (await couch.GetLocalDocumentAsync("_replicator", id))["_rev"].ToString();
        // Waits up to 50 × 200 ms, 10 s, until CouchDB reports the job as disturbed.
        for (var i = 0; i < 50 && !(await couch.LeseReplikationsJobsAsync(default)).Any(j => j.DocId == id && j.IstGestoert); i++)
            await Task.Delay(200);

        var status = new ReplikationsWaechterStatus();
        // The watcher gets the program's services but this test's own status object, so its result
        // can be read here.
        var waechter = ActivatorUtilities.CreateInstance<ReplikationsWaechter>(programm.Fabrik.Services, status);
        await waechter.PruefeAsync(default);

        var info = status.Lesen();
        Assert.Equal("gestoert", info.Zustand);
        Assert.Equal("verbindung", info.Jobs.Single(j => j.DocId == id).Ursache);
        Assert.Equal(("erneuern", 1), (info.LetzteHeilung?.Stufe, info.Heilversuche));
        // A new revision shows the renewal really rewrote the replicator document.
        Assert.NotEqual(rev, (await couch.GetLocalDocumentAsync("_replicator", id))["_rev"].ToString());
        await couch.RemoveAutoSyncReplicationAsync(id);
    }

    [Fact]
    public async Task PeerSync_legt_die_Replikation_zum_Peer_an_und_entfernt_sie_wenn_er_geht()
    {
        var couch = await CouchAsync();
        var mandant = Name("peer");
        // The gateway reads this variable on each request, so reassigning peers changes the next
        // answer.
        var peers = $"[{{\"Name\":\"Box2\",\"Ip\":\"127.0.0.1\",\"OnlineName\":\"{mandant}\"}}]";
        using var gateway = VpnGateway(() => peers, out var adresse);
        var einstellungen = Dienst<IConfigService>();
        var vorher = einstellungen.CurrentConfig;
        // The current settings are saved and restored in finally, since the fixture is shared.
        var (db, key, autoSync, peerListe) = (vorher.DatabaseName, vorher.CouchLocalKey, vorher.AutoSync, vorher.AutoSyncPeers);
        try
        {
            // Points the program at the fake gateway instead of a real VPN.
            Environment.SetEnvironmentVariable("PRISAVAN_VPN_GATEWAY", adresse);
            einstellungen.Update(c => (c.DatabaseName, c.AutoSync, c.CouchLocalKey) = (mandant, true, "schluessel-" + mandant));
            Assert.True(await couch.EnsureCouchLocalAuthAsync("schluessel-" + mandant));
            Assert.True(await couch.CreateLocalDatabaseAsync(mandant + "_maindb"));
            Assert.Equal(1, await couch.EnsureLocalDbSecurityAsync(mandant));

            var sync = Dienst<PeerSyncReconciler>();
            var id = PeerSyncPlanner.DocId("127.0.0.1", mandant + "_maindb");
            await sync.ReconcileOnceAsync();
            // One reconcile creates the autosync document for the single listed peer.
            Assert.Contains(id, await couch.ListAutoSyncReplicationIdsAsync());

            peers = "[]";
            await sync.ReconcileOnceAsync();
            // With the peer gone, the next reconcile removes its document.
            Assert.DoesNotContain(id, await couch.ListAutoSyncReplicationIdsAsync());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PRISAVAN_VPN_GATEWAY", null);
            einstellungen.Update(c => (c.DatabaseName, c.CouchLocalKey, c.AutoSync, c.AutoSyncPeers) = (db, key, autoSync, peerListe));
            await couch.DropLocalDatabaseAsync(mandant + "_maindb");
        }
    }

    /// <summary>Das Gateway des Kunden-VPNs: GET /api/clients/peers liefert die Liste des Tests.</summary>
    private static HttpListener VpnGateway(Func<string> peers, out string adresse)
    {
        // Binding port 0 makes the OS pick a free port, which is then released for HttpListener.
        var frei = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        frei.Start();
        adresse = "127.0.0.1:" + ((IPEndPoint)frei.LocalEndpoint).Port;
        frei.Stop();
        var gateway = new HttpListener();
        gateway.Prefixes.Add($"http://{adresse}/api/clients/");
        gateway.Start();
        // Answers in the background until GetContextAsync throws, for example once the caller
        // disposes the listener.
        _ = Task.Run(async () =>
        {
            while (gateway.IsListening)
            {
                try
                {
                    var k = await gateway.GetContextAsync();
                    k.Response.ContentType = "application/json";
                    // Every request under the prefix gets the current peer list, whatever its
                    // exact path.
                    await k.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(peers()));
                    k.Response.Close();
                }
                catch (Exception) { return; }
            }
        });
        return gateway;
    }

    [Theory]
    [InlineData("prisavan", "acme", "k1", true)]
    [InlineData("anderer", "acme", "k1", false)]
    [InlineData("prisavan", "_admin", "k1", false)]
    [InlineData("prisavan", "acme", "k2", false)]
    public void Lokales_Token_gilt_nur_fuer_Subjekt_Rolle_und_Schluessel(string subjekt, string rolle, string schluesselBeimPruefen, bool gilt)
    {
        var schluessel = "k1";
        // The key is read through the delegate at each call, so changing schluessel after signing
        // acts as a key change.
        var signer = new CouchLocalTokenSigner(() => schluessel);
        var token = signer.Sign("prisavan", "acme");
        schluessel = schluesselBeimPruefen;
        Assert.Equal(gilt, signer.Accepts(token, subjekt, rolle));
    }

    [Fact]
    public void Veraenderter_Inhalt_oder_fehlender_Schluessel_macht_das_Token_ungueltig()
    {
        var schluessel = "k1";
        var signer = new CouchLocalTokenSigner(() => schluessel);
        var teile = signer.Sign("prisavan", "acme").Split('.');
        // Forges a payload claiming the admin role, base64url-encoded (padding trimmed, + to -, /
        // to _), and keeps the original header and signature.
        var admin = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"sub\":\"prisavan\",\"_couchdb.roles\":[\"_admin\"]}"))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.False(signer.Accepts($"{teile[0]}.{admin}.{teile[2]}", "prisavan", "_admin"));
        // An empty key counts as not configured, and signing then throws.
        schluessel = "";
        Assert.False(signer.IsConfigured);
        Assert.Throws<InvalidOperationException>(() => signer.Sign("prisavan", "acme"));
    }

    /// <summary>
    /// Names are trimmed and lowercased and lose trailing underscores; a leading digit, an inner
    /// space or null give an empty prefix.
    /// </summary>
    [Theory]
    [InlineData(" Acme ", "acme")]
    [InlineData("acme_", "acme")]
    [InlineData("1acme", "")]
    [InlineData("acme gmbh", "")]
    [InlineData(null, "")]
    public void Datenbank_Praefix_wird_nach_CouchDBs_Namensregel_normalisiert(string? name, string erwartet)
        => Assert.Equal(erwartet, CouchDbService.NormalizeDatabasePrefix(name));

    [Fact]
    public void Peer_Plan_legt_jedes_Paar_einmal_an_und_entfernt_nur_fremde_autosync_Dokumente()
    {
        var eigene = new HashSet<string> { "127.0.0.9" };
        // The two entries with one address and differing name case merge into one, while the box's
        // own address, the empty address and the other tenant are dropped.
        var gefiltert = PeerSyncPlanner.FilterPeers(
        [
            new VpnPeer { Ip = "127.0.0.2", OnlineName = "ACME" }, new VpnPeer { Ip = "127.0.0.2", OnlineName = "acme" },
            new VpnPeer { Ip = "127.0.0.9", OnlineName = "acme" }, new VpnPeer { Ip = "", OnlineName = "acme" },
            new VpnPeer { Ip = "127.0.0.5", OnlineName = "andere" },
        ], eigene, "acme");
        Assert.Equal(["127.0.0.2"], gefiltert.Select(p => p.Ip));

        // The listed database appears twice but is planned once, and it is planned even though its
        // document exists. Removal takes only the autosync document of a peer that is neither
        // wanted nor in the third list; the non-autosync document stays.
        var (anlegen, entfernen) = PeerSyncPlanner.Plan(
            new Dictionary<string, List<string>> { ["127.0.0.2"] = ["acme_maindb", "acme_maindb"] },
            ["autosync_127_0_0_2_acme_maindb", "autosync_127_0_0_3_acme_maindb", "autosync_127_0_0_4_acme_imagedb", "acme_maindb_pull"],
            ["127.0.0.4"]);
        Assert.Equal(["autosync_127_0_0_2_acme_maindb"], anlegen.Select(r => r.DocId));
        Assert.Equal(["autosync_127_0_0_3_acme_maindb"], entfernen);
    }

    /// <summary>Eine Uhr, die der Test stellt.</summary>
    private sealed class Uhr : TimeProvider
    {
        /// <summary>
        /// Starts at the Unix epoch; the healing test moves it forward.
        /// </summary>
        public DateTimeOffset Jetzt { get; set; } = DateTimeOffset.UnixEpoch;
        public override DateTimeOffset GetUtcNow() => Jetzt;
    }

    /// <summary>
    /// When unreachable, the probe reports "dns" as its cause; the OS fake answers true to
    /// everything.
    /// </summary>
    private static ReplikationsWaechter Waechter(ICouchDbService couch, bool erreichbar, ReplikationsWaechterStatus status, Uhr uhr)
        => new(NullLogger<ReplikationsWaechter>.Instance, couch,
            Attrappe.Neu<IGegenstellenProbe>((_, _) => Task.FromResult(
                new GegenstellenBefund(erreichbar, erreichbar ? null! : "dns", "peer.example: Name nicht aufloesbar"))),
            status, Attrappe.Neu<IOsToolsService>((_, _) => true), uhr);

    [Theory]
    [InlineData(true, 1, "erneuern", 1, 0)]
    [InlineData(true, 4, "neustart", 3, 1)]
    [InlineData(false, 2, null, 0, 0)]
    public async Task Waechter_heilt_in_Stufen_und_nicht_bei_unerreichbarer_Gegenstelle(
        bool erreichbar, int runden, string? stufe, int erneuert, int neustarts)
    {
        // e counts document renewals, n counts every other CouchDB call, which is where restarts
        // land.
        var (e, n) = (0, 0);
        // Each read returns the same crashing job, so the watcher finds a fault in every round.
        var couch = Attrappe.Neu<ICouchDbService>((m, _) => m.Name switch
        {
            nameof(ICouchDbService.LeseReplikationsJobsAsync) => Task.FromResult<IReadOnlyList<ReplikationsJob>>(
                [new ReplikationsJob("r1", "crashing", 3, "timeout", "http://peer.example:5984/a", "http://127.0.0.1:5984/a")]),
            nameof(ICouchDbService.ErneuereReplikationsDokumentAsync) => Task.FromResult(new ReplikationsErneuerung(++e > 0, null)),
            _ => Task.FromResult(++n > 0),
        });
        var (status, uhr) = (new ReplikationsWaechterStatus(), new Uhr());
        var waechter = Waechter(couch, erreichbar, status, uhr);
        // Seven hours pass between rounds. Reachable: one round renews once; four rounds renew
        // three times and then restart once. Unreachable: nothing is healed.
        for (var i = 0; i < runden; i++, uhr.Jetzt += TimeSpan.FromHours(7))
            await waechter.PruefeAsync(default);

        var info = status.Lesen();
        Assert.Equal((stufe, erneuert, neustarts), (info.LetzteHeilung?.Stufe, e, n));
        // Die Probe weiss mehr als der Fehlertext: bei unerreichbarer Gegenstelle gilt ihre Ursache.
        Assert.Equal(erreichbar ? "verbindung" : "dns", info.Ursache);
    }
}
