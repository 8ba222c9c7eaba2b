// Platzhalter fuer den Lizenzserver (Cloud; PrisaVan liest ihn aus PRISAVAN_LICENSE_SERVER_URL, hier
// http://127.0.0.1:3090): GET api/v1/license/{schluessel}. Der echte Lizenzserver ist nicht zu haben,
// darum LEHNT dieser JEDEN Schluessel ab — eine Lizenz gibt er nie aus. Die Ablehnung kommt als
// Antwort-Huelle { success: false, errorCode, errorMessage } und richtet sich nach dem Gesendeten:
// 400 fuer ein falsches Schluesselformat, sonst 404 (keine Lizenz zum Schluessel). Gilt nur auf dem
// Port des Lizenzservers.
namespace Gegenstellen;

public static class Lizenzserver
{
    public const string Adresse = "http://127.0.0.1:3090";

    public static void Abbilden(WebApplication app)
    {
        var lizenz = app.MapGroup("").RequireHost($"*:{new Uri(Adresse).Port}");

        lizenz.MapGet("/api/v1/license/{schluessel}", (string schluessel) =>
        {
            var ziffern = schluessel.Trim().Replace("-", "");
            if (ziffern.Length is not (9 or 12) || !ziffern.All(char.IsAsciiDigit))
                return Ablehnung(StatusCodes.Status400BadRequest, "INVALID_KEY_FORMAT",
                    $"Der Schlüssel „{schluessel}“ hat nicht das Format eines Lizenzschlüssels (9 oder 12 Ziffern).");

            return Ablehnung(StatusCodes.Status404NotFound, "LICENSE_NOT_FOUND",
                $"Zum Schlüssel {ziffern[..3]}…{ziffern[^3..]} ist keine Lizenz hinterlegt.");
        });
    }

    /// <summary>Die Ablehnung in der Antwort-Huelle der Cloud (auch fuer Telemetrie und Migration).</summary>
    internal static IResult Ablehnung(int status, string code, string text) =>
        Results.Json(new { success = false, errorCode = code, errorMessage = text }, statusCode: status);
}
