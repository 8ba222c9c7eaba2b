/*
 * Runs as a background service that keeps at most one cloud hub connection, built from the current
 * configuration, and rebuilds it whenever a configuration change alters the pairing. Commands
 * arriving over the connection go through a command queue and a chain of wrappers around the
 * dispatcher, and results go back only over a connection to the same cloud. A semaphore serializes
 * every apply and teardown, so reconnects, lock and rejection handling, and shutdown never
 * interleave. A lock or rejection clears the stored token, stamps the time and starts a new apply,
 * which then finds no pairing and stays idle.
 */
using System.Threading;
using Zenrono.Api.Contracts.V1.Devices;
using Zenrono.Api.Contracts.V1.HardwareAgent;
using Zenrono.HardwareAgent.Core;
using PrisaVan.Interfaces;
using PrisaVan.Services.AutoUpdate;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services.HardwareAgent;

public sealed class HardwareAgentHostedService : BackgroundService, IHardwareAgentSteuerung
{
    /// <summary>
    /// The parameters are the pairing, the callback that runs a command, and the callbacks for a
    /// lock and for a rejection; when no factory is passed, the constructor builds an
    /// AgentHubVerbindung.
    /// </summary>
    public delegate IAgentHubVerbindung VerbindungsFabrik(
        AgentKopplung kopplung,
        Func<HardwareCommand, CancellationToken, Task<HardwareCommandResult>> ausfuehren,
        Func<Task> beiSperre,
        Func<Task> beiAbweisung);

    private readonly IConfigService _config;
    private readonly VerbindungsFabrik _fabrik;
    private readonly TimeProvider _zeit;
    private readonly ILogger<HardwareAgentHostedService> _logger;
    /// <summary>
    /// Held by every apply and teardown; it guards _verbindung, _lauf, _laufAbbruch and
    /// _aktiverSchluessel.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly AgentBefehlsReihe _befehle;
    private readonly AgentWhatsApp? _whatsapp;
    private Task? _whatsappLauf;
    private IAgentHubVerbindung? _verbindung;
    private CancellationTokenSource? _laufAbbruch;
    private Task _lauf = Task.CompletedTask;
    /// <summary>
    /// Key of the pairing last applied, or null when none was found; an apply with the same key
    /// returns early.
    /// </summary>
    private string? _aktiverSchluessel;
    /// <summary>
    /// Needed because the first apply may also yield a null key, which would otherwise match the
    /// initial null and skip the logging.
    /// </summary>
    private bool _angewendet;
    /// <summary>
    /// Cancelled once during cleanup; it ends command lifetimes, the WhatsApp loop and, through the
    /// linked source, the connection run.
    /// </summary>
    private readonly CancellationTokenSource _stopp = new();
    private IDisposable? _abo;
    /// <summary>
    /// Set to 1 by Interlocked so cleanup runs only once, even when called twice.
    /// </summary>
    private int _aufgeraeumt;
    /// <summary>
    /// Task of the apply started after a lock or rejection, so it can be awaited from inside the
    /// assembly.
    /// </summary>
    internal Task NachSperre { get; private set; } = Task.CompletedTask;

    public HardwareAgentHostedService(
        IConfigService config,
        HardwareAgentCommandDispatcher dispatcher,
        LocalZvtDeviceListenerManager listener,
        ILoggerFactory loggerFactory,
        VerbindungsFabrik? fabrik = null,
        TimeProvider? zeit = null,
        string? dublettenDatei = null,
        AgentWhatsApp? whatsapp = null,
        GeraeteAktivitaet? geraete = null)
    {
        _whatsapp = whatsapp;
        _config = config;
        _logger = loggerFactory.CreateLogger<HardwareAgentHostedService>();
        _zeit = zeit ?? TimeProvider.System;
        var dubletten = new AgentDruckDubletten(
            loggerFactory.CreateLogger<AgentDruckDubletten>(),
            zeit,
            dublettenDatei ?? Path.Combine(AppPaths.DataDir, "agent-druck-dubletten.json"));
        // Each optional wrapper goes around the chain built so far, so the dispatcher stays
        // innermost, the duplicate filter wraps it, and geraete ends outermost when given.
        Func<HardwareCommand, CancellationToken, Task<HardwareCommandResult>> innen = dispatcher.DispatchAsync;
        innen = dubletten.Umhuelle(innen);
        if (whatsapp is not null) innen = whatsapp.Umhuelle(innen);
        if (geraete is not null)
            innen = geraete.Umhuelle(innen, b => "Agent-Befehl " + b.Type);
        _befehle = new AgentBefehlsReihe(innen, loggerFactory.CreateLogger<AgentBefehlsReihe>());
        // The default factory captures the listener, the logger factory, the _stopp token, result
        // delivery and the queue's cancel method.
        _fabrik = fabrik ?? ((kopplung, ausfuehren, beiSperre, beiAbweisung) =>
            new AgentHubVerbindung(
                kopplung,
                ausfuehren,
                listener,
                beiSperre,
                loggerFactory.CreateLogger<AgentHubVerbindung>(),
                beiAbweisung: beiAbweisung,
                befehlsLebensdauer: _stopp.Token,
                ergebnisZustellen: ZustelleErgebnisAsync,
                zusaetzlicheFaehigkeiten: whatsapp?.Faehigkeiten,
                abbrechen: _befehle.Abbrechen));
    }

