using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

/// <summary>
/// Fehler-Ratenbegrenzung des NFC-Dienstes: ein dauerhaft fehlender Leser soll das
/// Protokoll nicht fluten.
///
/// Die erste Meldung einer Fehlersorte ist laut (Error, bzw. Warning, solange nur der
/// Leser fehlt und noch nie einer erkannt wurde); Wiederholungen derselben Sorte
/// innerhalb von sechs Stunden gehen nur auf Debug, danach darf sie wieder einmal
/// laut werden. Ein Wechsel der Fehlerkennung loest sofort eine neue laute Meldung aus.
/// Ein Erfolg setzt die Zaehlung zurueck und merkt sich, dass ein Leser da war.
/// </summary>
public sealed class NfcLeserMeldung
{
    public static readonly TimeSpan Wiederholung = TimeSpan.FromHours(6);

    private string? _letzterFehlschlag;
    /// <summary>
    /// MinValue makes the very first failure count as loud.
    /// </summary>
    private DateTime _zuletztLaut = DateTime.MinValue;
    private int _versuche;
    private bool _leserWarSchonDa;

    public LogLevel Fehlschlag(string kennung, DateTime jetzt, bool nurAbwesend = false)
    {
        _versuche++;

        // A change of ID is loud right away, even inside the six-hour window. With the same ID,
        // the window is measured from the last loud report, not from the last failure.
        var neuerGrund = !string.Equals(_letzterFehlschlag, kennung, StringComparison.Ordinal);
        if (!neuerGrund && jetzt - _zuletztLaut < Wiederholung)
        {
            return LogLevel.Debug;
        }

        _letzterFehlschlag = kennung;
        _zuletztLaut = jetzt;
        // Fehlt nur der Leser und war noch nie einer da, genuegt eine Warnung.
        return nurAbwesend && !_leserWarSchonDa ? LogLevel.Warning : LogLevel.Error;
    }

    public int Erfolg()
    {
        // Returns the number of failures since the last success and resets the counter to zero.
        var versuche = _versuche;
        _versuche = 0;
        _letzterFehlschlag = null;
        _zuletztLaut = DateTime.MinValue;
        // After a success, a reader that goes missing later is reported at Error instead of
        // Warning.
        _leserWarSchonDa = true;
        return versuche;
    }
}
