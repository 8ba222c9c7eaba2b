/*
 * Queries a local checkout endpoint over HTTPS and reduces the answer to one of three outcomes
 * plus an optional measurement. AbfragenAsync sorts the response by status code and content type,
 * then passes a JSON body to Lies. Lies checks every required field through Feld and the typed
 * helpers Zahl, Wahrheit and Zeit. Any exception, a timeout included, ends as NichtMessbar rather
 * than propagating. The three-second limit is set twice: as HttpClient.Timeout in the default
 * constructor and as a linked cancellation per call, so an injected HttpClient is bounded too.
 */
using System.Globalization;
using PrisaVan.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services.AutoUpdate;

/// <summary>
/// Fragt <c>GET /rest/betriebsruhe</c> an der lokalen Kasse ab.
/// 200 mit JSON ist eine Messung; 404 oder 200 ohne JSON heißt, dass es den
/// Endpunkt nicht gibt; jeder andere Ausgang ist
/// <see cref="BetriebsruheAbfrage.NichtMessbar"/>.
/// </summary>
public class BetriebsruheClient : IBetriebsruheClient
{
    internal const string Url = "https://127.0.0.1/rest/betriebsruhe";

    internal static readonly TimeSpan Zeitgrenze = TimeSpan.FromSeconds(3);

    private readonly ILogger<BetriebsruheClient> _logger;
    private readonly HttpClient _http;

    /// <summary>
    /// With two public constructors, this attribute makes dependency injection pick the logger-only
    /// one and build its own HttpClient.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public BetriebsruheClient(ILogger<BetriebsruheClient> logger)
        : this(logger, new HttpClient(ErzeugeHandler()) { Timeout = Zeitgrenze })
    {
    }

