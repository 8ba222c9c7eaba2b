// Platzhalter fuer pcsc-sharp: Ueberwachung der Leser (SCardGetStatusChange in einem eigenen Faden).
using PCSC.Exceptions;

namespace PCSC.Monitoring;

/// <summary>Ein Leser, in den eine Karte gelegt oder aus dem sie genommen wurde.</summary>
public class CardStatusEventArgs(string readerName) : EventArgs
{
    public string ReaderName { get; } = readerName;
}

/// <summary>Baut Ueberwachungen der Leser.</summary>
public interface IMonitorFactory
{
    ISCardMonitor Create(SCardScope scope);
}

/// <summary>
/// Meldet Karten, die in einen der ueberwachten Leser gelegt oder aus ihm genommen werden. Karten, die
/// beim Start schon liegen, meldet sie nicht. Ein Fehler des Kartendienstes beendet die Ueberwachung und
/// kommt als <see cref="MonitorException"/>.
/// </summary>
public interface ISCardMonitor : IDisposable
{
    event EventHandler<CardStatusEventArgs>? CardInserted;
    event EventHandler<CardStatusEventArgs>? CardRemoved;
    event EventHandler<PCSCException>? MonitorException;

    void Start(string[] readerNames);

    void Cancel();
}

public sealed class MonitorFactory : IMonitorFactory
{
    public static MonitorFactory Instance { get; } = new();

    public ISCardMonitor Create(SCardScope scope) => new SCardMonitor(scope);
}

internal sealed unsafe class SCardMonitor(SCardScope scope) : ISCardMonitor
{
    /// <summary>Laengste Wartezeit eines Aufrufs, damit ein Abbruch auch zwischen zwei Aufrufen greift.</summary>
    private const uint WarteMs = 1000;

    private Thread? _faden;
    private volatile bool _abgebrochen;
    private nint _kontext;

    public event EventHandler<CardStatusEventArgs>? CardInserted;
    public event EventHandler<CardStatusEventArgs>? CardRemoved;
    public event EventHandler<PCSCException>? MonitorException;

    public void Start(string[] readerNames)
    {
        if (_faden != null)
            throw new InvalidOperationException("Die Ueberwachung laeuft schon");

        // Der Kontext der Ueberwachung gehoert ihr allein: ein Abbruch trifft nur ihre Abfrage.
        Nativ.Pruefe(Nativ.SCardEstablishContext((nuint)scope, IntPtr.Zero, IntPtr.Zero, out _kontext),
            "SCardEstablishContext");
        var namen = readerNames.ToArray();
        _faden = new Thread(() => Laufe(namen)) { IsBackground = true, Name = "PC/SC-Ueberwachung" };
        _faden.Start();
    }

    private void Laufe(string[] namen)
    {
        var zustaende = new Nativ.LeserZustand[namen.Length];
        var zeiger = namen.Select(System.Runtime.InteropServices.Marshal.StringToCoTaskMemUTF8).ToArray();
        try
        {
            for (var i = 0; i < namen.Length; i++)
            {
                zustaende[i].Leser = zeiger[i];
                zustaende[i].Bisher = Nativ.ZustandUnbekanntGemeldet;
            }

            var ersterLauf = true;
            while (!_abgebrochen)
            {
                nint r;
                fixed (Nativ.LeserZustand* z = zustaende)
                {
                    r = Nativ.SCardGetStatusChange(_kontext, ersterLauf ? 0 : WarteMs, z, (nuint)zustaende.Length);
                }
                var code = Nativ.Code(r);
                if (code is SCardError.Timeout)
                {
                    ersterLauf = false;
                    continue;
                }
                if (code is SCardError.Cancelled || _abgebrochen)
                    break;
                if (code != SCardError.Success)
                {
                    MonitorException?.Invoke(this, PCSCException.Fuer(code, "SCardGetStatusChange"));
                    break;
                }

                for (var i = 0; i < zustaende.Length; i++)
                {
                    var jetzt = zustaende[i].Jetzt;
                    if ((jetzt & Nativ.ZustandGeaendert) == 0)
                        continue;
                    var warDa = (zustaende[i].Bisher & Nativ.ZustandKarteDa) != 0;
                    var istDa = (jetzt & Nativ.ZustandKarteDa) != 0;
                    zustaende[i].Bisher = jetzt & ~(nuint)Nativ.ZustandGeaendert;
                    // Der erste Lauf liest nur den Ausgangsstand; liegende Karten sind kein Ereignis.
                    if (ersterLauf || warDa == istDa)
                        continue;
                    var args = new CardStatusEventArgs(namen[i]);
                    if (istDa)
                        CardInserted?.Invoke(this, args);
                    else
                        CardRemoved?.Invoke(this, args);
                }
                ersterLauf = false;
            }
        }
        finally
        {
            foreach (var p in zeiger)
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(p);
            var kontext = _kontext;
            _kontext = 0;
            if (kontext != 0)
                Nativ.SCardReleaseContext(kontext);
        }
    }

    public void Cancel()
    {
        _abgebrochen = true;
        var kontext = _kontext;
        if (kontext != 0)
            Nativ.SCardCancel(kontext);
        // Aus einem eigenen Ereignis heraus endet der Faden nach der Rueckkehr von selbst.
        if (_faden != null && _faden != Thread.CurrentThread)
            _faden.Join();
    }

    public void Dispose() => Cancel();
}
