// Platzhalter fuer die Gegenstellen der Migration auf zenrono-next:
// - Lizenzserver (Port von Lizenzserver.Adresse): POST api/v1/migration/{db-config|pre-migration-backup|
//   switch-to-next|revert-to-web} mit { onlineName, syncLink }. Wie die Lizenzroute LEHNT er jeden Aufruf
//   ab: 400 INVALID_REQUEST, wenn OnlineName oder SyncLink fehlt, sonst 404 LICENSE_NOT_FOUND.
// - Cloud-Instanz des Mandanten (https://<mandant>.next.zenrono.de, ueber den Cloud-Zugang auf dem Port
//   von AgentCloud.Adresse): POST api/v1/system/legacy-cloud-migration/migrate mit { syncLink } reiht die
//   Migration des Mandanten (aus dem Hostnamen) ein, 409 MIGRATION_IN_PROGRESS solange eine laeuft;
//   GET .../status meldet None, bis eine eingereiht ist, bei der ersten Abfrage danach Running (ein
//   Alt-Dokument uebrig), ab der zweiten Completed (keins uebrig).
// - Kern (Port von Kern.Adresse): GET api/v1/system/next-status meldet den Stand, den der Start mitgibt
//   (--NextStatus:NextActive=false --NextStatus:Converting=true --NextStatus:StatusKnown=... --NextStatus:Reason=...)
//   oder PUT /stand-in/next-status (dieselben Felder) setzt; ohne Angabe laeuft der Kern und baut nichts um.
using System.Collections.Concurrent;

namespace Gegenstellen;

public static class Migration
{
    public sealed record LizenzAnfrage(string? OnlineName, string? SyncLink);
    public sealed record AusloeseAnfrage(string? SyncLink);

    /// <summary>Was der Kern auf next-status meldet.</summary>
    public sealed class NextStand
    {
        public bool NextActive { get; set; } = true;
        public bool Converting { get; set; }
        public bool? StatusKnown { get; set; } = true;
        public string? Reason { get; set; }
    }

    private sealed class Lauf
    {
        public DateTime StartedAt { get; } = DateTime.UtcNow;
        public DateTime? CompletedAt { get; set; }
        public int Abfragen { get; set; }
    }

    public static void Abbilden(WebApplication app)
    {
        var lizenz = app.MapGroup("/api/v1/migration").RequireHost($"*:{new Uri(Lizenzserver.Adresse).Port}");
        lizenz.MapPost("/{aufruf:regex(^(db-config|pre-migration-backup|switch-to-next|revert-to-web)$)}", (string aufruf, LizenzAnfrage a) =>
            string.IsNullOrWhiteSpace(a.OnlineName) || string.IsNullOrWhiteSpace(a.SyncLink)
                ? Lizenzserver.Ablehnung(StatusCodes.Status400BadRequest, "INVALID_REQUEST", $"{aufruf}: OnlineName und SyncLink sind nötig.")
                : Lizenzserver.Ablehnung(StatusCodes.Status404NotFound, "LICENSE_NOT_FOUND",
                    $"{aufruf}: Zum Mandanten {a.OnlineName} ist keine Lizenz hinterlegt."));

        var laeufe = new ConcurrentDictionary<string, Lauf>(StringComparer.OrdinalIgnoreCase);
        var cloud = app.MapGroup("/api/v1/system/legacy-cloud-migration").RequireHost("*.next" + CloudZugang.CloudNamen);
        cloud.MapPost("/migrate", (HttpContext http, AusloeseAnfrage a) =>
        {
            if (string.IsNullOrWhiteSpace(a.SyncLink))
                return Lizenzserver.Ablehnung(StatusCodes.Status401Unauthorized, "SYNC_LINK_MISSING", "Ohne SyncLink keine Migration.");
            var mandant = Mandant(http);
            lock (laeufe)
            {
                if (laeufe.TryGetValue(mandant, out var laufend) && laufend.CompletedAt is null)
                    return Lizenzserver.Ablehnung(StatusCodes.Status409Conflict, "MIGRATION_IN_PROGRESS", $"Die Migration von {mandant} läuft bereits.");
                laeufe[mandant] = new Lauf();
            }
            return Results.Json(new { success = true, data = new { queued = true } });
        });
        cloud.MapGet("/status", (HttpContext http) =>
        {
            if (!laeufe.TryGetValue(Mandant(http), out var lauf))
                return Results.Json(new { success = true, data = new { state = "None" } });
            lock (laeufe)
            {
                lauf.Abfragen++;
                if (lauf.Abfragen > 1) lauf.CompletedAt ??= DateTime.UtcNow;
            }
            return Results.Json(new
            {
                success = true,
                data = lauf.CompletedAt is null
                    ? new { state = "Running", phase = (string?)"Alt-Dokumente werden übertragen", legacyDocsRemaining = 1, lauf.StartedAt, lauf.CompletedAt }
                    : new { state = "Completed", phase = (string?)null, legacyDocsRemaining = 0, lauf.StartedAt, lauf.CompletedAt },
            });
        });

        var next = app.Configuration.GetSection("NextStatus").Get<NextStand>() ?? new NextStand();
        var kern = app.MapGroup("").RequireHost($"*:{new Uri(Kern.Adresse).Port}");
        kern.MapGet("/api/v1/system/next-status", () => Results.Json(next));
        kern.MapPut("/stand-in/next-status", (NextStand neu) => Results.Json(next = neu));
    }

    /// <summary>Der Mandant ist die erste Stelle des Hostnamens (kasse1.next.zenrono.de → kasse1).</summary>
    private static string Mandant(HttpContext http) => http.Request.Host.Host.Split('.')[0];
}
