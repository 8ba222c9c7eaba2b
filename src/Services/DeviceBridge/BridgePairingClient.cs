/*
 * Pairs this counter PC with a server, keeping the whole pairing state in the config under
 * DeviceBridge.Pairing. KoppelnAsync adds the server address to AllowFrom, stores a "pending"
 * state, awaits the firewall update and posts a request, keeping the pairing id the server
 * returns. NachfassenAsync then polls that id. On "confirmed", it saves a secret to the config and
 * only afterwards posts it to the complete endpoint. Every outcome is written back through Merken
 * or Fehlschlag, leaving a status of "pending", "abgelehnt", "gekoppelt" or "fehler".
 * NachfassenAsync only acts after a KoppelnAsync that left "pending" with an id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services.DeviceBridge;

/// <summary>
/// Die Kopplung des Schalter-PCs — der Schalter-PC meldet sich beim Server an, die Bestaetigung
/// passiert am Server; danach schickt der Schalter-PC sein Geheimnis selbst an den Server.
/// Der Schalter-PC haelt hoechstens eine Anfrage.
/// </summary>
public class BridgePairingClient
{
    private readonly IConfigService _configService;
    private readonly IUfwService _ufw;
    private readonly HttpClient _http;
    private readonly ILogger<BridgePairingClient> _logger;
    /// <summary>
    /// Optional; when it is absent or its PackageVersion is blank, Version() falls back to the
    /// assembly version.
    /// </summary>
    private readonly IOsToolsService? _osTools;

    public BridgePairingClient(IConfigService configService, IUfwService ufw, HttpClient http, ILogger<BridgePairingClient> logger, IOsToolsService? osTools = null)
    {
        _configService = configService;
        _ufw = ufw;
        _http = http;
        _logger = logger;
        _osTools = osTools;
    }

    /// <summary>Eine Anfrage an den Server: Adresse merken, die Firewall freigeben, anmelden.</summary>
    public async Task<BridgePairingState> KoppelnAsync(string serverAdresse, CancellationToken ct)
    {
        // The trimmed address is used both for the AllowFrom entry and in every later URL, so "
        // host " and "host" count as the same server.
        string adresse = serverAdresse.Trim();
        BridgePairingState stand = new() { ServerAddress = adresse, Status = "pending", Seit = DateTime.UtcNow };
        List<string> aliase = [];
        _configService.Update(config =>
        {
            DeviceBridgeConfig bridge = config.DeviceBridge;
            // Die Serveradresse als erlaubte Herkunft eintragen.
            if (!bridge.AllowFrom.Contains(adresse)) { bridge.AllowFrom.Add(adresse); }
            // Any earlier pairing is overwritten here, before the request, with a state that has
            // no PairingId yet; NachfassenAsync ignores such a state.
            bridge.Pairing = stand;
            // Die Geraetenamen gehen mit der Anfrage an den Server.
            aliase = bridge.Devices.Select(d => d.Alias).Where(a => !String.IsNullOrWhiteSpace(a)).ToList();
        });
        // This call sits outside the try, so an exception from it reaches the caller instead of
        // becoming a "fehler" state.
        await _ufw.UpdateUfwAsync();
        // Every exception in here, including cancellation through ct or a body that is not JSON,
        // ends as "fehler" with the exception message.
        try
        {
            using HttpResponseMessage resp = await _http.PostAsJsonAsync(
                $"https://{adresse}/api/v1/bridge-pairing/request",
                new { kasse = KassenName(), port = 3000, aliase, version = Version() },
                ct);
            if (!resp.IsSuccessStatusCode) { return Fehlschlag(stand, $"Server antwortete mit {(int)resp.StatusCode}."); }
            string body = await resp.Content.ReadAsStringAsync(ct);
            using JsonDocument doc = JsonDocument.Parse(body);
            // A missing id, or one that is not a JSON string, yields an empty PairingId and
            // therefore a failure.
            stand.PairingId = Feld(doc.RootElement, "id") ?? String.Empty;
            if (String.IsNullOrEmpty(stand.PairingId)) { return Fehlschlag(stand, "Server lieferte keine Kopplungsnummer."); }
            Merken(stand);
            _logger.LogInformation("Kopplung bei {Server} angefragt ({Id})", adresse, stand.PairingId);
            return stand;
        }
        catch (Exception ex) { return Fehlschlag(stand, ex.Message); }
    }

    /// <summary>Fragt eine offene Anfrage nach und schickt das Geheimnis, sobald der Server bestaetigt hat.</summary>
    public async Task<BridgePairingState> NachfassenAsync(CancellationToken ct)
    {
        BridgePairingState? stand = _configService.CurrentConfig.DeviceBridge.Pairing;
        // Without a pending state that has an id, the stored state, or a fresh empty one, is
        // returned without any network call.
        if (stand is null || String.IsNullOrEmpty(stand.PairingId) || stand.Status != "pending")
        { return stand ?? new BridgePairingState(); }
        try
        {
            using HttpResponseMessage resp = await _http.GetAsync($"https://{stand.ServerAddress}/api/v1/bridge-pairing/{stand.PairingId}/status", ct);
            // A failed status query leaves the state untouched and still "pending", so the next
            // call simply asks again.
            if (!resp.IsSuccessStatusCode) { return stand; }
            string body = await resp.Content.ReadAsStringAsync(ct);
            using JsonDocument? doc = JsonDocument.Parse(body);
            string? status = Feld(doc.RootElement, "status");
            if (String.Equals(status, "rejected", StringComparison.OrdinalIgnoreCase))
            {
                stand.Status = "abgelehnt";
                Merken(stand);
                return stand;
            }
            // Any status other than rejected or confirmed, such as "pending", returns the state
            // unchanged.
            if (!String.Equals(status, "confirmed", StringComparison.OrdinalIgnoreCase)) { return stand; }

            // Das Geheimnis wird zuerst festgeschrieben und erst dann zum Server geschickt; ein schon
            // vorhandenes Geheimnis bleibt erhalten.
            AppConfig current = _configService.CurrentConfig;
            // An existing secret is kept, so repeated attempts always send the same value.
            if (String.IsNullOrWhiteSpace(current.DeviceBridge.Secret))
            {
                current.DeviceBridge.Secret = GeheimnisErzeugen();
            }
            string geheimnis = current.DeviceBridge.Secret!;

            // Vor dem Abschicken: die Kopplung zuerst festschreiben.
            current.DeviceBridge.Pairing = stand;
            // The secret and the pairing are persisted before they are sent; if saving fails,
            // nothing leaves the machine.
            if (!_configService.TrySave(current))
            { return Fehlschlag(stand, "Geheimnis konnte nicht gespeichert werden — es wurde nichts gesendet."); }

            using HttpResponseMessage done = await _http.PostAsJsonAsync(
                $"https://{stand.ServerAddress}/api/v1/bridge-pairing/{stand.PairingId}/complete",
                new { geheimnis },
                ct);
            // On refusal, the secret stays saved but Status becomes "fehler", so later
            // NachfassenAsync calls return early and only a new KoppelnAsync starts over.
            if (!done.IsSuccessStatusCode)
            { return Fehlschlag(stand, $"Schluessel wurde nicht angenommen ({(int)done.StatusCode})."); }
            stand.Status = "gekoppelt";
            Merken(stand);
            _logger.LogInformation("Kopplung mit {Server} abgeschlossen", stand.ServerAddress);
            return stand;
        }
        catch (Exception ex) { return Fehlschlag(stand, ex.Message); }
    }

    /// <summary>Liest ein Textfeld ohne Beachtung der Gross-/Kleinschreibung des Namens.</summary>
    private static string? Feld(JsonElement wurzel, string name)
    {
        // The first property whose name matches case-insensitively decides the result; a
        // non-string value yields null rather than its text.
        if (wurzel.ValueKind != JsonValueKind.Object) { return null; }
        foreach (JsonProperty p in wurzel.EnumerateObject())
        {
            if (String.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            { return p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : null; }
        }
        return null;
    }

    /// <summary>
    /// Replaces the whole stored pairing object with the given one.
    /// </summary>
    private void Merken(BridgePairingState stand) =>
        _configService.Update(config => config.DeviceBridge.Pairing = stand);

    private string KassenName()
    {
        AppConfig config = _configService.CurrentConfig;
        string? ort = config.DatabaseName?.Trim();
        // For example, DatabaseName " Mitte " with SystemId 7 gives "Mitte (7)", and an empty name
        // gives "Kasse 7".
        return !String.IsNullOrEmpty(ort) ? $"{ort} ({config.SystemId})" : $"Kasse {config.SystemId}";
    }

    /// <summary>
    /// Die Version des ausgelieferten Pakets, sonst die Version der Assembly.
    /// </summary>
    private string Version() =>
        _osTools?.PackageVersion is { } paketVersion && !String.IsNullOrWhiteSpace(paketVersion)
            ? paketVersion
            : Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unbekannt";

    /// <summary>
    /// Ein neues Geheimnis: 32 Zufallsbytes als URL-sicheres Base64, gekuerzt auf 24 Zeichen.
    /// </summary>
    public static string GeheimnisErzeugen()
    {
        byte[] bytes = RandomNumberGenerator.GetBytes(32);
        // 32 bytes give 44 Base64 characters ending in one '='. After the swaps and trim, 43
        // remain and the first 24 are kept, each from A–Z, a–z, 0–9, '-' and '_'.
        return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=')[..24];
    }

    /// <summary>
    /// Marks the state "fehler", stores the reason, persists it and logs it; the same object is
    /// returned to the caller.
    /// </summary>
    private BridgePairingState Fehlschlag(BridgePairingState stand, string grund)
    {
        stand.Status = "fehler";
        stand.Fehler = grund;
        Merken(stand);
        _logger.LogWarning("Kopplung mit {Server} fehlgeschlagen: {Grund}", stand.ServerAddress, grund);
        return stand;
    }
}
