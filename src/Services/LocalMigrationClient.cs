using System.Net.Http.Json;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

/// <summary>
/// Fragt den lokalen Kern nach Cloudmigration des Altbestands und Next-Status.
/// </summary>
public class LocalMigrationClient : ILocalMigrationClient
{
    private const string BaseUrl = "http://127.0.0.1:3040";

    private readonly ILogger<LocalMigrationClient> _logger;
    private readonly HttpClient _httpClient;

    public LocalMigrationClient(ILogger<LocalMigrationClient> logger)
        : this(logger, new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
    {
    }

    public LocalMigrationClient(ILogger<LocalMigrationClient> logger, HttpClient httpClient)
    {
        _logger = logger;
        _httpClient = httpClient;
    }

    public async Task<CloudMigrationTriggerResult> TriggerAsync(string syncLink, CancellationToken ct = default)
    {
        try
        {
            using var response = await _httpClient.PostAsync(
                $"{BaseUrl}/api/v1/system/legacy-cloud-migration/migrate",
                new StringContent(
                    System.Text.Json.JsonSerializer.Serialize(new { syncLink }),
                    System.Text.Encoding.UTF8,
                    "application/json"),
                ct);

            var payload = System.Text.Json.JsonSerializer.Deserialize<LicApiEnvelope<CloudMigrationQueuedData>>(
                await response.Content.ReadAsStringAsync(ct),
                JsonOptions);

            return new CloudMigrationTriggerResult
            {
                Success = response.IsSuccessStatusCode && (payload?.Success ?? true),
                Queued = payload?.Data?.Queued ?? false,
                HttpStatusCode = (int)response.StatusCode,
                ErrorCode = payload?.ErrorCode,
                ErrorMessage = payload?.ErrorMessage
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Lokaler Migrationstrigger fehlgeschlagen");
            return new CloudMigrationTriggerResult
            {
                ErrorCode = "NETWORK_ERROR",
                ErrorMessage = ex.Message
            };
        }
    }

    public async Task<NextStatus> GetNextStatusAsync(CancellationToken ct = default)
    {
        try
        {
            using var response = await _httpClient.GetAsync($"{BaseUrl}/api/v1/system/next-status", ct);
            if (!response.IsSuccessStatusCode)
            {
                return NextStatus.Unbekannt;
            }

            var data = System.Text.Json.JsonSerializer.Deserialize<NextStatusData>(
                await response.Content.ReadAsStringAsync(ct),
                JsonOptions);

            return data is null
                ? NextStatus.Unbekannt
                : new NextStatus(data.NextActive && data.StatusKnown != false, data.Converting, data.Reason);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogDebug(ex, "Next-Status noch nicht abfragbar");
            return NextStatus.Unbekannt;
        }
    }

    public async Task<CloudMigrationStatusResult> GetStatusAsync(CancellationToken ct = default)
    {
        try
        {
            using var response = await _httpClient.GetAsync(
                $"{BaseUrl}/api/v1/system/legacy-cloud-migration/status",
                ct);

            if (!response.IsSuccessStatusCode)
            {
                return new CloudMigrationStatusResult
                {
                    State = "Unknown",
                    Error = $"HTTP {(int)response.StatusCode}"
                };
            }

            var payload = System.Text.Json.JsonSerializer.Deserialize<LicApiEnvelope<CloudMigrationStatusData>>(
                await response.Content.ReadAsStringAsync(ct),
                JsonOptions);
            var data = payload?.Data;

            return new CloudMigrationStatusResult
            {
                Success = payload?.Success ?? true,
                State = data?.State ?? "None",
                Phase = data?.Phase,
                Error = data?.Error,
                LegacyDocsRemaining = data?.LegacyDocsRemaining ?? 0,
                StartedAt = data?.StartedAt,
                CompletedAt = data?.CompletedAt
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Lokaler Migrationsstatus fehlgeschlagen");
            return new CloudMigrationStatusResult
            {
                State = "Unknown",
                Error = ex.Message
            };
        }
    }

    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private sealed class NextStatusData
    {
        public bool NextActive { get; set; }

        public bool Converting { get; set; }

        public string? Reason { get; set; }

        /// <summary>Fehlt bei älteren Kernen — dann zählt NextActive allein.</summary>
        public bool? StatusKnown { get; set; }
    }
}
