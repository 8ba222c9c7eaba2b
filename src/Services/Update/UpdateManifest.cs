using System.Globalization;
using System.Text.Json;

namespace PrisaVan.Services.Update;

/// <summary>
/// Eintrag in der Artefaktliste des signierten Update-Manifests (Spec 7.5.6).
/// Die Dateigröße steht im signierten Manifest — sie ist der schnelle
/// Vorab-Test der Ladeprüfung, noch vor dem Hash.
/// </summary>
public class UpdateArtifact
{
    /// <summary>Rolle innerhalb des Updates, z.B. master oder client.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Dateiname des Artefakts (z.B. <c>ZenroNo-19.1.0-linux-amd64.tar.gz</c>).</summary>
    public string File { get; set; } = string.Empty;

    public string Sha256 { get; set; } = string.Empty;
    public long Size { get; set; }

    /// <summary>
    /// Block-Karte des Artefakts — null, wenn das Manifest sie nicht fuehrt.
    /// </summary>
    public UpdateBlockmap? Blockmap { get; set; }
}

/// <summary>
/// Block-Karte eines Update-Artefakts.
/// </summary>
public class UpdateBlockmap
{
    /// <summary>Dateiname der Karte: immer der Artefaktname mit <c>.blockmap</c>.</summary>
    public string File { get; set; } = string.Empty;

    public string Sha256 { get; set; } = string.Empty;
    public long Size { get; set; }
}

/// <summary>
/// Das signierte Update-Manifest (Spec 7.5.6): Version, Veröffentlichungszeit
/// und die Artefakte. Wird erst gelesen, nachdem die Signatur über den
/// kanonischen Text geprüft ist.
/// </summary>
public class UpdateManifest
{
    public string Version { get; set; } = string.Empty;

    public DateTime ReleasedAt { get; set; }

    public List<UpdateArtifact> Artifacts { get; set; } = new();