    /// <summary>
    /// Die Kasse trägt ein selbstsigniertes Zertifikat; ein fehlerhaftes
    /// Zertifikat wird nur für Anfragen an die lokale Schleife angenommen.
    /// Umleitungen werden nicht verfolgt.
    /// </summary>
    internal static HttpClientHandler ErzeugeHandler()
    {
        // Any certificate is accepted when the request URI is a loopback address. For other hosts,
        // only a chain without policy errors passes.
        return new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (anfrage, _, _, fehler)
                => fehler == System.Net.Security.SslPolicyErrors.None
                   || anfrage.RequestUri?.IsLoopback == true,
            // Eine Umleitung (etwa auf eine Startseite) ist nicht die erwartete Antwort.
            AllowAutoRedirect = false,
        };
    }

    /// <summary>
    /// Lets a caller supply its own HttpClient. The per-call limit in AbfragenAsync still applies
    /// to it.
    /// </summary>
    public BetriebsruheClient(ILogger<BetriebsruheClient> logger, HttpClient http)
    {
        _logger = logger;
        _http = http;
    }

    public async Task<(BetriebsruheAbfrage Lage, Models.BetriebsruheMessung? Messung)> AbfragenAsync(
        CancellationToken ct = default)
    {
        try
        {
            // The linked source fires on the caller's token or after Zeitgrenze. A caller
            // cancellation also lands in the catch and returns NichtMessbar instead of throwing.
            using var grenze = CancellationTokenSource.CreateLinkedTokenSource(ct);
            grenze.CancelAfter(Zeitgrenze);
            using var antwort = await _http.GetAsync(Url, grenze.Token);

            // A 404 counts as a missing endpoint. Any other non-200 status, including a 3xx that
            // is no longer followed, counts as unmeasurable.
            if (antwort.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return (BetriebsruheAbfrage.NichtVorhanden, null);
            }

            if (antwort.StatusCode != System.Net.HttpStatusCode.OK)
            {
                _logger.LogDebug("Betriebsruhe-Abfrage: HTTP {Status}", (int)antwort.StatusCode);
                return (BetriebsruheAbfrage.NichtMessbar, null);
            }

            // A 200 without Content-Type is counted as unmeasurable. A 200 with a non-JSON type,
            // such as text/html, is counted as a missing endpoint.
            var mediaType = antwort.Content.Headers.ContentType?.MediaType;
            if (mediaType is null)
            {
                _logger.LogDebug("Betriebsruhe-Abfrage: HTTP 200 ohne Content-Type");
                return (BetriebsruheAbfrage.NichtMessbar, null);
            }

            if (!IstJson(mediaType))
            {
                // Eine Seite statt JSON: der Endpunkt fehlt auf dieser Kasse.
                _logger.LogDebug(
                    "Betriebsruhe-Abfrage: HTTP 200 mit {Typ} statt JSON — Endpunkt nicht vorhanden",
                    mediaType);
                return (BetriebsruheAbfrage.NichtVorhanden, null);
            }

            // The body read uses the same token, so a slow body only gets the time left from the
            // same three seconds.
            var json = await antwort.Content.ReadAsStringAsync(grenze.Token);
            var messung = Lies(json);
            return messung is null
                ? (BetriebsruheAbfrage.NichtMessbar, null)
                : (BetriebsruheAbfrage.Gemessen, messung);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Betriebsruhe-Abfrage fehlgeschlagen");
            return (BetriebsruheAbfrage.NichtMessbar, null);
        }
    }

    private static bool IstJson(string mediaType)
    {
        // Accepts application/json and suffix types such as application/problem+json. Parameters
        // like charset are not part of MediaType, so they do not interfere.
        return mediaType.Equals("application/json", StringComparison.OrdinalIgnoreCase)
            || mediaType.EndsWith("+json", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Die Feldnamen werden ohne Groß-/Kleinschreibung zugeordnet. Zeiten ohne
    /// Offset werden als UTC gelesen. Fehlt ein Feld oder passt sein Typ nicht,
    /// gibt es keine Messung.
    /// </summary>
    internal static Models.BetriebsruheMessung? Lies(string json)
    {
        try
        {
            using var dokument = System.Text.Json.JsonDocument.Parse(json);
            var wurzel = dokument.RootElement;
            if (wurzel.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return null;
            }

            // All six fields must be present and valid, and checking stops at the first failure.
            // Example: offeneBons set to -1 gives null. Both times set to null still give a
            // measurement, with null times.
            if (!Zahl(wurzel, "offeneBons", out var offeneBons)
                || !Zahl(wurzel, "offeneTische", out var offeneTische)
                || !Zahl(wurzel, "laufendeUhren", out var laufendeUhren)
                || !Wahrheit(wurzel, "abschlussLaeuft", out var abschlussLaeuft)
                || !Zeit(wurzel, "letzteAktivitaetUtc", out var letzteAktivitaet)
                || !Zeit(wurzel, "letzteBuchungUtc", out var letzteBuchung))
            {
                return null;
            }

            return new Models.BetriebsruheMessung(offeneBons, offeneTische, laufendeUhren,
                abschlussLaeuft, letzteAktivitaet, letzteBuchung);
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON gives no measurement, which AbfragenAsync reports as NichtMessbar.
            return null;
        }
    }

    private static bool Feld(System.Text.Json.JsonElement o, string name, out System.Text.Json.JsonElement wert)
    {
        // Linear scan where the first case-insensitive match wins. Given both "offeneBons" and
        // "OFFENEBONS", the earlier key is used.
        foreach (var eintrag in o.EnumerateObject())
        {
            if (string.Equals(eintrag.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                wert = eintrag.Value;
                return true;
            }
        }

        wert = default;
        return false;
    }

    /// <summary>
    /// Rejects fractions such as 1.5, numbers beyond the Int32 range, and negative values.
    /// </summary>
    private static bool Zahl(System.Text.Json.JsonElement o, string name, out int wert)
    {
        wert = 0;
        return Feld(o, name, out var element)
            && element.ValueKind == System.Text.Json.JsonValueKind.Number
            && element.TryGetInt32(out wert)
            && wert >= 0;
    }

    private static bool Wahrheit(System.Text.Json.JsonElement o, string name, out bool wert)
    {
        wert = false;
        if (!Feld(o, name, out var element))
        {
            return false;
        }

        // Only JSON literals true and false count. A string "true" is rejected.
        if (element.ValueKind == System.Text.Json.JsonValueKind.True)
        {
            wert = true;
            return true;
        }

        if (element.ValueKind == System.Text.Json.JsonValueKind.False)
        {
            return true;
        }

        return false;
    }

    private static bool Zeit(System.Text.Json.JsonElement o, string name, out DateTime? wert)
    {
        wert = null;
        if (!Feld(o, name, out var element))
        {
            return false;
        }

        // An explicit null is valid and yields a null time. An absent field fails the whole
        // measurement.
        if (element.ValueKind == System.Text.Json.JsonValueKind.Null)
        {
            return true;
        }

        if (element.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            return false;
        }

        // A string with an offset is converted to UTC, so 12:00 at +02:00 becomes 10:00. A string
        // without an offset is taken as UTC unchanged.
        if (!DateTime.TryParse(
                element.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var beleg))
        {
            return false;
        }

        wert = DateTime.SpecifyKind(beleg, DateTimeKind.Utc);
        return true;
    }
}
