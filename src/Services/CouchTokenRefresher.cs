/*
 * Tries to repair CouchDB authentication by fetching the license for the stored license key and
 * applying the CouchLocalKey it carries. The method returns false without changing anything when
 * there is no license key, the license server call throws, the license has no key, or the key
 * equals the configured one. Otherwise it saves the new key to the config, writes it into
 * CouchDB's local auth, and on success adjusts local database security and the web config. It
 * returns true only when that write succeeded.
 */
using PrisaVan.Interfaces;
using PrisaVan.Models;

namespace PrisaVan.Services;

/// <summary>
/// Holt den Mandantenschluessel bei fehlschlagender CouchDB-Authentifizierung
/// direkt beim Lizenzserver und richtet ihn ein.
/// </summary>
public sealed class CouchTokenRefresher : ICouchTokenRefresher
{
    private readonly ILogger<CouchTokenRefresher> _logger;
    private readonly IConfigService _configService;
    private readonly IZenronoService _zenronoService;
    private readonly ICouchDbService _couchDbService;

    public CouchTokenRefresher(ILogger<CouchTokenRefresher> logger, IConfigService configService, IZenronoService zenronoService, ICouchDbService couchDbService)
    {
        _logger = logger;
        _configService = configService;
        _zenronoService = zenronoService;
        _couchDbService = couchDbService;
    }

    public async Task<bool> RefreshAsync(CancellationToken ct = default)
    {
        var config = _configService.CurrentConfig;
        var licenseKey = config.LicenseKey;
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            _logger.LogDebug("CouchToken-Refresh: kein Lizenzschluessel hinterlegt");
            return false;
        }

        SystemLicense license;
        try
        {
            // Any exception from the license server is logged at debug level and turned into
            // false, so callers see an outage the same way as a missing key.
            license = await _zenronoService.GetLicenseAsync(licenseKey);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "CouchToken-Refresh: Lizenzserver nicht erreichbar");
            return false;
        }

        var neuerSchluessel = license.CouchLocalKey;
        if (string.IsNullOrWhiteSpace(neuerSchluessel))
        {
            _logger.LogDebug("CouchToken-Refresh: Lizenz liefert keinen CouchLocalKey");
            return false;
        }
        // The comparison is ordinal. An identical key means a new attempt would send the same
        // credentials, so false is returned.
        if (string.Equals(neuerSchluessel, config.CouchLocalKey, StringComparison.Ordinal))
        {
            _logger.LogInformation("CouchToken-Refresh: Schluessel unveraendert — der Fehler kommt nicht vom Schluessel, kein Wiederholungsversuch");
            return false;
        }

        // The key is saved before CouchDB is written. If the write at the next step fails, the
        // config already holds the new key while false is returned.
        config.CouchLocalKey = neuerSchluessel;
        _configService.Save(config);

        var angeschrieben = await _couchDbService.EnsureCouchLocalAuthAsync(neuerSchluessel, neustartAbwarten: false);
        if (!angeschrieben)
        {
            _logger.LogWarning("CouchToken-Refresh: local.ini nicht schreibbar — neuer Schluessel ist gespeichert, aber CouchDB kennt ihn nicht");
            return false;
        }

        // Database security is only adjusted when the license names an OnlineName. The results of
        // this call and of the web config sync are not checked.
        if (!string.IsNullOrWhiteSpace(license.OnlineName))
            await _couchDbService.EnsureLocalDbSecurityAsync(license.OnlineName);

        await _zenronoService.GleicheCouchLocalKeyInWebConfigAbAsync();

        _logger.LogInformation("CouchToken-Refresh: neuer Mandantenschluessel angewendet");
        return true;
    }
}
