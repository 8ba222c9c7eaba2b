using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PrisaVan.Interfaces;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

/// <summary>
/// Aktiviert/deaktiviert die TSE restart-frei nach einem Plug/Unplug:
/// beim Einstecken wird gemountet, die App wird per HTTP reinitialisiert,
/// Avahi aktualisiert.
///
/// Entprellung: jedes Ereignis erhoeht eine Generation; ausgefuehrt wird nur
/// die Generation, die nach Ablauf des Fensters noch die neueste ist, und
/// nachrangige Läufe warten auf den Lock.
/// </summary>
public class TseActivationService : ITseActivationService
{
    /// <summary>Lokaler App-Endpoint zur TSE-Reinitialisierung.</summary>
    private const string InitUrl = "http://127.0.0.1:3040/api/v1/tse/local-reinitialize";

    /// <summary>
    /// Standard-Frist, in der der Avahi-Nachlauf laeuft, solange die App
    /// keinen gesunden TSE-Zustand meldet.
    /// </summary>
    internal static readonly TimeSpan StandardNachlaufFrist = TimeSpan.FromMinutes(75);

    /// <summary>
    /// Two seconds collapses bursts of udev plug/unplug events into one activation.
    /// </summary>
    private static readonly TimeSpan DefaultDebounce = TimeSpan.FromSeconds(2);

    private readonly ILogger<TseActivationService> _logger;
    private readonly IOsToolsService _osTools;
    private readonly IAvahiService _avahi;
    private readonly HttpClient _httpClient;
    private readonly TimeSpan _debounceWindow;
    private readonly TimeSpan _appRetryDelay;
    private readonly int _appRetryMax;
    private readonly ILocalTseProbe? _probe;
    private readonly TimeSpan _nachlaufAbstand;
    private readonly TimeSpan _nachlaufFrist;

    /// <summary>
    /// At most one mount/reinit/announce run at a time. Later generations queue here.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private int _generation;
    private bool _desiredPlugged;
    private string _desiredDevname = string.Empty;
    internal Task? Nachlauf { get; private set; }

    public TseActivationService(
        ILogger<TseActivationService> logger,
        IOsToolsService osTools,
        IAvahiService avahi,
        HttpClient? httpClient = null,
        TimeSpan? debounceWindow = null,
        TimeSpan? appRetryDelay = null,
        int appRetryMax = 24,
        ILocalTseProbe? probe = null,
        TimeSpan? nachlaufAbstand = null,
        TimeSpan? nachlaufFrist = null)
    {
        _probe = probe;
        _nachlaufAbstand = nachlaufAbstand ?? TimeSpan.FromSeconds(30);
        _nachlaufFrist = nachlaufFrist ?? StandardNachlaufFrist;
        _appRetryDelay = appRetryDelay ?? TimeSpan.FromSeconds(5);
        _appRetryMax = appRetryMax;
        _logger = logger;
        _osTools = osTools;
        _avahi = avahi;
        _httpClient = httpClient ?? CreateDefaultClient();
        _debounceWindow = debounceWindow ?? DefaultDebounce;
    }

    private static HttpClient CreateDefaultClient() =>
        new(new HttpClientHandler
        {
            // Zertifikatsfehler werden nur bei Loopback-Zielen hingenommen.
            ServerCertificateCustomValidationCallback = TlsPruefung.NurLoopbackDarfAbweichen,
        })
    {
        // App antwortet nicht auf HTTP -> Fehler statt Haengen.
        Timeout = TimeSpan.FromSeconds(45),
    };

    /// <summary>
    /// Planen eine entprellte Aktivierung bzw. Deaktivierung der TSE.
    /// </summary>
    public Task OnTsePluggedAsync(string devname) => ScheduleAsync(true, devname);
    public Task OnTseUnpluggedAsync() => ScheduleAsync(false, string.Empty);

