using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace PrisaVan.Services.Update;

/// <summary>
/// Die zwei Prüftore des fernbedienten Updates (Spec 7.5.6). Reine Prüfung —
/// KEIN Laden, KEIN Entpacken, KEIN Anfassen des installierten Systems (R22).
///
/// Tor 1 prüft ein Angebot, BEVOR irgendetwas geladen wird: der öffentliche
/// Update-Schlüssel muss da sein, die Signatur muss zum Manifest passen, das
/// Manifest muss die Pflichtfelder tragen.
///
/// Tor 2 prüft das geladene Artefakt VOR dem Einspielen: Dateigröße UND
/// SHA-256 gegen das Manifest. Beides muss stimmen, sonst kommt das Paket nicht
/// auf.
///
/// Bewusst aus dem Host herausgezogen: so ist die Prüfung ohne laufenden
/// Agenten testbar, und der Host bleibt schlank (R6.1).
/// </summary>
public class ApplianceUpdatePruefung
{
    readonly ILogger<ApplianceUpdatePruefung> _logger;

    public ApplianceUpdatePruefung(ILogger<ApplianceUpdatePruefung> logger)
    {
        _logger = logger;
    }

    /// <summary>Wie viele Angebote oder Dateien insgesamt abgewiesen wurden (R9.3).</summary>
    public int AbgelehnteAngebote { get; private set; }

    /// <summary>Wie viele Angebote eine ungültige Signatur hatten.</summary>
    public int AbgelehnteSignaturen { get; private set; }

    /// <summary>
    /// Prüft ein angebotenes Manifest mit seiner Signatur.
    /// </summary>
    /// <param name="kanonischesManifest">kanonischer JSON-Text, genau wie signiert</param>
    /// <param name="signaturBase64">Signatur über diesem Text</param>
    /// <param name="oeffentlicherSchluesselPem">PEM des öffentlichen Update-Schlüssels</param>
    /// <param name="erwarteterKanal">
    /// der Kanal der Box (stable oder beta); ein Angebot mit einem anderen Kanal
    /// wird abgewiesen — eine Stable-Box spielt nie ein Beta ein
    /// </param>
    /// <param name="paketname">das Artefakt, das gebraucht wird</param>
    public ApplianceUpdatePruefergebnis Pruefe(
        string? kanonischesManifest,
        string? signaturBase64,
        string? oeffentlicherSchluesselPem,
        string erwarteterKanal,
        string paketname)
    {
        // The key is checked first because no verifier can be built without one. A missing key is
        // therefore reported as KeinSchluessel and does not count toward AbgelehnteSignaturen.
        if (string.IsNullOrWhiteSpace(oeffentlicherSchluesselPem))
        {
            return Ablehnen(ApplianceUpdateBefund.KeinSchluessel,
                "kein oeffentlicher Update-Schluessel (weder Feed noch Cache)");
        }

        // The verifier is disposed before any parsing starts. The manifest is only read once the
        // signature over the exact same text has held.
        using (var pruefer = new UpdateSignatureVerifier(oeffentlicherSchluesselPem))
        {
            // An empty or null manifest or signature counts as an invalid signature. It raises
            // AbgelehnteSignaturen here, and Ablehnen also raises AbgelehnteAngebote.
            if (string.IsNullOrEmpty(kanonischesManifest)
                || string.IsNullOrEmpty(signaturBase64)
                || !pruefer.Verify(kanonischesManifest, signaturBase64))
            {
                AbgelehnteSignaturen++;
                return Ablehnen(ApplianceUpdateBefund.SignaturUngueltig,
                    "Signatur passt nicht zum Manifest");
            }
        }

        // The null-forgiving operator is backed by the IsNullOrEmpty check above. Parse only ever
        // sees text that passed the signature check.
        var manifest = UpdateManifest.Parse(kanonischesManifest!);
        if (manifest == null)
        {
            return Ablehnen(ApplianceUpdateBefund.ManifestUngueltig,
                "Manifest unvollstaendig oder falsch getypt");
        }

        // Die Signatur deckt den KANONISCHEN Text ab. UpdateManifest.Parse liest den Kanal
        // nicht, deshalb wird er aus derselben, bereits geprüften Bytefolge gelesen: stimmt
        // SIE, dann ist auch der Kanal vertrauenswuerdig.
        var kanal = LiesKanal(kanonischesManifest!);
        // The comparison ignores case, so a manifest channel "Stable" matches a box channel
        // "stable". A missing channel is rejected and never replaced by a default.
        if (kanal == null || !string.Equals(kanal, erwarteterKanal, StringComparison.OrdinalIgnoreCase))
        {
            return Ablehnen(ApplianceUpdateBefund.FalscherKanal,
                $"Manifest-Kanal '{kanal ?? "(fehlt)"}' passt nicht zum Box-Kanal '{erwarteterKanal}'");
        }

        // The name match ignores case. If the manifest lists the same name twice, the first entry
        // wins.
        var artefakt = manifest.Artifacts.FirstOrDefault(a =>
            string.Equals(a.Name, paketname, StringComparison.OrdinalIgnoreCase));
        if (artefakt == null)
        {
            return Ablehnen(ApplianceUpdateBefund.KeinPaket, "kein Artefakt '" + paketname + "' im Manifest");
        }

        // The package carries the manifest's promised size and hash, which PruefeDatei checks
        // against later.
        var paket = new ApplianceUpdatePaket(
            artefakt.Name, manifest.Version, artefakt.File, artefakt.Sha256, artefakt.Size);
        return new ApplianceUpdatePruefergebnis(ApplianceUpdateBefund.Angenommen, paket, "ok");
    }

