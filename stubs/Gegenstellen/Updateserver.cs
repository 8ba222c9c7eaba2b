// Platzhalter fuer den Update-Server (Cloud; PrisaVan liest ihn aus PRISAVAN_UPDATE_SERVER_URL, hier
// http://127.0.0.1:3060). Der verbindliche Feed GET verbindlich/{systemId} antwortet mit dem Stand, den ein
// Test oder Lauf mit PUT verbindlich/{systemId} setzt, sonst 404 (Box nicht im Feed). Der Windows-Feed
// (update-public-key.pem, [client/]{main|beta}/manifest.json, manifest.sig und das Setup) wird beim Start
// erzeugt: ein eigener RSA-Schluessel signiert das kanonische Manifest wirklich. Gilt nur auf seinem Port.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Gegenstellen;

public static class Updateserver
{
    public const string Adresse = "http://127.0.0.1:3060";

    /// <summary>Die Version, die der Windows-Feed anbietet.</summary>
    public const string Version = "1.0.0";

    public sealed record FeedStand(bool Verwaltet, DateTime? RolloutAngefordertUtc, bool Sofort);

    private static readonly ConcurrentDictionary<string, FeedStand> Verbindlich = new();

    public static void Abbilden(WebApplication app)
    {
        var server = app.MapGroup("").RequireHost($"*:{new Uri(Adresse).Port}");
        server.MapGet("/verbindlich/{systemId}", (string systemId) =>
            Verbindlich.TryGetValue(systemId, out var stand) ? Results.Json(stand) : Results.NotFound());
        server.MapPut("/verbindlich/{systemId}", (string systemId, FeedStand stand) =>
            Results.Json(Verbindlich[systemId] = stand));

        var dateien = Feed();
        server.MapGet("/{**pfad}", (string pfad) =>
            dateien.TryGetValue(pfad, out var inhalt) ? Results.Bytes(inhalt, "application/octet-stream") : Results.NotFound());
    }

    /// <summary>Schluessel, Manifeste, Signaturen und Setups je Rolle und Kanal.</summary>
    private static Dictionary<string, byte[]> Feed()
    {
        using var rsa = RSA.Create(2048);
        var dateien = new Dictionary<string, byte[]>
        {
            ["update-public-key.pem"] = Encoding.ASCII.GetBytes(rsa.ExportSubjectPublicKeyInfoPem()),
        };
        foreach (var (unterpfad, artefakt, praefix) in new[] { ("", "master", "ZenroNo-Setup-"), ("client/", "client", "ZenroNo-Client-Setup-") })
        {
            var setup = Encoding.ASCII.GetBytes($"Platzhalter-Setup {artefakt} {Version}\n");
            var datei = praefix + Version + ".exe";
            foreach (var kanal in new[] { "main", "beta" })
            {
                var manifest = "{\"artifacts\":[{\"file\":\"" + datei + "\",\"name\":\"" + artefakt
                    + "\",\"sha256\":\"" + Convert.ToHexString(SHA256.HashData(setup)).ToLowerInvariant()
                    + "\",\"size\":" + setup.Length.ToString(CultureInfo.InvariantCulture) + "}],\"channel\":\"" + kanal
                    + "\",\"releasedAt\":\"2026-12-01T00:00:00.000Z\",\"version\":\"" + Version + "\"}";
                var signatur = rsa.SignData(Encoding.UTF8.GetBytes(manifest), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                dateien[$"{unterpfad}{kanal}/manifest.json"] = Encoding.UTF8.GetBytes(manifest);
                dateien[$"{unterpfad}{kanal}/manifest.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(signatur));
                dateien[$"{unterpfad}{kanal}/{datei}"] = setup;
            }
        }
        return dateien;
    }
}
