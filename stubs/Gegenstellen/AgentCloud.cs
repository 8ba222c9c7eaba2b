// Platzhalter fuer den Hardware-Agenten-Hub der Cloud (SignalR unter /hubs/hardware-agent, der Adresse,
// die HardwareAgentConnection aus der Cloud-Adresse baut; hier http://127.0.0.1:3070). Er nimmt einen
// Agenten nur mit gueltigem Geraetetoken (X-Hardware-Agent-Token, AgentCloud:Tokens) oder mit dem aus
// Master-Secret und Mandant abgeleiteten Geheimnis (X-Hardware-Agent-Secret, AgentCloud:MasterSecret und
// AgentCloud:Mandant) an: ein unbekanntes Token bekommt HardwareAgentAbgewiesen, ein gesperrtes
// HardwareAgentGesperrt, ein falsches Geheimnis wird getrennt. Was sonst ein Mensch in der Cloud tut,
// steht unter /stand-in/agent: einen Befehl schicken (und auf sein Ergebnis warten), abbrechen, sperren,
// abweisen, den Hub fallen lassen, WhatsApp-Nachrichten einreihen; GET zeigt Verbindungen, Ergebnisse,
// Geraete-Ereignisse und das WhatsApp-Protokoll. Gilt nur auf dem Port der Cloud; den Hub erreicht auch
// der Cloud-Zugang (CloudZugang.cs) unter einem Namen *.zenrono.de.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

namespace Gegenstellen;

public static class AgentCloud
{
    public const string Adresse = "http://127.0.0.1:3070";
    public const string HubPfad = "/hubs/hardware-agent";

    public sealed record Befehl(string CorrelationId, string Type, string PayloadJson);
    public sealed record Ergebnis(string CorrelationId, bool Success, string? ErrorMessage, string? ResultJson);
    public sealed record BefehlsAnfrage(string? Type, JsonElement? Payload, string? CorrelationId, int WartenSekunden);
    public sealed record AbholItem(string OutboxId, string Phone, string Text);
    public sealed record WhatsAppMeldung(string OutboxId, string Ausgang, string? Grund);
    public sealed record EingangsAntwort(bool Angenommen, string Grund);
    public sealed record Verbindung(string Id, string Weg, string Caps, DateTimeOffset Seit, string? Token);

    /// <summary>Was die Cloud ueber ihre Agenten weiss und von ihnen bekam (im Speicher).</summary>
    public sealed class Zustand
    {
        public ConcurrentDictionary<string, string> Tokens { get; } = new(StringComparer.Ordinal);
        public ConcurrentDictionary<string, (Verbindung Info, HubCallerContext Kontext)> Verbindungen { get; } = new();
        public ConcurrentQueue<object> Protokoll { get; } = new();
        public ConcurrentDictionary<string, TaskCompletionSource<Ergebnis>> Offen { get; } = new();
        public ConcurrentQueue<AbholItem> Ausgang { get; } = new();

        public void Merke(string art, object inhalt) => Protokoll.Enqueue(new { art, zeit = DateTimeOffset.UtcNow, inhalt });
    }

