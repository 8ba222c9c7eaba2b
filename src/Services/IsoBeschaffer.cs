using PrisaVan.Interfaces;
using PrisaVan.Models;

namespace PrisaVan.Services;

/// <summary>
/// Beschafft die Installations-ISO für den Stick: die Größe fragt ein HEAD ab, dann wird die ISO
/// vollständig in den Arbeitsordner geladen und geprüft (Länge, ISO-9660-Kennung). Reicht der freie
/// Platz im Ordner nicht, wird gar nicht erst geladen. Eine halbe Datei bleibt nie liegen.
/// </summary>
public sealed class IsoBeschaffer : IIsoBeschaffer
{
    /// <summary>Platz, der neben der ISO im Ordner frei bleiben muss.</summary>
    internal const long Reserve = 100_000_000L;

    private readonly HttpClient _http;
    private readonly string _ordner;
    private readonly Func<string, long> _verfuegbarerPlatz;
    private readonly string _url;

    public IsoBeschaffer(HttpClient http, string ordner, Func<string, long> verfuegbarerPlatz, string url)
    {
        _http = http;
        _ordner = ordner;
        _verfuegbarerPlatz = verfuegbarerPlatz;
        _url = url;
    }

    public async Task<long> GroesseErmittelnAsync(CancellationToken ct)
    {
        try
        {
            using var anfrage = new HttpRequestMessage(HttpMethod.Head, _url);
            using var antwort = await _http.SendAsync(anfrage, ct);
            if (!antwort.IsSuccessStatusCode)
            {
                throw new StickFehler($"Die Installations-ISO ist nicht abrufbar (HTTP {(int)antwort.StatusCode}).");
            }
            if (antwort.Content.Headers.ContentLength is not long groesse || groesse <= 0)
            {
                throw new StickFehler("Der Server nennt die Größe der Installations-ISO nicht.");
            }
            return groesse;
        }
        catch (HttpRequestException ex)
        {
            throw new StickFehler("Die Installations-ISO ist nicht erreichbar: " + ex.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new StickFehler("Die Installations-ISO antwortet nicht (Zeitüberschreitung).");
        }
    }

    public async Task<BeschaffteIso> BeschaffenAsync(Action<string, int> fortschritt, CancellationToken ct)
    {
        fortschritt("laden", 0);
        var groesse = await GroesseErmittelnAsync(ct);

        Directory.CreateDirectory(_ordner);
        var ziel = Path.Combine(_ordner, Path.GetFileName(new Uri(_url).AbsolutePath) is { Length: > 0 } name ? name : "installation.iso");
        var teil = ziel + ".teil";
        // Die ISO eines früheren Auftrags wird ersetzt: ihr Platz zählt zum freien mit.
        File.Delete(teil);
        File.Delete(ziel);

        var frei = _verfuegbarerPlatz(_ordner);
        if (frei < groesse + Reserve)
        {
            throw new StickFehler($"Zu wenig Speicherplatz für die Installations-ISO: {frei / 1e9:0.0} GB frei, {(groesse + Reserve) / 1e9:0.0} GB nötig.");
        }

        var fertig = false;
        try
        {
            using (var antwort = await _http.GetAsync(_url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                if (!antwort.IsSuccessStatusCode)
                {
                    throw new StickFehler($"Die Installations-ISO ist nicht abrufbar (HTTP {(int)antwort.StatusCode}).");
                }

                await using var quelle = await antwort.Content.ReadAsStreamAsync(ct);
                await using var datei = File.Create(teil);
                var puffer = new byte[1 << 20];
                long gelesen = 0;
                var gemeldet = 0;
                int n;
                while ((n = await quelle.ReadAsync(puffer, ct)) > 0)
                {
                    gelesen += n;
                    if (gelesen > groesse)
                    {
                        throw new StickFehler("Die Installations-ISO ist größer als angekündigt – der Download wurde verworfen.");
                    }
                    await datei.WriteAsync(puffer.AsMemory(0, n), ct);
                    var prozent = (int)(gelesen * 100 / groesse);
                    if (prozent != gemeldet)
                    {
                        gemeldet = prozent;
                        fortschritt("laden", prozent);
                    }
                }
            }

            fortschritt("pruefen", 0);
            var laenge = new FileInfo(teil).Length;
            if (laenge != groesse)
            {
                throw new StickFehler($"Die Installations-ISO kam unvollständig an ({laenge} von {groesse} Byte).");
            }
            if (!IstIso9660(teil))
            {
                throw new StickFehler("Die geladene Datei ist keine Installations-ISO.");
            }

            File.Move(teil, ziel, overwrite: true);
            fertig = true;
            fortschritt("pruefen", 100);
            return new BeschaffteIso(ziel, groesse);
        }
        catch (HttpRequestException ex)
        {
            throw new StickFehler("Der Download der Installations-ISO ist abgebrochen: " + ex.Message);
        }
        catch (IOException ex)
        {
            throw new StickFehler("Die Installations-ISO konnte nicht gespeichert werden: " + ex.Message);
        }
        finally
        {
            if (!fertig)
            {
                File.Delete(teil);
            }
        }
    }

    /// <summary>Kennung "CD001" des ersten Volume-Deskriptors (Sektor 16, ab Byte 1).</summary>
    private static bool IstIso9660(string pfad)
    {
        using var datei = File.OpenRead(pfad);
        if (datei.Length < 32774)
        {
            return false;
        }
        var kennung = new byte[5];
        datei.Seek(32769, SeekOrigin.Begin);
        datei.ReadExactly(kennung);
        return kennung.SequenceEqual("CD001"u8.ToArray());
    }
}
