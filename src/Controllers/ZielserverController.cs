using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services.Zielserver;
using Microsoft.AspNetCore.Mvc;

namespace PrisaVan.Controllers;

/// <summary>Die Anfrage, einen Kassen-Server zu prüfen oder zu übernehmen.</summary>
public sealed class ZielserverAnfrage
{
    /// <summary>Der bestätigte Fingerabdruck aus der vorhergehenden Prüfung.</summary>
    public string? CaSha256 { get; set; }

    /// <summary>Übernehmen, obwohl der Befund nicht in Ordnung ist.</summary>
    public bool Trotzdem { get; set; }

    /// <summary>Host[:Port] ohne Schema.</summary>
    public string Adresse { get; set; } = string.Empty;
}

/// <summary>Prüft einen anderen Kassen-Server und stellt — auf ausdrückliche Entscheidung — auf ihn um.</summary>
/// <remarks>
/// Geschrieben wird die Konfiguration <c>prisavan.json</c>: die neue Adresse und, wenn der Server
/// eine Standort-CA liefert, deren Fingerabdruck samt Zertifikat.
/// </remarks>
[ApiController]
[Route("rest/zielserver")]
public class ZielserverController : ControllerBase
{
    private readonly ILogger<ZielserverController> _logger;
    private readonly IConfigService _config;
    private readonly IZielserverAbruf _abruf;

    public ZielserverController(
        ILogger<ZielserverController> logger,
        IConfigService config,
        IZielserverAbruf abruf)
    {
        _logger = logger;
        _config = config;
        _abruf = abruf;
    }

    /// <summary>Prüft den angegebenen Kassen-Server.</summary>
    /// <remarks>
    /// <c>anfrage.Adresse</c> ist Host[:Port] ohne Schema; abgefragt wird unter <c>https://</c>.
    /// </remarks>
    /// <response code="200">Prüfergebnis — <c>IsOk = false</c> bei Unerreichbarkeit ist ein
    /// <b>Ergebnis</b>, kein HTTP-Fehler (<c>Message</c> trägt die Ursache).</response>
    [HttpPost("pruefen")]
    public async Task<ActionResult<RestResponse<ZielserverBefund>>> Pruefen(
        [FromBody] ZielserverAnfrage anfrage,
        CancellationToken ct)
    {
        // The certificate PEM is discarded here; only Uebernehmen stores it.
        var (befund, _) = await Pruefe(anfrage.Adresse, ct);
        return Ok(Antwort(befund));
    }