    public static void Dienste(IServiceCollection dienste, IConfiguration konfiguration)
    {
        dienste.AddSignalR();
        var zustand = new Zustand();
        foreach (var token in (konfiguration["AgentCloud:Tokens"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            zustand.Tokens[token] = "gueltig";
        dienste.AddSingleton(zustand);
        dienste.AddHostedService<CloudZugang>();
    }

    /// <summary>Das Geraete-Geheimnis wie auf der Box: HMAC-SHA256(Master-Secret, Mandant), URL-sicheres Base64.</summary>
    public static string Geheimnis(string master, string mandant) =>
        Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(master), Encoding.UTF8.GetBytes(mandant)))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');

    public sealed class AgentHub(Zustand zustand, IConfiguration konfiguration, ILogger<AgentHub> logger) : Hub
    {
        public override async Task OnConnectedAsync()
        {
            var http = Context.GetHttpContext()!;
            var token = http.Request.Headers["X-Hardware-Agent-Token"].ToString();
            var geheimnis = http.Request.Headers["X-Hardware-Agent-Secret"].ToString();
            var caps = http.Request.Query["caps"].ToString();
            if (token.Length > 0)
            {
                var stand = zustand.Tokens.GetValueOrDefault(token, "unbekannt");
                zustand.Merke("anmeldung", new { weg = "token", stand, caps });
                if (stand == "gesperrt") { await Clients.Caller.SendAsync("HardwareAgentGesperrt"); return; }
                if (stand != "gueltig") { await Clients.Caller.SendAsync("HardwareAgentAbgewiesen"); return; }
            }
            else
            {
                var master = konfiguration["AgentCloud:MasterSecret"];
                var mandant = konfiguration["AgentCloud:Mandant"];
                var richtig = string.IsNullOrEmpty(master) || string.IsNullOrEmpty(mandant) ? null : Geheimnis(master, mandant);
                var passt = richtig != null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(richtig), Encoding.UTF8.GetBytes(geheimnis));
                zustand.Merke("anmeldung", new { weg = "geheimnis", stand = passt ? "gueltig" : "falsch", caps });
                if (!passt) { Context.Abort(); return; }
            }
            var info = new Verbindung(Context.ConnectionId, token.Length > 0 ? "token" : "geheimnis", caps, DateTimeOffset.UtcNow, token.Length > 0 ? token : null);
            zustand.Verbindungen[Context.ConnectionId] = (info, Context);
            logger.LogInformation("Agent {Id} verbunden per {Weg}, caps={Caps}.", info.Id, info.Weg, caps);
        }

        public override Task OnDisconnectedAsync(Exception? exception)
        {
            if (zustand.Verbindungen.TryRemove(Context.ConnectionId, out _))
                zustand.Merke("getrennt", new { id = Context.ConnectionId, fehler = exception?.Message });
            return Task.CompletedTask;
        }

        public void SubmitResult(Ergebnis ergebnis)
        {
            zustand.Merke("ergebnis", ergebnis);
            if (zustand.Offen.TryRemove(ergebnis.CorrelationId, out var warten)) warten.TrySetResult(ergebnis);
        }

        public void SubmitDeviceEvent(JsonElement ereignis) => zustand.Merke("geraete-ereignis", ereignis);

        public List<AbholItem> WhatsAppAbholen()
        {
            var alle = new List<AbholItem>();
            while (zustand.Ausgang.TryDequeue(out var item)) alle.Add(item);
            if (alle.Count > 0) zustand.Merke("whatsapp-abgeholt", alle);
            return alle;
        }

        public void WhatsAppErgebnis(WhatsAppMeldung meldung) => zustand.Merke("whatsapp-ergebnis", meldung);

        public EingangsAntwort WhatsAppEingang(JsonElement eingang)
        {
            zustand.Merke("whatsapp-eingang", eingang);
            string Feld(string n) => eingang.TryGetProperty(n, out var w) && w.ValueKind == JsonValueKind.String ? w.GetString()! : "";
            return Feld("phone").Length > 0 && Feld("text").Length > 0
                ? new EingangsAntwort(true, $"Bestellung von {Feld("phone")} angenommen.")
                : new EingangsAntwort(false, "Absender oder Text fehlt.");
        }
    }

