using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zenrono.Api.Contracts.V1.Requests.Telemetry;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using Version = System.Version;

namespace PrisaVan.Services
{
    /// <summary>
    /// Spiegelt Error-/Critical-Eintraege aus der lokalen Outbox
    /// zum PrisaVan Lizenzserver. Der Versand ist BEST-EFFORT: bei jedem
    /// Fehler (Timeout, DNS, 5xx) bleibt der Batch in der Outbox liegen und
    /// wird beim naechsten Lauf erneut versucht. NIEMALS duerfen hier
    /// Exceptions in den Logger zurueckrollen.
    /// </summary>
    public class ErrorReportSenderService : BackgroundService
    {
        // Basisintervall; im Fehlerfall waechst die Wartezeit bis
        // hoechstens 15 Minuten.
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Upper bound for the backoff before jitter; jitter can push it up to about 20 % higher.
        /// </summary>
        private static readonly TimeSpan MaxBackoffDelay = TimeSpan.FromMinutes(15);
        private const int BatchSize = 100;

        private static readonly JsonSerializerOptions RequestJsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        private readonly ILogger<ErrorReportSenderService> _logger;
        private readonly IErrorOutbox _outbox;
        private readonly IConfigService _config;
        private readonly IOsToolsService _osTools;

        private static string ZenronoLicPath => AppPaths.LicenseFile;
        private static string VersionFilePath => AppPaths.VersionFile;

