using System.Runtime.CompilerServices;
using System.IO.Ports;

namespace PrisaVan.Services.DeviceBridge;

/// <summary>
/// <see cref="ISerialLinkFactory"/> fuer die DI — so laesst sich
/// <see cref="BridgeSession"/> ohne echten Port testen.
/// </summary>
public class SerialLinkFactory : ISerialLinkFactory
{
    public ISerialLink Erzeuge() => new SerialLink();
}

/// <summary>
/// Die <see cref="ISerialLink"/> auf echtem <see cref="SerialPort"/> (ADR-0014 §6).
/// Events kommen vom Port-Thread: das hier ist der Kernel (ADR-0002) — Leitungs-
/// verkehr, keine Inhalte —, der Leser liegt auf dem Socket und ruft synchron
/// zurueck.
/// </summary>
public class SerialLink : ISerialLink, System.IDisposable
{
    private readonly object _sperre = new();
    private SerialPort? _port;
    /// <summary>Von <see cref="Dispose"/> gesetzt; danach meldet der Link nichts
    /// mehr — <see cref="Herausnehmen"/> liest es nie.</summary>
    private volatile bool _entsorgt;

    /// <summary><c>true</c> — hat die Leitung aufgegeben. Der Port bleibt zwar
    /// technisch liegen, aber die Sitzung muss den Abriss erfahren, nicht im
    /// Leeren schreiben; auf Windows („Abziehen der Leitung" wird zu einem
    /// <c>IOException</c> statt einem <c>ErrorEvent</c>) und wo Linux im
    /// Randfall versagt.</summary>
    private volatile bool _tot;

    public event System.Action<byte[]>? Empfangen;

    /// <summary>Die Leitung hat losgelassen — wurde per Kabel gezogen, ist
    /// defekt oder meldet einen Leitungsfehler (ADR-0014 §5).
    /// Wer offen haelt, muss darauf reagieren, statt im Leeren zu senden.</summary>
    public event System.Action<string>? Abgerissen;

    public bool IsOpen
    {
        get
        {
            lock (_sperre) return !_tot && _port is { IsOpen: true };
        }
    }

    /// <inheritdoc/>
    public void Open(string port, int baud, int bits, string parity, int stop)
    {
        // Reopening on the same link first removes and closes the old port, outside the lock, so
        // that its handlers are no longer attached.
        SerialPort? wegwerfen;
        lock (_sperre) wegwerfen = Herausnehmen();
        Schliessen(wegwerfen);
        // SerialPort kann auf Windows ohne Zugriffsrecht oder bei ungueltigem
        // Namen werfen — die Port-Instanz wird dann hier entsorgt.
        SerialPort? neu = null;
        try
        {
            lock (_sperre)
            {
                // Reset both flags, so a link that was disposed or disconnected before can be used
                // again after a new open.
                _entsorgt = false;
                _tot = false;
                // The SerialPort constructor can throw on invalid arguments before anything is
                // stored in the field; then neu stays null.
                var p = new SerialPort(port, baud, ParitaetUmsetzen(parity), bits, StoppbitsUmsetzen(stop));
                p.DataReceived += AufDaten;
                p.ErrorReceived += AufFehler;
                // The port is stored in the field before Open so that a failed open can be removed
                // through Herausnehmen in the same way.
                _port = p;
                try
                {
                    p.Open();
                }
                catch
                {
                    // Den fehlgeschlagenen Port aus dem Feld nehmen; entsorgt wird
                    // ausserhalb der Sperre.
                    neu = Herausnehmen();
                    throw;
                }
            }
        }
        finally
        {
            // Closes only the port whose open failed; on success neu is null and this does
            // nothing.
            Schliessen(neu);
        }
    }

    /// <inheritdoc/>
    /// <exception cref="System.InvalidOperationException">Kein Geraet offen — entweder nie geoeffnet oder der Link ist beim Schreiben aufgegeben worden.</exception>
    public void Write(byte[] daten)
    {
        try
        {
            lock (_sperre)
            {
                // Checked under the lock so that Dispose cannot take the port away in the middle
                // of a write.
                if (_port is null || !_port.IsOpen || _tot)
                    throw new System.InvalidOperationException("Geraet ist nicht offen.");
                _port.Write(daten, 0, daten.Length);
            }
        }
        catch (System.Exception ex) when (IstAbriss(ex))
        {
            // Zwei Stellen melden denselben Abriss — ADR-0020 §5. Gesperrt, damit
            // erst eine Geschichte gilt; gemeldet wird nur einmal.
            Sterben(ex.Message);
            // Ein geschlossener Port kann je nach Betriebssystem sehr
            // unterschiedliche Ausnahmen werfen (ObjectDisposedException,
            // UnauthorizedAccessException, IOException …). Fuer das
            // Brueckenprotokoll ist das alles gleich: das Geraet ist
            // verschwunden — gib den Vertragsfehler zurueck, die Aufrufenden
            // verlassen sich nicht auf Laufzeittypen.
            // Die urspruengliche Ursache bleibt als innere Ausnahme fuer die
            // Diagnose erhalten.
            throw new System.InvalidOperationException(
                "Geraet ist nicht mehr erreichbar.", ex);
        }
    }

