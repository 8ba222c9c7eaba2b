/*
 * Queries a status endpoint on this machine's loopback address over HTTPS and deserializes the
 * JSON into TseStatus. The DI constructor builds a client with a two-second timeout and a check
 * that reads the current config on every call. When that check reports the classic frontend,
 * GetAsync returns null without sending a request. Every failure also yields null, so callers
 * cannot tell a skipped query from an unreachable server.
 */
using System.Net.Security;
using System.Text.Json;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

/// <summary>
/// Liest den TSE-Zustand des lokalen Servers direkt am Loopback.
/// Ist das klassische Frontend konfiguriert, wird nicht abgefragt.
/// </summary>
public class LocalTseProbe : ILocalTseProbe
{
    private const string TseUrl = "https://127.0.0.1/rest/tse";

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly ILogger<LocalTseProbe> _logger;
    private readonly HttpClient _httpClient;
    private readonly Func<bool> _istClassic;

    [ActivatorUtilitiesConstructor]
    public LocalTseProbe(ILogger<LocalTseProbe> logger, IConfigService configService)
        : this(logger, CreateDefaultClient(), () => IstClassicFrontend(configService.CurrentConfig))
    {
    }

    /// <summary>
    /// True, wenn als Server-Dienst das klassische Frontend "dikasweb" eingetragen ist.
    /// </summary>
    internal static bool IstClassicFrontend(AppConfig config)
        => string.Equals(config.ServerService?.Trim(), "dikasweb", StringComparison.OrdinalIgnoreCase);

    public LocalTseProbe(ILogger<LocalTseProbe> logger, HttpClient httpClient, Func<bool>? istClassic = null)
    {
        _logger = logger;
        _httpClient = httpClient;
        // Without a check the probe is never treated as classic and always queries.
        _istClassic = istClassic ?? (() => false);
    }

    private static HttpClient CreateDefaultClient()
    {
        // Certificates with errors are accepted whenever the request URI is loopback, which holds
        // for TseUrl.
        var handler = new HttpClientHandler
        {
            // Loopback, derselbe Rechner: das Zertifikat ist selbst signiert.
            ServerCertificateCustomValidationCallback = (request, _, _, errors) =>
                errors == SslPolicyErrors.None || request.RequestUri is { IsLoopback: true }
        };
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(2) };
    }

    public async Task<TseStatus?> GetAsync(CancellationToken ct = default)
    {
        if (_istClassic())
            return null;

        try
        {
            using var response = await _httpClient.GetAsync(TseUrl, ct);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(ct);
            // Property names match case-insensitively; a JSON body of null yields null.
            return JsonSerializer.Deserialize<TseStatus>(json, JsonOptions);
        }
        catch (Exception ex)
        {
            // Timeouts, a non-success status, bad JSON and cancellation through ct all end up here
            // and are logged only at debug level.
            _logger.LogDebug(ex, "Lokale TSE-Abfrage fehlgeschlagen");
            return null;
        }
    }
}