    /// <summary>
    /// Prüft das fertig geladene Artefakt gegen die Zusage des Manifests: Dateigröße
    /// UND SHA-256. Erst bei <c>Angenommen</c> darf das Paket eingespielt werden.
    /// </summary>
    public ApplianceUpdatePruefergebnis PruefeDatei(string pfad, ApplianceUpdatePaket paket)
    {
        ArgumentNullException.ThrowIfNull(paket);

        var datei = new FileInfo(pfad);
        // Size is checked before hashing so a wrong file is rejected without reading it. A missing
        // file is logged with size -1.
        if (!datei.Exists || datei.Length != paket.Groesse)
        {
            return Ablehnen(ApplianceUpdateBefund.DateiPasstNicht,
                $"Groesse weicht ab: {(datei.Exists ? datei.Length : -1)} statt {paket.Groesse}");
        }

        byte[] tatsaechlich;
        using (var stream = File.OpenRead(pfad))
        {
            tatsaechlich = SHA256.HashData(stream);
        }

        byte[] erwartet;
        try
        {
            // A hash of odd length or containing non-hex characters throws FormatException and is
            // rejected as a mismatch. Upper- and lowercase hex are both accepted.
            erwartet = Convert.FromHexString(paket.Sha256);
        }
        catch (FormatException)
        {
            return Ablehnen(ApplianceUpdateBefund.DateiPasstNicht, "Pruefsumme im Manifest ist kein Hex-Wert");
        }

        // Vergleich in konstanter Laufzeit — NIE SequenceEqual auf Prüfsummen.
        if (erwartet.Length != tatsaechlich.Length
            || !CryptographicOperations.FixedTimeEquals(erwartet, tatsaechlich))
        {
            return Ablehnen(ApplianceUpdateBefund.DateiPasstNicht, "SHA-256 weicht ab");
        }

        return new ApplianceUpdatePruefergebnis(ApplianceUpdateBefund.Angenommen, paket, "ok");
    }

    /// <summary>
    /// Liest <c>channel</c> aus dem kanonischen Manifest, strikt über JsonDocument:
    /// fehlt <c>channel</c> oder ist er kein String, kommt null zurück, NICHT ein Default-String.
    /// </summary>
    static string? LiesKanal(string kanonischesManifest)
    {
        try
        {
            // Malformed JSON throws JsonException and is caught below, giving null.
            using var doc = JsonDocument.Parse(kanonischesManifest);
            var wurzel = doc.RootElement;
            if (wurzel.ValueKind != JsonValueKind.Object
                || !wurzel.TryGetProperty("channel", out var element)
                || element.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            var wert = element.GetString();
            // A channel of only whitespace counts as missing. The value is trimmed, so " beta "
            // matches "beta".
            return string.IsNullOrWhiteSpace(wert) ? null : wert.Trim();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Zählt und protokolliert eine Ablehnung; das Ergebnis trägt kein Paket.
    /// </summary>
    ApplianceUpdatePruefergebnis Ablehnen(ApplianceUpdateBefund befund, string grund)
    {
        // Every rejection is counted here, so AbgelehnteAngebote is always at least
        // AbgelehnteSignaturen.
        AbgelehnteAngebote++;
        _logger.LogWarning(
            "Update-Angebot abgelehnt ({Befund}): {Grund}. Es wird NICHTS geladen und NICHTS eingespielt.",
            befund, grund);
        return new ApplianceUpdatePruefergebnis(befund, null, grund);
    }

    /// <summary>
    /// Der <em>kanonische</em> Text des Manifests, genau der, den die Signatur abdeckt
    /// (Spec 7.5.6): Schlüssel in fester Reihenfolge, keine Leerzeichen, Zeitstempel als
    /// UTC mit Millisekunden.
    /// </summary>
    internal static string Kanonisch(
        string kanal, string version, DateTime veroeffentlichtUtc,
        IReadOnlyList<(string Name, string File, string Sha256, long Size)> artefakte) =>
        "{\"artifacts\":[" + string.Join(",", artefakte.Select(a =>
            "{\"file\":" + JsonText(a.File)
            + ",\"name\":" + JsonText(a.Name)
            + ",\"sha256\":" + JsonText(a.Sha256)
            + ",\"size\":" + a.Size.ToString(CultureInfo.InvariantCulture) + "}")) + "]"
        + ",\"channel\":" + JsonText(kanal)
        + ",\"releasedAt\":" + JsonText(veroeffentlichtUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture))
        + ",\"version\":" + JsonText(version)
        + "}";

    /// <summary>
    /// Ein Wert als JSON-String-Literal (mit Anführungszeichen und Escapes).
    /// </summary>
    internal static string JsonText(string wert) => JsonSerializer.Serialize(wert);
}
