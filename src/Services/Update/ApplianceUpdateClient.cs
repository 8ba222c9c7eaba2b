using System.Net.Http;
using System.Net.Http.Headers;
using PrisaVan.Interfaces;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services.Update;

/// <summary>
/// Holt den Appliance-Feed eines Kanals, prüft ihn (<see cref="ApplianceUpdatePruefung"/>)
/// und meldet das Ergebnis ohne Umbau.
/// </summary>
public class ApplianceUpdateClient
{
    /// <summary>Cache-Datei für den zuerst geholten Öffentlichen Schlüssel; danach gilt nur noch er.</summary>
    public const string SchluesselCacheDatei = "zenrono-update-public-key.pem";

    /// <summary>Paket, um das sich diese Station kümmert.</summary>
    public const string Paketname = "prisavan10";

    private readonly ILogger<ApplianceUpdateClient> _logger;
    private readonly ApplianceUpdatePruefung _pruefung;
    private readonly IConfigService _configService;
    private readonly Func<HttpMessageHandler> _handlerFabrik;
    private readonly Func<bool> _istBetaKanal;
    private readonly string _updatesVerzeichnis;

    /// <param name="handlerFabrik">Transport; standardmäßig ein normaler Handler.</param>
    public ApplianceUpdateClient(ILogger<ApplianceUpdateClient> logger, ApplianceUpdatePruefung pruefung,
        IConfigService configService, Func<HttpMessageHandler>? handlerFabrik = null,
        Func<bool>? istBetaKanal = null, string? updatesVerzeichnis = null)
    {
        _logger = logger;
        _pruefung = pruefung;
        _configService = configService;
        // The factory builds a new handler per fetch, which is disposed at the end of that fetch.
        _handlerFabrik = handlerFabrik ?? (() => new HttpClientHandler());
        _istBetaKanal = istBetaKanal ?? ChannelEndpoints.IsBetaChannel;
        _updatesVerzeichnis = updatesVerzeichnis ?? AppPaths.UpdatesDir;
    }

    /// <summary>Updatekanal der Station.</summary>
    public string Kanal => _istBetaKanal() ? "beta"
        : "main";

    /// <summary>
    /// Holt Feed und Signatur des eigenen Kanals und prüft sie. Ein fehlender oder
    /// nicht erreichbarer Feed kommt als `ManifestUngueltig` zurück; nur ein Abbruch wirft.
    /// </summary>
    public async Task<ApplianceUpdatePruefergebnis> HoleUndPruefeAsync(CancellationToken ct = default)
    {
        var konfiguration = _configService.CurrentConfig;
        // A trailing slash is cut so the joined path does not contain a double slash.
        var basis = (konfiguration.ApplianceUpdateFeedUrl ?? string.Empty).TrimEnd('/');
        if (string.IsNullOrWhiteSpace(basis))
        {
            return new ApplianceUpdatePruefergebnis(ApplianceUpdateBefund.ManifestUngueltig, null,
                "kein Appliance-Feed konfiguriert");
        }

        var kanal = Kanal;

        using var handler = _handlerFabrik();
        // disposeHandler is false because the handler's own using statement disposes it.
        using var client = new HttpClient(handler, disposeHandler: false)
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        string manifest;
        string signatur;
        try
        {
            manifest = await OhneCacheAsync(client, basis + "/" + kanal + "/manifest.json", ct);
            // Feed and signature are fetched one after the other; if either fails, the whole check
            // reports the feed as unreachable.
            signatur = await OhneCacheAsync(client, basis + "/" + kanal + "/manifest.sig", ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation is rethrown so the caller sees the abort and it is not reported as an
            // unreachable feed.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Appliance-Update: Feed {Basis} (Kanal {Kanal}) nicht erreichbar.",
                basis, kanal);
            return new ApplianceUpdatePruefergebnis(ApplianceUpdateBefund.ManifestUngueltig, null,
                "Feed nicht erreichbar");
        }

        // The key may come back null when neither the download nor the cache gives one; the check
        // receives that as is.
        var pem = await HoleSchluesselAsync(client, ct);
        // The signature is trimmed so a line break at the end of the file does not break the
        // check.
        var ergebnis = _pruefung.Pruefe(manifest, signatur.Trim(), pem, kanal, Paketname);

        if (ergebnis.Angenommen)
        {
            _logger.LogInformation(
                "Appliance-Update: Kanal {Kanal} bietet {Paket} {Version} an ({Datei}, {Groesse} Bytes). " +
                "Eingespielt wird in dieser Etappe nichts.",
                kanal, ergebnis.Paket!.Paketname, ergebnis.Paket.Version, ergebnis.Paket.Datei,
                ergebnis.Paket.Groesse);
        }
        return ergebnis;
    }

    private async Task<string> HoleSchluesselAsync(HttpClient client, CancellationToken ct)
    {
        var cache = Path.Combine(_updatesVerzeichnis, SchluesselCacheDatei);
        var url = ChannelEndpoints.ResolveUpdatePublicKeyUrl(_configService.CurrentConfig.UpdatePublicKeyUrl);

        // A key already in the cache is the pinned one and is never replaced from the network; only
        // without it is the key fetched and cached.
        if (!File.Exists(cache))
        {
            try
            {
                var pem = await client.GetStringAsync(url, ct);
                if (!string.IsNullOrWhiteSpace(pem))
                {
                    SchreibeCache(cache, pem);
                    return pem;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Appliance-Update: Schluesselabruf von {Url} fehlgeschlagen — versuche Cache.", url);
            }
        }

        try
        {
            if (File.Exists(cache))
                return await File.ReadAllTextAsync(cache, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Appliance-Update: Schluessel-Cache {Cache} nicht lesbar.", cache);
        }

        // Null means no key from the network or the cache.
        return null!;
    }

    private void SchreibeCache(string cache, string pem)
    {
        // A failed cache write is only logged, because the downloaded key is still used for this
        // check.
        try
        {
            Directory.CreateDirectory(_updatesVerzeichnis);
            File.WriteAllText(cache, pem);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Appliance-Update: Schluessel-Cache {Cache} nicht schreibbar.", cache);
        }
    }

    /// <summary>Ruft am CDN-/Proxy-Cache vorbei ab.</summary>
    private static async Task<string> OhneCacheAsync(HttpClient client, string url, CancellationToken ct)
    {
        using var anfrage = new HttpRequestMessage(HttpMethod.Get, url);
        anfrage.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        anfrage.Headers.Pragma.ParseAdd("no-cache");

        using var antwort = await client.SendAsync(anfrage, ct);
        // A non-success status throws here, so an error page is never checked as a manifest.
        antwort.EnsureSuccessStatusCode();
        return await antwort.Content.ReadAsStringAsync(ct);
    }
}

/// <summary>Paket, das der verifizierte Feed für diese Station nennt.</summary>
public sealed record ApplianceUpdatePaket(string Paketname, string Version, string Datei, string Sha256, long Groesse);

/// <summary>Ergebnis der Feed-Prüfung. `Angenommen` ist das einzige „danach geht es weiter".</summary>
public sealed record ApplianceUpdatePruefergebnis(
    ApplianceUpdateBefund Befund, ApplianceUpdatePaket? Paket, string Grund)
{
    /// <summary>true nur bei <see cref="ApplianceUpdateBefund.Angenommen"/>.</summary>
    public bool Angenommen => Befund == ApplianceUpdateBefund.Angenommen;
}
