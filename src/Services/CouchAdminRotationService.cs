using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using PrisaVan.Interfaces;
using PrisaVan.Models;

namespace PrisaVan.Services;

/// <summary>
/// Rotation des CouchDB-Admin-Passworts in zwei Schritten: <see cref="PrepareAsync"/> legt ein
/// neues Passwort als "vorbereitet" in der Config ab, <see cref="PromoteAsync"/> setzt es in
/// CouchDB und übernimmt es erst dann als gültiges Passwort. Bricht etwas dazwischen ab, bleibt das
/// vorbereitete Passwort liegen und die Übernahme wird später erneut versucht.
/// </summary>
public sealed class CouchAdminRotationService : ICouchAdminRotationService
{
    internal const string CouchDbUrl = "http://127.0.0.1:5984";

    /// <summary>Länge eines neuen Passworts (Buchstaben und Ziffern).</summary>
    internal const int PasswortLaenge = 32;

    private const string Zeichen = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";

    private readonly ILogger<CouchAdminRotationService> _logger;
    private readonly IConfigService _config;
    private readonly IOsToolsService _os;
    private readonly IZenronoService _zenrono;
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _einzeln = new(1, 1);

    public CouchAdminRotationService(
        ILogger<CouchAdminRotationService> logger,
        IConfigService config,
        IOsToolsService os,
        IZenronoService zenrono,
        HttpClient http)
    {
        _logger = logger;
        _config = config;
        _os = os;
        _zenrono = zenrono;
        _http = http;
    }

    /// <summary>
    /// True, wenn danach ein vorbereitetes Passwort offen ist (neu angelegt oder schon vorhanden).
    /// Ist bereits ein eigenes Passwort in Gebrauch, gibt es nichts vorzubereiten (false).
    /// </summary>
    public Task<bool> PrepareAsync()
    {
        // Ohne lokale CouchDB (Windows) gibt es kein Admin-Passwort zu drehen.
        if (!_os.IsLinux)
            return Task.FromResult(false);

        var cfg = _config.CurrentConfig;
        if (!string.IsNullOrEmpty(cfg.PendingCouchAdminPassword))
        {
            _logger.LogInformation("CouchAdminRotation: vorbereitetes Passwort ist noch offen — es wird weiter übernommen");
            return Task.FromResult(true);
        }
        if (!string.IsNullOrEmpty(cfg.CouchAdminPassword))
        {
            _logger.LogDebug("CouchAdminRotation: eigenes Admin-Passwort schon in Gebrauch — nichts vorzubereiten");
            return Task.FromResult(false);
        }

        cfg.PendingCouchAdminPassword = RandomNumberGenerator.GetString(Zeichen, PasswortLaenge);
        if (!_config.TrySave(cfg))
        {
            // Not kept in memory either: a password that is lost on restart must never reach CouchDB.
            cfg.PendingCouchAdminPassword = null;
            _logger.LogWarning("CouchAdminRotation: neues Passwort nicht speicherbar — Rotation verschoben");
            return Task.FromResult(false);
        }

        _logger.LogInformation("CouchAdminRotation: neues Admin-Passwort vorbereitet (altes Standard-Passwort wird abgelöst)");
        return Task.FromResult(true);
    }

