using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace PrisaVan.Services.Update;

/// <summary>
/// Stellt die Windows-Komponenten einer Feed-Version bereit: holt das signierte Komponenten-Manifest
/// (<c>manifest.json</c>, <c>manifest.sig</c>), prueft die Signatur VOR allem anderen, uebernimmt
/// unveraenderte Pakete aus der aktiven Version, laedt die uebrigen und prueft jede Datei gegen Groesse
/// und SHA-256. Jeder Fehler wirft — der Agent faellt dann auf das Vollsetup zurueck.
/// </summary>
public class WindowsComponentStager
{
    private static readonly JsonSerializerOptions JsonOptionen = new() { PropertyNameCaseInsensitive = true };

    private sealed record Manifest(string? Version, List<WindowsComponentPackage>? Packages);

    /// <summary>
    /// Stellt die Komponenten unter <c>&lt;componentsRoot&gt;/&lt;Version&gt;</c> bereit; dieser Ordner ist
    /// das Arbeitsverzeichnis der Aktivierung.
    /// </summary>
    public async Task<WindowsComponentStageResult> StageAsync(HttpClient client, string feedUrl, string publicKeyPem,
        string componentsRoot, string? activeVersion, CancellationToken ct)
    {
        var manifestJson = await client.GetStringAsync(feedUrl + "/manifest.json", ct);
        var signatur = (await client.GetStringAsync(feedUrl + "/manifest.sig", ct)).Trim();
        using (var pruefer = new UpdateSignatureVerifier(publicKeyPem))
        {
            if (!pruefer.Verify(manifestJson, signatur))
                throw new InvalidDataException("Komponenten-Manifest: Signatur ungueltig.");
        }

        var manifest = JsonSerializer.Deserialize<Manifest>(manifestJson, JsonOptionen);
        var version = manifest?.Version;
        if (!SichererName(version) || manifest!.Packages is not { Count: > 0 } pakete
            || pakete.Any(p => !SichererName(p.Name) || !SichererName(p.File) || p.Files is not { Count: > 0 }
                               || p.Files.Any(f => !SichererPfad(f.Path))))
            throw new InvalidDataException("Komponenten-Manifest unvollstaendig oder mit unzulaessigen Namen.");

        var ziel = Path.Combine(componentsRoot, version!);
        var staging = ziel + ".staging";
        if (Directory.Exists(staging))
            Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);

        var aktiv = SichererName(activeVersion) ? Path.Combine(componentsRoot, activeVersion!) : null;
        foreach (var paket in pakete)
        {
            var paketZiel = Path.Combine(staging, paket.Name);
            // Unveraendert gegenueber der aktiven Version: nichts laden, nur uebernehmen.
            if (aktiv is not null && paket.Files.All(f => DateiPasst(Path.Combine(aktiv, paket.Name, f.Path), f)))
            {
                foreach (var datei in paket.Files)
                {
                    var nach = Path.Combine(paketZiel, datei.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(nach)!);
                    File.Copy(Path.Combine(aktiv, paket.Name, datei.Path), nach);
                }
            }
            else
            {
                var archiv = Path.Combine(staging, paket.File);
                await using (var quelle = await client.GetStreamAsync(feedUrl + "/" + paket.File, ct))
                await using (var senke = File.Create(archiv))
                {
                    await quelle.CopyToAsync(senke, ct);
                }
                if (new FileInfo(archiv).Length != paket.Size || !HashMatches(archiv, paket.Sha256))
                    throw new InvalidDataException($"Komponente {paket.Name}: Paket {paket.File} passt nicht zum Manifest.");
                ZipFile.ExtractToDirectory(archiv, paketZiel);
                File.Delete(archiv);
            }

            var falsch = paket.Files.FirstOrDefault(f => !DateiPasst(Path.Combine(paketZiel, f.Path), f));
            if (falsch is not null)
                throw new InvalidDataException($"Komponente {paket.Name}: {falsch.Path} passt nicht zum Manifest.");
        }

        if (Directory.Exists(ziel))
            Directory.Delete(ziel, true);
        Directory.Move(staging, ziel);
        return new WindowsComponentStageResult(version!, ziel);
    }

    /// <summary>Vergleicht die SHA-256 der Datei mit dem Hex-Wert (ohne Ruecksicht auf Gross/Klein).</summary>
    internal static bool HashMatches(string datei, string sha256)
    {
        using var strom = File.OpenRead(datei);
        return string.Equals(Convert.ToHexString(SHA256.HashData(strom)), sha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool DateiPasst(string pfad, WindowsComponentFile datei) =>
        File.Exists(pfad) && new FileInfo(pfad).Length == datei.Size && HashMatches(pfad, datei.Sha256);

    /// <summary>Ein Name ohne Verzeichnisanteil: Buchstaben, Ziffern, Punkt, Binde- und Unterstrich.</summary>
    private static bool SichererName(string? name) =>
        !string.IsNullOrEmpty(name) && name != "." && name != ".."
        && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_');

    /// <summary>Ein relativer Pfad, der nicht aus dem Paketordner herausfuehrt.</summary>
    private static bool SichererPfad(string? pfad) =>
        !string.IsNullOrEmpty(pfad) && !Path.IsPathRooted(pfad)
        && pfad.Split('/', '\\').All(SichererName);
}
