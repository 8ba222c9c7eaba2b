using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reactive.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services.Replikation;

namespace PrisaVan.Services;

/// <summary>
/// Die lokale CouchDB (http://127.0.0.1:5984) ueber ihre HTTP-Schnittstelle: Datenbanken, Dokumente,
/// Sicherheit, Replikationen (_replicator und _scheduler), Konfiguration und Neustart.
/// Lokal meldet sich der Dienst als CouchDB-Admin an; weist CouchDB das Passwort ab, wird ein
/// vorbereitetes Admin-Passwort uebernommen und einmal wiederholt. Gegenstellen im LAN werden mit
/// dem lokalen Token (CouchLocalKey) angesprochen; weisen sie es ab, wird der Schluessel einmal
/// beim Lizenzserver erneuert.
/// </summary>
public sealed class CouchDbService : ICouchDbService
{
    internal const string StandardUrl = "http://127.0.0.1:5984";
    /// <summary>Benutzer ("sub") der Tokens, die PrisaVan selbst signiert.</summary>
    internal const string TokenSubjekt = "prisavan";
    internal const string AutoSyncPraefix = "autosync_";
    internal const string ReplikatorDb = "_replicator";
    internal static readonly string[] SystemDatenbanken = ["_users", "_replicator", "_global_changes"];
    internal const string AuthentifizierungsHandler =
        "{chttpd_auth, cookie_authentication_handler}, {chttpd_auth, jwt_authentication_handler}, {chttpd_auth, default_authentication_handler}";

    /// <summary>CouchDBs Regel fuer Datenbanknamen.</summary>
    private static readonly Regex GueltigerName = new("^[a-z][a-z0-9_$()+/-]*$", RegexOptions.CultureInvariant);

    private static readonly JsonSerializerOptions LeseOptionen = new() { PropertyNameCaseInsensitive = true };

    private readonly ILogger<CouchDbService> _logger;
    private readonly IOsToolsService _osTools;
    private readonly HttpClient _http;
    private readonly ICouchLocalTokenSigner _signer;
    private readonly Func<ICouchTokenRefresher?> _tokenRefresher;
    private readonly Func<AppConfig> _config;
    private readonly Func<ICouchAdminPromoter?> _adminPromoter;
    private readonly string _basis;
    private readonly TimeProvider _zeit;
    /// <summary>Ohne Zeitlimit: einmalige Replikationen und der Index-Aufbau laufen lange.</summary>
    private readonly HttpClient _langHttp;
    /// <summary>Konfiguration und Neustart nur nacheinander, damit zwei Aufrufer nicht doppelt neu starten.</summary>
    private readonly SemaphoreSlim _konfigSperre = new(1, 1);

    public CouchDbService(
        ILogger<CouchDbService> logger,
        IOsToolsService osTools,
        HttpClient http,
        ICouchLocalTokenSigner signer,
        Func<ICouchTokenRefresher?> tokenRefresher,
        Func<AppConfig> config,
        Func<ICouchAdminPromoter?> adminPromoter,
        string? couchUrl = null,
        TimeProvider? zeit = null,
        HttpClient? langHttp = null)
    {
        _logger = logger;
        _osTools = osTools;
        _http = http;
        _signer = signer;
        _tokenRefresher = tokenRefresher;
        _config = config;
        _adminPromoter = adminPromoter;
        _basis = (couchUrl ?? StandardUrl).TrimEnd('/');
        _zeit = zeit ?? TimeProvider.System;
        _langHttp = langHttp ?? http;
    }

    // ------------------------------------------------------------------ Namen

    /// <summary>
    /// Normalisiert einen Datenbank-Praefix (DatabaseName der Lizenz): getrimmt, klein geschrieben,
    /// ohne abschliessende Unterstriche. Was danach kein gueltiger CouchDB-Name ist, ergibt "".
    /// </summary>
    public static string NormalizeDatabasePrefix(string? name)
    {
        var praefix = (name ?? string.Empty).Trim().ToLowerInvariant().TrimEnd('_');
        return GueltigerName.IsMatch(praefix) ? praefix : string.Empty;
    }

    /// <summary>Gilt der Name nach CouchDBs Regel (klein, mit Buchstabe vorn)?</summary>
    internal static bool IstGueltigerDatenbankname(string? name) => name is not null && GueltigerName.IsMatch(name);

    private static string Db(string name) => Uri.EscapeDataString(name);

    // ------------------------------------------------------------------ HTTP

    private string AdminPasswort() => CouchAdminCredentials.PasswordFor(_config());

