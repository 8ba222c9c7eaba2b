/*
 * Keeps a SignalR hub connection to the cloud open in the background and routes hub messages to
 * the callbacks passed in. The constructor builds the URL, with capabilities in a `caps` query
 * parameter, picks the auth header and registers the handlers. `HalteVerbundenAsync` starts
 * `LaufAsync` once and waits for its first milestone. `LaufAsync` keeps separate backoff counts
 * for failed starts and for connections the cloud closes within the stable window. The lock and
 * reject messages set `_endgueltig`, which ends the loop. `DisposeAsync` cancels the loop, awaits
 * it, then releases the connection.
 */
using System.Net.Http;
using Zenrono.Api.Contracts.V1.HardwareAgent;
using Zenrono.HardwareAgent.Core;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services.HardwareAgent;

/// <summary>
/// Die Verbindung zur Cloud: laeuft im Hintergrund und versucht sie nach jedem Abbruch neu, bis
/// das Geraet gesperrt oder endgueltig abgewiesen wird.
/// </summary>
public sealed class AgentHubVerbindung : IAgentHubVerbindung, IAsyncDisposable
{
    /// <summary>
    /// Only one of the two headers is sent. If both token and secret are set, the token wins (see
    /// the constructor).
    /// </summary>
    public const string TokenHeader = "X-Hardware-Agent-Token";
    public const string GeheimnisHeader = "X-Hardware-Agent-Secret";
    /// <summary>
    /// These are the names of argument-less hub messages that end the retry loop for good, handled
    /// by `BeiSperreAsync` and `BeiAbweisungAsync`.
    /// </summary>
    public const string GesperrtNachricht = "HardwareAgentGesperrt";
    public const string AbgewiesenNachricht = "HardwareAgentAbgewiesen";

    /// <summary>Die Cloud bittet die HA, das laufende Kommando zu beenden.</summary>
    public const string AbbrechenNachricht = "CancelCommand";

    /// <summary>
    /// Faehigkeit, mit der die Verbindung ankuendigt, dass sie Kommandos abbrechen kann
    /// (<see cref="AbbrechenNachricht" />). Sie wird nur angekuendigt, wenn ein Abbruch-Weg uebergeben wurde.
    /// </summary>
    public const string AbbruchFaehigkeit = "command.cancel";

    /// <summary>Bis zu so vielen aufeinanderfolgenden Verbindungsfehlern wird die Ausnahme vollstaendig protokolliert, danach nur noch ihre Nachricht.</summary>
    internal const int VolleFehlermeldungen = 3;

    private readonly AgentKopplung _kopplung;
    private readonly Func<HardwareCommand, CancellationToken, Task<HardwareCommandResult>> _ausfuehren;
    private readonly LocalZvtDeviceListenerManager? _listener;
    private readonly Func<Task> _beiSperre;
    private readonly Func<Task> _beiAbweisung;
    private readonly ILogger _logger;
    /// <summary>
    /// Defaults to `Task.Delay` and is used only for the pauses between attempts. The stable window
    /// in `LaufAsync` always uses `Task.Delay` directly.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _warte;
    /// <summary>
    /// A connection that the cloud closes before this span has passed counts as a rejection, not as
    /// a normal disconnect.
    /// </summary>
    private readonly TimeSpan _stabilFrist;
    /// <summary>
    /// Passed to every command execution. `DisposeAsync` cancels only `_lebensdauer`, so disposing
    /// does not cancel commands already running.
    /// </summary>
    private readonly CancellationToken _befehlsLebensdauer;
    private readonly Func<HardwareCommandResult, AgentKopplung, Task> _ergebnisZustellen;
    private readonly Func<string, bool>? _abbrechen;
    private readonly HubConnection _verbindung;
    /// <summary>
    /// Cancels the background loop. It is cancelled and disposed only in `DisposeAsync`, after the
    /// loop has finished.
    /// </summary>
    private readonly CancellationTokenSource _lebensdauer = new();
    /// <summary>
    /// Completed by the first of these: a stable connect, a rejection, a lock or reject message, or
    /// loop exit. Later `TrySetResult` calls are no-ops. Asynchronous continuations keep the
    /// waiting caller from running inline on the loop or hub thread.
    /// </summary>
    private readonly TaskCompletionSource _meilenstein = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Guards `_lauf` and `_beendet` together, so a start and a dispose cannot interleave and a
    /// disposed instance never starts a loop.
    /// </summary>
    private readonly object _sperre = new();
    private Task? _lauf;
    /// <summary>
    /// Written by the hub message handlers and read by the loop on another thread, hence volatile.
    /// </summary>
    private volatile bool _endgueltig;
    private volatile bool _beendet;
    /// <summary>
    /// Replaced before each start attempt. The `Closed` handler completes whichever instance is
    /// current at that moment, so each attempt waits only on its own close.
    /// </summary>
    private TaskCompletionSource<Exception?> _geschlossen = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private volatile AgentZustand _zustand = AgentZustand.Getrennt;

