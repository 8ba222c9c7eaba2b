/*
 * Builds every install format of one site CA from a single PEM string: the DER bytes, an Apple
 * configuration profile (plist XML), a Windows batch script, a ZIP holding all of them plus the
 * PEM, and the HTML page that links the downloads. Der is the common base. MobileConfig and Zip
 * call it, and Zip also calls MobileConfig and WindowsSkript, so every format comes from the same
 * certificate bytes. The profile's identifier and UUIDs come from the SHA-256 of the DER, so
 * building the profile again for the same CA gives the same values. The class keeps no mutable
 * state; the page only reads the fixed file list.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using PrisaVan.Models;

namespace PrisaVan.Services;

/// <summary>
/// Die Installationspakete der Standort-CA für die Zielsysteme, alle aus demselben CA-PEM:
/// DER (.cer), Apple-Konfigurationsprofil (.mobileconfig), Windows-Skript (.cmd), ZIP aller
/// Dateien und die Seite /installcerts.
/// </summary>
internal static class ZertifikatPaket
{
    /// <summary>
    /// The same name is used in the download list, as PayloadCertificateFileName in the profile, in
    /// the script's path and messages, and as the ZIP entry name, so the script finds the .cer it
    /// expects beside it.
    /// </summary>
    private const string CerDatei = "zenrono-local-ca.cer";

    // Die Dateien von /installcerts/{datei}, mit dem Zielsystem, für das sie gedacht sind.
    private static readonly (string Datei, string Zweck)[] Dateien =
    [
        ("zenrono-local-ca.mobileconfig", "Apple (iPhone, iPad, Mac): Konfigurationsprofil öffnen, installieren und danach unter Info → Zertifikatsvertrauen voll vertrauen."),
        ("zenrono-local-ca.crt", "Android und Linux: CA-Zertifikat (PEM) unter Sicherheit → Zertifikat installieren → CA-Zertifikat."),
        (CerDatei, "Windows: CA-Zertifikat (DER) in „Vertrauenswürdige Stammzertifizierungsstellen“ installieren."),
        ("zenrono-ca-installieren.cmd", "Windows: Skript neben der .cer-Datei ausführen (am besten aus dem ZIP)."),
        ("zenrono-zertifikate.zip", "Alle Dateien zusammen."),
    ];

    /// <summary>Das erste Zertifikat des PEM als DER.</summary>
    public static byte[] Der(string pem)
    {
        // When the PEM holds no certificate block, this throws, and so do MobileConfig and Zip,
        // which depend on it.
        using var ca = X509Certificate2.CreateFromPem(pem);
        return ca.RawData;
    }

    /// <summary>
    /// Apple-Profil mit der CA als Root-Payload. Kennung und UUIDs leiten sich aus dem Fingerabdruck
    /// ab: dieselbe CA ersetzt ihr Profil, die CA eines anderen Betriebs steht daneben.
    /// </summary>
    public static byte[] MobileConfig(string pem, string betrieb)
    {
        var der = Der(pem);
        var hash = SHA256.HashData(der);
        // The first 16 hex characters are the first 8 hash bytes in lowercase; a hash starting 0A
        // 1B … gives "de.zenrono.local-ca.0a1b…".
        var kennung = "de.zenrono.local-ca." + Convert.ToHexStringLower(hash)[..16];
        // An empty or whitespace-only betrieb leaves the name without a suffix.
        var name = string.IsNullOrWhiteSpace(betrieb) ? "ZenroNo-Standort-CA" : $"ZenroNo-Standort-CA {betrieb}";

        // Maps each value to its plist element: string, integer, an empty true/false element for
        // bool, Base64 data for byte[], and an XElement passed through unchanged (used for the
        // array). Any other type throws ArgumentException.
        static XElement Wert(object wert) => wert switch
        {
            string s => new XElement("string", s),
            int i => new XElement("integer", i),
            bool b => new XElement(b ? "true" : "false"),
            byte[] d => new XElement("data", Convert.ToBase64String(d)),
            XElement e => e,
            _ => throw new ArgumentException("Typ nicht im Profil vorgesehen", nameof(wert)),
        };
        // A plist dict is alternating key and value elements, so each pair becomes a key element
        // followed by its value, in argument order.
        static XElement Dict(params (string Schluessel, object Wert)[] eintraege) =>
            new("dict", eintraege.SelectMany(e => new[] { new XElement("key", e.Schluessel), Wert(e.Wert) }));

        // The root payload sits inside the outer profile's PayloadContent array. Its identifier
        // extends the profile's identifier with ".root", and its UUID uses number 1 against the
        // profile's 2, so the two differ but both stay stable for the same CA.
        var zertifikat = Dict(
            ("PayloadCertificateFileName", CerDatei),
            ("PayloadContent", der),
            ("PayloadDescription", "Fügt die Standort-CA als vertrauenswürdiges Stammzertifikat hinzu."),
            ("PayloadDisplayName", name),
            ("PayloadIdentifier", kennung + ".root"),
            ("PayloadType", "com.apple.security.root"),
            ("PayloadUUID", Uuid(hash, 1)),
            ("PayloadVersion", 1));
        var profil = Dict(
            ("PayloadContent", new XElement("array", zertifikat)),
            ("PayloadDescription", "Damit dieses Gerät der ZenroNo-Kasse im lokalen Netz vertraut."),
            ("PayloadDisplayName", name),
            ("PayloadIdentifier", kennung),
            ("PayloadRemovalDisallowed", false),
            ("PayloadType", "Configuration"),
            ("PayloadUUID", Uuid(hash, 2)),
            ("PayloadVersion", 1));
        // The declaration and the Apple plist DOCTYPE come before the plist root with version 1.0.
        var dokument = new XDocument(
            new XDeclaration("1.0", "UTF-8", null),
            new XDocumentType("plist", "-//Apple//DTD PLIST 1.0//EN", "http://www.apple.com/DTDs/PropertyList-1.0.dtd", null),
            new XElement("plist", new XAttribute("version", "1.0"), profil));

        using var puffer = new MemoryStream();
        // UTF8Encoding(false) writes no byte order mark. The writer is disposed at the end of this
        // using statement, which flushes it, so puffer holds the whole document by the time
        // ToArray runs.
        using (var schreiber = System.Xml.XmlWriter.Create(puffer, new System.Xml.XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
            dokument.Save(schreiber);
        return puffer.ToArray();
    }

    /// <summary>
    /// Windows-Skript (nur ASCII, CRLF): installiert die .cer daneben als Stammzertifikat, mit
    /// Administratorrechten für alle Benutzer, sonst für den angemeldeten.
    /// </summary>
    public static string WindowsSkript() => string.Join("\r\n",
        "@echo off",
        "rem ZenroNo-Standort-CA als vertrauenswuerdiges Stammzertifikat installieren.",
        $"rem {CerDatei} muss neben diesem Skript liegen (siehe zenrono-zertifikate.zip).",
        "setlocal",
        $"set \"CER=%~dp0{CerDatei}\"",
        "if not exist \"%CER%\" (",
        $"  echo {CerDatei} fehlt neben diesem Skript.",
        "  pause",
        "  exit /b 1",
        ")",
        "certutil -addstore -f Root \"%CER%\" >nul 2>&1",
        "if not errorlevel 1 (",
        "  echo Die ZenroNo-Standort-CA ist fuer alle Benutzer installiert.",
        "  pause",
        "  exit /b 0",
        ")",
        "echo Ohne Administratorrechte: Installation fuer den angemeldeten Benutzer.",
        "certutil -user -addstore -f Root \"%CER%\"",
        "if errorlevel 1 (",
        "  echo Installation fehlgeschlagen.",
        "  pause",
        "  exit /b 1",
        ")",
        "echo Die ZenroNo-Standort-CA ist fuer diesen Benutzer installiert.",
        "pause",
        "");

    /// <summary>ZIP mit .crt, .cer, .mobileconfig und dem Windows-Skript.</summary>
    public static byte[] Zip(string pem, string betrieb)
    {
        using var puffer = new MemoryStream();
        // The archive writes its central directory when it is disposed, so ToArray runs only after
        // this block. leaveOpen keeps the MemoryStream from being closed by the archive; the outer
        // using disposes it.
        using (var zip = new ZipArchive(puffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            void Eintrag(string name, byte[] inhalt)
            {
                // In Create mode only one entry stream may be open at a time, so each stream is
                // disposed before the next CreateEntry.
                using var ziel = zip.CreateEntry(name).Open();
                ziel.Write(inhalt);
            }
            Eintrag("zenrono-local-ca.crt", Encoding.ASCII.GetBytes(pem));
            Eintrag(CerDatei, Der(pem));
            Eintrag("zenrono-local-ca.mobileconfig", MobileConfig(pem, betrieb));
            // The script contains only ASCII (umlauts spelled as "ue"), so ASCII encoding keeps
            // every character.
            Eintrag("zenrono-ca-installieren.cmd", Encoding.ASCII.GetBytes(WindowsSkript()));
        }
        return puffer.ToArray();
    }

    /// <summary>Die Seite /installcerts: Fingerabdruck und alle Formate; ohne CA nur der Hinweis.</summary>
    public static string InstallSeite(LocalPkiStatus status)
    {
        var html = new StringBuilder("<!doctype html><html lang=\"de\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\">\n")
            .Append("<title>ZenroNo-Zertifikate</title><style>body{font:18px system-ui;max-width:48rem;margin:2rem auto;padding:0 1rem}code{word-break:break-all}li{margin:.5rem 0}</style></head><body>\n")
            .Append("<h1>ZenroNo-Zertifikate installieren</h1>\n");
        // Without a ready CA the page stops after the heading with a reload notice, showing
        // neither fingerprint nor files.
        if (!status.Ready)
        {
            return html.Append("<p>Die Standort-CA wird vorbereitet. Bitte laden Sie die Seite gleich neu.</p>\n</body></html>").ToString();
        }

        // Splits the hex string into pairs and joins them in uppercase with colons, e.g. "ab12cd"
        // becomes "AB:12:CD". A null fingerprint gives an empty string.
        var fingerabdruck = string.Join(":", (status.CaFingerprintSha256 ?? string.Empty).Chunk(2).Select(p => new string(p).ToUpperInvariant()));
        html.Append($"<p><strong>Betrieb:</strong> {WebUtility.HtmlEncode(status.SiteId)}<br>\n")
            .Append($"<strong>CA-Fingerprint (SHA-256):</strong> <code>{fingerabdruck}</code></p>\n<ul>\n");
        foreach (var (datei, zweck) in Dateien)
        {
            html.Append($"<li><a href=\"/installcerts/{datei}\" download>{datei}</a> — {WebUtility.HtmlEncode(zweck)}</li>\n");
        }
        return html.Append("</ul>\n<p>Vergleichen Sie den Fingerprint vor dem Vertrauen mit der Anzeige auf der Kasse.</p>\n</body></html>").ToString();
    }

    // Eine UUID aus dem Fingerabdruck: gleiche CA, gleiche UUID (Version 8, nach RFC 9562 frei belegt).
    private static string Uuid(byte[] hash, byte nummer)
    {
        // Appends the number as one extra byte to the CA hash, hashes again and keeps the first 16
        // bytes.
        var bytes = SHA256.HashData([.. hash, nummer])[..16];
        // Sets the high nibble of byte 6 to 8, the version field: 0x5C becomes 0x8C.
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x80);
        // Sets the top two bits of byte 8 to 10, the RFC variant: 0xF3 becomes 0xB3.
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        // bigEndian keeps the bytes in array order in the text form, which is then uppercased.
        return new Guid(bytes, bigEndian: true).ToString().ToUpperInvariant();
    }
}