    /// <summary>
    /// Ergebnisse nur ueber die aktive Verbindung zustellen, und nur wenn sie zur selben
    /// Cloud gehoert wie die Kopplung, ueber die der Befehl empfangen wurde.
    /// </summary>
    internal async Task ZustelleErgebnisAsync(HardwareCommandResult ergebnis, AgentKopplung kopplungBeiEmpfang)
    {
        // Read once, so the cloud check and the send use the same connection even if an apply
        // swaps _verbindung in between. Example: a command received via cloud A whose result
        // arrives after repairing to cloud B is dropped and logged.
        var aktiv = _verbindung;
        if (aktiv is null
            || !string.Equals(aktiv.Kopplung.CloudBaseUrl, kopplungBeiEmpfang.CloudBaseUrl, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning(
                "Hardware-Agent: Ergebnis fuer Kommando {CorrelationId} verworfen — es kam von {Alt}, gekoppelt ist jetzt {Neu}.",
                ergebnis.CorrelationId, kopplungBeiEmpfang.CloudBaseUrl, aktiv?.Kopplung.CloudBaseUrl ?? "nichts");
            return;
        }

        await aktiv.SendeErgebnisAsync(ergebnis);
    }

    public bool Connected => _verbindung?.IsConnected ?? false;
    public string? CloudUrl { get; private set; }

    /// <summary>Der Zustand aus Konfiguration (gesperrt / abgewiesen) und dem, was die
    /// Verbindung meldet.</summary>
    public AgentZustand Zustand
    {
        get
        {
            var c = _config.CurrentConfig;
            // A lock outranks a rejection, and both outrank whatever the connection reports.
            if (c.AgentGesperrtUtc.HasValue) return AgentZustand.Gesperrt;
            if (c.AgentAbgewiesenUtc.HasValue) return AgentZustand.NeuKoppeln;
            return _verbindung?.Zustand ?? AgentZustand.Unkonfiguriert;
        }
    }

    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        // Applying before subscribing means the first connection is set up before start finishes;
        // later changes arrive through the subscription.
        await AnwendenAsync(cancellationToken);
        _abo = _config.ConfigObservable.Subscribe(_neu =>
        {
            // Fire-and-forget bewusst: der Observable-Sender darf nicht warten, bis die
            // Verbindung umgesteckt ist.
            _ = AnwendenAsync(_stopp.Token);
        });
        if (_whatsapp is { Aktiv: true })
        {
            // A delegate rather than a value, so WhatsApp always sees the connection that is
            // current after a reconnect.
            _whatsapp.Verbindung = () => _verbindung;
            _whatsappLauf = Task.Run(() => _whatsapp.LaufAsync(_befehle.AusfuehrenAsync, _stopp.Token));
        }
        await base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The real work runs in the connection's task; this only waits until the stop token fires.
        try { await Task.Delay(Timeout.Infinite, stoppingToken); }
        catch (OperationCanceledException) { }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Cleanup runs in finally even if the base stop throws; WaitAsync only limits how long
        // stop waits, and the cleanup task keeps running past the deadline.
        try { await base.StopAsync(cancellationToken); }
        finally
        {
            try { await AufraeumenAsync().WaitAsync(cancellationToken); }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Hardware-Agent: Stopp-Frist abgelaufen, bevor laufende Kommandos und die Verbindung beendet waren.");
            }
        }
    }

    private async Task AufraeumenAsync()
    {
        if (Interlocked.Exchange(ref _aufgeraeumt, 1) == 1) return;

        // Cancelling first lets the WhatsApp loop, running commands and the connection run end
        // before they are awaited; taking the gate afterwards lets an apply in progress finish
        // before teardown.
        _stopp.Cancel();
        _abo?.Dispose();
        if (_whatsappLauf is { } wl) await wl;
        await _befehle.DisposeAsync();

        await _gate.WaitAsync(CancellationToken.None);
        try { await TrenneAsync(); }
        finally { _gate.Release(); }
    }

    public Task NeuVerbindenAsync(CancellationToken ct) => AnwendenAsync(ct);

    private async Task AnwendenAsync(CancellationToken ct)
    {
        // A cancelled wait, such as during shutdown, ends the apply quietly instead of throwing to
        // the fire-and-forget caller.
        try { await _gate.WaitAsync(ct); }
        catch (OperationCanceledException) { return; }
        try
        {
            var cfg = _config.CurrentConfig;
            var kopplung = HardwareAgentPairing.Resolve(cfg);
            var schluessel = kopplung is null ? null : Schluessel(kopplung);
            // Example: a configuration change that leaves URL, secret and token unchanged keeps
            // the existing connection.
            if (_angewendet && schluessel == _aktiverSchluessel) return;

            // The old connection is closed before the new one is created, so two never run side by
            // side.
            await TrenneAsync();
            _angewendet = true;
            _aktiverSchluessel = schluessel;

            if (HardwareAgentPairing.WarumTokenUngenutzt(cfg) is { } grund)
                _logger.LogError("Hardware-Agent: gespeichertes Geraetetoken wird nicht benutzt — {Grund}", grund);

            if (kopplung is null)
            {
                if (cfg.AgentGesperrtUtc is { } seit)
                    _logger.LogWarning("Hardware-Agent: Geraet seit {Seit:u} gesperrt — keine Verbindung bis zur neuen Kopplung.", seit);
                else if (cfg.AgentAbgewiesenUtc is { } abgewiesen)
                    _logger.LogWarning("Hardware-Agent: Geraetetoken seit {Seit:u} von der Cloud abgewiesen — neu koppeln noetig (/rest/agent/pairing).", abgewiesen);
                else
                    _logger.LogInformation("Hardware-Agent: unkonfiguriert (kein Geraetetoken, kein OnlineName/MasterSecret) — idle.");
                return;
            }

            CloudUrl = kopplung.CloudBaseUrl;
            // The callbacks capture this pairing so IstAktiv can check later whether it is still
            // the applied one.
            _verbindung = _fabrik(kopplung, _befehle.AusfuehrenAsync,
                () => SperreErhaltenAsync(kopplung),
                () => AbweisungErhaltenAsync(kopplung));
            // Linked to _stopp so shutdown also ends the run, while its own source lets
            // TrenneAsync end just this run.
            _laufAbbruch = CancellationTokenSource.CreateLinkedTokenSource(_stopp.Token);
            // Not awaited here; TrenneAsync awaits it on the next teardown.
            _lauf = _verbindung.HalteVerbundenAsync(_laufAbbruch.Token);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Called only while _gate is held. The run is cancelled and awaited before the connection is
    /// disposed, and the fields are reset last.
    /// </summary>
    private async Task TrenneAsync()
    {
        _laufAbbruch?.Cancel();
        await _lauf;
        if (_verbindung is not null) await _verbindung.DisposeAsync();
        _verbindung = null;
        _laufAbbruch?.Dispose();
        _laufAbbruch = null;
        _lauf = Task.CompletedTask;
        CloudUrl = null;
    }

    private Task SperreErhaltenAsync(AgentKopplung meldende)
    {
        if (!IstAktiv(meldende, "Sperre")) return Task.CompletedTask;

        // Taken from the injected TimeProvider, so the stamp follows a test clock when one is
        // passed.
        var jetzt = _zeit.GetUtcNow().UtcDateTime;
        _config.Update(c =>
        {
            c.AgentDeviceToken = string.Empty;
            c.AgentGesperrtUtc = jetzt;
        });
        // Anwenden() wuerde sonst warten, bis die Verbindung schon zu ist.
        NachSperre = Task.Run(() => AnwendenAsync(_stopp.Token));
        return Task.CompletedTask;
    }

    private Task AbweisungErhaltenAsync(AgentKopplung meldende)
    {
        if (!IstAktiv(meldende, "Abweisung")) return Task.CompletedTask;

        var jetzt = _zeit.GetUtcNow().UtcDateTime;
        _config.Update(c =>
        {
            c.AgentDeviceToken = string.Empty;
            c.AgentAbgewiesenUtc = jetzt;
        });
        // Started on another task like the lock path; the new apply gets null from Resolve because
        // AgentAbgewiesenUtc is now set, and stays idle.
        NachSperre = Task.Run(() => AnwendenAsync(_stopp.Token));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Eine Verbindung, die nicht mehr angewendet ist, darf nichts mehr in die
    /// Konfiguration schreiben.
    /// </summary>
    private bool IstAktiv(AgentKopplung meldende, string was)
    {
        var tokenImSpeicher = _config.CurrentConfig.AgentDeviceToken?.Trim();
        // Example: a connection paired with token T1 reporting after the store now holds T2 is
        // ignored. A fallback pairing carries no token, so only its key has to match.
        var aktuell = Schluessel(meldende) == _aktiverSchluessel
            && (meldende.DeviceToken is null
                || string.Equals(meldende.DeviceToken, tokenImSpeicher, StringComparison.Ordinal));
        if (aktuell) return true;

        _logger.LogWarning(
            "Hardware-Agent: {Was} ueber eine abgeloeste Verbindung ({Url}) ignoriert — inzwischen ist neu gekoppelt.",
            was, meldende.CloudBaseUrl);
        return false;
    }

    /// <summary>
    /// URL, secret and token joined with '|'; null parts become empty, so the fallback key ends in
    /// '|'.
    /// </summary>
    private static string Schluessel(AgentKopplung k) => $"{k.CloudBaseUrl}|{k.Secret}|{k.DeviceToken}";
}
