// Platzhalter fuer die Fehlerberichte an den Lizenzserver (Cloud; PRISAVAN_LICENSE_SERVER_URL, hier
// http://127.0.0.1:3090): POST api/v1/telemetry/appliance-errors mit dem Stapel, den PrisaVans
// ErrorReportSenderService aus seiner Outbox schickt ({ onlineName, systemId, version, licenseKey, events }).
// Ein lesbarer Stapel (OnlineName, SystemId und Ereignisse mit Level und Meldung) wird angenommen und
// aufbewahrt, sonst 400 (PrisaVan verwirft ihn dann). Das Empfangene zeigt GET /stand-in/telemetrie.
// Gilt nur auf dem Port des Lizenzservers.
using System.Collections.Concurrent;
using System.Text.Json;

namespace Gegenstellen;

public static class Telemetrie
{
    public sealed record Ereignis(string? Ts, string? Level, string? Category, string? Message, string? Exception, int EventId);
    public sealed record Stapel(string? OnlineName, string? SystemId, string? Version, string? LicenseKey, List<Ereignis?>? Events);

    public static void Abbilden(WebApplication app)
    {
        var empfangen = new ConcurrentQueue<object>();
        var lizenz = app.MapGroup("").RequireHost($"*:{new Uri(Lizenzserver.Adresse).Port}");

        lizenz.MapPost("/api/v1/telemetry/appliance-errors", async (HttpRequest anfrage) =>
        {
            Stapel? s;
            try
            {
                s = await anfrage.ReadFromJsonAsync<Stapel>();
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                return Lizenzserver.Ablehnung(StatusCodes.Status400BadRequest, "INVALID_REQUEST", $"Der Stapel ist nicht lesbar: {ex.Message}");
            }
            if (s is null || string.IsNullOrWhiteSpace(s.OnlineName) || string.IsNullOrWhiteSpace(s.SystemId)
                || s.Events is not { Count: > 0 } ereignisse
                || ereignisse.Any(e => e is null || string.IsNullOrWhiteSpace(e.Level) || e.Message is null))
                return Lizenzserver.Ablehnung(StatusCodes.Status400BadRequest, "INVALID_REQUEST", "Ein Stapel braucht OnlineName, SystemId und Ereignisse mit Level und Meldung.");

            empfangen.Enqueue(new { empfangenUtc = DateTime.UtcNow, stapel = s });
            return Results.Json(new { success = true, data = new { accepted = ereignisse.Count } });
        });

        lizenz.MapGet("/stand-in/telemetrie", () => Results.Json(empfangen.ToArray()));
    }
}