    /// <summary>Ausnahmen, die ein verschwundenes Geraet anzeigen.</summary>
    private static bool IstAbriss(System.Exception ex) =>
        ex is System.ObjectDisposedException or System.IO.IOException or System.UnauthorizedAccessException;

    /// <summary>Meldet den Abriss. Ein zweiter Aufruf ist nicht dasselbe Ereignis; die
    /// Bruecke meldet den Abriss nur einmal (ADR-0020 §5).</summary>
    private void Sterben(string grund)
    {
        lock (_sperre)
        {
            // _tot ensures Abgerissen is raised at most once per open; after Dispose it is never
            // raised.
            if (_tot || _entsorgt) return;
            _tot = true;
        }
        // The event is raised outside the lock; the handler may call Dispose, which needs _sperre.
        Abgerissen?.Invoke(grund);
    }

    /// <summary>Schon entsorgt — keine Meldung auf einen Link, den
    /// niemand mehr haelt (ADR-0020 §5).</summary>
    private void AufFehler(object sender, SerialErrorReceivedEventArgs e)
    {
        // Checked without the lock through the volatile flag; Sterben checks again under the lock.
        if (_entsorgt) return;
        Sterben($"Leitungsfehler: {e.EventType}");
    }

    private void AufDaten(object sender, SerialDataReceivedEventArgs e)
    {
        byte[]? leser = null;
        try
        {
            lock (_sperre)
            {
                // Nach dem Entsorgen nichts mehr lesen oder melden (ADR-0020 §5).
                if (_entsorgt) return;

                var p = _port;
                if (p is null || !p.IsOpen) return;
                var n = p.BytesToRead;
                // DataReceived can fire with nothing buffered, for example after a read in an
                // earlier event.
                if (n <= 0) return;
                var erstem = new byte[n];
                var gelesen = p.Read(erstem, 0, n);
                // Copy only the bytes actually read, so the reader never gets trailing zero bytes.
                if (gelesen > 0) leser = erstem[..gelesen];
            }
        }
        catch (System.Exception ex)
        {
            // Ein Lesefehler gilt als Abriss, ausser der Link ist schon
            // entsorgt (ADR-0020 §5).
            if (!_entsorgt) Sterben(ex.Message);
            return;
        }
        // Raised outside the lock, because the handler blocks while it sends to the socket and
        // must not hold up Write.
        if (leser is not null) Empfangen?.Invoke(leser);
    }

    /// <summary>Abbildung auf die <see cref="Parity"/>-Werte (ADR-0014 §2).</summary>
    public static System.IO.Ports.Parity ParitaetUmsetzen(string parity) =>
        parity?.ToUpperInvariant() switch
        {
            "E" => System.IO.Ports.Parity.Even,
            "O" => System.IO.Ports.Parity.Odd,
            "M" => System.IO.Ports.Parity.Mark,
            "S" => System.IO.Ports.Parity.Space,
            _ => System.IO.Ports.Parity.None,
        };

    public static System.IO.Ports.StopBits StoppbitsUmsetzen(int stop) =>
        stop == 2 ? System.IO.Ports.StopBits.Two : System.IO.Ports.StopBits.One;

    /// <summary>Entsorgt die Leitung. Eine spaetere Schreibung liesse
    /// <see cref="Write"/> werfen, statt auf einem Feld zu operieren, das gerade
    /// weggeraeumt wird.</summary>
    public void Dispose()
    {
        System.GC.SuppressFinalize(this);
        SerialPort? wegwerfen;
        lock (_sperre)
        {
            // The flag is set under the same lock as the removal, so AufDaten either sees the port
            // and reads it or sees the flag.
            _entsorgt = true;
            wegwerfen = Herausnehmen();
        }
        Schliessen(wegwerfen);
    }

    /// <summary>Nimmt den Port aus dem Feld, bevor er geschlossen wird: so findet
    /// ein spaetes Ereignis keinen Port mehr, statt auf einem entsorgten Port
    /// zu arbeiten.</summary>
    private SerialPort? Herausnehmen()
    {
        var p = _port;
        _port = null;
        if (p is not null)
        {
            // Unsubscribing the handlers keeps late events from the port thread away from the
            // link.
            p.DataReceived -= AufDaten;
            p.ErrorReceived -= AufFehler;
        }
        return p;
    }

    private static void Schliessen(SerialPort? p)
    {
        if (p is null) return;
        try
        {
            // Close is only called on a port that is open; Dispose still runs after a failed open.
            if (p.IsOpen) p.Close();
            p.Dispose();
        }
        catch
        {
            // Fehler beim Schliessen eines ohnehin aufgegebenen Ports sind
            // belanglos.
        }
    }
}
