// Platzhalter fuer den Kern (zenrono-next) auf http://127.0.0.1:3040: healthz, readyz, version und die
// lokale PKI (api/v1/system/local-pki/ensure, /sign, /import-classic). Die Routen gelten nur auf dem Port
// des Kerns; die PKI selbst steht in KernPki.cs.
using System.Reflection;

namespace Gegenstellen;

public static class Kern
{
    public const string Adresse = "http://127.0.0.1:3040";

    public sealed record EnsureAnfrage(string? SiteId);
    public sealed record SignAnfrage(string? CsrPem);
    public sealed record ImportAnfrage(
        string? SiteId, string? CaCertificatePem, string? CaPrivateKeyPem, bool ReplaceExisting, string? ReplaceGenerationId);

    public static void Abbilden(WebApplication app)
    {
        var kern = app.MapGroup("").RequireHost($"*:{new Uri(Adresse).Port}");

        kern.MapGet("/healthz", () => Results.Text("Healthy"));
        kern.MapGet("/readyz", () => Results.Text("Ready"));
        kern.MapGet("/version", () => Results.Json(new
        {
            Version = typeof(Kern).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
        }));

        var pki = kern.MapGroup("/api/v1/system/local-pki");
        pki.MapPost("/ensure", (EnsureAnfrage a, KernPki p) => Antwort(() => p.Sicherstellen(a.SiteId)));
        pki.MapPost("/sign", (SignAnfrage a, KernPki p) => Antwort(() => p.Signieren(a.CsrPem)));
        pki.MapPost("/import-classic", (ImportAnfrage a, KernPki p) => Antwort(() =>
            p.ClassicUebernehmen(a.SiteId, a.CaCertificatePem, a.CaPrivateKeyPem, a.ReplaceExisting, a.ReplaceGenerationId)));
    }

    // Eine Ablehnung kommt wie beim Kern als JSON mit `error`: 400 fuer eine falsche Anfrage, 409 fuer
    // einen Widerspruch zum Zustand der PKI.
    private static IResult Antwort(Func<object> arbeit)
    {
        try
        {
            return Results.Json(arbeit());
        }
        catch (ArgumentException ex)
        {
            return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status400BadRequest);
        }
        catch (InvalidOperationException ex)
        {
            return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status409Conflict);
        }
    }
}
