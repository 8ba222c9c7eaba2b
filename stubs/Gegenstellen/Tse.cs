// Platzhalter fuer die TSE-Routen von Kern und Kasse: der Kern (http://127.0.0.1:3040) liest die TSE
// nach dem Einstecken neu ein (POST api/v1/tse/local-reinitialize), die Kasse (https://127.0.0.1) meldet
// ihren TSE-Zustand (GET rest/tse). Beide antworten aus einem Zustand, den ein Test setzt oder ein Lauf
// beim Start mitgibt (--Tse:IsAvailable=true --Tse:HasPassedSelfTest=true ...).
namespace Gegenstellen;

public static class Tse
{
    /// <summary>Der TSE-Zustand, den beide Gegenstellen melden.</summary>
    public sealed class Zustand
    {
        public bool? IsConfigured { get; set; }
        public bool IsAvailable { get; set; }
        public bool IsCloudTse { get; set; }
        public bool HasPassedSelfTest { get; set; }
        public bool HasValidTime { get; set; }
        public long CertificateExpirationDate { get; set; }

        /// <summary>Fehlertext, mit dem der Kern die Neu-Initialisierung ablehnt; null: sie gelingt.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string? ReinitFehler { get; set; }

        /// <summary>So oft hat PrisaVan die Neu-Initialisierung angefordert.</summary>
        public int Reinitialisierungen;
    }

    public static Zustand Aus(IConfiguration konfiguration) => konfiguration.GetSection("Tse").Get<Zustand>() ?? new();

    public static void Abbilden(WebApplication app)
    {
        app.MapPost("/api/v1/tse/local-reinitialize", (Zustand z) =>
        {
            Interlocked.Increment(ref z.Reinitialisierungen);
            return Results.Json(new { success = z.ReinitFehler is null, errorMessage = z.ReinitFehler });
        }).RequireHost($"*:{new Uri(Kern.Adresse).Port}");

        app.MapGet("/rest/tse", (Zustand z) => Results.Json(z)).RequireHost($"*:{new Uri(Kassenserver.Adresse).Port}");
    }
}
