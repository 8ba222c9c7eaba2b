using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using PrisaVan.Models;

namespace PrisaVan.Services;

/// <summary>
/// Dünner Client für die lokalen PKI-Endpunkte des Kerns: Sicherstellen der
/// Standort-CA, Signieren eines Serverzertifikats und Import einer klassischen CA.
/// </summary>
public sealed class LocalPkiCoreClient(HttpClient httpClient)
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public async Task<CoreLocalPkiStatus> EnsureAsync(string siteId, CancellationToken ct)
    {
        using var response = await httpClient.PostAsJsonAsync(
            "api/v1/system/local-pki/ensure",
            new { SiteId = siteId },
            ct);
        await ErfolgOderBegruendungAsync(response, "local-pki/ensure", ct);
        return await response.Content.ReadFromJsonAsync<CoreLocalPkiStatus>(Json, ct)
            ?? throw new InvalidOperationException("ZenronoCore lieferte keinen PKI-Status.");
    }

    public async Task<CoreSignedCertificate> SignAsync(string csrPem, CancellationToken ct)
    {
        using var response = await httpClient.PostAsJsonAsync(
            "api/v1/system/local-pki/sign",
            new { CsrPem = csrPem },
            ct);
        await ErfolgOderBegruendungAsync(response, "local-pki/sign", ct);
        return await response.Content.ReadFromJsonAsync<CoreSignedCertificate>(Json, ct)
            ?? throw new InvalidOperationException("ZenronoCore lieferte kein Serverzertifikat.");
    }

    public async Task<CoreImportResult> ImportClassicAsync(
        string siteId,
        string caCertificatePem,
        string caPrivateKeyPem,
        CancellationToken ct,
        string? replaceGenerationId = null)
    {
        using var response = await httpClient.PostAsJsonAsync(
            "api/v1/system/local-pki/import-classic",
            new
            {
                SiteId = siteId,
                CaCertificatePem = caCertificatePem,
                CaPrivateKeyPem = caPrivateKeyPem,
                ReplaceExisting = replaceGenerationId is not null,
                ReplaceGenerationId = replaceGenerationId,
            },
            ct);
        await ErfolgOderBegruendungAsync(response, "local-pki/import-classic", ct);
        return await response.Content.ReadFromJsonAsync<CoreImportResult>(Json, ct)
            ?? throw new InvalidOperationException("ZenronoCore lieferte kein Importergebnis.");
    }

    // Bei einem Fehlerstatus wird die Begründung des Kerns gelesen: steht sie
    // als `error` im JSON, wird diese genommen, sonst der Rohtext, gekürzt auf
    // 400 Zeichen.
    private static async Task ErfolgOderBegruendungAsync(
        HttpResponseMessage response,
        string pfad,
        CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = (await response.Content.ReadAsStringAsync(ct)).Trim();
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("error", out var gemeldet)
                && gemeldet.ValueKind == JsonValueKind.String)
            {
                body = gemeldet.GetString() ?? body;
            }
        }
        catch (JsonException)
        {
            // Kein JSON — dann bleibt der Rohtext.
        }

        if (body.Length > 400)
        {
            body = body[..400] + "…";
        }

        throw new HttpRequestException(
            $"ZenronoCore {pfad} lehnte ab ({(int)response.StatusCode} {response.ReasonPhrase}): "
            + (body.Length > 0 ? body : "ohne Begründung"),
            null,
            response.StatusCode);
    }
}