    public AgentHubVerbindung(
        AgentKopplung kopplung,
        Func<HardwareCommand, CancellationToken, Task<HardwareCommandResult>> ausfuehren,
        LocalZvtDeviceListenerManager? listener,
        Func<Task> beiSperre,
        ILogger logger,
        Action<HttpConnectionOptions>? transport = null,
        Func<TimeSpan, CancellationToken, Task>? warte = null,
        Func<Task>? beiAbweisung = null,
        TimeSpan? stabilFrist = null,
        CancellationToken befehlsLebensdauer = default,
        Func<HardwareCommandResult, AgentKopplung, Task>? ergebnisZustellen = null,
        IReadOnlyList<string>? zusaetzlicheFaehigkeiten = null,
        Func<string, bool>? abbrechen = null)
    {
        _kopplung = kopplung;
        _abbrechen = abbrechen;
        _ausfuehren = ausfuehren;
        _listener = listener;
        _beiSperre = beiSperre;
        _beiAbweisung = beiAbweisung ?? (() => Task.CompletedTask);
        _logger = logger;
        _warte = warte ?? Task.Delay;
        _stabilFrist = stabilFrist ?? AgentWiederholung.StabilFrist;
        _befehlsLebensdauer = befehlsLebensdauer;
        // The default delivery ignores the coupling and sends the result over this same connection
        // via `SendeErgebnisAsync`.
        _ergebnisZustellen = ergebnisZustellen ?? ((ergebnis, _) => SendeErgebnisAsync(ergebnis));

        _verbindung = new HubConnectionBuilder()
            // Jede Verbindung kuendigt ihre Faehigkeiten im caps-Parameter an; die
            // Abbruch-Faehigkeit nur, wenn ein Abbruch-Weg uebergeben wurde.
            .WithUrl(MitAbbruch(BaueUrl(kopplung, zusaetzlicheFaehigkeiten), abbrechen != null), o =>
            {
                // With neither token nor secret set, no auth header is sent. `transport` runs
                // after this, so it can still change these headers.
                if (!string.IsNullOrEmpty(kopplung.DeviceToken))
                    o.Headers[TokenHeader] = kopplung.DeviceToken!;
                else if (!string.IsNullOrEmpty(kopplung.Secret))
                    o.Headers[GeheimnisHeader] = kopplung.Secret!;
                transport?.Invoke(o);
            })
            .Build();

        // `ExecuteCommand` returns at once and the command runs detached (see `BeiBefehlAsync`).
        _verbindung.On<HardwareCommand>("ExecuteCommand", BeiBefehlAsync);
        _verbindung.On<string>(AbbrechenNachricht, BeiAbbruch);
        _verbindung.On(GesperrtNachricht, BeiSperreAsync);
        _verbindung.On(AbgewiesenNachricht, BeiAbweisungAsync);
        // A graceful close completes with null, an error close with its exception. `LaufAsync`
        // logs either one when a stable connection ends.
        _verbindung.Closed += fehler =>
        {
            _geschlossen.TrySetResult(fehler);
            return Task.CompletedTask;
        };

        // Unsubscribed in `DisposeAsync`. Events are forwarded only while the hub connection is
        // connected.
        if (_listener is not null)
            _listener.DeviceEvent += BeiGeraeteEreignisAsync;
    }

    /// <summary>
    /// Die Cloud-Adresse mit der Faehigkeit <c>print.dedupe</c>, ohne zusaetzliche Faehigkeiten.
    /// </summary>
    public static string BaueUrl(AgentKopplung kopplung)
        => BaueUrl(kopplung, null);

