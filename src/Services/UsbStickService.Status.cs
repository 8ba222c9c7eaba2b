using System.Text.Json;
using PrisaVan.Models;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

/// <summary>
/// Fortgang der Stick-Erstellung. Solange die ISO beschafft wird, weiß es der Dienst selbst; ab dem
/// Start der Unit gilt die Statusdatei, die die Unit schreibt, und ob die Unit noch läuft.
/// </summary>
public sealed partial class UsbStickService
{
    /// <summary>Die Unit steht, die Statusdatei nennt aber keinen Endzustand.</summary>
    internal const string OhneAbschluss = "Die Stick-Erstellung endete ohne Abschluss. Der Stick ist eventuell nicht bootfähig – bitte neu erstellen.";

    /// <summary>Eine Zeile der Statusdatei; null, wenn sie unlesbar ist oder eine unbekannte Phase nennt.</summary>
    private sealed record DateiStand(string Phase, int Prozent, string Fehler, string Stick, string Auftrag);

    public async Task<StickStatus> StatusAsync()
    {
        string phase, fehler, hinweis, auftrag, ziel;
        int prozent;
        bool laden;
        lock (_sperre)
        {
            (phase, prozent, fehler, hinweis, auftrag, ziel) = (_phase, _prozent, _fehler, _hinweis, _auftrag ?? "", _ziel);
            // Laden und Prüfen laufen im Dienst; die Statusdatei steht dabei noch auf "start".
            laden = _download is not null && !_unitStartet;
        }

        var speicher = new StickStatus { Phase = phase, Prozent = prozent, Fehler = fehler, Hinweis = hinweis, Ziel = ziel };
        if (laden)
        {
            return speicher;
        }

        string? text;
        try
        {
            text = await File.ReadAllTextAsync(Statusdatei);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // Noch kein Auftrag seit dem Start der Box.
            return speicher;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.LogWarning("Stick-Status: {Datei} nicht lesbar ({Grund})", Statusdatei, ex.Message);
            text = null;
        }

        var datei = text is null ? null : Lies(text);
        if (datei is null)
        {
            return await OhneDateiAsync(ziel, hinweis);
        }

        var eigener = auftrag.Length > 0 && datei.Auftrag == auftrag;
        var anzeige = eigener ? ziel : datei.Stick;
        var merk = eigener ? hinweis : "";

        if (datei.Phase is "fertig" or "fehler" or "abgebrochen")
        {
            return Ende(datei.Auftrag, new StickStatus
            {
                Phase = datei.Phase, Prozent = datei.Phase == "fertig" ? 100 : datei.Prozent, Fehler = datei.Fehler,
                Hinweis = merk, Ziel = anzeige,
            });
        }

        // start, schreiben, kontrolle: ob die Unit noch arbeitet, entscheidet.
        var unit = await UnitStatusOderUnbekanntAsync();
        if (!unit.AbfrageGeglueckt)
        {
            var letzter = LetzterLauf();
            return new StickStatus { Phase = letzter.Phase, Prozent = letzter.Prozent, Hinweis = NichtAbfragbar, Ziel = anzeige };
        }

        if (unit.LaeuftNoch)
        {
            // "start" heißt: die Unit hat ihren ersten Stand noch nicht geschrieben.
            var lauf = datei.Phase == "start" ? ("schreiben", 0) : (datei.Phase, datei.Prozent);
            if (eigener)
            {
                lock (_sperre)
                {
                    _letzterLauf = lauf;
                }
            }
            return new StickStatus { Phase = lauf.Item1, Prozent = lauf.Item2, Hinweis = merk, Ziel = anzeige };
        }

        // Die Unit steht ohne Endzustand: bei "start" kam sie nie zum Schreiben (der Dienst wurde
        // während des Ladens neu gestartet), sonst endete sie mittendrin.
        return Ende(datei.Auftrag, new StickStatus
        {
            Phase = "fehler", Fehler = datei.Phase == "start" ? Unterbrochen : OhneAbschluss, Hinweis = merk, Ziel = anzeige,
        });
    }

    /// <summary>Statusdatei unlesbar: läuft die Unit, gilt der letzte beobachtete Stand.</summary>
    private async Task<StickStatus> OhneDateiAsync(string ziel, string hinweis)
    {
        var unit = await UnitStatusOderUnbekanntAsync();
        var letzter = LetzterLauf();
        if (!unit.AbfrageGeglueckt)
        {
            return new StickStatus { Phase = letzter.Phase, Prozent = letzter.Prozent, Hinweis = NichtAbfragbar, Ziel = ziel };
        }
        if (unit.LaeuftNoch)
        {
            return new StickStatus { Phase = letzter.Phase, Prozent = letzter.Prozent, Hinweis = StatusGeradeUnlesbar, Ziel = ziel };
        }
        return new StickStatus { Phase = "fehler", Fehler = StatusUnlesbar, Hinweis = hinweis, Ziel = ziel };
    }

    private (string Phase, int Prozent) LetzterLauf()
    {
        lock (_sperre)
        {
            return _letzterLauf;
        }
    }

    private static DateiStand? Lies(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            var w = doc.RootElement;
            if (w.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            string Text(string name) => w.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString()! : "";
            var phase = Text("phase");
            if (!DateiPhasen.Contains(phase))
            {
                return null;
            }
            var prozent = w.TryGetProperty("prozent", out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var wert)
                ? Math.Clamp(wert, 0, 100) : 0;
            return new DateiStand(phase, prozent, Text("fehler"), Text("stick"), Text("auftrag"));
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
