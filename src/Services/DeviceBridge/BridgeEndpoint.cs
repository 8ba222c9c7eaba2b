using System;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services.DeviceBridge;

/// <summary>
/// Der Geraete-Bridge-Endpunkt: die Pruefung (eingeschaltet, Geheimnis) und der Nachrichtenkreislauf
/// der WebSocket-Verbindung.
/// </summary>
public static class BridgeEndpoint
{
    /// <summary>Der Kopf, in dem der Client das Geheimnis mitschickt.</summary>
    public const string SecretHeader = "X-Zenrono-Bridge-Secret";

    /// <summary>Wie lange ein Sendevorgang hoechstens dauern darf, bevor die Verbindung abgebrochen wird.</summary>
    private const int SendeFristMs = 10_000;

    /// <summary>
    /// Der Geheimnis-Vergleich, einzeln und testbar. Leer ist IMMER falsch (ein aktiver Bridge mit
    /// leerem Geheimnis darf niemanden reinlassen); der Vergleich ist zeitfest.
    /// </summary>
    public static bool GeheimnisStimmt(string erwartet, string geliefert)
    {
        // An empty expected secret must never admit anyone, so a bridge whose secret resolves to
        // an empty string rejects every client.
        if (string.IsNullOrEmpty(erwartet)) { return false; }
        if (string.IsNullOrEmpty(geliefert)) { return false; }
        // Both sides are compared as UTF-8 bytes, so the same text always yields the same byte
        // sequence regardless of culture.
        byte[] a = Encoding.UTF8.GetBytes(erwartet);
        byte[] b = Encoding.UTF8.GetBytes(geliefert);
        // FixedTimeEquals takes equal time only for equal lengths; the length check up front only
        // reveals whether the lengths differ, never which bytes differ.
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }

