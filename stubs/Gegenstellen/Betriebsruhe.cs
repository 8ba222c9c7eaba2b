// Platzhalter fuer die Betriebsruhe-Abfrage der Kasse (https://127.0.0.1/rest/betriebsruhe), die PrisaVan
// vor dem automatischen Update und vor dem Ausschalten stellt. Sie antwortet mit dem Zustand, den ein Test
// oder Lauf mit PUT /rest/betriebsruhe setzt (dieselben sechs Felder), bis dahin mit einer ruhigen Kasse.
// Gilt nur auf dem Port des Kassenservers.
namespace Gegenstellen;

public static class Betriebsruhe
{
    public sealed record Stand(int OffeneBons, int OffeneTische, int LaufendeUhren, bool AbschlussLaeuft,
        DateTime? LetzteAktivitaetUtc, DateTime? LetzteBuchungUtc);

    private static Stand _stand = new(0, 0, 0, false, null, null);

    public static void Abbilden(WebApplication app)
    {
        var ruhe = app.MapGroup("/rest/betriebsruhe").RequireHost($"*:{new Uri(Kassenserver.Adresse).Port}");
        ruhe.MapGet("", () => Results.Json(_stand));
        ruhe.MapPut("", (Stand neu) => Results.Json(_stand = neu));
    }
}