    /// <summary>
    /// Die Cloud-Adresse mit der Faehigkeit <c>print.dedupe</c> und den uebergebenen zusaetzlichen Faehigkeiten.
    /// </summary>
    public static string BaueUrl(AgentKopplung kopplung, IReadOnlyList<string>? zusaetzlich)
    {
        // `print.dedupe` always comes first and the extra capabilities follow in order. Duplicates
        // are not filtered. Example: extras ["scan"] on a URL without a query give
        // "?caps=print.dedupe%2Cscan".
        var url = MitFaehigkeit(HardwareAgentConnection.BuildUrl(new HardwareAgentClientOptions { CloudBaseUrl = kopplung.CloudBaseUrl }), "print.dedupe");
        foreach (var faehigkeit in zusaetzlich ?? [])
            url = MitFaehigkeit(url, faehigkeit);
        return url;
    }

    /// <summary>Kuendigt die Abbruch-Faehigkeit genau dann an, wenn abgebrochen werden kann.</summary>
    internal static string MitAbbruch(string url, bool kannAbbrechen)
    {
        // `Faehigkeiten` unescapes the parameter first, so the "%2C" separators written by
        // `MitFaehigkeit` are recognised here.
        var angekuendigt = Faehigkeiten(url).Contains(AbbruchFaehigkeit);
        if (kannAbbrechen)
            return angekuendigt ? url : MitFaehigkeit(url, AbbruchFaehigkeit);
        // Example: "x?caps=print.dedupe%2Ccommand.cancel" with no cancel path gives
        // "x?caps=print.dedupe". Adding and removing are both skipped when the URL already
        // matches.
        return angekuendigt ? OhneFaehigkeit(url, AbbruchFaehigkeit) : url;
    }