    /// <summary>
    /// Der Geraete-Bridge-Endpunkt — die Pruefung und der Nachrichtenkreislauf.
    /// BridgeSession.Ausgang ist der einzige Sendeweg der Sitzung; dieser Kreislauf haengt daran seine
    /// gesperrte, frist-begrenzte Sende-Hilfsmethode. Die SendeSperre wird hier gefasst, nie in der
    /// Sitzungsklasse.
    /// </summary>
    public static async System.Threading.Tasks.Task BehandleAsync(
        HttpContext ctx,
        DeviceBridgeService dienst,
        IConfigService configService,
        ISerialLinkFactory fabrik,
        ILoggerFactory loggerFactory,
        int sendeFristMs = SendeFristMs)
    {
        ILogger logger = loggerFactory.CreateLogger("DeviceBridge.Endpoint");

        // One config snapshot serves every check, so Enabled and the secret come from the same
        // state even if the config changes mid-request.
        AppConfig snapshot = configService.CurrentConfig;
        if (!snapshot.DeviceBridge.Enabled)
        {
            // Die Route ist da, der Bridge aber ausgeschaltet — die Verbindung zaehlt als abgewiesen.
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        // A null secret means none could be derived; this is answered with 503, not 401, because
        // no client secret could ever succeed.
        string? geheimnis = dienst.Geheimnis(snapshot);
        if (geheimnis is null)
        {
            logger.LogError("Geraete-Bruecke ist eingeschaltet, aber es laesst sich KEIN Geheimnis ableiten (HardwareAgentMasterSecret/DatabaseName leer und DeviceBridge.Secret nicht gesetzt). Die Bruecke nimmt keine Verbindungen an.");
            ctx.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            return;
        }
        // A missing header gives an empty string, which GeheimnisStimmt rejects.
        string geliefert = ctx.Request.Headers[SecretHeader].ToString();
        if (!GeheimnisStimmt(geheimnis, geliefert))
        {
            logger.LogWarning("Geraete-Bruecke: Verbindung von {Ip} mit falschem Geheimnis abgewiesen.", ctx.Connection.RemoteIpAddress);
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        // The secret is checked before the WebSocket check, so a request with a wrong secret gets
        // 401 even if it is no WebSocket request.
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        using WebSocket socket = await ctx.WebSockets.AcceptWebSocketAsync();
        string gegenstelle = ctx.Connection.RemoteIpAddress?.ToString() ?? "unbekannt";
        using BridgeSession sitzung = new(dienst, fabrik, gegenstelle, loggerFactory.CreateLogger<BridgeSession>());
        // A WebSocket allows only one send at a time; this semaphore serializes the session's
        // event sends, parse-error replies and the oversize close frame.
        SemaphoreSlim sendeSperre = new(1, 1);
        // Fire-and-forget because Ausgang is an event; the caller does not wait, and message order
        // follows only the order of the semaphore's waiters.
        async void SendeNachricht(BridgeMessage m)
        {
            // Ein Absende-Abbruch ist ein Verbindungsabriss (ReceiveAsync bricht dann selbst ab) —
            // der Callback schluckt die Ausnahme (async void), protokolliert aber.
            try { await SendeAsync(m); }
            catch (Exception ex) { logger.LogDebug(ex, "Geraete-Bruecke: Senden fehlgeschlagen ({Von})", gegenstelle); }
        }

        // Der eigentliche Sendevorgang mit Frist; die SendeSperre fasst der Aufrufer.
        async Task SendeHilfeAsync(BridgeMessage m)
        {
            // After a close or an abort, sending is skipped silently instead of letting SendAsync
            // throw.
            if (socket.State != WebSocketState.Open) { return; }
            byte[] bytes = Encoding.UTF8.GetBytes(BridgeMessage.ToJson(m));
            using CancellationTokenSource frist = new(sendeFristMs);
            try
            {
                await socket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, frist.Token);
            }
            catch (OperationCanceledException) when (frist.IsCancellationRequested)
            {
                logger.LogWarning("Geraete-Bruecke: Sendevorgang nach {FristMs} ms nicht angenommen, Verbindung wird abgebrochen ({Von})", sendeFristMs, gegenstelle);
                // A send that stalls past its deadline aborts the whole connection, so a client
                // that never reads cannot hold the semaphore forever; the pending ReceiveAsync
                // then ends too.
                socket.Abort();
                throw;
            }
        }
        async Task SendeAsync(BridgeMessage m)
        {
            // No cancellation token: a waiter is released at the latest after the holder's send
            // deadline, because that deadline aborts the socket.
            await sendeSperre.WaitAsync();
            try { await SendeHilfeAsync(m); }
            finally { sendeSperre.Release(); }
        }
        // Attached only after accept, and detached in finally, so the session never sends into a
        // socket that is gone.
        sitzung.Ausgang += SendeNachricht;
        try
        {
            // Receive buffer of 8192 bytes; a message of 20000 bytes arrives in three parts (8192
            // + 8192 + 3616).
            byte[] puffer = new byte[8192];   // eine Empfangsweite; groessere Nachrichten kommen in mehreren Teilen
            using MemoryStream sammler = new();
            while (socket.State == WebSocketState.Open)
            {
                // Reset length only; the MemoryStream's capacity is reused for the next message.
                sammler.SetLength(0);
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(puffer, ctx.RequestAborted);
                    if (result.MessageType == WebSocketMessageType.Close) { break; }
                    // Die Obergrenze gilt fuer die ganze Nachricht, ueber alle Teile summiert.
                    if (sammler.Length + result.Count > 65536)
                    {
                        // Schlussrahmen bringen, DANN abbrechen: ein nackter Abbruch liesse den
                        // Aufrufer einen Abriss sehen und neu verbinden — ohne Grund genannt. Frist-Sendeweg,
                        // Sendesperre — nie ein freies Senden am Kreislauf vorbei.
                        await sendeSperre.WaitAsync();
                        try
                        {
                            // The error frame is best effort; its failure must not stop the close
                            // frame that follows.
                            try { await SendeHilfeAsync(BridgeMessage.Error("badmsg", "Nachricht groesser als 65536 Bytes.")); }
                            catch (Exception ex) { logger.LogDebug(ex, "Geraete-Bruecke: Fehlermeldung vor Ueberlaengen-Abbruch nicht gesendet ({Von})", gegenstelle); }
                            using CancellationTokenSource schlussFrist = new(sendeFristMs);
                            // CloseOutputAsync sends only our close frame and does not wait for
                            // the client's reply, so the loop ends right after.
                            try { await socket.CloseOutputAsync(WebSocketCloseStatus.MessageTooBig, "zu gross", schlussFrist.Token); }
                            catch (OperationCanceledException) when (schlussFrist.IsCancellationRequested)
                            {
                                logger.LogWarning("Geraete-Bruecke: Schlussrahmen nach {FristMs} ms nicht angenommen, Verbindung wird abgebrochen ({Von})", sendeFristMs, gegenstelle);
                                socket.Abort();
                            }
                        }
                        finally { sendeSperre.Release(); }
                        // Leaves without reading the rest of the oversized message; disposing the
                        // socket and session ends the connection.
                        return;
                    }
                    sammler.Write(puffer, 0, result.Count);
                } while (!result.EndOfMessage);
                if (result.MessageType == WebSocketMessageType.Close) { break; }

                // GetBuffer avoids a copy; only the first Length bytes are valid, since the buffer
                // can be larger. checked is safe because the limit keeps Length at no more than
                // 65536.
                string text = Encoding.UTF8.GetString(sammler.GetBuffer(), 0, checked((int)sammler.Length));
                if (!BridgeMessage.TryParse(text, out BridgeMessage msg, out string fehlerCode))
                {
                    // An unreadable frame gets an error reply but keeps the connection open.
                    SendeNachricht(BridgeMessage.Error(fehlerCode, "Nachricht nicht lesbar."));
                    continue;
                }
                // VerarbeiteAsync is awaited before the next receive, so messages from one client
                // are handled strictly one after another.
                BridgeMessage? antwort = await sitzung.VerarbeiteAsync(msg);
                if (antwort is not null) { SendeNachricht(antwort); }
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException ex)
        {
            logger.LogDebug(ex, "Geraete-Bruecke: Verbindung von {Von} abgerissen", gegenstelle);
        }
        finally { sitzung.Ausgang -= SendeNachricht; }
    }
}
