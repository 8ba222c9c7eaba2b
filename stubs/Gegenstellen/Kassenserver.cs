// Platzhalter fuer den Kassenserver (die Server-Kasse, https://127.0.0.1): die Kopplung der
// Geraete-Bruecke (api/v1/bridge-pairing/request, /{id}/status, /{id}/complete), die der Schalter-PC
// aufruft. Ein selbst erzeugtes Zertifikat (die Box nimmt es an, weil das Ziel 127.0.0.1 ist). Die
// Bestaetigung, die am Server ein Mensch gibt, sind hier /{id}/confirm und /{id}/reject. Gilt nur auf
// dem Port des Kassenservers.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Gegenstellen;

public static class Kassenserver
{
    public const string Adresse = "https://127.0.0.1:443";

    public sealed record KopplungsAnfrage(string? Kasse, int Port, List<string>? Aliase, string? Version);
    public sealed record Abschluss(string? Geheimnis);

    /// <summary>Eine Kopplung, wie der Server sie fuehrt.</summary>
    public sealed class Kopplung
    {
        public string Id { get; init; } = string.Empty;
        public string Kasse { get; init; } = string.Empty;
        public string Von { get; init; } = string.Empty;
        public int Port { get; init; }
        public List<string> Aliase { get; init; } = [];
        public string Status { get; set; } = "pending";
        public string? Geheimnis { get; set; }
    }

    /// <summary>Die Kopplungen dieses Servers (im Speicher).</summary>
    public sealed class Kopplungen
    {
        public ConcurrentDictionary<string, Kopplung> Alle { get; } = new();
    }

    /// <summary>Ein selbst signiertes Serverzertifikat fuer 127.0.0.1 und localhost.</summary>
    public static X509Certificate2 Zertifikat()
    {
        using var schluessel = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var anfrage = new CertificateRequest("CN=127.0.0.1", schluessel, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        san.AddDnsName("localhost");
        anfrage.CertificateExtensions.Add(san.Build());
        anfrage.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        return anfrage.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    public static void Abbilden(WebApplication app)
    {
        var kopplung = app.MapGroup("/api/v1/bridge-pairing").RequireHost($"*:{new Uri(Adresse).Port}");

        kopplung.MapPost("/request", (KopplungsAnfrage a, HttpContext ctx, Kopplungen k) =>
        {
            if (string.IsNullOrWhiteSpace(a.Kasse) || a.Port is <= 0 or > 65535)
                return Results.Json(new { error = "kasse und port werden gebraucht." }, statusCode: StatusCodes.Status400BadRequest);
            var neu = new Kopplung
            {
                Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(),
                Kasse = a.Kasse.Trim(),
                Von = ctx.Connection.RemoteIpAddress?.ToString() ?? string.Empty,
                Port = a.Port,
                Aliase = a.Aliase ?? [],
            };
            k.Alle[neu.Id] = neu;
            return Results.Json(new { id = neu.Id, status = neu.Status });
        });
        kopplung.MapGet("/{id}/status", (string id, Kopplungen k) =>
            k.Alle.TryGetValue(id, out var p) ? Results.Json(new { id, status = p.Status, kasse = p.Kasse }) : Results.NotFound());
        kopplung.MapPost("/{id}/complete", (string id, Abschluss a, Kopplungen k) =>
        {
            if (!k.Alle.TryGetValue(id, out var p)) return Results.NotFound();
            lock (p)
            {
                if (p.Status != "confirmed")
                    return Results.Json(new { error = $"Kopplung ist {p.Status}, nicht bestaetigt." }, statusCode: StatusCodes.Status409Conflict);
                if (string.IsNullOrWhiteSpace(a.Geheimnis))
                    return Results.Json(new { error = "geheimnis fehlt." }, statusCode: StatusCodes.Status400BadRequest);
                p.Geheimnis = a.Geheimnis;
                p.Status = "completed";
            }
            return Results.Json(new { id, status = p.Status });
        });
        // Was am Server ein Mensch entscheidet.
        kopplung.MapPost("/{id}/confirm", (string id, Kopplungen k) => Entscheiden(k, id, "confirmed"));
        kopplung.MapPost("/{id}/reject", (string id, Kopplungen k) => Entscheiden(k, id, "rejected"));
        kopplung.MapGet("/{id}", (string id, Kopplungen k) =>
            k.Alle.TryGetValue(id, out var p) ? Results.Json(p, JsonSerializerOptions.Web) : Results.NotFound());
    }

    private static IResult Entscheiden(Kopplungen k, string id, string status)
    {
        if (!k.Alle.TryGetValue(id, out var p)) return Results.NotFound();
        lock (p)
        {
            if (p.Status != "pending")
                return Results.Json(new { error = $"Kopplung ist schon {p.Status}." }, statusCode: StatusCodes.Status409Conflict);
            p.Status = status;
        }
        return Results.Json(new { id, status });
    }
}
