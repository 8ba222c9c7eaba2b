using System;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace PrisaVan.Services;

/// <summary>
/// Eine Ausnahme von der Zertifikatspruefung: nur bei einem reinen
/// Loopback-Ziel darf ein fehlerhaftes Zertifikat die Verbindung nicht
/// alleine abbrechen. Abweichungen bei allen anderen Zielen werden als Fehler
/// behandelt.
/// </summary>
internal static class TlsPruefung
{
    /// <summary>
    /// Ohne Fehler gilt das Zertifikat; mit Fehlern nur dann, wenn das Ziel
    /// auf dieser Maschine liegt.
    /// </summary>
    public static bool NurLoopbackDarfAbweichen(
        HttpRequestMessage anfrage,
        X509Certificate2? zertifikat,
        X509Chain? kette,
        SslPolicyErrors fehler)
    {
        // Without policy errors the normal platform validation has already passed, so the target
        // host does not matter.
        if (fehler == SslPolicyErrors.None)
        {
            return true;
        }

        // With any error, the certificate and chain are ignored and only the host decides.
        return IstLoopback(anfrage.RequestUri);
    }

    /// <summary>
    /// Liegt das Ziel auf dieser Maschine? Akzeptiert werden <c>localhost</c>,
    /// Namen unterhalb von <c>.localhost</c> und Loopback-IP-Adressen.
    /// </summary>
    internal static bool IstLoopback(Uri? uri)
    {
        if (uri is null || !uri.IsAbsoluteUri)
        {
            return false;
        }

        // IPv6 hosts appear as "[::1]" in Uri.Host. The brackets are trimmed so IPAddress.TryParse
        // can read them.
        var host = uri.Host.Trim('[', ']');
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return IPAddress.TryParse(host, out var adresse) && IPAddress.IsLoopback(adresse);
    }

    /// <summary>
    /// Erzeugt einen <see cref="HttpClientHandler"/> mit der Lockerung.
    /// </summary>
    public static HttpClientHandler NeuerHandler(
        DecompressionMethods dekompression = DecompressionMethods.None) => new()
    {
        AutomaticDecompression = dekompression,
        ServerCertificateCustomValidationCallback = NurLoopbackDarfAbweichen,
    };
}
