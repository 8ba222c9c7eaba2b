// Platzhalter fuer die lokale WhatsApp-Bruecke (WhatsAppBridgeUrl, http://127.0.0.1:3050), die PrisaVans
// AgentWhatsApp anspricht: POST agent/send, agent/link/start, agent/link/logout, GET agent/link/status, jede
// Anfrage nur mit dem Geheimnis im X-Agent-Secret-Kopf (AGENT_SECRET aus der Datei
// WhatsAppBruecke:GeheimnisDatei, ohne Angabe /etc/dikaswhatsapp/agent.env). Ein Telefon gibt es nicht: die
// Kopplung steht nach link/start auf "qr", bis POST /stand-in/whatsapp/scannen das Scannen am Telefon
// nachstellt ("open"). Gesendet wird nur gekoppelt und an eine Nummer aus 8 bis 15 Ziffern; jede Sendung
// steht unter GET /stand-in/whatsapp. Gilt nur auf dem Port der Bruecke.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace Gegenstellen;

public static class WhatsAppBruecke
{
    public const string Adresse = "http://127.0.0.1:3050";

    public sealed record Sendung(string? OutboxId, string? Phone, string? Text);

    private sealed class Zustand
    {
        public string Status = "none";
        public string? Qr;
        public readonly ConcurrentDictionary<string, object> Gesendet = new(StringComparer.Ordinal);
    }

    public static void Abbilden(WebApplication app)
    {
        var z = new Zustand();
        var datei = app.Configuration["WhatsAppBruecke:GeheimnisDatei"] ?? "/etc/dikaswhatsapp/agent.env";
        var bruecke = app.MapGroup("").RequireHost($"*:{new Uri(Adresse).Port}");
        var agent = bruecke.MapGroup("/agent").AddEndpointFilter(async (ctx, weiter) =>
            Berechtigt(datei, ctx.HttpContext.Request.Headers["X-Agent-Secret"].ToString())
                ? await weiter(ctx)
                : Results.Json(new { status = "unauthorized" }, statusCode: StatusCodes.Status401Unauthorized));

        agent.MapGet("/link/status", () => Stand(z));
        agent.MapPost("/link/start", () =>
        {
            lock (z)
            {
                if (z.Status != "open")
                {
                    z.Status = "qr";
                    z.Qr = "2@" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
                }
            }
            return Stand(z);
        });
        agent.MapPost("/link/logout", () =>
        {
            lock (z) { z.Status = "none"; z.Qr = null; }
            return Stand(z);
        });
        agent.MapPost("/send", (Sendung s) =>
        {
            if (z.Status != "open")
                return Results.Json(new { status = "nicht_verbunden" }, statusCode: StatusCodes.Status503ServiceUnavailable);
            var ziffern = (s.Phone ?? "").TrimStart('+');
            if (string.IsNullOrWhiteSpace(s.OutboxId) || string.IsNullOrEmpty(s.Text)
                || ziffern.Length is < 8 or > 15 || !ziffern.All(char.IsAsciiDigit))
                return Results.Json(new { status = "ungueltig" }, statusCode: StatusCodes.Status400BadRequest);
            var eintrag = z.Gesendet.GetOrAdd(s.OutboxId, _ => new { s.OutboxId, s.Phone, s.Text, zeit = DateTimeOffset.UtcNow });
            return Results.Json(new { status = "sent", eintrag });
        });

        // Was am Telefon geschieht und was hinausging.
        bruecke.MapPost("/stand-in/whatsapp/scannen", () =>
        {
            lock (z)
            {
                if (z.Status != "qr")
                    return Results.Json(new { error = $"Kein QR-Code zum Scannen (Status {z.Status})." }, statusCode: StatusCodes.Status409Conflict);
                z.Status = "open";
                z.Qr = null;
            }
            return Stand(z);
        });
        bruecke.MapGet("/stand-in/whatsapp", () => Results.Json(new { z.Status, gesendet = z.Gesendet.Values }));
    }

    private static IResult Stand(Zustand z)
    {
        lock (z) return Results.Json(new { status = z.Status, qr = z.Qr });
    }

    private static bool Berechtigt(string datei, string gesendet)
    {
        string? richtig = null;
        try
        {
            richtig = File.ReadLines(datei).FirstOrDefault(l => l.StartsWith("AGENT_SECRET=", StringComparison.Ordinal))
                ?["AGENT_SECRET=".Length..].Trim().Trim('"');
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return !string.IsNullOrEmpty(richtig)
               && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(richtig), Encoding.UTF8.GetBytes(gesendet));
    }
}
