/*
 * Finds LAN peers and keeps a CouchDB autosync replication for each shared LAN database of every
 * peer, in the background. It runs at startup, then every 30 minutes, and again whenever a network
 * address changes. Each run reads its own IPv4 addresses and asks VPN discovery for peers that
 * have the same online name. It then probes which of its own LAN databases each peer holds, and
 * the pure planner decides which documents to create and which to delete. A semaphore keeps runs
 * from overlapping, and the last read addresses and last confirmed replication IDs carry over
 * between runs. When discovery, the local database list or a peer probe fails, the run narrows its
 * work so that existing replications are kept rather than removed.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services.Netzwerk;

namespace PrisaVan.Services;

/// <summary>Ein Replication-Dokument, das die LAN-Verbindung zu einem Peer herstellt.</summary>
public record AutoSyncReplication(string DocId, string PeerIp, string Db);

/// <summary>
/// Reine Planung ohne I/O.
/// </summary>
public static class PeerSyncPlanner
{
    /// <summary>
    /// A database counts as a LAN database only when its whole name equals the online name plus one
    /// of these suffixes.
    /// </summary>
    public static readonly IReadOnlyList<string> LanSuffixe = ["_maindb", "_imagedb"];

    public static string DocId(string peerIp, string db) => "autosync_" + peerIp.Replace('.', '_') + "_" + db;

    /// <summary>
    /// Nur Peers mit gleichem Online-Namen (Groß-/Kleinschreibung ohne Belang) und nicht leerer IP zaehlen;
    /// eigene Adressen raus, jede IP nur einmal.
    /// </summary>
    public static List<VpnPeer> FilterPeers(IEnumerable<VpnPeer> peers, ISet<string> ownIps, string onlineName)
        => peers
            .Where(p => !string.IsNullOrEmpty(p.Ip)
                        && !ownIps.Contains(p.Ip)
                        && string.Equals(p.OnlineName, onlineName, StringComparison.OrdinalIgnoreCase))
            .GroupBy(p => p.Ip)
            .Select(g => g.First())
            .ToList();

    /// <summary>Eigene Datenbanken mit LAN-Suffix, Groß-/Kleinschreibung ohne Belang.</summary>
    public static List<string> LanDatenbanken(IEnumerable<string> eigene, string onlineName)
        => eigene.Where(db => LanSuffixe.Any(s => string.Equals(db, onlineName + s, StringComparison.OrdinalIgnoreCase)))
            .ToList();

    /// <summary>peerDbs = LAN-Peers mit ihren bestaetigten DBs; Replikationen zu behaltenPeerIps werden nicht entfernt.</summary>
    public static (List<AutoSyncReplication> ToEnsure, List<string> ToRemove) Plan(
        IReadOnlyDictionary<string, List<string>> peerDbs,
        IReadOnlyCollection<string> existingIds,
        IReadOnlyCollection<string>? behaltenPeerIps = null)
    {
        var geschuetzt = (behaltenPeerIps ?? Array.Empty<string>())
            .Select(ip => "autosync_" + ip.Replace('.', '_') + "_").ToList();

        // The set removes duplicate ID pairs, so each document is planned only once.
        var desired = new HashSet<string>();
        var toEnsure = new List<AutoSyncReplication>();
        foreach (var (ip, dbs) in peerDbs)
            foreach (var db in dbs)
            {
                var id = DocId(ip, db);
                if (desired.Add(id)) toEnsure.Add(new AutoSyncReplication(id, ip, db));
            }

        // An existing ID is removed only if it starts with "autosync_", is not planned in this
        // run, and belongs to no protected IP. Documents without the prefix are never touched.
        var toRemove = existingIds
            .Where(id => id.StartsWith("autosync_", StringComparison.Ordinal))
            .Where(id => !desired.Contains(id))
            .Where(id => geschuetzt.All(p => !id.StartsWith(p, StringComparison.Ordinal)))
            .ToList();
        return (toEnsure, toRemove);
    }
}

/// <summary>Baut Standleitungs-Replikationen zwischen Praxis-Rechnern im LAN — komplett im Hintergrund.</summary>
public class PeerSyncReconciler : BackgroundService
{
    /// <summary>
    /// Period of the PeriodicTimer after the two startup runs.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(30);
    private readonly ILogger<PeerSyncReconciler> _logger;
    private readonly IConfigService _config;
    private readonly IVpnPeerDiscovery _discovery;
    private readonly ICouchDbService _couch;
    private readonly IUfwService _ufw;
    private readonly IOsToolsService _osTools;
    /// <summary>
    /// Last set of own addresses that was read successfully, or null if no read has worked yet. It
    /// stands in when a read fails.
    /// </summary>
    private HashSet<string>? _zuletztEigeneIps;
    /// <summary>
    /// Capacity one, and it is taken with a zero timeout, so a trigger that arrives during a run is
    /// dropped instead of queued.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// IDs found in _replicator at the end of the last verified run. If one of them has to be
    /// created again, the document disappeared between runs.
    /// </summary>
    private HashSet<string> _zuletztBestaetigt = new(StringComparer.Ordinal);

    public PeerSyncReconciler(ILogger<PeerSyncReconciler> logger, IConfigService config,
        IVpnPeerDiscovery discovery, ICouchDbService couch, IUfwService ufw, IOsToolsService osTools)
    {
        _logger = logger;
        _config = config;
        _discovery = discovery;
        _couch = couch;
        _ufw = ufw;
        _osTools = osTools;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // On systems other than Linux the method returns before subscribing to address changes and
        // before any run.
        if (!_osTools.IsLinux)
        {
            _logger.LogDebug("PeerSync: keine lokale CouchDB auf diesem System — Dienst bleibt aus");
            return;
        }
        // Address changes start extra runs from now on. The finally block removes the handler when
        // the service stops.
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        try
        {
            // A failure here is only logged, and the runs below still go ahead.
            if (!await _couch.EnsureCouchLocalAuthAsync(_config.CurrentConfig.CouchLocalKey, true))
                _logger.LogWarning("local.ini konnte nicht geschrieben werden — CouchDB lauscht möglicherweise nur auf 127.0.0.1, der LAN-Peer-Sync bleibt aus");
            // Cancellation during these delays throws OperationCanceledException, which is caught
            // below and ends the service quietly.
            await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken);
            await SafeReconcileAsync(stoppingToken);
            await Task.Delay(TimeSpan.FromSeconds(90), stoppingToken); // Discovery + erste Syncs abwarten
            await SafeReconcileAsync(stoppingToken);

            using var timer = new PeriodicTimer(Interval);
            while (await timer.WaitForNextTickAsync(stoppingToken))
                await SafeReconcileAsync(stoppingToken);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        }
    }

    /// <summary>
    /// The task is discarded. With CancellationToken.None, SafeReconcileAsync catches every
    /// exception, so none goes unobserved.
    /// </summary>
    private void OnNetworkAddressChanged(object? sender, EventArgs e)
        => _ = SafeReconcileAsync(CancellationToken.None);

    private async Task SafeReconcileAsync(CancellationToken ct)
    {
        // Returns at once when another run holds the lock, and the lock is not released because it
        // was never taken.
        if (!await _lock.WaitAsync(0, ct)) return; // vorheriger Lauf noch aktiv
        try
        {
            await ReconcileOnceAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of this token goes up to the caller; any other
            // OperationCanceledException is logged like an ordinary error.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PeerSync-Reconcile fehlgeschlagen");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Unlike SafeReconcileAsync, this method takes no lock and lets its exceptions propagate.
    /// </summary>
    public async Task ReconcileOnceAsync(CancellationToken ct = default)
    {
        var config = _config.CurrentConfig;
        // With AutoSync off or no database name set, the run changes nothing at all.
        if (!config.AutoSync) return;
        var onlineName = config.DatabaseName;
        if (string.IsNullOrEmpty(onlineName)) return;

        // Null means the addresses could not be read, which is a different case from an empty set.
        var ownIps = GetLocalIPv4Addresses(_logger);
        if (ownIps == null)
        {
            // Die eigenen Adressen sind gerade nicht lesbar. Der letzte erfolgreich gelesene Stand bleibt nutzbar;
            // ohne Stand wird der Lauf ausgesetzt.
            if (_zuletztEigeneIps == null)
            {
                _logger.LogWarning("PeerSync: eigene Adressen nicht lesbar und noch keine bekannt — Lauf ausgesetzt, naechster Takt versucht es erneut");
                return;
            }
            _logger.LogWarning("PeerSync: eigene Adressen nicht lesbar — es gelten die zuletzt gelesenen ({Anzahl})", _zuletztEigeneIps.Count);
            ownIps = _zuletztEigeneIps;
        }
        else
        {
            _zuletztEigeneIps = ownIps;
        }

        // Null means the query failed, while an empty list is a valid answer with no peers. Only
        // an answer may change the saved peers and the firewall, or lead to removals.
        var peers = await _discovery.GetPeersAsync(ct);
        // Ausfallkette: Abfrage fehlgeschlagen (null, nicht []!) → zuletzt bestaetigte Peers weiterverwenden,
        // und die Firewall-Regeln + JSON unangetastet lassen
        var vpnHatGeantwortet = peers != null;
        if (peers is null)
        {
            // Falls back to the peers saved in the config, so replications that are missing can
            // still be created.
            peers = config.AutoSyncPeers
                .Select(p => new VpnPeer { Name = p.Name, Ip = p.Ip, OnlineName = p.OnlineName })
                .ToList();
            _logger.LogWarning("PeerSync: VPN-Peer-Abfrage fehlgeschlagen (Internet weg?); Firewall-Regeln und Peer-Liste bleiben unverändert, fuer die {Anzahl} zuletzt bekannten Peer(s) werden fehlende Replikationen angelegt, entfernt wird nichts", peers.Count);
        }

        var valid = PeerSyncPlanner.FilterPeers(peers, ownIps, onlineName);
        var autoPeers = valid.Select(p => new AutoSyncPeer { Name = p.Name, Ip = p.Ip, OnlineName = p.OnlineName }).ToList();
        // SamePeers compares only the IPs, so a peer that only changes its name does not save the
        // config or update the firewall.
        if (vpnHatGeantwortet && !SamePeers(config.AutoSyncPeers, autoPeers))
        {
            config.AutoSyncPeers = autoPeers;
            _config.Save(config);
            await _ufw.UpdateUfwAsync();
        }

        var peerDbs = new Dictionary<string, List<string>>();
        var nichtGeprobt = new List<string>();
        // Ist die lokale DB-Liste nicht lesbar, wird in diesem Lauf weder geplant noch entfernt.
        var localDbsReadable = true;

        // With no valid peers, peerDbs stays empty. If the VPN answered, the plan then removes
        // every unprotected autosync document.
        if (valid.Count > 0)
        {
            List<string> eigene;
            try
            {
                // The local database list is read once and then probed against every peer.
                eigene = PeerSyncPlanner.LanDatenbanken(await _couch.ListLocalTenantDbsAsync(onlineName), onlineName);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Eigene {Prefix}_-DBs lokal nicht lesbar — Peer-Erkennung in diesem Lauf ausgesetzt", onlineName);
                eigene = [];
                localDbsReadable = false;
            }

            // An exception on any database skips that whole peer and discards its partial list.
            // The peer's IP then protects its existing replications.
            foreach (var peer in valid)
            {
                var lic = new List<string>();
                try
                {
                    foreach (var db in eigene)
                        if (await _couch.PeerHasDbAsync($"http://{peer.Ip}:5984", db))
                            lic.Add(db);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Peer {Ip} (noch) nicht erreichbar – bestehende Replikationen bleiben, nächster Lauf", peer.Ip);
                    nichtGeprobt.Add(peer.Ip);
                    continue;
                }
                // A peer that reports none of the databases is also protected, not cleared.
                if (lic.Count == 0)
                {
                    _logger.LogDebug("Peer {Ip} meldet keine der {Prefix}_-LAN-DBs – nichts angelegt, Bestand bleibt", peer.Ip, onlineName);
                    nichtGeprobt.Add(peer.Ip);
                }
                else
                {
                    peerDbs[peer.Ip] = lic;
                }
            }
        }

        // Runs even when the local list could not be read; its result appears only in the log
        // lines.
        var rewritten = await _couch.RewriteAutoSyncReplicationsAsync();

        if (localDbsReadable)
        {
            var existing = await _couch.ListAutoSyncReplicationIdsAsync();
            // Here "eigene" is the removal list. Peers that were skipped or reported no databases
            // are passed on as protected IPs.
            var (toEnsure, eigene) = PeerSyncPlanner.Plan(peerDbs, existing, nichtGeprobt);
            if (!vpnHatGeantwortet)
                eigene.Clear(); // kein Peer-Schluss möglich (Internet weg?) — Bestand nicht entfernen
            // Planned IDs that are not in _replicator before creation.
            var neu = toEnsure.Select(r => r.DocId).Where(id => !existing.Contains(id, StringComparer.Ordinal)).ToList();

            // Zuletzt bestaetigte Replikationen, die jetzt neu angelegt werden muessen, sind ohne PeerSync verschwunden.
            var verschwundenSeitDemLetztenMal = neu.Where(_zuletztBestaetigt.Contains).ToList();
            // Example: a document confirmed in the last run and missing now shows up in neu and in
            // _zuletztBestaetigt, so this warning fires.
            if (verschwundenSeitDemLetztenMal.Count > 0)
                _logger.LogWarning("PeerSync: {Anzahl} Replikation(en) waren seit dem letzten Lauf verschwunden, ohne dass PeerSync sie entfernt hat ({Ids}) — die betroffenen Datenbanken glichen sich in der Zwischenzeit NICHT ueber das LAN ab. Ein anderer Dienst loescht autosync-Dokumente (bekannt: dikasnext-Replikationsaufraeumer vor dem Fix vom 11.09.2026). Wird jetzt neu angelegt.", verschwundenSeitDemLetztenMal.Count, string.Join(", ", verschwundenSeitDemLetztenMal));

            // Ensure is called for every planned replication, not only the new ones.
            foreach (var r in toEnsure)
                await _couch.EnsureAutoSyncReplicationAsync(r.DocId, $"http://{r.PeerIp}:5984", r.Db);
            foreach (var id in eigene)
                await _couch.RemoveAutoSyncReplicationAsync(id);

            // Nachzaehlen, wie viele geplante Replikationen wirklich im _replicator stehen. Schlaegt das
            // Nachschauen selbst fehl, ist die Anzahl UNBEKANNT — sie darf nicht zu 0 werden.
            System.Collections.Generic.List<string>? tatsaechlich = null;
            // A failed count leaves tatsaechlich null, which means unknown rather than zero.
            try { tatsaechlich = await _couch.ListAutoSyncReplicationIdsAsync(); }
            catch (Exception ex) { _logger.LogWarning(ex, "PeerSync: Ergebnis nicht nachgezaehlt (_replicator nicht lesbar) — ob die {Geplant} geplanten Replikation(en) wirklich stehen, ist damit UNBEKANNT.", toEnsure.Count); }

            if (tatsaechlich is null)
            {
                // With an unknown result nothing counts as confirmed, so the next run cannot
                // report a replication as vanished.
                _zuletztBestaetigt = new HashSet<string>(StringComparer.Ordinal);
            }
            else
            {
                var nichtVerifiziert = toEnsure.Select(r => r.DocId).Where(id => !tatsaechlich.Contains(id, StringComparer.Ordinal)).ToList();
                _logger.LogInformation("PeerSync: {Peers} Peer(s), {Vorhanden} von {Geplant} Replikation(en) vorhanden (davon {Neu} in diesem Lauf neu angelegt), {Remove} entfernt, {Rewritten} umgeschrieben", peerDbs.Count, toEnsure.Count - nichtVerifiziert.Count, toEnsure.Count, neu.Count, eigene.Count, rewritten);
                // Only planned IDs actually found become the baseline for the next run's vanished
                // check.
                _zuletztBestaetigt = toEnsure.Select(r => r.DocId).Where(id => tatsaechlich.Contains(id, StringComparer.Ordinal)).ToHashSet(StringComparer.Ordinal);

                if (nichtVerifiziert.Count > 0)
                    _logger.LogWarning("PeerSync: {Anzahl} geplante Replikation(en) fehlen nach dem Anlegen ({Ids}) — die betroffenen Datenbanken gleichen sich NICHT ueber das LAN ab, sondern hoechstens ueber die Cloud.", nichtVerifiziert.Count, string.Join(", ", nichtVerifiziert));
            }
        }
        else
        {
            // Without the local list, nothing is created or removed; only the rewrite step ran.
            _logger.LogInformation("PeerSync: lokale DB-Liste nicht verfuegbar — Replikations-Planung/-Loeschung in diesem Lauf ausgesetzt, {Rewritten} umgeschrieben", rewritten);
        }
    }

    /// <summary>
    /// Sorts both IP lists and compares them, so order does not matter but duplicates and count do.
    /// </summary>
    private static bool SamePeers(List<AutoSyncPeer> a, List<AutoSyncPeer> b)
        => a.Select(p => p.Ip).OrderBy(x => x).SequenceEqual(b.Select(p => p.Ip).OrderBy(x => x));

    private static HashSet<string>? GetLocalIPv4Addresses(ILogger logger)
    {
        // Null means the interface data could not be read, which is a different case from a
        // machine with no addresses.
        var adressen = NetzAdressen.LesenOderNull(logger);
        if (adressen is null) return null; // Adressen nicht lesbar — etwas anderes als "keine IPs"

        var ips = new HashSet<string>();
        foreach (var adresse in adressen)
        {
            // Keeps only interfaces that are up, IPv4 and not loopback, because these are the
            // addresses that FilterPeers excludes as its own.
            if (adresse.Status != OperationalStatus.Up) continue;
            if (adresse.Adresse.AddressFamily != AddressFamily.InterNetwork) continue;
            if (IPAddress.IsLoopback(adresse.Adresse)) continue;
            ips.Add(adresse.Adresse.ToString());
        }
        return ips;
    }
}
