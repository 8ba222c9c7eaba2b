/*
 * Talks to a local service on the loopback address: it fetches pending print jobs for one printer
 * identifier and posts back each job's result. AbholenAsync turns the HTTP status and the JSON
 * envelope into an AbholAntwort of kind Auftrag, Nichts or Fehler. Transport errors, timeouts and
 * bad JSON become Fehler, while a cancellation requested by the caller is rethrown.
 * MeldeErgebnisAsync sends the outcome with PascalCase field names and reports acceptance as a
 * bool. The second constructor takes a ready HttpClient, so its handler and timeout are the
 * caller's choice.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using PrisaVan.Services.AutoUpdate;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services.WindowsDrucker;

// HTTP-Client fuer die Windows-Drucker-Endpunkte des lokalen Core hinter der Loopback-Adresse.
public sealed class WindowsDruckerCoreClient : IWindowsDruckerCoreClient
{
    /// <summary>Zeitgrenze jeder Anfrage.</summary>
    internal static readonly TimeSpan Zeitgrenze = TimeSpan.FromSeconds(40);

    /// <summary>
    /// The URL carries no port, so the HTTPS default applies. Identifiers are appended after the
    /// trailing slash.
    /// </summary>
    internal const string Basis = "https://127.0.0.1/rest/win-drucker/";

    /// <summary>
    /// A null naming policy keeps the C# property names, so the result body goes out as AuftragId,
    /// Erfolg and Fehler rather than in the camelCase web default.
    /// </summary>
    private static readonly JsonSerializerOptions PascalCase = new() { PropertyNamingPolicy = null };

    private readonly HttpClient _http;
    private readonly ILogger<WindowsDruckerCoreClient> _logger;

    /// <summary>Produktivkonstruktor; der Handler kommt von
    /// <see cref="BetriebsruheClient.ErzeugeHandler"/>.</summary>
    [ActivatorUtilitiesConstructor]
    public WindowsDruckerCoreClient(ILogger<WindowsDruckerCoreClient> logger)
        : this(logger, new HttpClient(BetriebsruheClient.ErzeugeHandler()) { Timeout = Zeitgrenze })
    {
    }

    public WindowsDruckerCoreClient(ILogger<WindowsDruckerCoreClient> logger, HttpClient http)
    {
        _logger = logger;
        _http = http;
    }

    public async Task<AbholAntwort> AbholenAsync(string kennung, int warteSekunden, CancellationToken ct)
    {
        try
        {
            // The identifier is URL-escaped. If the server holds the request longer than the
            // client timeout (40 seconds in the production constructor), a TaskCanceledException
            // follows and becomes Fehler, because ct was not cancelled.
            using var antwort = await _http.GetAsync(
                $"{Basis}{Uri.EscapeDataString(kennung)}/abholen?warteSekunden={warteSekunden}", ct);
            // Only 200 counts; any other status, including other 2xx codes such as 204, becomes
            // Fehler carrying the numeric code.
            if (antwort.StatusCode != HttpStatusCode.OK)
            {
                return new AbholAntwort(AbholArt.Fehler, null, $"HTTP {(int)antwort.StatusCode}");
            }
            var json = await antwort.Content.ReadAsStringAsync(ct);
            // Malformed JSON throws JsonException, which the catch below turns into Fehler.
            using var dok = JsonDocument.Parse(json);
            var wurzel = dok.RootElement;
            if (wurzel.ValueKind != JsonValueKind.Object)
            {
                return new AbholAntwort(AbholArt.Fehler, null, "Antwort ist kein ApiResponse-Umschlag");
            }
            // Only an explicit false stops here; a missing, true or non-boolean success field lets
            // processing continue.
            if (Feld(wurzel, "success") is { } erfolg && erfolg.ValueKind == JsonValueKind.False)
            {
                // If errorMessage is missing or not a string, a fixed fallback text is used.
                return new AbholAntwort(AbholArt.Fehler, null, Text(Feld(wurzel, "errorMessage")) ?? "Core meldet einen Fehler");
            }
            // A missing or null data field means no job is waiting; this is the normal empty
            // result of a poll.
            if (Feld(wurzel, "data") is not { } daten || daten.ValueKind == JsonValueKind.Null)
            {
                return new AbholAntwort(AbholArt.Nichts, null, null);
            }
            if (daten.ValueKind != JsonValueKind.Object)
            {
                return new AbholAntwort(AbholArt.Fehler, null, "data ist kein Auftrag");
            }
            // auftragId must be a non-empty string and daten a string, which may be empty. druckId
            // defaults to "". For example, {"auftragId":"7","daten":""} gives an Auftrag, while
            // "auftragId":7 (a number) counts as missing.
            var id = Text(Feld(daten, "auftragId"));
            var druckId = Text(Feld(daten, "druckId")) ?? "";
            var inhalt = Text(Feld(daten, "daten"));
            if (string.IsNullOrEmpty(id) || inhalt is null)
            {
                return new AbholAntwort(AbholArt.Fehler, null, "Auftrag ohne AuftragId oder Daten");
            }
            return new AbholAntwort(AbholArt.Auftrag, new WindowsDruckAuftrag(id, druckId, inhalt), null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Abbruch durch den Aufrufer wird weitergereicht
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException)
        {
            // Logged only at debug level, since failed polls can repeat on every attempt.
            _logger.LogDebug(ex, "Windows-Drucker {Kennung}: Abholen beim lokalen Core gescheitert", kennung);
            return new AbholAntwort(AbholArt.Fehler, null, ex.Message);
        }
    }

    public async Task<bool> MeldeErgebnisAsync(string kennung, string auftragId, bool erfolg, string fehler, CancellationToken ct)
    {
        try
        {
            var koerper = new ErgebnisBody(auftragId, erfolg, fehler);
            using var antwort = await _http.PostAsJsonAsync(Basis + Uri.EscapeDataString(kennung) + "/ergebnis", koerper, PascalCase, ct);
            if (!antwort.IsSuccessStatusCode)
            {
                _logger.LogWarning("Windows-Drucker {Kennung}: Core nahm das Ergebnis von Auftrag {AuftragId} nicht an (HTTP {Status}).",
                    kennung, auftragId, (int)antwort.StatusCode);
            }
            // A rejected result returns false instead of throwing, leaving any retry to the
            // caller.
            return antwort.IsSuccessStatusCode;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only HttpRequestException and TaskCanceledException are caught here; other
            // exceptions reach the caller.
            _logger.LogDebug(ex, "Windows-Drucker {Kennung}: Ergebnis von Auftrag {AuftragId} nicht zugestellt", kennung, auftragId);
            return false;
        }
    }

    // Liest ein Feld eines JSON-Objekts ohne Beachtung der Gross-/Kleinschreibung.
    private static JsonElement? Feld(JsonElement objekt, string name)
    {
        // Linear scan; if names differ only in case, the first match in document order wins.
        foreach (var eigenschaft in objekt.EnumerateObject())
        {
            if (string.Equals(eigenschaft.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return eigenschaft.Value;
            }
        }
        return null;
    }

    /// <summary>
    /// Missing values and non-string kinds both give null, so callers cannot tell an absent field
    /// from a wrongly typed one.
    /// </summary>
    private static string? Text(JsonElement? e) =>
        e is { ValueKind: JsonValueKind.String } s ? s.GetString() : null;

    // Rueckmeldung an den Core, Feldnamen in PascalCase.
    private sealed record ErgebnisBody(string AuftragId, bool Erfolg, string Fehler);
}
