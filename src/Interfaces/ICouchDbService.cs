/*
 * Contract for the database work the box relies on: replication jobs and documents, licenses,
 * local database creation, copying, security and indexes. Some operations return
 * IObservable<string> streams and the rest return Tasks or plain values. Only some members take a
 * CancellationToken, and several of those default it to none.
 */
using PrisaVan.Models;
using PrisaVan.Services.Replikation;

namespace PrisaVan.Interfaces;

public interface ICouchDbService
{
    /// <summary>
    /// Members like this one return IObservable&lt;string&gt;, so their results arrive as emitted
    /// strings rather than as one awaited value.
    /// </summary>
    IObservable<string> SyncDatabase(SyncJob syncJob);
    IObservable<string> CheckSystem();
    Task<SystemLicense> GetLocalLicenseAsync(string dbName);
    /// <summary>
    /// This overload matches the one above but adds a CancellationToken.
    /// </summary>
    Task<SystemLicense> GetLocalLicenseAsync(string dbName, CancellationToken ct);
    Task<bool> WarteAufBereitschaftAsync(TimeSpan max, TimeSpan takt, CancellationToken ct);
    Task<string> GetLocalUpdateSeqAsync(string dbName);
    Task<IReadOnlyList<ReplikationsJob>> LeseReplikationsJobsAsync(CancellationToken ct);
    Task<ReplikationsErneuerung> ErneuereReplikationsDokumentAsync(string docId, CancellationToken ct);
    Task<bool> CouchNeustartenAsync();
    Task<bool> IstDiscoAsync(string dbName);
    IObservable<string> InstallCouch17();
    IObservable<string> CleanUpCouch17();
    /// <summary>
    /// This call is synchronous, and because sourceUrlOverride defaults to null, callers may leave
    /// it out.
    /// </summary>
    SyncJob ConvertLicense(SystemLicense license, string? sourceUrlOverride = null);
    IObservable<string> ReplicateForZenronoNext(SyncJob syncJob);
    IObservable<string> RemovePushReplications();
    IObservable<string> RemoveLegacyDesignDocs(SyncJob sync);
    Task<List<string>> ListLocalTenantDbsAsync(string onlineName);
    Task<bool> PeerHasDbAsync(string peerUrl, string db);
    /// <summary>
    /// The token defaults to none, and the result is a read-only list of strings.
    /// </summary>
    Task<IReadOnlyList<string>> EnsureSystemDatabasesAsync(CancellationToken cancellationToken = default);
    Task<List<string>> ListAutoSyncReplicationIdsAsync();
    Task EnsureAutoSyncReplicationAsync(string docId, string peerUrl, string db);
    Task RemoveAutoSyncReplicationAsync(string docId);
    Task<int> RewriteAutoSyncReplicationsAsync();
    Task<bool> EnsureCouchBindAddressAsync();
    /// <summary>
    /// neustartAbwarten defaults to true, so a caller must pass false explicitly to change that
    /// behaviour.
    /// </summary>
    Task<bool> EnsureCouchLocalAuthAsync(string couchLocalKey, bool neustartAbwarten = true);
    Task<int> EnsureLocalDbSecurityAsync(string onlineName);
    Task<bool> DropLocalDatabaseAsync(string dbName);
    Task<bool> CreateLocalDatabaseAsync(string dbName);
    Task<long> GetLocalDocCountAsync(string dbName);
    Task<LocalDbInfo> GetLocalDbInfoAsync(string dbName);
    Task<IReadOnlyList<CouchTask>> GetActiveTasksAsync();
    Task<bool> CopyLocalDatabaseAsync(string quelle, string ziel, CancellationToken ct = default);
    /// <summary>
    /// The find and remove calls take the same prefix argument; find returns the matching strings,
    /// and remove returns an int.
    /// </summary>
    Task<List<string>> FindReplicatorDocsMentioningAsync(string praefix);
    Task<int> RemoveReplicatorDocsMentioningAsync(string praefix);
    Task<bool> PatchLocalDocumentAsync(string dbName, string docId, IDictionary<string, object> felder);
    Task<Dictionary<string, object>> GetLocalDocumentAsync(string dbName, string docId);
    Task<long> GetLocalDatabaseSizeAsync(string dbName);
    Task<long> GetCloudDocCountAsync(string dbName, string sourceUrl, string user, string password);
    /// <summary>
    /// Takes a callback that receives IndexFortschritt values, a time limit, and a cancellation
    /// token, and returns an IndexAufbau.
    /// </summary>
    Task<IndexAufbau> IndizesAufbauenAsync(Action<IndexFortschritt> fortschritt, TimeSpan zeitlimit, CancellationToken abbruch);
    IObservable<string> RemoveAllReplicationsForTenant(SyncJob sync);
}