    private static AuthenticationHeaderValue Basic(string benutzer, string passwort)
        => new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(benutzer + ":" + passwort)));

    /// <summary>
    /// Eine Anfrage als CouchDB-Admin. Weist CouchDB die Anmeldung ab (401), wird das vorbereitete
    /// Admin-Passwort uebernommen und die Anfrage einmal mit dem neuen Passwort wiederholt.
    /// </summary>
    private async Task<HttpResponseMessage> AdminAsync(HttpMethod methode, string pfad, object? inhalt = null,
        CancellationToken ct = default, HttpClient? client = null)
    {
        var antwort = await SendeAsync(methode, pfad, inhalt, ct, client);
        if (antwort.StatusCode != HttpStatusCode.Unauthorized) return antwort;

        var promoter = _adminPromoter();
        if (promoter is null) return antwort;
        var ergebnis = await promoter.PromoteAsync();
        if (ergebnis != RotationOutcome.Promoted) return antwort;

        _logger.LogInformation("CouchDB: Admin-Anmeldung abgewiesen, vorbereitetes Passwort uebernommen — wiederhole {Methode} {Pfad}", methode, pfad);
        antwort.Dispose();
        return await SendeAsync(methode, pfad, inhalt, ct, client);
    }

    private Task<HttpResponseMessage> SendeAsync(HttpMethod methode, string pfad, object? inhalt, CancellationToken ct, HttpClient? client)
    {
        var anfrage = new HttpRequestMessage(methode, _basis + "/" + pfad);
        anfrage.Headers.Authorization = Basic(CouchAdminCredentials.User, AdminPasswort());
        if (inhalt is not null) anfrage.Content = JsonContent.Create(inhalt, inhalt.GetType());
        return (client ?? _http).SendAsync(anfrage, ct);
    }

    private async Task<JsonNode?> AdminJsonAsync(string pfad, CancellationToken ct = default)
    {
        using var antwort = await AdminAsync(HttpMethod.Get, pfad, ct: ct);
        if (antwort.StatusCode == HttpStatusCode.NotFound) return null;
        antwort.EnsureSuccessStatusCode();
        return JsonNode.Parse(await antwort.Content.ReadAsStringAsync(ct));
    }

    private static long Zahl(JsonNode? knoten) =>
        knoten is JsonValue wert && wert.TryGetValue<long>(out var zahl) ? zahl : 0;

    // ------------------------------------------------------------------ Bereitschaft und Neustart

    public async Task<bool> WarteAufBereitschaftAsync(TimeSpan max, TimeSpan takt, CancellationToken ct)
    {
        var start = _zeit.GetTimestamp();
        while (true)
        {
            try
            {
                using var antwort = await _http.GetAsync(_basis + "/_up", ct);
                if (antwort.IsSuccessStatusCode) return true;
            }
            catch (HttpRequestException ex)
            {
                _logger.LogDebug(ex, "CouchDB antwortet (noch) nicht");
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // Zeitlimit der einzelnen Anfrage: gilt als "noch nicht bereit".
            }
            if (_zeit.GetElapsedTime(start) + takt > max) return false;
            await Task.Delay(takt, _zeit, ct);
        }
    }

    public async Task<bool> CouchNeustartenAsync()
    {
        if (!await NeustartAusloesenAsync()) return false;
        // Der Neustart beginnt erst nach der Antwort: einen Takt warten, bevor /_up zaehlt.
        await Task.Delay(TimeSpan.FromSeconds(2), _zeit);
        var bereit = await WarteAufBereitschaftAsync(TimeSpan.FromMinutes(2), TimeSpan.FromSeconds(1), CancellationToken.None);
        if (!bereit) _logger.LogError("CouchDB: nach dem Neustart nicht wieder erreichbar");
        return bereit;
    }

    private async Task<bool> NeustartAusloesenAsync()
    {
        try
        {
            using var antwort = await AdminAsync(HttpMethod.Post, "_node/_local/_restart", new { });
            if (antwort.IsSuccessStatusCode)
            {
                _logger.LogInformation("CouchDB wird neu gestartet");
                return true;
            }
            _logger.LogWarning("CouchDB-Neustart abgelehnt: {Status}", (int)antwort.StatusCode);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "CouchDB-Neustart nicht ausloesbar");
        }
        return false;
    }

    // ------------------------------------------------------------------ Konfiguration

    /// <summary>Setzt einen Wert der Knoten-Konfiguration; liefert (geglueckt, geaendert).</summary>
    private async Task<(bool Ok, bool Geaendert)> SetzeKonfigAsync(string abschnitt, string schluessel, string wert)
    {
        var pfad = $"_node/_local/_config/{abschnitt}/{schluessel}";
        try
        {
            using (var alt = await AdminAsync(HttpMethod.Get, pfad))
            {
                if (alt.IsSuccessStatusCode
                    && JsonNode.Parse(await alt.Content.ReadAsStringAsync())?.GetValue<string>() == wert)
                    return (true, false);
            }
            using var antwort = await AdminAsync(HttpMethod.Put, pfad, wert);
            if (antwort.IsSuccessStatusCode) return (true, true);
            _logger.LogWarning("CouchDB-Konfiguration [{Abschnitt}] {Schluessel} nicht gesetzt: {Status}", abschnitt, schluessel, (int)antwort.StatusCode);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "CouchDB-Konfiguration [{Abschnitt}] {Schluessel} nicht erreichbar", abschnitt, schluessel);
        }
        return (false, false);
    }

    /// <summary>CouchDB lauscht auf allen Adressen, damit die LAN-Peers sie erreichen.</summary>
    public async Task<bool> EnsureCouchBindAddressAsync()
    {
        await _konfigSperre.WaitAsync();
        try
        {
            var (ok, geaendert) = await SetzeKonfigAsync("chttpd", "bind_address", "0.0.0.0");
            if (!ok) return false;
            return !geaendert || await CouchNeustartenAsync();
        }
        finally
        {
            _konfigSperre.Release();
        }
    }

    /// <summary>
    /// Richtet die lokale Anmeldung mit dem CouchLocalKey ein: JWT-Schluessel ([jwt_keys]), die
    /// Anmelde-Handler und die Bind-Adresse. Nach einer Aenderung wird CouchDB neu gestartet;
    /// ohne <paramref name="neustartAbwarten"/> wird nur ausgeloest.
    /// </summary>
    public async Task<bool> EnsureCouchLocalAuthAsync(string couchLocalKey, bool neustartAbwarten = true)
    {
        await _konfigSperre.WaitAsync();
        try
        {
            var (ok, geaendert) = await SetzeKonfigAsync("chttpd", "bind_address", "0.0.0.0");
            // Ohne Schluessel bleibt nur die Bind-Adresse.
            if (ok && !string.IsNullOrWhiteSpace(couchLocalKey))
            {
                var schluessel = await SetzeKonfigAsync("jwt_keys", "hmac:_default",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(couchLocalKey)));
                var handler = await SetzeKonfigAsync("chttpd", "authentication_handlers", AuthentifizierungsHandler);
                ok = schluessel.Ok && handler.Ok;
                geaendert |= schluessel.Geaendert || handler.Geaendert;
            }
            if (!ok) return false;
            if (!geaendert) return true;
            return neustartAbwarten ? await CouchNeustartenAsync() : await NeustartAusloesenAsync();
        }
        finally
        {
            _konfigSperre.Release();
        }
    }

    // ------------------------------------------------------------------ Datenbanken

    public async Task<IReadOnlyList<string>> EnsureSystemDatabasesAsync(CancellationToken cancellationToken = default)
    {
        var angelegt = new List<string>();
        foreach (var db in SystemDatenbanken)
        {
            using var pruefung = await AdminAsync(HttpMethod.Head, Db(db), ct: cancellationToken);
            if (pruefung.StatusCode != HttpStatusCode.NotFound)
            {
                pruefung.EnsureSuccessStatusCode();
                continue;
            }
            using var antwort = await AdminAsync(HttpMethod.Put, Db(db), ct: cancellationToken);
            // 412: in der Zwischenzeit angelegt.
            if (antwort.StatusCode != HttpStatusCode.PreconditionFailed) antwort.EnsureSuccessStatusCode();
            else continue;
            angelegt.Add(db);
        }
        return angelegt;
    }

    public async Task<bool> CreateLocalDatabaseAsync(string dbName)
    {
        if (!IstGueltigerDatenbankname(dbName))
        {
            _logger.LogWarning("Datenbankname {Db} ist fuer CouchDB ungueltig — nicht angelegt", dbName);
            return false;
        }
        using var antwort = await AdminAsync(HttpMethod.Put, Db(dbName));
        if (antwort.IsSuccessStatusCode || antwort.StatusCode == HttpStatusCode.PreconditionFailed) return true;
        _logger.LogWarning("Datenbank {Db} nicht angelegt: {Status}", dbName, (int)antwort.StatusCode);
        return false;
    }

    public async Task<bool> DropLocalDatabaseAsync(string dbName)
    {
        using var antwort = await AdminAsync(HttpMethod.Delete, Db(dbName));
        // Eine fehlende Datenbank ist schon weg.
        if (antwort.IsSuccessStatusCode || antwort.StatusCode == HttpStatusCode.NotFound) return true;
        _logger.LogWarning("Datenbank {Db} nicht geloescht: {Status}", dbName, (int)antwort.StatusCode);
        return false;
    }

    public async Task<long> GetLocalDocCountAsync(string dbName)
    {
        try
        {
            var info = await AdminJsonAsync(Db(dbName));
            return info is null ? -1 : Zahl(info["doc_count"]);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
        {
            _logger.LogDebug(ex, "Dokumentanzahl von {Db} nicht lesbar", dbName);
            return -1;
        }
    }

    public async Task<LocalDbInfo> GetLocalDbInfoAsync(string dbName)
    {
        var info = await AdminJsonAsync(Db(dbName));
        // Fehlt die Datenbank, ist das Ergebnis null (die Aufrufer pruefen darauf).
        if (info is null) return null!;
        var seq = info["update_seq"];
        var seqText = seq is JsonValue wert && wert.TryGetValue<string>(out var text) ? text : seq?.ToJsonString() ?? string.Empty;
        return new LocalDbInfo(Zahl(info["doc_count"]), Zahl(info["doc_del_count"]), seqText);
    }

    public async Task<string> GetLocalUpdateSeqAsync(string dbName)
        => (await GetLocalDbInfoAsync(dbName))?.UpdateSeq
           ?? throw new InvalidOperationException($"Datenbank {dbName} nicht vorhanden.");

    public async Task<long> GetLocalDatabaseSizeAsync(string dbName)
    {
        try
        {
            var info = await AdminJsonAsync(Db(dbName));
            if (info is null) return -1;
            // CouchDB 2+ meldet sizes.file; aeltere Fassungen disk_size.
            var groesse = Zahl(info["sizes"]?["file"]);
            return groesse > 0 ? groesse : Zahl(info["disk_size"]);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
        {
            _logger.LogDebug(ex, "Groesse von {Db} nicht lesbar", dbName);
            return -1;
        }
    }

    public async Task<List<string>> ListLocalTenantDbsAsync(string onlineName)
    {
        var alle = await AdminJsonAsync("_all_dbs") as JsonArray ?? [];
        return alle.Select(n => n?.GetValue<string>() ?? string.Empty)
            .Where(n => n.StartsWith(onlineName + "_", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public async Task<bool> CopyLocalDatabaseAsync(string quelle, string ziel, CancellationToken ct = default)
    {
        var auftrag = new JsonObject
        {
            ["source"] = LokaleUrlMitZugang(quelle),
            ["target"] = LokaleUrlMitZugang(ziel),
            ["create_target"] = true,
        };
        using var antwort = await AdminAsync(HttpMethod.Post, "_replicate", auftrag, ct, _langHttp);
        if (antwort.IsSuccessStatusCode) return true;
        _logger.LogWarning("Kopie {Quelle} → {Ziel} fehlgeschlagen: {Status} {Text}", quelle, ziel, (int)antwort.StatusCode,
            await antwort.Content.ReadAsStringAsync(CancellationToken.None));
        return false;
    }

    /// <summary>Eine Datenbank-Adresse mit Zugangsdaten in der URL (fuer /_replicate).</summary>
    private static string UrlMitZugang(string basis, string db, string benutzer, string passwort)
    {
        var uri = new UriBuilder(basis.TrimEnd('/') + "/" + Db(db))
        {
            UserName = Uri.EscapeDataString(benutzer),
            Password = Uri.EscapeDataString(passwort),
        };
        return uri.Uri.AbsoluteUri;
    }

    private string LokaleUrlMitZugang(string db) => UrlMitZugang(_basis, db, CouchAdminCredentials.User, AdminPasswort());

    // ------------------------------------------------------------------ Dokumente

    public async Task<Dictionary<string, object>> GetLocalDocumentAsync(string dbName, string docId)
    {
        using var antwort = await AdminAsync(HttpMethod.Get, $"{Db(dbName)}/{Db(docId)}");
        // Fehlt das Dokument, ist das Ergebnis null (die Aufrufer pruefen darauf).
        if (antwort.StatusCode == HttpStatusCode.NotFound) return null!;
        antwort.EnsureSuccessStatusCode();
        return await antwort.Content.ReadFromJsonAsync<Dictionary<string, object>>() ?? new();
    }

    public async Task<bool> PatchLocalDocumentAsync(string dbName, string docId, IDictionary<string, object> felder)
    {
        // Bei einem Konflikt (409) hat jemand dazwischen geschrieben: neu lesen und erneut versuchen.
        for (var versuch = 0; versuch < 3; versuch++)
        {
            var pfad = $"{Db(dbName)}/{Db(docId)}";
            JsonObject doc;
            using (var alt = await AdminAsync(HttpMethod.Get, pfad))
            {
                if (alt.StatusCode == HttpStatusCode.NotFound) doc = new JsonObject { ["_id"] = docId };
                else if (!alt.IsSuccessStatusCode) return false;
                else doc = JsonNode.Parse(await alt.Content.ReadAsStringAsync())!.AsObject();
            }
            foreach (var (feld, wert) in felder)
                doc[feld] = JsonSerializer.SerializeToNode(wert);

            using var antwort = await AdminAsync(HttpMethod.Put, pfad, doc);
            if (antwort.IsSuccessStatusCode) return true;
            if (antwort.StatusCode != HttpStatusCode.Conflict)
            {
                _logger.LogWarning("Dokument {Db}/{Id} nicht geschrieben: {Status}", dbName, docId, (int)antwort.StatusCode);
                return false;
            }
        }
        return false;
    }

    public Task<SystemLicense> GetLocalLicenseAsync(string dbName) => GetLocalLicenseAsync(dbName, CancellationToken.None);

    public async Task<SystemLicense> GetLocalLicenseAsync(string dbName, CancellationToken ct)
    {
        try
        {
            using var antwort = await AdminAsync(HttpMethod.Get, $"{Db(dbName)}/{SystemLicense.DefaultSystemLicId}", ct: ct);
            if (antwort.IsSuccessStatusCode)
                return (await antwort.Content.ReadFromJsonAsync<SystemLicense>(LeseOptionen, ct))!;
            _logger.LogWarning("Lizenz in {Db} nicht lesbar: {Status}", dbName, (int)antwort.StatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
                                   || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Lizenz in {Db} nicht lesbar", dbName);
        }
        // Nicht lesbar: null (die Aufrufer melden "Lokale Lizenz-Datenbank nicht lesbar").
        return null!;
    }

    /// <summary>Der Disco-Betrieb ist der Schalter Disco.Enabled in MobilDeviceConfig.</summary>
    public async Task<bool> IstDiscoAsync(string dbName)
    {
        try
        {
            var konfig = await GetLocalDocumentAsync(dbName, "MobilDeviceConfig");
            return konfig is not null && konfig.TryGetValue("Disco", out var disco)
                && disco is JsonElement { ValueKind: JsonValueKind.Object } objekt
                && objekt.TryGetProperty("Enabled", out var an) && an.ValueKind == JsonValueKind.True;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogDebug(ex, "Disco-Schalter in {Db} nicht lesbar", dbName);
            return false;
        }
    }

    public async Task<int> EnsureLocalDbSecurityAsync(string onlineName)
    {
        // Die Mandantenrolle (OnlineName) darf an die Datenbanken des Mandanten: so kommen die
        // lokalen Tokens der Kasse und der LAN-Peers hinein.
        var geaendert = 0;
        foreach (var db in await ListLocalTenantDbsAsync(onlineName))
        {
            var sicherheit = (await AdminJsonAsync($"{Db(db)}/_security"))?.AsObject() ?? new JsonObject();
            if (sicherheit["members"] is not JsonObject mitglieder)
                sicherheit["members"] = mitglieder = new JsonObject();
            if (mitglieder["roles"] is not JsonArray rollen)
                mitglieder["roles"] = rollen = new JsonArray();
            if (rollen.Any(r => r?.GetValue<string>() == onlineName)) continue;

            rollen.Add(onlineName);
            using var antwort = await AdminAsync(HttpMethod.Put, $"{Db(db)}/_security", sicherheit);
            if (antwort.IsSuccessStatusCode) geaendert++;
            else _logger.LogWarning("Sicherheit von {Db} nicht gesetzt: {Status}", db, (int)antwort.StatusCode);
        }
        return geaendert;
    }

    public async Task<IReadOnlyList<CouchTask>> GetActiveTasksAsync()
    {
        var aufgaben = await AdminJsonAsync("_active_tasks") as JsonArray ?? [];
        return aufgaben.OfType<JsonObject>().Select(a => new CouchTask(
            a["type"]?.GetValue<string>() ?? string.Empty,
            a["database"]?.GetValue<string>() ?? string.Empty,
            a["design_document"]?.GetValue<string>() ?? string.Empty,
            a["progress"] is JsonValue p && p.TryGetValue<int>(out var prozent) ? prozent : null)).ToList();
    }

    public async Task<long> GetCloudDocCountAsync(string dbName, string sourceUrl, string user, string password)
    {
        try
        {
            using var anfrage = new HttpRequestMessage(HttpMethod.Get, sourceUrl.TrimEnd('/') + "/" + Db(dbName));
            anfrage.Headers.Authorization = Basic(user, password);
            using var antwort = await _http.SendAsync(anfrage);
            if (!antwort.IsSuccessStatusCode)
            {
                _logger.LogWarning("Cloud-Datenbank {Db} nicht lesbar: {Status}", dbName, (int)antwort.StatusCode);
                return -1;
            }
            return Zahl(JsonNode.Parse(await antwort.Content.ReadAsStringAsync())?["doc_count"]);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException or UriFormatException)
        {
            _logger.LogWarning(ex, "Cloud-Datenbank {Db} nicht erreichbar", dbName);
            return -1;
        }
    }

    // ------------------------------------------------------------------ Indizes

    public async Task<IndexAufbau> IndizesAufbauenAsync(Action<IndexFortschritt> fortschritt, TimeSpan zeitlimit, CancellationToken abbruch)
    {
        var start = _zeit.GetTimestamp();
        using var frist = new CancellationTokenSource(zeitlimit, _zeit);
        using var beides = CancellationTokenSource.CreateLinkedTokenSource(frist.Token, abbruch);
        var ct = beides.Token;
        int datenbanken = 0, views = 0, uebersprungen = 0;
        var aktuell = string.Empty;
        try
        {
            var alle = (await AdminJsonAsync("_all_dbs", ct) as JsonArray ?? [])
                .Select(n => n!.GetValue<string>()).Where(n => !n.StartsWith('_')).ToList();
            foreach (var db in alle)
            {
                aktuell = db;
                fortschritt(new IndexFortschritt(datenbanken + 1, alle.Count, db));
                var entwuerfe = await AdminJsonAsync(
                    $"{Db(db)}/_all_docs?include_docs=true&startkey=%22_design%2F%22&endkey=%22_design0%22", ct);
                foreach (var zeile in (entwuerfe?["rows"] as JsonArray ?? []).OfType<JsonObject>())
                {
                    if (zeile["doc"]?["views"] is not JsonObject ansichten || ansichten.Count == 0) continue;
                    var ddoc = zeile["id"]!.GetValue<string>()["_design/".Length..];
                    // Eine Abfrage baut den Index des ganzen Design-Dokuments (alle seine Views).
                    var ansicht = ansichten.First().Key;
                    using var antwort = await AdminAsync(HttpMethod.Get,
                        $"{Db(db)}/_design/{Db(ddoc)}/_view/{Db(ansicht)}?limit=0", ct: ct, client: _langHttp);
                    if (antwort.IsSuccessStatusCode) views += ansichten.Count;
                    else
                    {
                        uebersprungen++;
                        _logger.LogWarning("Index {Db}/_design/{Ddoc} nicht gebaut: {Status}", db, ddoc, (int)antwort.StatusCode);
                    }
                }
                datenbanken++;
            }
            return new IndexAufbau(true, false, string.Empty, datenbanken, views, uebersprungen, _zeit.GetElapsedTime(start));
        }
        catch (OperationCanceledException) when (frist.IsCancellationRequested && !abbruch.IsCancellationRequested)
        {
            return new IndexAufbau(false, true, $"nach {zeitlimit.TotalMinutes:0} Minuten bei {aktuell}",
                datenbanken, views, uebersprungen, _zeit.GetElapsedTime(start));
        }
        catch (HttpRequestException ex)
        {
            return new IndexAufbau(false, false, $"CouchDB nicht erreichbar bei {aktuell}: {ex.Message}",
                datenbanken, views, uebersprungen, _zeit.GetElapsedTime(start));
        }
    }

    // ------------------------------------------------------------------ Replikationen

    /// <summary>Alle Replikationsdokumente ausser den Design-Dokumenten.</summary>
    private async Task<List<JsonObject>> ReplikatorDokumenteAsync(CancellationToken ct = default)
    {
        var alle = await AdminJsonAsync($"{ReplikatorDb}/_all_docs?include_docs=true", ct);
        return (alle?["rows"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(z => !z["id"]!.GetValue<string>().StartsWith("_design/", StringComparison.Ordinal))
            .Select(z => z["doc"]!.AsObject()).ToList();
    }

    /// <summary>Die Adresse eines Endpunkts: URL-Text oder {url, headers}.</summary>
    private static string? EndpunktUrl(JsonNode? endpunkt) => endpunkt switch
    {
        JsonValue wert when wert.TryGetValue<string>(out var url) => url,
        JsonObject objekt => objekt["url"]?.GetValue<string>(),
        _ => null,
    };

    /// <summary>Der Datenbankname eines Endpunkts (letzter Pfadteil der URL).</summary>
    private static string EndpunktDb(JsonNode? endpunkt)
    {
        var url = EndpunktUrl(endpunkt) ?? string.Empty;
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            ? Uri.UnescapeDataString(uri.AbsolutePath.Trim('/').Split('/')[^1])
            : url;
    }

    private static bool IstLokal(JsonNode? endpunkt)
        => !Uri.TryCreate(EndpunktUrl(endpunkt), UriKind.Absolute, out var uri)
           || uri.IsLoopback || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase);

    private async Task<bool> LoescheReplikatorDokAsync(string docId, string rev)
    {
        using var antwort = await AdminAsync(HttpMethod.Delete, $"{ReplikatorDb}/{Db(docId)}?rev={Uri.EscapeDataString(rev)}");
        return antwort.IsSuccessStatusCode || antwort.StatusCode == HttpStatusCode.NotFound;
    }

    private async Task SchreibeReplikatorDokAsync(JsonObject doc)
    {
        using var antwort = await AdminAsync(HttpMethod.Put, $"{ReplikatorDb}/{Db(doc["_id"]!.GetValue<string>())}", doc);
        if (!antwort.IsSuccessStatusCode)
            throw new HttpRequestException($"Replikationsdokument {doc["_id"]} nicht geschrieben: {(int)antwort.StatusCode}",
                null, antwort.StatusCode);
    }

    /// <summary>
    /// Die lokale Datenbank als Endpunkt: mit lokalem Token (Rolle _admin), sonst mit den Admin-Zugangsdaten.
    /// </summary>
    private JsonObject LokalerEndpunkt(string db) => new()
    {
        ["url"] = _basis + "/" + Db(db),
        ["headers"] = new JsonObject
        {
            ["Authorization"] = _signer.IsConfigured
                ? "Bearer " + _signer.Sign(TokenSubjekt, "_admin")
                : Basic(CouchAdminCredentials.User, AdminPasswort()).ToString(),
        },
    };

    private static JsonObject CloudEndpunkt(SyncJob job, string db) => new()
    {
        ["url"] = job.SourceUrl.TrimEnd('/') + "/" + Db(db),
        ["headers"] = new JsonObject { ["Authorization"] = Basic(job.User, job.Password).ToString() },
    };

    private static string Lokal(SyncJob job, string db) => job.LocalPrefix + "_" + db;
    private static string Cloud(SyncJob job, string db) => job.CloudPrefix + "_" + db;

    public SyncJob ConvertLicense(SystemLicense license, string? sourceUrlOverride = null)
    {
        var cloudPraefix = NormalizeDatabasePrefix(license.DatabaseName);
        var lokal = license.OnlineName.Trim().ToLowerInvariant();
        return new SyncJob
        {
            SourceUrl = (sourceUrlOverride ?? license.DBUrl).TrimEnd('/'),
            User = license.OnlineName,
            Password = license.SyncLink,
            LocalPrefix = lokal,
            CloudPrefix = string.IsNullOrEmpty(cloudPraefix) ? lokal : cloudPraefix,
            // Mandanten mit nur einer Datenbank haben keine gastrocurrent.
            Databases = license.SingleDb ? ["maindb"] : ["maindb", "gastrocurrent"],
        };
    }

    /// <summary>
    /// Richtet die Datenbanken des Auftrags ein und schreibt je Datenbank eine fortlaufende Pull-
    /// (Cloud → lokal) und Push-Replikation (lokal → Cloud).
    /// </summary>
    public IObservable<string> SyncDatabase(SyncJob syncJob) => Observable.Create<string>(async (observer, ct) =>
    {
        if (syncJob.Databases.Count == 0 || string.IsNullOrWhiteSpace(syncJob.SourceUrl))
            throw new InvalidOperationException("Der Sync-Auftrag nennt keine Datenbank oder keinen Cloud-Server.");

        foreach (var db in syncJob.Databases)
        {
            var lokal = Lokal(syncJob, db);
            if (!await CreateLocalDatabaseAsync(lokal))
                throw new InvalidOperationException($"Datenbank {lokal} konnte nicht angelegt werden.");
            observer.OnNext($"Datenbank {lokal} bereit.");
        }
        var gesichert = await EnsureLocalDbSecurityAsync(syncJob.LocalPrefix);
        observer.OnNext($"Zugriff der Mandantenrolle {syncJob.LocalPrefix} gesetzt ({gesichert} Datenbank(en) angepasst).");

        foreach (var db in syncJob.Databases)
        {
            var lokal = Lokal(syncJob, db);
            await SchreibeErsetztAsync(new JsonObject
            {
                ["_id"] = lokal + "_pull",
                ["source"] = CloudEndpunkt(syncJob, Cloud(syncJob, db)),
                ["target"] = LokalerEndpunkt(lokal),
                ["continuous"] = true,
            });
            await SchreibeErsetztAsync(new JsonObject
            {
                ["_id"] = lokal + "_push",
                ["source"] = LokalerEndpunkt(lokal),
                ["target"] = CloudEndpunkt(syncJob, Cloud(syncJob, db)),
                ["continuous"] = true,
            });
            observer.OnNext($"Replikation {lokal} ⇄ {Cloud(syncJob, db)} eingerichtet.");
        }
    });

    /// <summary>Schreibt ein Replikationsdokument; ein vorhandenes gleichen Namens wird ersetzt.</summary>
    private async Task SchreibeErsetztAsync(JsonObject doc)
    {
        var alt = await AdminJsonAsync($"{ReplikatorDb}/{Db(doc["_id"]!.GetValue<string>())}");
        if (alt?["_rev"] is JsonValue rev) doc["_rev"] = rev.GetValue<string>();
        await SchreibeReplikatorDokAsync(doc);
    }

    /// <summary>
    /// Fuer zenrono-next: zieht jede Datenbank einmal vollstaendig aus der Cloud (die Meldungen
    /// zeigen den Fortschritt) und laesst danach eine fortlaufende Pull-Replikation stehen.
    /// </summary>
    public IObservable<string> ReplicateForZenronoNext(SyncJob syncJob) => Observable.Create<string>(async (observer, ct) =>
    {
        foreach (var db in syncJob.Databases)
        {
            var lokal = Lokal(syncJob, db);
            var cloud = Cloud(syncJob, db);
            if (!await CreateLocalDatabaseAsync(lokal))
                throw new InvalidOperationException($"Datenbank {lokal} konnte nicht angelegt werden.");
            observer.OnNext($"Ziehe {cloud} aus der Cloud nach {lokal}...");
            var auftrag = new JsonObject
            {
                ["source"] = UrlMitZugang(syncJob.SourceUrl, cloud, syncJob.User, syncJob.Password),
                ["target"] = LokaleUrlMitZugang(lokal),
            };
            using (var antwort = await AdminAsync(HttpMethod.Post, "_replicate", auftrag, ct, _langHttp))
            {
                var text = await antwort.Content.ReadAsStringAsync(ct);
                if (!antwort.IsSuccessStatusCode)
                    throw new InvalidOperationException($"Replikation {cloud} → {lokal} fehlgeschlagen ({(int)antwort.StatusCode}): {text}");
                var ergebnis = JsonNode.Parse(text);
                var geschrieben = Zahl(ergebnis?["docs_written"] ?? ergebnis?["history"]?[0]?["docs_written"]);
                observer.OnNext($"{lokal}: {geschrieben} Dokument(e) übernommen.");
            }
            await SchreibeErsetztAsync(new JsonObject
            {
                ["_id"] = lokal + "_pull",
                ["source"] = CloudEndpunkt(syncJob, cloud),
                ["target"] = LokalerEndpunkt(lokal),
                ["continuous"] = true,
            });
            observer.OnNext($"Fortlaufende Pull-Replikation {cloud} → {lokal} eingerichtet.");
        }
    });

    public IObservable<string> RemoveAllReplicationsForTenant(SyncJob sync) => Observable.Create<string>(async (observer, ct) =>
    {
        var entfernt = await RemoveReplicatorDocsMentioningAsync(sync.LocalPrefix + "_");
        if (!string.Equals(sync.CloudPrefix, sync.LocalPrefix, StringComparison.Ordinal) && sync.CloudPrefix.Length > 0)
            entfernt += await RemoveReplicatorDocsMentioningAsync(sync.CloudPrefix + "_");
        observer.OnNext($"{entfernt} Replikation(en) von {sync.LocalPrefix} entfernt.");
    });

    /// <summary>Entfernt die Replikationen, die von der lokalen CouchDB zu einer entfernten schreiben.</summary>
    public IObservable<string> RemovePushReplications() => Observable.Create<string>(async (observer, ct) =>
    {
        var entfernt = 0;
        foreach (var doc in await ReplikatorDokumenteAsync(ct))
        {
            if (!IstLokal(doc["source"]) || IstLokal(doc["target"])) continue;
            var id = doc["_id"]!.GetValue<string>();
            if (await LoescheReplikatorDokAsync(id, doc["_rev"]!.GetValue<string>()))
            {
                entfernt++;
                observer.OnNext($"Push-Replikation {id} entfernt.");
            }
        }
        observer.OnNext($"{entfernt} Push-Replikation(en) entfernt.");
    });

    /// <summary>Entfernt die Design-Dokumente (Views von Classic) aus den Datenbanken des Auftrags.</summary>
    public IObservable<string> RemoveLegacyDesignDocs(SyncJob sync) => Observable.Create<string>(async (observer, ct) =>
    {
        foreach (var db in sync.Databases.Select(d => Lokal(sync, d)))
        {
            var entwuerfe = await AdminJsonAsync($"{Db(db)}/_all_docs?startkey=%22_design%2F%22&endkey=%22_design0%22", ct);
            var geloescht = 0;
            foreach (var zeile in (entwuerfe?["rows"] as JsonArray ?? []).OfType<JsonObject>())
            {
                var id = zeile["id"]!.GetValue<string>();
                var rev = zeile["value"]!["rev"]!.GetValue<string>();
                using var antwort = await AdminAsync(HttpMethod.Delete,
                    $"{Db(db)}/_design/{Db(id["_design/".Length..])}?rev={Uri.EscapeDataString(rev)}", ct: ct);
                if (antwort.IsSuccessStatusCode) geloescht++;
            }
            observer.OnNext($"{db}: {geloescht} alte(s) Design-Dokument(e) entfernt.");
        }
    });

    public async Task<List<string>> FindReplicatorDocsMentioningAsync(string praefix)
        => (await ReplikatorDokumenteAsync())
            .Where(d => Nennt(d, praefix))
            .Select(d => d["_id"]!.GetValue<string>()).ToList();

    /// <summary>Nennt Quelle oder Ziel eine Datenbank, deren Name mit dem Praefix beginnt?</summary>
    private static bool Nennt(JsonObject doc, string praefix)
        => EndpunktDb(doc["source"]).StartsWith(praefix, StringComparison.Ordinal)
           || EndpunktDb(doc["target"]).StartsWith(praefix, StringComparison.Ordinal);

    public async Task<int> RemoveReplicatorDocsMentioningAsync(string praefix)
    {
        var entfernt = 0;
        foreach (var doc in (await ReplikatorDokumenteAsync()).Where(d => Nennt(d, praefix)))
            if (await LoescheReplikatorDokAsync(doc["_id"]!.GetValue<string>(), doc["_rev"]!.GetValue<string>()))
                entfernt++;
        return entfernt;
    }

    public async Task<IReadOnlyList<ReplikationsJob>> LeseReplikationsJobsAsync(CancellationToken ct)
    {
        using var antwort = await AdminAsync(HttpMethod.Get, "_scheduler/docs", ct: ct);
        if (antwort.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new CouchAnmeldungAbgewiesenException(antwort.StatusCode);
        antwort.EnsureSuccessStatusCode();
        var docs = JsonNode.Parse(await antwort.Content.ReadAsStringAsync(ct))?["docs"] as JsonArray ?? [];
        return docs.OfType<JsonObject>().Select(d => new ReplikationsJob(
            d["doc_id"]?.GetValue<string>() ?? string.Empty,
            d["state"]?.GetValue<string>() ?? string.Empty,
            (int)Zahl(d["error_count"]),
            d["info"] switch
            {
                JsonObject info => info["error"]?.ToString() ?? string.Empty,
                JsonValue text => text.ToString(),
                _ => string.Empty,
            },
            EndpunktUrl(d["source"]) ?? string.Empty,
            EndpunktUrl(d["target"]) ?? string.Empty)).ToList();
    }

    /// <summary>
    /// Erneuert ein Replikationsdokument: geloescht und mit demselben Inhalt (ohne die
    /// Zustandsfelder der Replikation) neu angelegt, so startet CouchDB den Job frisch.
    /// </summary>
    public async Task<ReplikationsErneuerung> ErneuereReplikationsDokumentAsync(string docId, CancellationToken ct)
    {
        var doc = (await AdminJsonAsync($"{ReplikatorDb}/{Db(docId)}", ct))?.AsObject();
        if (doc is null) return new ReplikationsErneuerung(false, $"Replikationsdokument {docId} nicht vorhanden");

        var rev = doc["_rev"]!.GetValue<string>();
        foreach (var feld in doc.Select(f => f.Key).Where(k => k == "_rev" || k.StartsWith("_replication_", StringComparison.Ordinal)).ToList())
            doc.Remove(feld);
        if (!await LoescheReplikatorDokAsync(docId, rev))
            return new ReplikationsErneuerung(false, $"Replikationsdokument {docId} nicht loeschbar");
        try
        {
            await SchreibeReplikatorDokAsync(doc);
        }
        catch (HttpRequestException ex)
        {
            return new ReplikationsErneuerung(false, ex.Message);
        }
        _logger.LogInformation("Replikationsdokument {DocId} erneuert", docId);
        return new ReplikationsErneuerung(true, null);
    }

    // ------------------------------------------------------------------ LAN-Peers (Auto-Sync)

    private string Mandant() => _config().DatabaseName ?? string.Empty;

    /// <summary>
    /// Eine Anfrage an einen Peer mit dem lokalen Token (Rolle: Mandant). Weist er es ab (401), wird
    /// der Schluessel einmal beim Lizenzserver erneuert und die Anfrage wiederholt.
    /// </summary>
    public async Task<bool> PeerHasDbAsync(string peerUrl, string db)
    {
        for (var versuch = 0; ; versuch++)
        {
            using var anfrage = new HttpRequestMessage(HttpMethod.Head, peerUrl.TrimEnd('/') + "/" + Db(db));
            anfrage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _signer.Sign(TokenSubjekt, Mandant()));
            using var antwort = await _http.SendAsync(anfrage);
            if (antwort.IsSuccessStatusCode) return true;
            if (antwort.StatusCode == HttpStatusCode.NotFound) return false;
            if (antwort.StatusCode == HttpStatusCode.Unauthorized && versuch == 0
                && _tokenRefresher() is { } refresher && await refresher.RefreshAsync())
                continue;
            throw new HttpRequestException($"Peer {peerUrl} antwortet auf {db} mit {(int)antwort.StatusCode}", null, antwort.StatusCode);
        }
    }

    public async Task<List<string>> ListAutoSyncReplicationIdsAsync()
    {
        var zeilen = await AdminJsonAsync(
            $"{ReplikatorDb}/_all_docs?startkey=%22{AutoSyncPraefix}%22&endkey=%22{AutoSyncPraefix}%EF%BF%B0%22");
        return (zeilen?["rows"] as JsonArray ?? []).Select(z => z!["id"]!.GetValue<string>()).ToList();
    }

    private JsonObject AutoSyncDokument(string docId, string peerUrl, string db) => new()
    {
        ["_id"] = docId,
        ["source"] = new JsonObject
        {
            ["url"] = peerUrl.TrimEnd('/') + "/" + Db(db),
            ["headers"] = new JsonObject { ["Authorization"] = "Bearer " + _signer.Sign(TokenSubjekt, Mandant()) },
        },
        ["target"] = LokalerEndpunkt(db),
        ["continuous"] = true,
    };

    /// <summary>Tragen die Endpunkte des Dokuments noch gueltige Anmeldungen?</summary>
    private bool AnmeldungGueltig(JsonObject doc)
    {
        static string? Kopf(JsonNode? endpunkt) => endpunkt?["headers"]?["Authorization"]?.GetValue<string>();
        var quelle = Kopf(doc["source"]);
        var ziel = Kopf(doc["target"]);
        return quelle is not null && quelle.StartsWith("Bearer ", StringComparison.Ordinal)
               && _signer.Accepts(quelle[7..], TokenSubjekt, Mandant())
               && ziel is not null
               && (_signer.IsConfigured
                   ? ziel.StartsWith("Bearer ", StringComparison.Ordinal) && _signer.Accepts(ziel[7..], TokenSubjekt, "_admin")
                   : ziel == Basic(CouchAdminCredentials.User, AdminPasswort()).ToString());
    }

    public async Task EnsureAutoSyncReplicationAsync(string docId, string peerUrl, string db)
    {
        var alt = (await AdminJsonAsync($"{ReplikatorDb}/{Db(docId)}"))?.AsObject();
        var soll = AutoSyncDokument(docId, peerUrl, db);
        if (alt is not null && EndpunktUrl(alt["source"]) == EndpunktUrl(soll["source"])
            && EndpunktUrl(alt["target"]) == EndpunktUrl(soll["target"]) && AnmeldungGueltig(alt))
            return;
        if (alt?["_rev"] is JsonValue rev) soll["_rev"] = rev.GetValue<string>();
        await SchreibeReplikatorDokAsync(soll);
        _logger.LogInformation("Auto-Sync-Replikation {DocId} ({Peer}/{Db}) geschrieben", docId, peerUrl, db);
    }

    public async Task RemoveAutoSyncReplicationAsync(string docId)
    {
        var alt = await AdminJsonAsync($"{ReplikatorDb}/{Db(docId)}");
        if (alt?["_rev"] is JsonValue rev && await LoescheReplikatorDokAsync(docId, rev.GetValue<string>()))
            _logger.LogInformation("Auto-Sync-Replikation {DocId} entfernt", docId);
    }

    /// <summary>
    /// Schreibt die Auto-Sync-Replikationen neu, deren Anmeldung nicht mehr gilt (neuer Schluessel,
    /// neues Admin-Passwort); liefert ihre Anzahl.
    /// </summary>
    public async Task<int> RewriteAutoSyncReplicationsAsync()
    {
        if (!_signer.IsConfigured) return 0;
        var neu = 0;
        foreach (var doc in (await ReplikatorDokumenteAsync())
                     .Where(d => d["_id"]!.GetValue<string>().StartsWith(AutoSyncPraefix, StringComparison.Ordinal)))
        {
            if (AnmeldungGueltig(doc)) continue;
            var quelle = EndpunktUrl(doc["source"]);
            if (quelle is null || !Uri.TryCreate(quelle, UriKind.Absolute, out var uri)) continue;
            var soll = AutoSyncDokument(doc["_id"]!.GetValue<string>(), uri.GetLeftPart(UriPartial.Authority), EndpunktDb(doc["source"]));
            soll["_rev"] = doc["_rev"]!.GetValue<string>();
            await SchreibeReplikatorDokAsync(soll);
            neu++;
        }
        return neu;
    }

    // ------------------------------------------------------------------ System

    /// <summary>
    /// Prueft die CouchDB des Systems: Dienst laeuft (sonst gestartet), antwortet, Systemdatenbanken
    /// vorhanden, lauscht fuer die LAN-Peers.
    /// </summary>
    public IObservable<string> CheckSystem() => Observable.Create<string>(async (observer, ct) =>
    {
        observer.OnNext("Prüfe CouchDB...");
        if (_osTools.IsLinux)
        {
            var zustand = await _osTools.GetUnitStatusAsync("couchdb");
            if (zustand?.Active != true)
            {
                observer.OnNext("Starte CouchDB...");
                await _osTools.SystemdAsync("couchdb", SystemdAction.Enable);
                await _osTools.SystemdAsync("couchdb", SystemdAction.Start);
            }
        }
        if (!await WarteAufBereitschaftAsync(TimeSpan.FromMinutes(2), TimeSpan.FromSeconds(2), ct))
            throw new InvalidOperationException($"CouchDB antwortet nicht auf {_basis}.");
        var version = (await AdminJsonAsync(string.Empty, ct))?["version"]?.ToString() ?? "?";
        observer.OnNext($"CouchDB {version} bereit.");

        var angelegt = await EnsureSystemDatabasesAsync(ct);
        observer.OnNext(angelegt.Count > 0
            ? "Systemdatenbanken angelegt: " + string.Join(", ", angelegt) + "."
            : "Systemdatenbanken vorhanden.");
        observer.OnNext(await EnsureCouchBindAddressAsync()
            ? "CouchDB lauscht für das LAN."
            : "Hinweis: Bind-Adresse von CouchDB nicht gesetzt — LAN-Peers erreichen sie nicht.");
    });

    /// <summary>
    /// Bereitet das Upgrade von CouchDB 1.7 vor: das CouchDB-Paket wird aktualisiert, danach fehlen
    /// die Systemdatenbanken, die erst CouchDB 2 verlangt; sie werden angelegt.
    /// </summary>
    public IObservable<string> InstallCouch17() => Observable.Create<string>(async (observer, ct) =>
    {
        if (!_osTools.IsLinux)
            throw new PlatformNotSupportedException("Das CouchDB-Upgrade gibt es nur auf der Linux-Box.");
        // Wie bei ZenronoNextAktuell traegt die erste Zeile "quit N" den Exit-Code von pacman.
        int? pacmanExit = null;
        await _osTools.UpgradeApp("couchdb").ForEachAsync(zeile =>
        {
            observer.OnNext(zeile);
            if (pacmanExit is null && zeile.StartsWith("quit ", StringComparison.Ordinal)
                && int.TryParse(zeile.AsSpan(5).Trim(), out var exit))
                pacmanExit = exit;
        }, ct);
        if (pacmanExit is not null and not 0)
            throw new InvalidOperationException($"Das Update von CouchDB ist fehlgeschlagen (pacman endete mit Code {pacmanExit}).");
        if (!await WarteAufBereitschaftAsync(TimeSpan.FromMinutes(2), TimeSpan.FromSeconds(2), ct))
            throw new InvalidOperationException("CouchDB antwortet nach dem Upgrade nicht.");
        var angelegt = await EnsureSystemDatabasesAsync(ct);
        observer.OnNext(angelegt.Count > 0
            ? "Systemdatenbanken angelegt: " + string.Join(", ", angelegt) + "."
            : "Systemdatenbanken vorhanden.");
    });

    /// <summary>
    /// Raeumt nach dem Upgrade von 1.7 auf: Replikationsdokumente, die noch den Zustand "triggered"
    /// von CouchDB 1.7 tragen, werden erneuert (CouchDB 2+ schreibt diesen Zustand nicht mehr).
    /// </summary>
    public IObservable<string> CleanUpCouch17() => Observable.Create<string>(async (observer, ct) =>
    {
        var alt = (await ReplikatorDokumenteAsync(ct))
            .Where(d => d["_replication_state"]?.ToString() == "triggered")
            .Select(d => d["_id"]!.GetValue<string>()).ToList();
        foreach (var id in alt)
        {
            var erneuerung = await ErneuereReplikationsDokumentAsync(id, ct);
            observer.OnNext(erneuerung.Erneuert
                ? $"Replikation {id} aus CouchDB 1.7 erneuert."
                : $"Hinweis: Replikation {id} nicht erneuert ({erneuerung.Grund}).");
        }
        observer.OnNext($"Aufräumen nach CouchDB 1.7 abgeschlossen ({alt.Count} Replikation(en)).");
    });
}