        public ErrorReportSenderService(
            ILogger<ErrorReportSenderService> logger,
            IErrorOutbox outbox,
            IConfigService config,
            IOsToolsService osTools)
        {
            _logger = logger;
            _outbox = outbox;
            _config = config;
            _osTools = osTools;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Konsekutive Fehlschlaege steuern das Backoff. Ein
            // Tick ohne zu sendendes Ereignis zaehlt als Erfolg.
            int consecutiveFailures = 0;
            try
            {
                while (true)
                {
                    bool success = await SafeSendAsync(stoppingToken).ConfigureAwait(false);
                    // Any success resets the backoff completely; failures grow it by one step each
                    // tick.
                    consecutiveFailures = success ? 0 : consecutiveFailures + 1;

                    TimeSpan delay = ErrorReportSchedulePlanner.NextDelay(
                        consecutiveFailures, Interval, MaxBackoffDelay, ResolveJitterSeed());
                    // Cancelling stoppingToken during the wait ends the loop through the
                    // OperationCanceledException catch.
                    await Task.Delay(delay, stoppingToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Normaler Shutdown.
            }
        }

        /// <summary>
        /// Stabiler Jitter-Startwert fuer diese Installation: die SystemId
        /// aus der Konfiguration. Fehlt sie, nutzt der Planer einen festen
        /// Ersatztext — nie eine Zufallszahl.
        /// </summary>
        private string ResolveJitterSeed()
        {
            return _config.CurrentConfig.SystemId;
        }

        /// <summary>Wraps SendOnceAsync; true → kein Fehlschlag für den
        /// Zeitplan. OperationCanceledException wird weitergereicht
        /// (Shutdown); jeder andere Fehler wird weggemeldet und als
        /// Fehlschlag gezählt.</summary>
        private async Task<bool> SafeSendAsync(CancellationToken ct)
        {
            try
            {
                return await SendOnceAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation must reach ExecuteAsync so the loop ends instead of being counted
                // as a failure.
                throw;
            }
            catch (Exception ex)
            {
                // Logged at Debug only; under this service's category the entry never reaches the
                // error outbox anyway.
                _logger.LogDebug(ex, "Error-Report-Versand fehlgeschlagen");
                return false;
            }
        }

        /// <summary>
        /// Ein Sendelauf: Outbox-Batch abholen und zum LS-Endpoint posten.
        /// Bei einem Fehlschlag bleiben die Outbox-Eintraege fuer den
        /// naechsten Lauf erhalten.
        /// </summary>
        public async Task<bool> SendOnceAsync(CancellationToken ct = default)
        {
            // An empty outbox is checked first, so an unlicensed appliance with nothing queued
            // does no file access.
            if (_outbox.Count == 0)
            {
                return true; // Nichts zu senden -> Erfolg.
            }

            string? onlineName = ResolveOnlineName();
            if (string.IsNullOrWhiteSpace(onlineName))
            {
                // Reports stay in the outbox until a name exists; counting this as success keeps
                // the interval from backing off.
                return true; // Noch nicht lizenziert -> als Erfolg zählen.
            }

            // Nur Events eines Versionslaufs in einen Post, hoechstens
            // BatchSize je Ruf.
            var versionsLauf = NaechsterVersionsLauf(_outbox.TryPeekBatch(BatchSize));
            string? versionsLaufVersion = versionsLauf.version;
            IReadOnlyList<ApplianceErrorEvent> batch = versionsLauf.events;
            if (batch.Count == 0)
            {
                return true; // Nichts zu senden -> Erfolg.
            }

            var request = new ApplianceErrorBatchRequest
            {
                OnlineName = onlineName,
                SystemId = _config.CurrentConfig.SystemId,
                Version = versionsLaufVersion ?? ResolveVersion(),
                LicenseKey = null,
                Events = batch.ToList(),
            };

            string url = ChannelEndpoints.LicenseServerUrl + "/api/v1/telemetry/appliance-errors";

            using HttpClientHandler handler = TlsPruefung.NeuerHandler(DecompressionMethods.None);
            // A new client and handler on each run; the 10 s timeout keeps a stalled post from
            // blocking the loop for long.
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };

            string bodyJson = JsonSerializer.Serialize(request, RequestJsonOptions);
            using var content = new StringContent(bodyJson, Encoding.UTF8, "application/json");

            HttpResponseMessage response;
            try
            {
                response = await client.PostAsync(url, content, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error-Report: Netzfehler beim Senden an {Url}, Batch bleibt in Outbox", url);
                return false;
            }

            using (response)
            {
                int statusCode = (int)response.StatusCode;
                // Only 2xx and 400 remove entries; every other status, such as 5xx, keeps the
                // batch for the next run.
                if (response.IsSuccessStatusCode || statusCode == 400)
                {
                    // 2xx: erfolgreich gespeichert. 400: Payload unzulaessig
                    // -- wiederholt sich nie, also Batch verwerfen.
                    _outbox.RemoveBatch(batch.Count);
                    if (statusCode == 400)
                    {
                        _logger.LogDebug(
                            "Error-Report: Server meldete 400, Batch verworfen ({Count} Events)",
                            batch.Count);
                    }
                    return true;
                }

                _logger.LogDebug(
                    "Error-Report: Server antwortete {Status}, Batch bleibt in Outbox",
                    statusCode);
                return false;
            }
        }

        /// <summary>
        /// Schneidet den Anfang einer FIFO-Sicht (<see cref="IErrorOutbox.TryPeekBatch"/>)
        /// auf einen Versionslauf zu: ein Post mischt nie Ereignisse
        /// verschiedener Appliance-Versionen — sonst gingen nach einem Update
        /// die aufgelaufenen alten Ereignisse mit der neuen Versionsnummer
        /// an den Server.
        /// </summary>
        internal static (string? version, IReadOnlyList<ApplianceErrorEvent> events) NaechsterVersionsLauf(
            IReadOnlyList<ApplianceErrorEvent> stapel)
        {
            // An empty input gives a null version and an empty list, which the caller treats as
            // nothing to send.
            if (stapel.Count == 0)
            {
                return (null, stapel); // Nichts zu senden.
            }
            string version = ErrorOutbox.VersionDes(stapel[0]);
            // Stops at the first event with another version; e.g. versions A, A, B, A give only
            // the first two events, and the rest wait for later runs.
            return (version, stapel.TakeWhile(e => ErrorOutbox.VersionDes(e) == version).ToList());
        }

        private string? ResolveOnlineName()
        {
            // The configured database name takes precedence over the license file.
            string? cfgName = _config.CurrentConfig.DatabaseName;
            if (!string.IsNullOrWhiteSpace(cfgName))
            {
                return cfgName;
            }

            try
            {
                if (File.Exists(ZenronoLicPath))
                {
                    string json = File.ReadAllText(ZenronoLicPath);
                    // Case-insensitive matching, so the license JSON may use any casing of
                    // OnlineName.
                    var license = JsonSerializer.Deserialize<SystemLicense>(json, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                    });
                    string? name = license?.OnlineName;
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        return name;
                    }
                }
            }
            catch
            {
                // ignore
            }

            return null;
        }

        private string ResolveVersion()
        {
            // Paketversion zuerst, dann die VERSION-Datei, zuletzt die
            // Version der Assembly.
            if (!string.IsNullOrEmpty(_osTools.PackageVersion))
            {
                return _osTools.PackageVersion;
            }

            try
            {
                if (File.Exists(VersionFilePath))
                {
                    // Line breaks are removed as well as outer whitespace, so a VERSION file
                    // ending in a newline gives the bare version.
                    string content = File.ReadAllText(VersionFilePath)
                        .Replace("\r", string.Empty)
                        .Replace("\n", string.Empty)
                        .Trim();
                    if (!string.IsNullOrEmpty(content))
                    {
                        return content;
                    }
                }
            }
            catch
            {
                // ignore
            }

            Version? asm = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // When the assembly has no version, the literal "unknown" is sent.
            return (asm != null) ? asm.ToString() : "unknown";
        }
    }
}