    /// <summary>
    /// Prüft den Server erneut und übernimmt ihn als Kassen-Server, wenn der Befund in Ordnung ist
    /// oder <c>anfrage.Trotzdem</c> gesetzt und erlaubt ist.
    /// </summary>
    /// <remarks>
    /// <c>anfrage.CaSha256</c> muss der Fingerabdruck sein, den die vorhergehende Prüfung geliefert
    /// hat; weicht er ab oder liefert der Server keine Standort-CA mehr, wird nichts geändert.
    /// </remarks>
    /// <response code="200">Der Befund — <c>IsOk = true</c>, wenn übernommen; sonst nennt
    /// <c>Message</c> den Grund, und die alte Adresse bleibt.</response>
    [HttpPost("uebernehmen")]
    public async Task<ActionResult<RestResponse<ZielserverBefund>>> Uebernehmen(
        [FromBody] ZielserverAnfrage anfrage,
        CancellationToken ct)
    {
        var config = _config.CurrentConfig;
        // Refused as a 200 result with IsOk false, matching how every other refusal in this action
        // is reported.
        if (config.IsLocalServer)
        {
            // Keine Ausnahme: auch die Abweisung ist ein Befund mit HTTP 200.
            return Ok(new RestResponse<ZielserverBefund>
            {
                Message = "Diese Box ist selbst der Kassen-Server — sie kann nicht auf einen anderen umgestellt werden."
            });
        }

        // The server is checked again rather than trusting the earlier check, so a changed
        // certificate is caught before anything is written.
        var (befund, caPem) = await Pruefe(anfrage.Adresse, ct);
        // Trotzdem counts only when the check failed and the result itself allows overriding; a
        // client flag alone never forces a switch.
        var trotzdem = !befund.IsOk && anfrage.Trotzdem && befund.TrotzdemMoeglich;
        if (!befund.IsOk && !trotzdem)
        {
            return Ok(Antwort(befund));
        }

        // The check message is kept for the override log line, since Meldung is overwritten below.
        var pruefMeldung = befund.Meldung;
        // Normalised so a fingerprint confirmed with upper case or spaces still matches the
        // lower-case value from the check.
        var bestaetigt = (anfrage.CaSha256 ?? string.Empty).Trim().ToLowerInvariant();
        // A fingerprint was confirmed but the server now sends no site CA: refuse, rather than
        // silently switching to an unpinned server.
        if (befund.CaSha256 == null && bestaetigt.Length > 0)
        {
            befund.IsOk = false;
            befund.Meldung = "Der Kassen-Server antwortet jetzt anders als bei der Prüfung — bitte neu prüfen.";
            _logger.LogWarning(
                "Kassen-Server wechseln: {Url} liefert beim Uebernehmen keine Standort-CA mehr (bestaetigt war {Kurz}), nichts geaendert",
                befund.Url,
                bestaetigt.Length >= 16 ? ZielserverRegeln.Kurz(bestaetigt) : bestaetigt);
            return Ok(Antwort(befund));
        }

        // An empty confirmation also mismatches here, so a server with a site CA is never taken
        // over without a confirmed fingerprint.
        if (befund.CaSha256 != null && bestaetigt != befund.CaSha256)
        {
            befund.IsOk = false;
            befund.Meldung = "Der Fingerabdruck des Standort-Zertifikats stimmt nicht mit dem bestätigten überein — bitte neu prüfen und bestätigen.";
            _logger.LogWarning(
                "Kassen-Server wechseln: Fingerabdruck fuer {Url} weicht ab (bestaetigt {Kurz}), nichts geaendert",
                befund.Url,
                bestaetigt.Length >= 16 ? ZielserverRegeln.Kurz(bestaetigt) : "(keiner)");
            return Ok(Antwort(befund));
        }

        // Kept only for the log line; it is not restored if saving fails.
        var vorher = config.TargetServerUrl;
        // These edits act on CurrentConfig itself, not on a copy, so they are in memory before
        // TrySave runs, even if it fails.
        config.TargetServerUrl = befund.Url;
        config.IsTargetServer = true;
        config.IsLocalServer = false;
        // Without a site CA any earlier pin is cleared, so the old server's certificate is not
        // checked against the new host.
        config.ZielserverPin = befund.CaSha256 != null
            ? new ZielserverPin
            {
                Host = befund.Host,
                CaSha256 = befund.CaSha256,
                CaPem = caPem,
                BestaetigtUtc = DateTime.UtcNow
            }
            : null;

        if (!_config.TrySave(config))
        {
            befund.IsOk = false;
            befund.Meldung = "Kassen-Server nicht gespeichert (prisavan.json unlesbar oder nicht schreibbar, siehe Protokoll).";
            return Ok(Antwort(befund));
        }

        if (trotzdem)
        {
            _logger.LogWarning(
                "Kassen-Server trotz Befund gewechselt: {Vorher} -> {Nachher} (Standort {Standort}, CA {Kurz}). Befund: {Befund}",
                string.IsNullOrEmpty(vorher) ? "(keiner)" : vorher,
                befund.Url,
                befund.Standort ?? "ohne Standort-CA",
                befund.CaSha256Kurz ?? "ungepinnt",
                pruefMeldung);
            // Set only after a successful save, so IsOk true always means the new address is
            // stored.
            befund.IsOk = true;
            befund.TrotzdemUebernommen = true;
        }
        else
        {
            _logger.LogWarning(
                "Kassen-Server gewechselt: {Vorher} -> {Nachher} (Standort {Standort}, CA {Kurz})",
                string.IsNullOrEmpty(vorher) ? "(keiner)" : vorher,
                befund.Url,
                befund.Standort ?? "ohne Standort-CA",
                befund.CaSha256Kurz ?? "ungepinnt");
        }

        befund.Meldung = "Kassen-Server ist jetzt " + befund.Url + ".";
        return Ok(Antwort(befund));
    }

    /// <summary>Prüft die Adresse und liefert den Befund samt CA-Zertifikat (PEM).</summary>
    private async Task<(ZielserverBefund Befund, string? CaPem)> Pruefe(string adresse, CancellationToken ct)
    {
        // Normalisiere returns null for anything other than an IPv4 address or host name with
        // optional port; no request is made then.
        var ziel = ZielserverRegeln.Normalisiere(adresse);
        if (ziel == null)
        {
            return (new ZielserverBefund
            {
                Meldung = "Ungültige Adresse (erlaubt: IPv4-Adresse oder Hostname, optional :Port)."
            }, null);
        }

        var erg = await _abruf.AbrufenAsync(new Uri("https://" + ziel), ct);
        return (ZielserverRegeln.Bewerte(ziel, erg), erg.CaPem);
    }

    /// <summary>
    /// IsOk and Message mirror the result so clients may read either the envelope or Data.
    /// </summary>
    private static RestResponse<ZielserverBefund> Antwort(ZielserverBefund b)
    {
        return new RestResponse<ZielserverBefund>
        {
            IsOk = b.IsOk,
            Message = b.Meldung,
            Data = b
        };
    }
}