    public static void Abbilden(WebApplication app)
    {
        var port = $"*:{new Uri(Adresse).Port}";
        // Ueber den Cloud-Zugang kommt der Cloud-Name als Host an.
        app.MapHub<AgentHub>(HubPfad).RequireHost(port, "*" + CloudZugang.CloudNamen);
        var bedienung = app.MapGroup("/stand-in/agent").RequireHost(port);

        bedienung.MapGet("", (Zustand z) => Results.Json(new
        {
            verbindungen = z.Verbindungen.Values.Select(v => v.Info),
            protokoll = z.Protokoll.ToArray(),
        }));

        // Schickt einen Befehl an jeden verbundenen Agenten; mit WartenSekunden > 0 kommt das erste Ergebnis zurueck.
        bedienung.MapPost("/befehle", async (BefehlsAnfrage a, Zustand z, IHubContext<AgentHub> hub) =>
        {
            if (string.IsNullOrWhiteSpace(a.Type))
                return Results.Json(new { error = "type fehlt." }, statusCode: StatusCodes.Status400BadRequest);
            if (z.Verbindungen.IsEmpty)
                return Results.Json(new { error = "Kein Agent verbunden." }, statusCode: StatusCodes.Status409Conflict);
            var befehl = new Befehl(
                string.IsNullOrWhiteSpace(a.CorrelationId) ? Guid.NewGuid().ToString("N") : a.CorrelationId,
                a.Type, a.Payload is { } p ? p.GetRawText() : "");
            var warten = z.Offen.GetOrAdd(befehl.CorrelationId, _ => new(TaskCreationOptions.RunContinuationsAsynchronously));
            z.Merke("befehl", befehl);
            await hub.Clients.Clients(z.Verbindungen.Keys.ToList()).SendAsync("ExecuteCommand", befehl);
            if (a.WartenSekunden <= 0)
                return Results.Json(new { befehl.CorrelationId }, statusCode: StatusCodes.Status202Accepted);
            try
            {
                return Results.Json(new { befehl.CorrelationId, ergebnis = await warten.Task.WaitAsync(TimeSpan.FromSeconds(a.WartenSekunden)) });
            }
            catch (TimeoutException)
            {
                return Results.Json(new { befehl.CorrelationId, error = "Noch kein Ergebnis." }, statusCode: StatusCodes.Status202Accepted);
            }
        });
        bedienung.MapPost("/befehle/{id}/abbrechen", async (string id, IHubContext<AgentHub> hub, Zustand z) =>
        {
            z.Merke("abbruch", id);
            await hub.Clients.All.SendAsync("CancelCommand", id);
            return Results.Json(new { id });
        });
        // Sperrt bzw. verwirft die Tokens der verbundenen Agenten und sagt es ihnen.
        bedienung.MapPost("/sperren", (Zustand z, IHubContext<AgentHub> hub) => Melden(z, hub, "gesperrt", "HardwareAgentGesperrt"));
        bedienung.MapPost("/abweisen", (Zustand z, IHubContext<AgentHub> hub) => Melden(z, hub, "unbekannt", "HardwareAgentAbgewiesen"));
        // Der Hub faellt weg: jede Verbindung wird getrennt.
        bedienung.MapPost("/trennen", (Zustand z) =>
        {
            var ids = z.Verbindungen.Values.Select(v => { v.Kontext.Abort(); return v.Info.Id; }).ToList();
            return Results.Json(new { getrennt = ids });
        });
        // Eine Nachricht fuer den Versand ueber das Telefon des Bueros einreihen und den Agenten anstossen.
        bedienung.MapPost("/whatsapp", async (AbholItem item, Zustand z, IHubContext<AgentHub> hub) =>
        {
            z.Ausgang.Enqueue(item);
            var anstoss = new Befehl(Guid.NewGuid().ToString("N"), "whatsapp.poll", "{}");
            z.Merke("befehl", anstoss);
            await hub.Clients.All.SendAsync("ExecuteCommand", anstoss);
            return Results.Json(new { eingereiht = item.OutboxId });
        });
    }

    private static async Task<IResult> Melden(Zustand z, IHubContext<AgentHub> hub, string stand, string nachricht)
    {
        var betroffen = z.Verbindungen.Values.Where(v => v.Info.Token != null).ToList();
        foreach (var v in betroffen) z.Tokens[v.Info.Token!] = stand;
        await hub.Clients.Clients(betroffen.Select(v => v.Info.Id).ToList()).SendAsync(nachricht);
        z.Merke(nachricht, betroffen.Select(v => v.Info.Id));
        return Results.Json(new { gemeldet = betroffen.Count });
    }
}