    /// <summary>
    /// The wish is stored before the generation is incremented. The run that wins therefore reads
    /// the latest plug state even if it came from another event.
    /// </summary>
    private async Task ScheduleAsync(bool plugged, string devname)
    {
        // Den Wunsch des neuesten Ereignisses merken: beim Ausstecken waehrend
        // des Einsteckfensters gewinnt so der zuletzt gemeldete Zustand.
        _desiredPlugged = plugged;
        _desiredDevname = devname;

        // Each event gets a unique, increasing number. Only the newest survives the checks below.
        var gen = Interlocked.Increment(ref _generation);

        if (_debounceWindow > TimeSpan.Zero)
        {
            await Task.Delay(_debounceWindow);
        }

        // A newer event arrived during the delay, so this run steps aside and the newer one
        // applies the latest wish.
        if (gen != Volatile.Read(ref _generation))
        {
            return;
        }

        await _gate.WaitAsync();
        try
        {
            // This is checked again after the lock, because a newer event may have arrived while
            // waiting for the previous run.
            if (gen != Volatile.Read(ref _generation))
            {
                return;
            }
            var angekuendigt = _desiredPlugged
                ? await ApplyPluggedAsync(_desiredDevname)
                : await ApplyUnpluggedAsync();

            // False means the app did not confirm the reinit. With a probe available, Avahi keeps
            // re-announcing in the background.
            if (!angekuendigt && _probe is not null)
            {
                // The follow-up runs outside the lock, so new plug events are not blocked for up
                // to the deadline.
                Nachlauf = Task.Run(() => NachlaufAsync(gen));
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<bool> ApplyPluggedAsync(string devname)
    {
        try
        {
            _logger.LogInformation("TSE eingesteckt: {Devname} — mounten", devname);

            if (!await _osTools.MountTseAsync(devname))
            {
                _logger.LogWarning(
                    "TSE konnte nicht gemountet werden: {Devname} — keine Aktivierung/Announce",
                    devname);
                // True here means "no follow-up". A failed mount does not start the Avahi
                // follow-up.
                return true;
            }

            var abgeschlossen = await ReinitAppTseAsync();
            await _avahi.RefreshAsync();
            return abgeschlossen;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "TSE-Aktivierung fehlgeschlagen");
            // Exceptions also count as finished, so no follow-up is started for them.
            return true;
        }
    }

    private async Task<bool> ApplyUnpluggedAsync()
    {
        try
        {
            _logger.LogInformation("TSE entfernt — App re-initialisieren + Avahi aktualisieren");

            var abgeschlossen = await ReinitAppTseAsync();
            await _avahi.RefreshAsync();
            return abgeschlossen;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "TSE-Deaktivierung fehlgeschlagen");
            return true;
        }
    }

    /// <summary>
    /// Kuendigt Avahi bei jeder Aenderung der TSE-Stufe neu an, bis die TSE
    /// gesund ist, die Frist (<see cref="StandardNachlaufFrist"/>) ablaeuft oder
    /// eine neuere Aktivierung uebernimmt.
    /// </summary>
    private async Task NachlaufAsync(int gen)
    {
        try
        {
            string? angekuendigt = null;
            var uhr = System.Diagnostics.Stopwatch.StartNew();

            _logger.LogInformation(
                "TSE: App hat kein Ende der Initialisierung gemeldet — Avahi-Nachlauf bis {Frist}",
                _nachlaufFrist);

            // With the defaults, this is at most about 150 checks: 75 minutes at 30-second
            // spacing.
            while (uhr.Elapsed < _nachlaufFrist)
            {
                // The first pass checks at once without waiting. Later passes wait the spacing and
                // then check for a newer generation.
                if (angekuendigt is not null)
                {
                    await Task.Delay(_nachlaufAbstand);
                    if (gen != Volatile.Read(ref _generation))
                    {
                        // Eine neuere Aktivierung hat uebernommen.
                        return;
                    }
                }

                var stufe = await AktuelleStufeAsync();
                // Avahi is only refreshed when the level changes, not on every poll.
                if (stufe != angekuendigt)
                {
                    _logger.LogInformation(
                        "TSE-Stufe {Alt} -> {Neu}: Avahi neu ankuendigen",
                        angekuendigt ?? "(Start)", stufe);
                    await _avahi.RefreshAsync();
                    angekuendigt = stufe;
                }

                // Once healthy, the last announcement already shows the healthy level, so the loop
                // can end.
                if (TseHealth.IsHealthy(stufe))
                {
                    return;
                }
            }

            // Frist abgelaufen, ohne dass eine neuere Aktivierung uebernommen
            // hat: den aktuellen Stand noch einmal ankuendigen.
            if (gen == Volatile.Read(ref _generation))
            {
                await _avahi.RefreshAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "TSE: Avahi-Nachlauf fehlgeschlagen");
        }
    }

    private async Task<string?> AktuelleStufeAsync()
    {
        // Only called from the follow-up, which only starts when _probe is not null.
        var tse = await _probe!.GetAsync();
        return TseHealth.Level(tse, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    /// <summary>
    /// Re-initialisiert den App-TSE-State per HTTP und prueft die Antwort.
    /// Gibt <c>false</c> zurueck, wenn ein Nachlauf noetig ist: die App war
    /// nicht erreichbar, blieb zwischenzeitlich ohne Antwort oder meldet
    /// selbst einen Fehlschlag.
    /// </summary>
    private async Task<bool> ReinitAppTseAsync()
    {
        // Blieb ein frueherer Versuch ohne Antwort, faehrt die App womoeglich
        // gerade hoch - dann ist die Initialisierung noch nicht abgeschlossen.
        var ohneAntwort = false;
        for (var versuch = 1; versuch <= _appRetryMax; versuch++)
        {
            try
            {
                // With the defaults, up to 24 attempts 5 seconds apart, roughly two minutes plus
                // request time.
                using var response = await _httpClient.PostAsync(InitUrl, content: null);

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogDebug(
                        "tse/local-reinitialize -> {Status}", (int)response.StatusCode);
                    var gelungen = await ProtokolliereAntwortAsync(response);
                    // A success after earlier unreachable attempts still asks for a follow-up,
                    // because the app may still be starting.
                    return gelungen && !ohneAntwort;
                }

                _logger.LogWarning(
                    "tse/local-reinitialize -> {Status} (nicht erfolgreich)", (int)response.StatusCode);

                // 4xx = Client-Fehler: kein Retry.
                // 5xx und (theoretisch) 1xx/3xx = transient: weiter versuchen.
                if ((int)response.StatusCode < 500)
                {
                    // Any status below 500 ends the loop and counts as finished without a
                    // follow-up.
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Network errors and HttpClient timeouts land here and are retried.
                ohneAntwort = true;
                _logger.LogDebug(
                    ex, "tse/local-reinitialize nicht erreichbar (App faehrt evtl. noch hoch), Versuch {Versuch}/{Max}", versuch, _appRetryMax);
            }

            // There is no delay after the last attempt, so the failure is reported at once.
            if (versuch < _appRetryMax && _appRetryDelay > TimeSpan.Zero)
            {
                await Task.Delay(_appRetryDelay);
            }
        }

        _logger.LogWarning(
            "tse/local-reinitialize: App nach {Max} Versuchen nicht erreichbar - die App prueft die TSE beim eigenen Start", _appRetryMax);
        return false;
    }

    /// <summary>
    /// Liest die Antwort und protokolliert sie: ein HTTP-200 beweist nur, dass
    /// die App geantwortet hat. Gibt <c>false</c> zurueck, wenn die App die
    /// Reinitialisierung selbst als gescheitert meldet (<c>success=false</c>).
    /// Eine unlesbare Antwort gilt nicht als Fehlschlag.
    /// </summary>
    private async Task<bool> ProtokolliereAntwortAsync(HttpResponseMessage response)
    {
        try
        {
            var body = await response.Content.ReadAsStringAsync();
            using var document = System.Text.Json.JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("success", out var erfolg)
                && erfolg.ValueKind == System.Text.Json.JsonValueKind.False)
            {
                var meldung = document.RootElement.TryGetProperty("errorMessage", out var text)
                    ? text.GetString()
                    : null;
                _logger.LogWarning(
                    "TSE eingehaengt, die App meldet aber: {Meldung}", meldung ?? "(ohne Text)");
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Antwort von tse/local-reinitialize nicht lesbar");
        }

        return true;
    }

}
