// Platzhalter fuer den Demo-Server der Cloud-Demo (PRISAVAN_DEMO_SERVER_URL, hier http://127.0.0.1:3080):
// PrisaVans GET rest/system/starttest/{mode} wartet, bis {Demo-Server}/{modus}/{boxId} antwortet, und
// laesst die Kasse dann dorthin zeigen. Der Platzhalter richtet beim ersten Aufruf eine Demo-Umgebung fuer
// Modus und Box ein und antwortet mit ihrer Seite, nur fuer die Modi, die PrisaVan vergibt (basic, gastro,
// delivery, club), sonst 404. Die eingerichteten Umgebungen zeigt GET /stand-in/demo. Gilt nur auf dem
// Port des Demo-Servers.
using System.Collections.Concurrent;
using System.Net;

namespace Gegenstellen;

public static class Demo
{
    public const string Adresse = "http://127.0.0.1:3080";

    private static readonly string[] Modi = ["basic", "gastro", "delivery", "club"];

    public static void Abbilden(WebApplication app)
    {
        var umgebungen = new ConcurrentDictionary<string, object>(StringComparer.Ordinal);
        var demo = app.MapGroup("").RequireHost($"*:{new Uri(Adresse).Port}");

        demo.MapGet("/{modus}/{boxId}", (string modus, string boxId) =>
        {
            if (!Modi.Contains(modus))
                return Results.NotFound(new { error = $"Keine Demo im Modus „{modus}“." });
            umgebungen.GetOrAdd($"{modus}/{boxId}", _ => new { modus, boxId, eingerichtetUtc = DateTime.UtcNow });
            return Results.Content(
                $"<!doctype html><title>Demo {WebUtility.HtmlEncode(modus)}</title><h1>Cloud-Demo ({WebUtility.HtmlEncode(modus)})</h1>" +
                $"<p>Box {WebUtility.HtmlEncode(boxId)}</p>", "text/html; charset=utf-8");
        });

        demo.MapGet("/stand-in/demo", () => Results.Json(umgebungen.Values));
    }
}