    /// <summary>
    /// Die von der Adresse im caps-Parameter angekuendigten Faehigkeiten.
    /// </summary>
    internal static IReadOnlyList<string> Faehigkeiten(string url)
    {
        var frage = url.IndexOf('?');
        if (frage < 0)
            return [];
        // Only the first `caps=` part is read. An empty value yields an empty list because empty
        // entries are dropped.
        var teil = url[(frage + 1)..].Split('&').FirstOrDefault(t => t.StartsWith("caps=", StringComparison.Ordinal));
        return teil is null ? [] : Uri.UnescapeDataString(teil["caps=".Length..]).Split(',', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>Entfernt eine Faehigkeit aus dem caps-Parameter; bleibt keine uebrig, faellt der Parameter ganz weg.</summary>
    internal static string OhneFaehigkeit(string url, string faehigkeit)
    {
        var frage = url.IndexOf('?');
        if (frage < 0)
            return url;
        var teile = url[(frage + 1)..].Split('&').ToList();
        var caps = teile.FindIndex(t => t.StartsWith("caps=", StringComparison.Ordinal));
        if (caps < 0)
            return url;
        // Removes every occurrence of the capability, then rewrites the rest with an escaped comma
        // list.
        var bestehend = Faehigkeiten(url).Where(f => f != faehigkeit).ToList();
        if (bestehend.Count == 0)
            teile.RemoveAt(caps);
        else
            teile[caps] = "caps=" + Uri.EscapeDataString(string.Join(',', bestehend));
        // If `caps` was the only parameter, the '?' is dropped as well. Example: "x?caps=a" minus
        // "a" gives "x".
        return teile.Count == 0 ? url[..frage] : url[..frage] + "?" + string.Join('&', teile);
    }

    /// <summary>
    /// Appends without checking for duplicates, escaping the leading comma. Example: "x?v=1" plus
    /// "scan" gives "x?v=1&amp;caps=scan". Adding "more" then gives "x?v=1&amp;caps=scan%2Cmore".
    /// </summary>
    internal static string MitFaehigkeit(string url, string faehigkeit)
    {
        var frage = url.IndexOf('?');
        if (frage < 0)
            return url + "?caps=" + Uri.EscapeDataString(faehigkeit);
        var teile = url[(frage + 1)..].Split('&').ToList();
        var caps = teile.FindIndex(t => t.StartsWith("caps=", StringComparison.Ordinal));
        if (caps < 0)
            teile.Add("caps=" + Uri.EscapeDataString(faehigkeit));
        else
            teile[caps] += Uri.EscapeDataString("," + faehigkeit);
        return url[..frage] + "?" + string.Join('&', teile);
    }

    public AgentZustand Zustand => _zustand;

    public AgentKopplung Kopplung => _kopplung;

    /// <summary>
    /// Both checks are needed. `_zustand` becomes `Verbunden` only after the stable window, while
    /// the hub state is already `Connected` during that window.
    /// </summary>
    public bool IsConnected => _zustand == AgentZustand.Verbunden && _verbindung.State == HubConnectionState.Connected;

    public bool Gesperrt => _zustand == AgentZustand.Gesperrt;

    /// <summary>
    /// Startet (einmalig) die Anbindung im Hintergrund und wartet auf ihren ersten Meilenstein.
    /// </summary>
    public async Task HalteVerbundenAsync(CancellationToken ct)
    {
        lock (_sperre)
        {
            if (_beendet)
                return;
            // Repeated calls share the one loop. The loop gets the lifetime token, not the
            // caller's `ct`.
            _lauf ??= Task.Run(() => LaufAsync(_lebensdauer.Token));
        }

        try
        {
            // Returns once the first milestone is reached. Later reconnects never complete it
            // again.
            await _meilenstein.Task.WaitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // der Aufrufer wartet nicht mehr, die Anbindung laeuft im Hintergrund weiter
        }
    }

    private async Task LaufAsync(CancellationToken ct)
    {
        // Fehlversuche und Abweisungen zaehlen getrennt.
        var fehlversuche = 0;
        var abweisungen = 0;
        // The first attempt starts without a pause. Each branch below sets the pause for the next
        // round.
        var pause = TimeSpan.Zero;
        try
        {
            while (!ct.IsCancellationRequested && !_endgueltig)
            {
                if (pause > TimeSpan.Zero)
                    await _warte(pause, ct);
                // Checked again after the pause, because a lock or reject message may have arrived
                // while waiting.
                if (_endgueltig)
                    break;

                // Installed before `StartAsync`, so a close during start or during the stable
                // window lands in this attempt's source.
                var geschlossen = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
                _geschlossen = geschlossen;

                bool stabil;
                try
                {
                    await _verbindung.StartAsync(ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    fehlversuche++;
                    pause = AgentWiederholung.Verzoegerung(fehlversuche);
                    // After a rejection, later failed starts keep showing `Abgewiesen` rather than
                    // `Getrennt`.
                    if (_zustand != AgentZustand.Abgewiesen)
                        _zustand = AgentZustand.Getrennt;
                    // Example: the first three failures in a row log the full exception. From the
                    // fourth on, only its message is logged.
                    if (fehlversuche <= VolleFehlermeldungen)
                        _logger.LogWarning(ex, "Hardware-Agent: Verbindung zu {Url} fehlgeschlagen ({Anzahl}x in Folge), naechster Versuch in {Pause}.",
                            _kopplung.CloudBaseUrl, fehlversuche, pause);
                    else
                        _logger.LogWarning("Hardware-Agent: Verbindung zu {Url} fehlgeschlagen ({Anzahl}x in Folge, {Fehler}), naechster Versuch in {Pause}.",
                            _kopplung.CloudBaseUrl, fehlversuche, ex.Message, pause);
                    continue;
                }

                var frist = Task.Delay(_stabilFrist, ct);
                var erstes = await Task.WhenAny(geschlossen.Task, frist);
                // Stable only if the window finished first and no close has arrived since.
                stabil = ReferenceEquals(erstes, frist) && !geschlossen.Task.IsCompleted;
                // If `ct` is cancelled during the window, `WhenAny` returns the cancelled delay
                // without throwing, so cancellation is raised here.
                ct.ThrowIfCancellationRequested();

                if (_endgueltig)
                    break;

                if (!stabil)
                {
                    // Abweisung: die Verbindung kam zustande, die Cloud hat sie aber noch vor
                    // Ablauf der Stabil-Frist beendet. Eigene Pause, die Fehlversuche beginnen neu.
                    abweisungen++;
                    // A rejection means the connection itself worked, so the failed-start count
                    // restarts at zero and the next start failure waits `Verzoegerung(1)`.
                    fehlversuche = 0;
                    pause = AgentWiederholung.NachAbweisung(abweisungen);
                    _zustand = AgentZustand.Abgewiesen;
                    _logger.LogWarning(
                        "Hardware-Agent: {Url} hat die Verbindung (per {Weg}) sofort wieder beendet — abgewiesen ({Anzahl}x in Folge), naechster Versuch in {Pause}.",
                        _kopplung.CloudBaseUrl, Weg, abweisungen, pause);
                    // The caller of `HalteVerbundenAsync` is released on a rejection too, while
                    // the retries continue.
                    _meilenstein.TrySetResult();
                    continue;
                }

                abweisungen = 0;
                fehlversuche = 0;
                _zustand = AgentZustand.Verbunden;
                _logger.LogInformation("Hardware-Agent verbunden mit {Url} (per {Weg}).", _kopplung.CloudBaseUrl, Weg);
                _meilenstein.TrySetResult();

                // Waits until this connection closes. On dispose, `WaitAsync` throws and the loop
                // ends through the cancellation catch.
                var ende = await geschlossen.Task.WaitAsync(ct);
                // After a lock or reject message, `StoppeEndgueltigAsync` closes the connection,
                // which wakes the wait above. The flag makes the loop leave instead of
                // reconnecting.
                if (_endgueltig)
                    break;
                _zustand = AgentZustand.Getrennt;
                // Both counters were reset on the stable connect, so a lost stable connection
                // always waits the base delay for count zero.
                pause = AgentWiederholung.Verzoegerung(0);
                _logger.LogWarning(ende, "Hardware-Agent: Verbindung zu {Url} beendet — neuer Aufbau.", _kopplung.CloudBaseUrl);
            }
        }
        catch (OperationCanceledException)
        {
            // der Dienst endet normal
        }
        finally
        {
            // Der Wartende kommt in jedem Ausgang frei.
            _meilenstein.TrySetResult();
        }
    }

    /// <summary>
    /// Mirrors the header choice in the constructor: the token wins whenever it is non-empty.
    /// </summary>
    private string Weg => !string.IsNullOrEmpty(_kopplung.DeviceToken) ? "Geraetetoken" : "Mandanten-Geheimnis";

    private Task BeiBefehlAsync(HardwareCommand befehl)
    {
        // losgeloest ausfuehren: der Hub-Aufruf wartet nicht auf das Kommando, das Ergebnis
        // wird getrennt zugestellt.
        _ = FuehreBefehlAusAsync(befehl);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Gibt die Abbruch-Bitte der Cloud (<see cref="AbbrechenNachricht" />) an den Abbruch-Weg weiter.
    /// Ein Kommando, das nicht (mehr) laeuft, ist kein Fehler.
    /// </summary>
    internal Task BeiAbbruch(string correlationId)
    {
        try
        {
            // Without a cancel path, `gefunden` is false and the message is only logged.
            var gefunden = _abbrechen?.Invoke(correlationId) == true;
            _logger.LogInformation("Hardware-Agent: Abbruch fuer Kommando {CorrelationId} von der Cloud — {Ausgang}.",
                correlationId, gefunden ? "weitergegeben" : "kein laufendes oder wartendes Kommando mit dieser Id");
        }
        catch (Exception ex) // im Hub-Aufruf gibt es keinen Besitzer, der eine geworfene Ausnahme auffaengt
        {
            _logger.LogError(ex, "Hardware-Agent: Abbruch fuer Kommando {CorrelationId} fehlgeschlagen.", correlationId);
        }

        return Task.CompletedTask;
    }

    private async Task FuehreBefehlAusAsync(HardwareCommand befehl)
    {
        HardwareCommandResult ergebnis;
        try
        {
            // Only `_befehlsLebensdauer` is passed, so a command is not cancelled by disposing the
            // connection.
            ergebnis = await _ausfuehren(befehl, _befehlsLebensdauer);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Hardware-Agent: Kommando {CorrelationId} ({Typ}) ist mit einer Ausnahme abgebrochen.",
                befehl.CorrelationId, befehl.Type);
            // A thrown exception becomes a failed result carrying its message, so the cloud still
            // gets an answer for the correlation id.
            ergebnis = new HardwareCommandResult { CorrelationId = befehl.CorrelationId, Success = false, ErrorMessage = ex.Message };
        }

        try
        {
            // A failed delivery is only logged and not retried. The default delivery reports
            // failure through its return value, which is ignored here.
            await _ergebnisZustellen(ergebnis, _kopplung);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Hardware-Agent: Ergebnis fuer Kommando {CorrelationId} nicht zugestellt.", befehl.CorrelationId);
        }
    }

    public async Task<bool> SendeErgebnisAsync(HardwareCommandResult ergebnis)
    {
        // Unlike `RufeHubAsync`, this returns false instead of throwing when the connection is
        // down or the instance is disposed.
        if (_beendet || _verbindung.State != HubConnectionState.Connected)
        {
            _logger.LogWarning("Hardware-Agent: Ergebnis fuer Kommando {CorrelationId} nicht zugestellt — Verbindung zu {Url} steht nicht.",
                ergebnis.CorrelationId, _kopplung.CloudBaseUrl);
            return false;
        }

        try
        {
            await _verbindung.InvokeAsync("SubmitResult", ergebnis);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SubmitResult fuer Kommando {CorrelationId} fehlgeschlagen", ergebnis.CorrelationId);
            return false;
        }
    }

    /// <summary>
    /// Ruft eine beliebige Methode des Hubs. <b>Wirft</b>, wenn die Verbindung nicht steht,
    /// damit der Aufrufer die Unterbrechung erfaehrt.
    /// </summary>
    public async Task<T?> RufeHubAsync<T>(string methode, object?[] argumente, CancellationToken ct)
    {
        if (_beendet || _verbindung.State != HubConnectionState.Connected)
            throw new InvalidOperationException($"Verbindung zu {_kopplung.CloudBaseUrl} steht nicht.");
        return await _verbindung.InvokeCoreAsync<T>(methode, argumente, ct);
    }

    private async Task BeiGeraeteEreignisAsync(ZvtDeviceEventDto ereignis)
    {
        try
        {
            // Device events that arrive while disconnected are dropped without a log entry.
            if (_verbindung.State == HubConnectionState.Connected)
                await _verbindung.InvokeAsync("SubmitDeviceEvent", ereignis);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SubmitDeviceEvent fuer Terminal {TerminalId} fehlgeschlagen", ereignis.TerminalId);
        }
    }

    /// <summary>
    /// Die Cloud kennt das Geraetetoken nicht (mehr): kein neuer Versuch, neu koppeln noetig.
    /// </summary>
    private async Task BeiAbweisungAsync()
    {
        // The flag is set before the disconnect, so the loop treats the coming close as final
        // rather than as a rejection or a normal disconnect.
        _endgueltig = true;
        _zustand = AgentZustand.NeuKoppeln;
        _logger.LogWarning("Hardware-Agent: die Cloud ({Url}) kennt dieses Geraetetoken nicht (mehr) — abgewiesen, Token wird verworfen, neu koppeln noetig.", _kopplung.CloudBaseUrl);
        await _beiAbweisung();
        // The milestone is completed only after `_beiAbweisung` has run.
        _meilenstein.TrySetResult();
        // losgeloest trennen: die Nachricht kommt im Aufrufbereich der Verbindung.
        _ = Task.Run(StoppeEndgueltigAsync);
    }

    private async Task BeiSperreAsync()
    {
        _endgueltig = true;
        _zustand = AgentZustand.Gesperrt;
        _logger.LogWarning("Hardware-Agent: die Cloud ({Url}) hat dieses Geraet gesperrt — Verbindung wird getrennt, kein neuer Versuch bis zur neuen Kopplung.", _kopplung.CloudBaseUrl);
        await _beiSperre();
        _meilenstein.TrySetResult();
        // losgeloest trennen: die Nachricht kommt im Aufrufbereich der Verbindung.
        _ = Task.Run(StoppeEndgueltigAsync);
    }

    private async Task StoppeEndgueltigAsync()
    {
        try
        {
            // `StopAsync` raises `Closed`, which completes the current attempt's source and lets
            // the loop see `_endgueltig` and exit.
            await _verbindung.StopAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Hardware-Agent: Trennen nach Sperre/Abweisung fehlgeschlagen ({Url}).", _kopplung.CloudBaseUrl);
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task? lauf;
        lock (_sperre)
        {
            // A second dispose returns at once. `_beendet` also blocks new loop starts and result
            // sends from here on.
            if (_beendet)
                return;
            _beendet = true;
            lauf = _lauf;
        }

        // The loop is cancelled and awaited first. Only then are the event subscription, the
        // connection and the token source released, so the loop never uses a disposed token
        // source.
        _lebensdauer.Cancel();
        if (lauf is not null)
            await lauf;
        if (_listener is not null)
            _listener.DeviceEvent -= BeiGeraeteEreignisAsync;
        await _verbindung.DisposeAsync();
        _lebensdauer.Dispose();
    }
}
