/*
 * Screens requests on admin and till routes before handing them on. A destructive route first
 * needs an allowed caller address, meaning loopback or one of the machine's own networks. A
 * protected route then needs a same-site origin, and a till route needs an origin that passes the
 * configured allowed and forbidden host lists. Any failed check logs the reason and answers 403
 * without calling the next middleware. The list of networks is cached and shared by all requests
 * through this instance, so reading and refreshing it happen under a lock.
 */
using System.Diagnostics;
using PrisaVan.Interfaces;
using PrisaVan.Models;

namespace PrisaVan.Middleware;

/// <summary>
/// Der Einlass der Admin-API: prueft Netz und Herkunft der Anfragen auf geschuetzte Routen.
///
/// Die Antwort ist bewusst unspezifisch: Wer WARUM abgewiesen wird, findet nur in unserem Protokoll.
/// </summary>
public class AdminZugriffMiddleware
{
    /// <summary>Was die Netzwerkkarte hergibt, aendert sich selten – die Netze werden zwischengespeichert.</summary>
    private static readonly TimeSpan CacheDauer = TimeSpan.FromSeconds(30);

    private readonly RequestDelegate _next;
    private readonly ILogger<AdminZugriffMiddleware> _logger;
    /// <summary>
    /// Supplies the own networks; when the constructor gets no delegate, it falls back to
    /// AdminZugriffPolicy.EigeneNetze.
    /// </summary>
    private readonly Func<IReadOnlyList<AdminZugriffPolicy.Netz>> _netzeLesen;
    /// <summary>
    /// May be null; step 2 then takes its host lists from a freshly constructed AppConfig.
    /// </summary>
    private readonly IConfigService? _konfig;
    /// <summary>
    /// Guards _netze and _gelesenMs together, so a request never sees a new list paired with an old
    /// read time.
    /// </summary>
    private readonly object _sperre = new();
    private IReadOnlyList<AdminZugriffPolicy.Netz> _netze = Array.Empty<AdminZugriffPolicy.Netz>();
    /// <summary>
    /// -1 marks "never read" and forces a read on the first destructive request.
    /// </summary>
    private long _gelesenMs = -1;
    /// <summary>
    /// Cache age comes from this monotonic stopwatch, so changes to the wall clock do not shorten
    /// or stretch the 30 seconds.
    /// </summary>
    private readonly Stopwatch _uhr = Stopwatch.StartNew();