    /// <summary>
    /// Liest ein kanonisches Manifest; null bei fehlendem Pflichtfeld oder kaputtem
    /// JSON. Prüft NUR die Form — die Signatur muss der Aufrufer zuvor geprüft
    /// haben. Bewusst mit JsonDocument statt JsonSerializer: das Deserialisieren
    /// verlöre die Unterscheidung zwischen fehlendem und leerem Pflichtfeld — und
    /// tolerierte falsch getypte Werte stillschweigend.
    /// </summary>
    public static UpdateManifest? Parse(string? canonicalJson)
    {
        // Null, empty or whitespace-only text gives null without attempting to parse.
        if (string.IsNullOrWhiteSpace(canonicalJson))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(canonicalJson);
            var root = doc.RootElement;
            // A valid JSON array or number at the root is also rejected.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (!TryGetNonEmptyString(root, "version", out var version))
            {
                return null;
            }

            // RoundtripKind keeps a trailing "Z" as DateTimeKind.Utc. Without it the time could be
            // converted to local time.
            if (!root.TryGetProperty("releasedAt", out var released)
                || released.ValueKind != JsonValueKind.String
                || !DateTime.TryParse(
                    released.GetString(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var releasedAt))
            {
                return null;
            }

            // An empty array is accepted. The caller then finds no package and rejects with
            // KeinPaket.
            if (!root.TryGetProperty("artifacts", out var artifacts)
                || artifacts.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var liste = new List<UpdateArtifact>();
            foreach (var element in artifacts.EnumerateArray())
            {
                // A single faulty artifact makes the whole manifest invalid rather than just
                // skipping that entry. A size that is not an integer or does not fit in Int64 also
                // fails.
                if (element.ValueKind != JsonValueKind.Object
                    || !TryGetNonEmptyString(element, "file", out var datei)
                    || !TryGetNonEmptyString(element, "name", out var name)
                    || !TryGetNonEmptyString(element, "sha256", out var sha256)
                    || !element.TryGetProperty("size", out var sizeElement)
                    || sizeElement.ValueKind != JsonValueKind.Number
                    || !sizeElement.TryGetInt64(out var size))
                {
                    return null;
                }

                UpdateBlockmap? block = null;
                // The blockmap is optional, but if it is present it must be complete, with a size
                // greater than zero. A broken blockmap rejects the whole manifest.
                if (element.TryGetProperty("blockmap", out var blockmapElement))
                {
                    if (blockmapElement.ValueKind != JsonValueKind.Object
                        || !TryGetNonEmptyString(blockmapElement, "file", out var blockmapFile)
                        || !TryGetNonEmptyString(blockmapElement, "sha256", out var blockmapSha256)
                        || !blockmapElement.TryGetProperty("size", out var blockmapSizeElement)
                        || blockmapSizeElement.ValueKind != JsonValueKind.Number
                        || !blockmapSizeElement.TryGetInt64(out var blockmapSize)
                        || blockmapSize <= 0
                        // Die Karte liegt DIREKT neben ihrer Zieldatei.
                        || !string.Equals(blockmapFile, datei + ".blockmap", StringComparison.Ordinal))
                    {
                        return null;
                    }

                    block = new UpdateBlockmap
                    {
                        File = blockmapFile,
                        Sha256 = blockmapSha256,
                        Size = blockmapSize
                    };
                }

                liste.Add(new UpdateArtifact { Name = name, File = datei, Sha256 = sha256, Size = size, Blockmap = block });
            }

            // Unknown fields such as "channel" are ignored here; the channel is read separately by
            // the caller.
            return new UpdateManifest { Version = version, ReleasedAt = releasedAt, Artifacts = liste };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    static bool TryGetNonEmptyString(JsonElement element, string property, out string value)
    {
        value = string.Empty;
        // A property that exists but is not a string (for example a number) counts as missing.
        if (!element.TryGetProperty(property, out var field) || field.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        var text = field.GetString();
        // Only null or empty is rejected. A value made of spaces passes.
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        value = text;
        return true;
    }
}

/// <summary>
/// Der rollenabhaengige Anteil des Updaters — der EINZIGE Ort, an dem Master und Client sich
/// unterscheiden.
/// </summary>
/// <param name="FeedUnterpfad">
/// Der Unterpfad am geteilten Update-Feed: <c>""</c> fuer den Master, <c>"client/"</c> fuer den Client.
/// </param>
/// <param name="Artefakt">das Manifest-Artefakt der Rolle: <c>master</c> / <c>client</c></param>
/// <param name="SetupPraefix">der Namensanfang des Setup-Pakets der Rolle</param>
/// <param name="KernErwartet">ob die Rolle Dateien im Kern erwartet: der Master ja, der Client nicht</param>
/// <param name="Komponenten">ob die Rolle Komponenten fuehrt: der Master ja, der Client nicht</param>
/// <param name="VersionsmarkeDatei">
/// Die Marke, die das Setup nach Erfolg schreibt.
/// </param>
public sealed record UpdateRollenProfil(
    string FeedUnterpfad,
    string Artefakt,
    string SetupPraefix,
    bool KernErwartet,
    bool Komponenten,
    string VersionsmarkeDatei)
{
    /// <summary>
    /// Every role other than Client gets the master profile.
    /// </summary>
    public static UpdateRollenProfil Fuer(Models.AppRolle rolle) =>
        rolle == Models.AppRolle.Client
            ? new(FeedUnterpfad: "client/", Artefakt: "client", SetupPraefix: "ZenroNo-Client-Setup-",
                KernErwartet: false, Komponenten: false, VersionsmarkeDatei: AppPaths.ClientInstalledVersionFile)
            : new(FeedUnterpfad: "", Artefakt: "master", SetupPraefix: "ZenroNo-Setup-",
                KernErwartet: true, Komponenten: true, VersionsmarkeDatei: AppPaths.InstalledVersionFile);
}
