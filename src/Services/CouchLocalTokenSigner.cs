/*
 * Builds and checks HS256 JSON Web Tokens for the local CouchDB login. Sign writes a fixed header
 * and a payload with the subject, one role and the issue time, then appends the HMAC-SHA256 of
 * both parts. Accepts recomputes that HMAC with the same helpers and reads the payload only after
 * the signature matches. A key that is null or whitespace makes Sign throw and Accepts return
 * false.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PrisaVan.Interfaces;

namespace PrisaVan.Services;

/// <summary>
/// Signiert und prueft die Tokens der lokalen CouchDB-Anmeldung: JWT (HS256) mit dem
/// CouchLocalKey aus der Konfiguration, wie sie CouchDBs jwt_authentication_handler annimmt
/// (Benutzer in "sub", Rollen in "_couchdb.roles"; der Schluessel steht in [jwt_keys]).
/// </summary>
public sealed class CouchLocalTokenSigner : ICouchLocalTokenSigner
{
    internal const string RollenClaim = "_couchdb.roles";

    /// <summary>
    /// The header never changes, so it is encoded once. Accepts does not compare against it; it
    /// parses the header of the incoming token instead.
    /// </summary>
    private static readonly string Kopf = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));

    /// <summary>
    /// The delegate is invoked on every use rather than cached, so the key is read anew for each
    /// call.
    /// </summary>
    private readonly Func<string?> _schluessel;
    private readonly TimeProvider _zeit;

    public CouchLocalTokenSigner(Func<string?> schluessel, TimeProvider? zeit = null)
    {
        _schluessel = schluessel;
        _zeit = zeit ?? TimeProvider.System;
    }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(_schluessel());

    public string Sign(string subject, string role)
    {
        var schluessel = _schluessel();
        if (string.IsNullOrWhiteSpace(schluessel))
            throw new InvalidOperationException("Kein CouchLocalKey eingerichtet — Token kann nicht signiert werden.");

        var inhalt = new JsonObject
        {
            ["sub"] = subject,
            [RollenClaim] = new JsonArray(role),
            ["iat"] = _zeit.GetUtcNow().ToUnixTimeSeconds(),
        };
        // The signed input is the header and the payload joined by a dot. No exp is written, so
        // Accepts treats these tokens as not expiring.
        var teil = Kopf + "." + Base64Url(Encoding.UTF8.GetBytes(inhalt.ToJsonString()));
        return teil + "." + Base64Url(Signatur(schluessel, teil));
    }

    public bool Accepts(string token, string subject, string role)
    {
        var schluessel = _schluessel();
        if (string.IsNullOrWhiteSpace(schluessel) || string.IsNullOrEmpty(token)) return false;

        var teile = token.Split('.');
        if (teile.Length != 3) return false;
        try
        {
            using var kopf = JsonDocument.Parse(Base64UrlLesen(teile[0]));
            if (!kopf.RootElement.TryGetProperty("alg", out var alg) || alg.GetString() != "HS256") return false;

            // Die Signatur wird vor dem Inhalt geprueft und zeitkonstant verglichen.
            var soll = Signatur(schluessel, teile[0] + "." + teile[1]);
            if (!CryptographicOperations.FixedTimeEquals(soll, Base64UrlLesen(teile[2]))) return false;

            using var inhalt = JsonDocument.Parse(Base64UrlLesen(teile[1]));
            var wurzel = inhalt.RootElement;
            // The subject must match exactly. An exp claim counts only when it is present and
            // numeric, and a token whose exp equals the current second is already expired.
            if (!wurzel.TryGetProperty("sub", out var sub) || sub.ValueKind != JsonValueKind.String
                || sub.GetString() != subject) return false;
            if (wurzel.TryGetProperty("exp", out var exp) && exp.ValueKind == JsonValueKind.Number
                && exp.GetInt64() <= _zeit.GetUtcNow().ToUnixTimeSeconds()) return false;
            return wurzel.TryGetProperty(RollenClaim, out var rollen) && rollen.ValueKind == JsonValueKind.Array
                && rollen.EnumerateArray().Any(r => r.ValueKind == JsonValueKind.String && r.GetString() == role);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException)
        {
            return false;
        }
    }

    private static byte[] Signatur(string schluessel, string teil)
        => HMACSHA256.HashData(Encoding.UTF8.GetBytes(schluessel), Encoding.UTF8.GetBytes(teil));

    private static string Base64Url(byte[] daten)
        => Convert.ToBase64String(daten).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Restores the standard alphabet and pads to a multiple of four: 22 characters get two '=' and
    /// 24 get none. A length leaving remainder 1 stays invalid and throws FormatException, which
    /// Accepts catches.
    /// </summary>
    private static byte[] Base64UrlLesen(string text)
    {
        var b64 = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
    }
}