    /// <summary>
    /// Setzt das vorbereitete Passwort in CouchDB (angemeldet mit dem bisherigen) und übernimmt es,
    /// sobald CouchDB es bei einer Anmeldung annimmt. Kennt CouchDB es schon (ein früherer Lauf
    /// brach nach dem Setzen ab), wird es nur noch übernommen.
    /// </summary>
    public async Task<RotationOutcome> PromoteAsync()
    {
        await _einzeln.WaitAsync();
        try
        {
            var cfg = _config.CurrentConfig;
            var neu = cfg.PendingCouchAdminPassword;
            if (string.IsNullOrEmpty(neu) || !_os.IsLinux)
                return RotationOutcome.NothingPending;

            var kenntNeues = await AnmeldungAsync(neu);
            if (kenntNeues is null)
                return RotationOutcome.StillPending;

            if (kenntNeues == false)
            {
                var gesetzt = await SetzenAsync(CouchAdminCredentials.PasswordFor(cfg), neu);
                if (gesetzt != RotationOutcome.Promoted)
                    return gesetzt;
                // CouchDB must accept the new password before it becomes the valid one.
                if (await AnmeldungAsync(neu) != true)
                {
                    _logger.LogWarning("CouchAdminRotation: CouchDB nimmt das neue Passwort nach dem Setzen noch nicht an — später erneut");
                    return RotationOutcome.StillPending;
                }
            }

            cfg.CouchAdminPassword = neu;
            cfg.PendingCouchAdminPassword = null;
            if (!_config.TrySave(cfg))
            {
                // CouchDB already uses the new password; the next attempt finds it known and saves again.
                cfg.PendingCouchAdminPassword = neu;
                _logger.LogError("CouchAdminRotation: CouchDB nutzt das neue Passwort, aber die Config ist nicht speicherbar — erneuter Versuch folgt");
                return RotationOutcome.Failed;
            }

            _logger.LogInformation("CouchAdminRotation: neues Admin-Passwort übernommen");
            // Die Kassen-Konfigurationen tragen das Admin-Passwort; sie ziehen nach.
            await _zenrono.GleicheCouchLocalKeyInWebConfigAbAsync();
            return RotationOutcome.Promoted;
        }
        finally
        {
            _einzeln.Release();
        }
    }

    /// <summary>
    /// Meldet sich als Admin an: true angenommen, false abgelehnt (401), null CouchDB nicht
    /// erreichbar oder unklare Antwort.
    /// </summary>
    private async Task<bool?> AnmeldungAsync(string passwort)
    {
        try
        {
            using var antwort = await _http.PostAsJsonAsync($"{CouchDbUrl}/_session",
                new { name = CouchAdminCredentials.User, password = passwort });
            if (antwort.StatusCode == HttpStatusCode.Unauthorized)
                return false;
            if (!antwort.IsSuccessStatusCode)
            {
                _logger.LogWarning("CouchAdminRotation: Anmeldung an CouchDB mit HTTP {Status} beantwortet", (int)antwort.StatusCode);
                return null;
            }
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _logger.LogInformation("CouchAdminRotation: CouchDB nicht erreichbar ({Fehler}) — Übernahme bleibt offen", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Setzt das Admin-Passwort über die Konfigurations-API, angemeldet mit dem bisherigen.
    /// Promoted heißt hier nur: CouchDB hat die Änderung angenommen.
    /// </summary>
    private async Task<RotationOutcome> SetzenAsync(string bisher, string neu)
    {
        using var anfrage = new HttpRequestMessage(HttpMethod.Put,
            $"{CouchDbUrl}/_node/_local/_config/admins/{CouchAdminCredentials.User}")
        {
            Content = JsonContent.Create(neu),
        };
        anfrage.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{CouchAdminCredentials.User}:{bisher}")));
        try
        {
            using var antwort = await _http.SendAsync(anfrage);
            if (antwort.IsSuccessStatusCode)
                return RotationOutcome.Promoted;
            if (antwort.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                // Neither the new nor the current password is accepted: waiting does not help.
                _logger.LogError("CouchAdminRotation: CouchDB lehnt das bisherige Admin-Passwort ab (HTTP {Status}) — das neue lässt sich nicht setzen",
                    (int)antwort.StatusCode);
                return RotationOutcome.Failed;
            }
            _logger.LogWarning("CouchAdminRotation: Setzen des Passworts mit HTTP {Status} beantwortet — später erneut", (int)antwort.StatusCode);
            return RotationOutcome.StillPending;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _logger.LogInformation("CouchAdminRotation: CouchDB beim Setzen nicht erreichbar ({Fehler}) — später erneut", ex.Message);
            return RotationOutcome.StillPending;
        }
    }
}