    public AdminZugriffMiddleware(RequestDelegate next, ILogger<AdminZugriffMiddleware> logger,
        Func<IReadOnlyList<AdminZugriffPolicy.Netz>>? netzeLesen = null, IConfigService? konfig = null)
    {
        _konfig = konfig;
        _next = next;
        _logger = logger;
        _netzeLesen = netzeLesen ?? AdminZugriffPolicy.EigeneNetze;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var pfad = context.Request.Path.Value;
        var methode = context.Request.Method;

        // 1. Netzentscheid: destruktive Routen nur von Loopback, eigenem Netz oder Tunnel.
        if (AdminZugriffPolicy.IstDestruktiv(pfad, methode))
        {
            var adresse = AdminZugriffPolicy.EffektiveAdresse(context.Connection.RemoteIpAddress,
                context.Request.Headers["x-real-ip"].ToString());
            // IstErlaubt returns false for a null address, so an unknown caller is rejected here.
            if (!AdminZugriffPolicy.IstErlaubt(adresse, Netze()))
            {
                _logger.LogWarning("Admin-API: {Methode} auf eine geschuetzte Route von {Adresse} abgewiesen (weder Loopback noch eigenes Netz noch VPN)",
                    methode, adresse?.ToString() ?? "unbekannt");
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                context.Response.ContentType = "text/plain; charset=utf-8";
                await context.Response.WriteAsync("Diese Funktion ist nur von der Kasse selbst, aus dem lokalen Netz oder ueber den Support-Tunnel erreichbar.");
                return;
            }
        }

        // Herkunftsschranke (AdminHerkunftPolicy) fuer geschuetzte Routen.
        var geschuetzteRoute = AdminHerkunftPolicy.GeschuetzteRoute(pfad, methode);
        // A non-null result is the matched route name, which goes into the log line below.
        if (geschuetzteRoute != null)
        {
            var gesendet = context.Request.Headers.Origin.ToString();
            var fetchSite = context.Request.Headers["Sec-Fetch-Site"].ToString();
            if (AdminHerkunftPolicy.IstFremd(gesendet, fetchSite, context.Request.Headers.Host.ToString(),
                    context.Request.Headers["X-Forwarded-Proto"].ToString(), context.Request.Scheme))
            {
                _logger.LogWarning("Admin-API: {Methode} {Route} aus fremder Herkunft abgewiesen (Origin {Origin}, Sec-Fetch-Site {SecFetchSite}, Host {Host})",
                    methode, geschuetzteRoute, FuersLog(gesendet), FuersLog(fetchSite), FuersLog(context.Request.Headers.Host.ToString()));
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsJsonAsync(new
                {
                    fehler = "FREMDE_HERKUNFT",
                    hinweis = "Diese Funktion nimmt nur Anfragen der Kassen-Einrichtung selbst an, keine anderer Webseiten.",
                });
                return;
            }
        }

        // 2. Kassenwege mit Herkunftspruefung.
        if (AdminHerkunftPolicy.IstKassenwegMitHerkunftspruefung(pfad, methode))
        {
            var gesendet = context.Request.Headers.Origin.ToString();
            var fetchSite = context.Request.Headers["Sec-Fetch-Site"].ToString();
            // With no config service or no current config, both host lists fall back to the
            // AppConfig defaults.
            var konfig = _konfig?.CurrentConfig;
            var erlaubt = konfig?.AgentAllowedHosts ?? new AppConfig().AgentAllowedHosts;
            var verboten = konfig?.AgentVerboteneHosts ?? new AppConfig().AgentVerboteneHosts;
            if (AdminHerkunftPolicy.IstFremdeKassenwegHerkunft(gesendet, fetchSite, context.Request.Headers.Host.ToString(),
                    context.Request.Headers["X-Forwarded-Proto"].ToString(), context.Request.Scheme, erlaubt, verboten,
                    AdminHerkunftPolicy.EigeneKassenHosts(konfig?.TargetServerUrl, konfig?.AgentCloudUrl)))
            {
                // Treffer only feeds the log text here; it yields the matching pattern or null.
                _logger.LogWarning("Admin-API: {Methode} {Pfad} (Kassenweg) aus fremder Herkunft abgewiesen (Origin {Origin}, Sec-Fetch-Site {SecFetchSite}, Host {Host})",
                    methode, AdminZugriffPolicy.Treffer(pfad ?? "", methode, AdminHerkunftPolicy.KassenwegeMitHerkunftspruefung), FuersLog(gesendet), FuersLog(fetchSite),
                    FuersLog(context.Request.Headers.Host.ToString()));
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsJsonAsync(new
                {
                    fehler = "FREMDE_HERKUNFT",
                    hinweis = "Diese Funktion nimmt nur Anfragen der Kasse selbst an, keine anderer Webseiten.",
                });
                return;
            }
        }

        // Reached only when no check above rejected the request.
        await _next(context);
    }

    /// <summary>Steuerzeichen werden ersetzt und lange Werte gekuerzt, damit ein mitgebrachter Wert
    /// eine Abweisungszeile im Log nicht zerreisst.</summary>
    internal static string FuersLog(string? wert)
    {
        if (string.IsNullOrEmpty(wert))
            return "-";
        // Each control character becomes '?', so "a\r\nb" is logged as "a??b" and cannot start a
        // forged log line.
        var bereinigt = new string(wert.Select(c => char.IsControl(c) ? '?' : c).ToArray());
        // Only values longer than 200 characters are cut: 250 characters become the first 200 plus
        // "…".
        if (bereinigt.Length > 200)
            return bereinigt[..200] + "…";
        return bereinigt;
    }

    private IReadOnlyList<AdminZugriffPolicy.Netz> Netze()
    {
        lock (_sperre)
        {
            var jetzt = _uhr.ElapsedMilliseconds;
            // The list is re-read once more than 30000 ms have passed; read at 1000 ms, a call at
            // 31000 reuses it and one at 31001 reads again. Reading inside the lock makes
            // concurrent requests wait instead of reading twice.
            if (_gelesenMs < 0 || jetzt - _gelesenMs > CacheDauer.TotalMilliseconds)
            {
                _netze = _netzeLesen();
                _gelesenMs = jetzt;
            }
            return _netze;
        }
    }
}

public static class AdminZugriffMiddlewareExtensions
{
    public static IApplicationBuilder UseAdminZugriffSchutz(this IApplicationBuilder builder)
        => builder.UseMiddleware<AdminZugriffMiddleware>();
}
