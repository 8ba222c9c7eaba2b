using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services.Replikation;

/// <summary>
/// Eigenpruefung: prueft GET {Basis}/_up - antwortet 200: die Instanz ist
/// erreichbar; kommt etwas anderes, wird der Hostfehler ZUERST geprueft
/// (Name aufloesbar), erst danach die Verbindung.
/// </summary>
public sealed class GegenstellenProbe : IGegenstellenProbe
{
    // Begrenzung je Pruefvorgang: eine nicht antwortende Gegenstelle blockiert
    // so keinen unbegrenzt langen Pfad.
    private static readonly TimeSpan Zeitlimit = TimeSpan.FromSeconds(10);

    private readonly ILogger<GegenstellenProbe> _logger;
    private readonly HttpClient _http;
    private readonly Func<string, CancellationToken, Task<System.Net.IPAddress[]>> _dnsAufloesen;

    public GegenstellenProbe(
        ILogger<GegenstellenProbe> logger,
        HttpClient? http = null,
        Func<string, CancellationToken, Task<System.Net.IPAddress[]>>? dnsAufloesen = null)
    {
        _logger = logger;
        _http = http ?? new HttpClient { Timeout = Zeitlimit };
        _dnsAufloesen = dnsAufloesen ?? ((host, ct) => System.Net.Dns.GetHostAddressesAsync(host, ct));
    }

    public async Task<GegenstellenBefund> PruefeAsync(Uri basis, CancellationToken ct)
    {
        var host = basis.Host;

        // Name zuerst aufloesen: der wichtigste Hostfehler - Ziel falsch
        // eingetragen. Eine IP-Adresse als Ziel kommt ohne DNS aus.
        if (!System.Net.IPAddress.TryParse(host, out _))
            try
            {
                // An empty address list is treated the same as a resolution exception.
                if ((await _dnsAufloesen(host, ct)).Length == 0)
                    return new GegenstellenBefund(false, "dns", $"{host}: Name nicht aufloesbar (keine Adresse)");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (ex is System.Net.Sockets.SocketException or ArgumentException)
            {
                _logger.LogDebug(ex, "Eigenpruefung: {Host} nicht aufloesbar", host);
                return new GegenstellenBefund(false, "dns", $"{host}: Name nicht aufloesbar");
            }

        var up = new Uri(basis, "/_up");
        try
        {
            using var zeit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The time limit is applied per request as well, because an injected HttpClient may
            // have no timeout of its own.
            zeit.CancelAfter(Zeitlimit);
            using var anfrage = new HttpRequestMessage(HttpMethod.Get, up);
            using var antwort = await _http.SendAsync(anfrage, zeit.Token);
            var status = (int)antwort.StatusCode;
            return antwort.IsSuccessStatusCode
                ? new GegenstellenBefund(true, null, $"{host}: /_up {status}")
                : new GegenstellenBefund(false, "sonstig", $"{host}: /_up antwortet {status}");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        // Unterscheidung allein nach Typ, nicht nach Meldungstext.
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            _logger.LogDebug(ex, "Eigenpruefung: {Url} nicht erreichbar", up);
            return new GegenstellenBefund(false, "verbindung", $"{host}: keine Verbindung ({ex.GetType().Name})");
        }
    }
}
