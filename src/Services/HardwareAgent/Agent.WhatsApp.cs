/*
 * Runs the office device's WhatsApp side of the hardware agent: cloud commands for sending,
 * linking and polling are handled here against a local HTTP bridge, and all other commands are
 * passed on. Umhuelle routes incoming commands, while LaufAsync repeatedly runs RundeAsync, which
 * reports any backlog, fetches pending messages from the hub, sends each through the supplied
 * executor and reports the outcome. SendeAsync asks a duplicate store before contacting the
 * bridge, so an OutboxId that was sent, or started without finishing, is not sent again. Results
 * the hub did not accept wait in a locked dictionary until a later round. Verbindung must be set
 * before rounds or inbound forwarding do anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using Zenrono.Api.Contracts.V1.HardwareAgent;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace PrisaVan.Services.HardwareAgent;

/// <summary>
/// WhatsApp am Gerät des Büros.
///
/// WhatsApp ist ein privates Gerätenetz: die Cloud erreicht es genauso wenig wie den Drucker —
/// die Nachricht muss über die Verbindung gehen, die das Gerät selbst geöffnet hat. Deshalb
/// befiehlt die Cloud diesem Dienst, und er spricht die lokale WhatsApp-Brücke an.
///
/// Dasselbe Raster wie Drucken und Karte:
/// <list type="bullet">
///   <item><description><c>whatsapp.send</c>: Nachricht über die lokale Brücke senden — höchstens
///   einmal je OutboxId.</description></item>
///   <item><description><c>whatsapp.link.*</c>: Kopplung an der Brücke starten, abfragen oder abmelden.</description></item>
///   <item><description><c>whatsapp.poll</c>: reiner Anstoß für die nächste Abholrunde — kein eigenes Ergebnis.</description></item>
/// </list>
///
/// Versenden liefert eine Nachricht, die an einem Kunden hängt, also gilt eisern dasselbe wie beim
/// Drucken: einmal beginnen, nie ein zweites Mal. Wer am Ausgang zweifelt,
/// meldet "unbestaetigt" statt "fehlgeschlagen" — dann kommt ein Mensch.
/// </summary>
public sealed class AgentWhatsApp
{
    private readonly IConfigService _config;
    private readonly AppRolle _rolle;
    private readonly ILogger<AgentWhatsApp> _logger;
    private readonly HttpClient _http;
    private readonly AgentWhatsAppDubletten _dubletten;
    /// <summary>
    /// Starts at 0 with a maximum of 1, so the loop sleeps until a poll releases it, and any number
    /// of releases before the next wait wake it only once.
    /// </summary>
    private readonly SemaphoreSlim _anstoss = new(0, 1);
    /// <summary>
    /// Guards _ungemeldet, which MeldeAsync changes while MeldeNachAsync takes a snapshot of it.
    /// </summary>
    private readonly object _sperre = new();
    /// <summary>
    /// Results the hub has not yet accepted, keyed by OutboxId, so a newer result for the same
    /// message replaces the older one.
    /// </summary>
    private readonly Dictionary<string, WhatsAppErgebnisMeldung> _ungemeldet = new();

    /// <summary>Die Verbindung zur Cloud, durchgereicht — dieselbe wie für Drucken/Karte/EC.</summary>
    public Func<IAgentHubVerbindung?> Verbindung { get; set; } = () => null;

    /// <summary>
    /// A handler passed in replaces the default handler entirely, so the 3-second connect timeout
    /// applies only when none is given.
    /// </summary>
    public AgentWhatsApp(
        IConfigService config,
        AppRolle rolle,
        ILogger<AgentWhatsApp> logger,
        ILoggerFactory? loggerFactory = null,
        HttpMessageHandler? handler = null,
        TimeProvider? zeit = null,
        string? dublettenDatei = null)
    {
        _config = config;
        _rolle = rolle;
        _logger = logger;

        // Die Brücke läuft auf diesem Gerät; nach drei Sekunden ist sie offensichtlich nicht da.
        var h = handler ?? new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(3) };
        // The 75-second limit covers the whole request. A send that runs past it ends as
        // TaskCanceledException and is reported as unconfirmed, not as failed.
        _http = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(75) };

        // The duplicate file defaults to the application data directory, so duplicate protection
        // persists across restarts.
        _dubletten = new AgentWhatsAppDubletten(
            (loggerFactory ?? NullLoggerFactory.Instance).CreateLogger<AgentWhatsAppDubletten>(),
            zeit,
            dublettenDatei ?? Path.Combine(AppPaths.DataDir, "agent-whatsapp-dubletten.json"));
    }

    /// <summary>
    /// Die Datei, in der das Geheimnis liegt, wenn keine andere eingetragen ist.
    /// </summary>
    public static string StandardGeheimnisDatei =>
        OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "dikaswhatsapp", "agent.env")
            : "/etc/dikaswhatsapp/agent.env";

    /// <summary>Das geteilte Geheimnis aus der Geheimnis-Datei.</summary>
    public string? Geheimnis()
    {
        // A blank setting falls back to the platform default path.
        var datei = _config.CurrentConfig.WhatsAppGeheimnisDatei;
        var pfad = string.IsNullOrWhiteSpace(datei) ? StandardGeheimnisDatei : datei!;
        try
        {
            // The file is reread on every call, and Aktiv and Anfrage both call this method, so a
            // changed file takes effect without a restart.
            foreach (var zeile in File.ReadLines(pfad))
            {
                if (!zeile.StartsWith("AGENT_SECRET=", StringComparison.Ordinal))
                    continue;
                // Only the first matching line counts: for AGENT_SECRET="xyz" the prefix is cut,
                // spaces and then quotes are trimmed, and "xyz" is returned. An empty value
                // returns null without checking later lines.
                var wert = zeile["AGENT_SECRET=".Length..].Trim().Trim('"');
                return wert.Length == 0 ? null : wert;
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(ex, "WhatsApp-Agent: Geheimnis-Datei {Datei} nicht lesbar.", pfad);
            return null;
        }
    }

    /// <summary>Aktiv, wenn dieses Gerät kein Client ist und ein Geheimnis hat.</summary>
    public bool Aktiv => _rolle != AppRolle.Client && Geheimnis() != null;

    /// <summary>
    /// Announces no capabilities while inactive, so the cloud is not offered commands this device
    /// would refuse.
    /// </summary>
    public IReadOnlyList<string> Faehigkeiten => Aktiv ? AgentWhatsAppNamen.Faehigkeiten : [];

    /// <summary>
    /// Legt sich um die übrige Befehlsausführung: WhatsApp-Befehle werden hier bearbeitet,
    /// alle anderen gehen an <paramref name="weiter"/>.
    /// </summary>
    public Func<HardwareCommand, CancellationToken, Task<HardwareCommandResult>> Umhuelle(
        Func<HardwareCommand, CancellationToken, Task<HardwareCommandResult>> weiter)
    {
        // Matches the exact type strings. Any other type, including unknown whatsapp.* types, goes
        // unchanged to the next handler.
        return (befehl, ct) => befehl.Type switch
        {
            "whatsapp.send" => SendeAsync(befehl, ct),
            "whatsapp.link.start" or "whatsapp.link.status"
                or "whatsapp.link.logout" => KoppleAsync(befehl, ct),
            "whatsapp.poll" => Task.FromResult(Anstoss(befehl)),
            _ => weiter(befehl, ct),
        };
    }

    /// <summary>
    /// Copies the CorrelationId so the cloud can match the failure to its command.
    /// </summary>
    private static HardwareCommandResult Fehler(HardwareCommand b, string grund) => new()
    {
        CorrelationId = b.CorrelationId,
        Success = false,
        ErrorMessage = grund,
    };

    private static HardwareCommandResult Abgelehnt(HardwareCommand b) =>
        Fehler(b, "WhatsApp ist auf diesem Geraet nicht aktiv " +
                  "(Rolle client oder kein lokaler WhatsApp-Dienst eingerichtet).");

    /// <summary>
    /// The base URL loses its trailing slash, so a base ending in '/' plus "/agent/send" gives a
    /// single slash. The secret is read again for every request.
    /// </summary>
    private HttpRequestMessage Anfrage(HttpMethod methode, string pfad, object? inhalt = null)
    {
        var basis = _config.CurrentConfig.WhatsAppBridgeUrl.TrimEnd('/');
        var anfrage = new HttpRequestMessage(methode, basis + pfad);
        anfrage.Headers.Add("X-Agent-Secret", Geheimnis() ?? "");
        if (inhalt != null)
            anfrage.Content = JsonContent.Create(inhalt);
        return anfrage;
    }

    // ---------------------------------------------------- whatsapp.send --

    private async Task<HardwareCommandResult> SendeAsync(HardwareCommand befehl, CancellationToken ct)
    {
        // This check comes before parsing, so an inactive device never touches the duplicate
        // store.
        if (!Aktiv)
            return Abgelehnt(befehl);

        string outboxId;
        string phone;
        string text;
        try
        {
            // GetProperty throws KeyNotFoundException for a missing field, and GetString throws
            // InvalidOperationException for a non-string value. Both are caught below, while a
            // JSON null becomes "".
            using var doc = JsonDocument.Parse(befehl.PayloadJson);
            var wurzel = doc.RootElement;
            outboxId = wurzel.GetProperty("OutboxId").GetString() ?? "";
            phone = wurzel.GetProperty("Phone").GetString() ?? "";
            text = wurzel.GetProperty("Text").GetString() ?? "";
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            _logger.LogWarning(ex, "WhatsApp-Agent: Nutzdaten von {CorrelationId} nicht lesbar.", befehl.CorrelationId);
            return Fehler(befehl, "Nutzdaten von whatsapp.send nicht lesbar.");
        }

        // Only the OutboxId is required here, because it keys the duplicate store. An empty phone
        // or text is left for the bridge to judge.
        if (outboxId.Length == 0)
            return Fehler(befehl, "OutboxId fehlt.");

        // Schon gesendet: das gemerkte Ergebnis zurückgeben. Begonnen ohne Ende: nicht erneut senden.
        var stand = _dubletten.Beginne(outboxId, out var doublette);
        switch (stand)
        {
            case AgentWhatsAppDubletten.Stand.Gesendet:
                _logger.LogInformation("WhatsApp-Agent: Nachricht {OutboxId} wurde schon gesendet — nicht noch einmal (Dubletten-Schutz).",
                    outboxId);
                // Returns the stored result with the current CorrelationId, so the repeated
                // command gets a reply it can match.
                return doublette! with { CorrelationId = befehl.CorrelationId };

            case AgentWhatsAppDubletten.Stand.BegonnenOhneEnde:
                _logger.LogWarning("WhatsApp-Agent: Nachricht {OutboxId} ist begonnen, aber nicht beendet " +
                                   "— NICHT gesendet, Antwort unbestaetigt.", outboxId);
                // Returns without a new HTTP call, so a crash during an earlier send can never
                // produce a second message.
                return AgentDruckDubletten.Unbestaetigt(befehl,
                    "Der Versand dieser Nachricht lief schon und endete nicht — bitte am Telefon pruefen.");
        }

        try
        {
            using var antwort = await _http.SendAsync(
                Anfrage(HttpMethod.Post, "/agent/send", new { outboxId, phone, text }), ct);

            // Reads the body before branching. The result is null when the body is not JSON.
            var status = await LiesStatusAsync(antwort, ct);
            switch (antwort.StatusCode)
            {
                // Only 200 stores the result as sent, and the stored result is the one returned.
                case System.Net.HttpStatusCode.OK:
                    return _dubletten.Gesendet(outboxId, new HardwareCommandResult
                    {
                        CorrelationId = befehl.CorrelationId,
                        Success = true,
                    });

                // Ausgang unklar: weder als gesendet merken noch zum erneuten Senden freigeben.
                case System.Net.HttpStatusCode.Conflict:
                // Checked after the 200 case: any other status code whose body says "unbestaetigt"
                // is treated like 409, so the OutboxId stays blocked.
                case var _ when status == "unbestaetigt":
                    return AgentDruckDubletten.Unbestaetigt(befehl,
                        "Die lokale Bridge meldet einen unklaren Ausgang — bitte am Telefon pruefen.");

                default:
                    // Every remaining code, for example 400 with status "ungueltig" or 503 with
                    // "nicht_verbunden", releases the OutboxId so a later round may send it again.
                    _dubletten.Vergiss(outboxId);   // nachweislich nicht gesendet — darf erneut
                    var grund = status switch
                    {
                        "nicht_verbunden" =>
                            "WhatsApp ist nicht gekoppelt (lokale Bridge nicht verbunden).",
                        "ungueltig" => "Die Nummer ist ungueltig.",
                        _ => $"Die lokale Bridge hat die Nachricht abgelehnt (HTTP {(int)antwort.StatusCode}).",
                    };
                    return Fehler(befehl, grund);
            }
        }
        catch (HttpRequestException ex) when (ex.InnerException is SocketException)
        {
            // Brücke nicht erreichbar: die Nachricht ging nicht hinaus.
            _logger.LogWarning(ex, "WhatsApp-Agent: lokale Bridge nicht erreichbar, Nachricht {OutboxId} nicht gesendet.", outboxId);
            _dubletten.Vergiss(outboxId);
            return Fehler(befehl, "Die lokale WhatsApp-Bridge ist nicht erreichbar.");
        }
        catch (Exception ex) when (ex is TaskCanceledException or HttpRequestException or OperationCanceledException)
        {
            // Die Anfrage kann die Brücke schon erreicht haben: Ausgang ungewiss, nicht erneut senden.
            _logger.LogWarning(ex, "WhatsApp-Agent: Ausgang von Nachricht {OutboxId} unbekannt.", outboxId);
            // Cancellation through ct also lands here, because the request may already have
            // reached the bridge.
            return AgentDruckDubletten.Unbestaetigt(befehl,
                "Keine Antwort der lokalen Bridge — bitte am Telefon pruefen.");
        }
    }

    /// <summary>
    /// Returns the string "status" field or null. An empty or non-JSON body gives JsonException and
    /// null, and a non-string status also gives null.
    /// </summary>
    private static async Task<string?> LiesStatusAsync(HttpResponseMessage antwort, CancellationToken ct)
    {
        try
        {
            var text = await antwort.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.TryGetProperty("status", out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // ------------------------------------------------- whatsapp.link.* --

    private async Task<HardwareCommandResult> KoppleAsync(HardwareCommand befehl, CancellationToken ct)
    {
        // Linking reads and changes the bridge only, without the duplicate store, so these
        // commands may safely be repeated.
        if (!Aktiv)
            return Abgelehnt(befehl);

        // Every type other than start and logout, in practice link.status, becomes a GET.
        var (methode, pfad) = befehl.Type switch
        {
            "whatsapp.link.start" => (HttpMethod.Post, "/agent/link/start"),
            "whatsapp.link.logout" => (HttpMethod.Post, "/agent/link/logout"),
            _ => (HttpMethod.Get, "/agent/link/status"),
        };

        try
        {
            using var antwort = await _http.SendAsync(Anfrage(methode, pfad), ct);
            // A non-success code fails without reading the body.
            if (!antwort.IsSuccessStatusCode)
                return Fehler(befehl, $"Die lokale Bridge antwortete mit HTTP {(int)antwort.StatusCode}.");

            var text = await antwort.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(text);
            var wurzel = doc.RootElement;
            // A missing or non-string status becomes "none", and a missing qr becomes null. For
            // example, {"status":"qr","qr":"…"} yields ResultJson {"Status":"qr","Qr":"…"}.
            var status = wurzel.TryGetProperty("status", out var s)
                         && s.ValueKind == JsonValueKind.String ? s.GetString() : "none";
            var qr = wurzel.TryGetProperty("qr", out var q)
                     && q.ValueKind == JsonValueKind.String ? q.GetString() : null;

            return new HardwareCommandResult
            {
                CorrelationId = befehl.CorrelationId,
                Success = true,
                ResultJson = JsonSerializer.Serialize(new { Status = status, Qr = qr }),
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            _logger.LogWarning(ex, "WhatsApp-Agent: Kopplungs-Kommando {Typ} an die lokale Bridge fehlgeschlagen.", befehl.Type);
            return Fehler(befehl, "Die lokale WhatsApp-Bridge ist nicht erreichbar oder antwortet nicht lesbar.");
        }
    }

    // ----------------------------------------------------- whatsapp.poll --

    private HardwareCommandResult Anstoss(HardwareCommand befehl)
    {
        // Only wakes the loop. Sending and reporting happen later in RundeAsync, so success here
        // says nothing about delivery.
        if (!Aktiv)
            return Abgelehnt(befehl);

        // Weckt die Abfrage-Schleife; mehrere Anstöße auf einmal zählen wie einer.
        try
        {
            _anstoss.Release();
        }
        catch (SemaphoreFullException)
        {
            // Es steht schon ein Anstoß an — bestellt ist bestellt.
        }
        // Success is returned even when the semaphore was already full.
        return new HardwareCommandResult { CorrelationId = befehl.CorrelationId, Success = true };
    }

    // ------------------------------------------------------- Abfrage-Schleife --

    /// <summary>Ist die Brücke erreichbar und gekoppelt (Status "open")?</summary>
    internal async Task<bool> BridgeOffenAsync(CancellationToken ct)
    {
        try
        {
            // Returns false on a non-2xx code, a network error, a timeout or unreadable JSON. Only
            // the exact status "open" counts as linked.
            using var antwort = await _http.SendAsync(Anfrage(HttpMethod.Get, "/agent/link/status"), ct);
            if (!antwort.IsSuccessStatusCode)
                return false;
            var text = await antwort.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.TryGetProperty("status", out var s)
                   && s.GetString() == "open";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            _logger.LogDebug(ex, "WhatsApp-Agent: Bridge-Status nicht lesbar.");
            return false;
        }
    }

    /// <summary>Eine Runde: offene Meldungen nachholen, Nachrichten holen, versenden, melden. Gibt die Zahl geholter Nachrichten zurück.</summary>
    internal async Task<int> RundeAsync(
        Func<HardwareCommand, CancellationToken, Task<HardwareCommandResult>> ausfuehren,
        CancellationToken ct)
    {
        // Returns 0 without side effects while inactive or disconnected, so LaufAsync only waits
        // and tries again.
        var verbindung = Verbindung();
        if (!Aktiv || verbindung == null || !verbindung.IsConnected)
            return 0;

        // Reports the backlog before checking the bridge, so earlier results reach the cloud even
        // while the bridge is unlinked.
        await MeldeNachAsync(verbindung, ct);

        // Keine gekoppelte Brücke, kein Abholen: die Nachrichten bleiben in der Cloud.
        if (!await BridgeOffenAsync(ct))
            return 0;

        // A null reply from the hub is treated as an empty list.
        var sendungen = await verbindung.RufeHubAsync<List<WhatsAppAbholItem>>("WhatsAppAbholen", [], ct)
                        ?? [];

        foreach (var sendung in sendungen)
        {
            // Each item gets a fresh CorrelationId. Duplicate protection rests on the OutboxId
            // inside the payload, not on this id.
            var befehl = new HardwareCommand
            {
                CorrelationId = Guid.NewGuid().ToString("N"),
                Type = "whatsapp.send",
                PayloadJson = JsonSerializer.Serialize(new { sendung.OutboxId, sendung.Phone, sendung.Text }),
            };
            // Runs through the supplied executor, which need not be Umhuelle. Messages are sent
            // one after another, and each result is reported before the next send.
            var ergebnis = await ausfuehren(befehl, ct);

            // Ein Fehlertext, der mit "[unbestaetigt]" beginnt, heißt: Ausgang unklar.
            // Jeder andere Fehler heißt: nachweislich nicht gesendet.
            var meldung = new WhatsAppErgebnisMeldung(sendung.OutboxId,
                ergebnis.Success ? "sent"
                : ergebnis.ErrorMessage?.StartsWith("[unbestaetigt]", StringComparison.Ordinal) == true ? "unconfirmed"
                : "failed",
                ergebnis.Success ? null : ergebnis.ErrorMessage);

            await MeldeAsync(verbindung, meldung, ct);
        }

        // Counts the fetched items whatever their outcome.
        return sendungen.Count;
    }

    private async Task MeldeAsync(IAgentHubVerbindung verbindung, WhatsAppErgebnisMeldung meldung, CancellationToken ct)
    {
        try
        {
            // Removing the entry after a successful call also clears a backlog entry for the same
            // OutboxId.
            await verbindung.RufeHubAsync<object>("WhatsAppErgebnis", new object?[] { meldung }, ct);
            lock (_sperre)
                _ungemeldet.Remove(meldung.OutboxId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "WhatsApp-Agent: Ergebnis {Ausgang} fuer {OutboxId} nicht gemeldet — naechste Runde versucht es erneut.",
                meldung.Ausgang, meldung.OutboxId);
            lock (_sperre)
                _ungemeldet[meldung.OutboxId] = meldung;
        }
    }

    /// <summary>
    /// Works on an array snapshot, because MeldeAsync changes the dictionary while the loop runs.
    /// </summary>
    private async Task MeldeNachAsync(IAgentHubVerbindung verbindung, CancellationToken ct)
    {
        WhatsAppErgebnisMeldung[] offen;
        lock (_sperre)
            offen = _ungemeldet.Values.ToArray();
        foreach (var meldung in offen)
            await MeldeAsync(verbindung, meldung, ct);
    }

    /// <summary>Abfrage-Schleife: eine Runde, dann warten bis zum nächsten Anstoß oder bis die Abfragezeit abläuft.</summary>
    public async Task LaufAsync(
        Func<HardwareCommand, CancellationToken, Task<HardwareCommandResult>> ausfuehren,
        CancellationToken stopp)
    {
        // Each pass runs one round and then waits for a poll or for the interval, whichever comes
        // first.
        while (!stopp.IsCancellationRequested)
        {
            try
            {
                await RundeAsync(ausfuehren, stopp);

                // The interval is at least 5 seconds: a setting of 2 gives 5 s, and 30 gives 30 s.
                var warten = TimeSpan.FromSeconds(
                    Math.Max(5, _config.CurrentConfig.WhatsAppAbfrageSekunden));
                // The returned bool is ignored, so a timeout and a poll both lead to the next
                // round.
                await _anstoss.WaitAsync(warten, stopp);
            }
            catch (OperationCanceledException) when (stopp.IsCancellationRequested)
            {
                // Only cancellation of the stop token ends the loop. Other cancellations count as
                // failed rounds.
                break;
            }
            catch (Exception ex)
            {
                // Any other error pauses the loop for 15 seconds before the next round. Cancelling
                // during this pause ends the loop.
                _logger.LogWarning(ex, "WhatsApp-Agent: Abfrage-Runde fehlgeschlagen — naechster Versuch in 15 s.");
                try { await Task.Delay(TimeSpan.FromSeconds(15), stopp); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// Eine von der Brücke hier empfangene Nachricht an die Cloud weitergeben.
    /// </summary>
    public async Task<WhatsAppEingangAntwort> LeiteEingangWeiterAsync(
        string phone, string text, string? messageId, CancellationToken ct)
    {
        // Checks activity and connection before calling the hub and returns a failure answer
        // instead of throwing. Exceptions from the hub call itself propagate to the caller.
        if (!Aktiv)
            return new WhatsAppEingangAntwort(false, "WhatsApp ist auf diesem Geraet nicht aktiv.");

        var verbindung = Verbindung();
        if (verbindung == null || !verbindung.IsConnected)
            return new WhatsAppEingangAntwort(false, "Keine Verbindung zur Cloud.");

        var antwort = await verbindung.RufeHubAsync<WhatsAppEingangAntwort>("WhatsAppEingang",
            new object?[] { new { MessageId = messageId, Phone = phone, Text = text } }, ct);

        // A null hub reply becomes a failure answer, so callers always receive a value.
        return antwort ?? new WhatsAppEingangAntwort(false, "Leere Antwort der Cloud.");
    }
}
