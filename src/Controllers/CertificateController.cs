/*
 * Serves the local certificate authority to other devices: a status endpoint, an on-demand ensure
 * call, a German setup page, a QR code that points back to that page, and the CA certificate in
 * several download formats. Every response reads from the one LocalPkiService. The page and the QR
 * code wait for Status.Ready, and the downloads answer 404 until a PEM exists. All file formats
 * are built by ZertifikatPaket from that same PEM.
 */
using System.Text;
using PrisaVan.Models;
using PrisaVan.Services;
using Microsoft.AspNetCore.Mvc;
using QRCoder;
using static QRCoder.QRCodeGenerator;

namespace PrisaVan.Controllers;

[ApiController]
public sealed class CertificateController : ControllerBase {
    private readonly LocalPkiService _pki;
    public CertificateController(LocalPkiService pki) => _pki = pki;

    /// <summary>
    /// Status is returned as the service holds it, and Ensure passes on the result of
    /// EnsureNowAsync unchanged.
    /// </summary>
    [HttpGet("/rest/local-pki/status")] public IActionResult Status() => Ok(_pki.Status);
    [HttpPost("/rest/local-pki/ensure")] public async Task<IActionResult> Ensure(CancellationToken ct) => Ok(await _pki.EnsureNowAsync(ct));
    /// <summary>
    /// Until Status.Ready the page is a plain-text notice, so a reload shows the real page once the
    /// CA is prepared. SiteId, the address and the https link are HTML-encoded before they are
    /// inserted, and the warning paragraph appears only when CaChangeRequiresConfirmation is set.
    /// Certificate, on the same line, returns 404 while there is no PEM and otherwise sends the PEM
    /// text as ASCII bytes.
    /// </summary>
    [HttpGet("/zertifikat")] public IActionResult Page() { var s=_pki.Status; if(!s.Ready) return Content("Die Standort-CA wird vorbereitet. Bitte laden Sie die Seite gleich neu.","text/plain; charset=utf-8"); var fp=ShortFingerprint(s.CaFingerprintSha256); var https="https://"+s.PrimaryAddress+"/"; var html=$"<!doctype html><html lang=\"de\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\">\n<title>ZenroNo-Zertifikat</title><style>body{{font:18px system-ui;max-width:48rem;margin:2rem auto;padding:0 1rem}}code{{word-break:break-all}}img{{width:16rem;max-width:80%}}.warn{{padding:1rem;background:#fff3cd}}</style></head><body>\n<h1>Diesem ZenroNo-Betrieb vertrauen</h1><p><strong>Betrieb:</strong> {System.Net.WebUtility.HtmlEncode(s.SiteId)}<br>\n<strong>Adresse:</strong> {System.Net.WebUtility.HtmlEncode(s.PrimaryAddress)}<br><strong>CA-Fingerprint:</strong> <code>{fp}</code></p>\n{(s.CaChangeRequiresConfirmation?"<p class=\"warn\"><strong>Achtung:</strong> Die CA dieses Betriebs hat sich geändert. Vergleichen Sie den Fingerprint und bestätigen Sie den Wechsel bewusst.</p>":"")}\n<p><img src=\"/zertifikat/qr.svg\" alt=\"QR-Code zur Einrichtungsseite\"></p>\n<ol><li>Fingerprint mit der Anzeige auf der Kasse vergleichen.</li><li><a href=\"/.well-known/zenrono-local-ca.crt\">CA-Zertifikat laden</a> oder auf Apple-Geräten das <a href=\"/.well-known/zenrono-local-ca.mobileconfig\">Konfigurationsprofil</a> öffnen. Alle Formate (Windows-Skript, ZIP): <a href=\"/installcerts\">/installcerts</a>.</li><li>Dem Root-Zertifikat im Betriebssystem vollständig vertrauen.</li><li><a href=\"{System.Net.WebUtility.HtmlEncode(https)}\">Dauerhafte .local-Adresse testen</a>.</li></ol>\n<p>Mehrere ZenroNo-Betriebe dürfen parallel installiert sein. Entfernen Sie eine alte CA erst, wenn kein Gerät diesen Betrieb mehr benutzt.</p>\n</body></html>"; return Content(html,"text/html; charset=utf-8",Encoding.UTF8);}    [HttpGet("/.well-known/zenrono-local-ca.crt")] public IActionResult Certificate() { var pem=_pki.GetCaCertificatePem(); if(pem is null) return NotFound(); return File(Encoding.ASCII.GetBytes(pem),"application/x-x509-ca-cert","zenrono-local-ca.crt"); }
    /// <summary>
    /// Goes through Paket with a fixed name, so this path and /installcerts/ deliver the same
    /// profile.
    /// </summary>
    [HttpGet("/.well-known/zenrono-local-ca.mobileconfig")] public IActionResult MobileConfig() => Paket("zenrono-local-ca.mobileconfig");
    // Alle Formate auf einer Seite: Apple (.mobileconfig), Android (.crt),
    // Windows (.cer / Skript), alles als ZIP.
    [HttpGet("/installcerts")] public IActionResult InstallCerts() => Content(ZertifikatPaket.InstallSeite(_pki.Status), "text/html; charset=utf-8", Encoding.UTF8);

    // Einzelpakete fuer alle Zielsysteme aus der vorhandenen CA-Datei — keine
    // zweite Generierung, keine alternative Zertifizierungsstelle.
    [HttpGet("/installcerts/{datei}")] public IActionResult Paket(string datei) {
        var pem = _pki.GetCaCertificatePem();
        if (pem is null) return NotFound();
        var siteId = _pki.Status.SiteId;
        // Only these five names produce a file. Any other datei gets 404, and datei is otherwise
        // used only as the download name.
        return datei switch {
            "zenrono-local-ca.crt" => File(Encoding.ASCII.GetBytes(pem), "application/x-x509-ca-cert", datei),
            "zenrono-local-ca.cer" => File(ZertifikatPaket.Der(pem), "application/pkix-cert", datei),
            "zenrono-local-ca.mobileconfig" => File(ZertifikatPaket.MobileConfig(pem, siteId), "application/x-apple-aspen-config", datei),
            "zenrono-ca-installieren.cmd" => File(Encoding.ASCII.GetBytes(ZertifikatPaket.WindowsSkript()), "application/octet-stream", datei),
            "zenrono-zertifikate.zip" => File(ZertifikatPaket.Zip(pem, siteId), "application/zip", datei),
            _ => NotFound(),
        };
    }

    [HttpGet("/zertifikat/qr.svg")] public IActionResult QrCode() { var s=_pki.Status; if(!s.Ready) return NotFound(); var host=(s.LanAddress??s.PrimaryAddress); var url="http://"+(host.Contains(':')?"["+host+"]":host)+"/zertifikat"; using var data=QRCodeGenerator.GenerateQrCode(url,ECCLevel.Q); var svg=new SvgQRCode(data).GetGraphic(5,"#111827","#ffffff"); return Content(svg,"image/svg+xml",Encoding.UTF8);}    private static string ShortFingerprint(string value){ if(string.IsNullOrWhiteSpace(value)) return "noch nicht verfügbar"; return string.Join(":",Enumerable.Range(0,8).Select(i=>value.Substring(i*2,2).ToUpperInvariant()))+":…"; }
}
