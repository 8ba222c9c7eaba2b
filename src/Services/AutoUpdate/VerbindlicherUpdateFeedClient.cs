/*
 * Asks the update server whether this box is in the mandatory update feed and returns its stand,
 * or null whenever no answer can be used. A missing SystemId returns null at once. A 404 becomes a
 * stand with false, null, false. A success is deserialized from JSON, and any other failure is
 * logged at debug level and gives null.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using PrisaVan.Interfaces;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services.AutoUpdate;

/// <summary>
/// Fragt den verbindlichen Update-Feed am Update-Server ab: <c>GET /verbindlich/{SystemId}</c>.
/// 404 heisst, die Box steht nicht im Feed (nicht verwaltet); jeder andere Fehler: nicht erreichbar.
/// </summary>
public sealed class VerbindlicherUpdateFeedClient : IVerbindlicherUpdateFeed
{
    internal static readonly TimeSpan Zeitgrenze = TimeSpan.FromSeconds(15);

    private static readonly JsonSerializerOptions JsonOptionen = new() { PropertyNameCaseInsensitive = true };

    private readonly ILogger<VerbindlicherUpdateFeedClient> _logger;
    private readonly IConfigService _config;
    private readonly HttpClient _http;

    /// <summary>
    /// The public constructor builds its own HttpClient with the 15-second Timeout, while the
    /// internal one accepts a prepared client.
    /// </summary>
    public VerbindlicherUpdateFeedClient(ILogger<VerbindlicherUpdateFeedClient> logger, IConfigService config)
        : this(logger, config, new HttpClient { Timeout = Zeitgrenze })
    {
    }

    internal VerbindlicherUpdateFeedClient(ILogger<VerbindlicherUpdateFeedClient> logger, IConfigService config, HttpClient http)
    {
        _logger = logger;
        _config = config;
        _http = http;
    }

    public async Task<VerbindlicherFeedStand?> AbfragenAsync(CancellationToken ct = default)
    {
        var systemId = _config.CurrentConfig.SystemId;
        // An empty or whitespace SystemId sends no request and looks to the caller like an
        // unreachable feed.
        if (string.IsNullOrWhiteSpace(systemId))
            return null;

        // EscapeDataString keeps a SystemId containing '/', '?' or spaces inside the one path
        // segment.
        var url = $"{ChannelEndpoints.UpdateServerUrl}/verbindlich/{Uri.EscapeDataString(systemId)}";
        try
        {
            using var antwort = await _http.GetAsync(url, ct);
            if (antwort.StatusCode == HttpStatusCode.NotFound)
                return new VerbindlicherFeedStand(false, null, false);
            antwort.EnsureSuccessStatusCode();
            return await antwort.Content.ReadFromJsonAsync<VerbindlicherFeedStand>(JsonOptionen, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of the caller's token is rethrown, because an HttpClient.Timeout
            // also raises OperationCanceledException without ct being cancelled and so lands in
            // the general catch as null.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Verbindlicher Update-Feed {Url} nicht erreichbar — es gilt der letzte Stand", url);
            return null;
        }
    }
}
