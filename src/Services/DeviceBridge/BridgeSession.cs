using PrisaVan.Models;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services.DeviceBridge;

/// <summary>
/// Eine Bruecken-Verbindung (ADR-0014): hoert auf <em>ein</em> Geraet und reicht
/// dorthin geschriebene Daten weiter. Je Verbindung ist das Protokoll die
/// Leitung selbst — <see cref="BridgeOp.Open"/> oeffnet, kommende Bytes gehen
/// als <see cref="BridgeOp.Data"/> raus.
///
/// <para>
/// Der Aufrufer ist der <em>Leser</em>: <see cref="VerarbeiteAsync"/> nimmt eine
/// eingehende Nachricht an und liefert die <em>direkte Antwort</em> (oder ein
/// Datagramm ohne Antwort). Alles, was das Geraet ungefragt liefert, geht an
/// den Aufrufer — ausserhalb davon ueber <see cref="Ausgang"/>. Mit WebSocket
/// unterscheidet sich das nicht (ADR-0011); mit UDP bedeutet es: der Aufrufer
/// ist die Socket-Schleife.
/// </para>
/// </summary>
public class BridgeSession : System.IDisposable
{
    private readonly DeviceBridgeService _dienst;
    private readonly ISerialLinkFactory _fabrik;
    private readonly string _gegenstelle;
    private readonly ILogger<BridgeSession> _logger;
    // `_sync` schuetzt die beiden Felder unten: die Socket-Schleife
    // liest, der Leitungsthread kann gerade abgerissen sein, meldet sich
    // Folgendes. Der Schreibvorgang geht nicht ueber `_sync` — auf einem Feld,
    // das schon entsorgt ist, wirft <see cref="ISerialLink.Write"/>
    // <see cref="System.InvalidOperationException"/>; genau das soll kommen.
    private readonly object _sync = new();
    private ISerialLink? _link;
    private string? _alias;

    /// <summary>Daten, die das Geraet ungefragt geliefert hat. Geht raus:
    /// als Datagramm oder als Nachricht der Bruecken-WebSocket.</summary>
    public event System.Action<BridgeMessage>? Ausgang;

    /// <summary><c>true</c>, solange diese Verbindung ein Geraet offen hat.</summary>
    public bool IstOffen
    {
        get { lock (_sync) return _link?.IsOpen == true; }
    }

    /// <param name="gegenstelle">Nur fuer die Statusanzeige: die Gegenstelle,
    /// die das Geraet hier gerade offen haelt.</param>
    public BridgeSession(
        DeviceBridgeService dienst,
        ISerialLinkFactory fabrik,
        string gegenstelle,
        ILogger<BridgeSession> logger)
    {
        _dienst = dienst;
        _fabrik = fabrik;
        _gegenstelle = gegenstelle;
        _logger = logger;
    }

    /// <summary>
    /// Nimmt eine eingehende Nachricht an; <c>null</c> heisst: keine direkte
    /// Antwort noetig. Die Aktion bleibt synchron, das Signatur-Async dient der
    /// Aufrufer-Schnittstelle mit der WebSocket (ADR-0011).
    /// </summary>
    public Task<BridgeMessage?> VerarbeiteAsync(BridgeMessage eingang) =>
        Task.FromResult<BridgeMessage?>(eingang.Op switch
        {
            BridgeOp.Open => Oeffnen(eingang),
            BridgeOp.Write => Schreiben(eingang),
            BridgeOp.Close => Schliessen("close vom Server"),
            BridgeOp.Ping => BridgeMessage.Pong(),
            // `data` von einem Client, `opened`/`closed`/`error` — alles vom
            // Server. Unbekanntes ist auf diesem Link nicht definiert
            // (ADR-0011): Fehler, nicht schweigen.
            _ => BridgeMessage.Error("badmsg",
                "Unerwartete Nachricht."),
        });

    private BridgeMessage? Oeffnen(BridgeMessage m)
    {
        // Only one device per session; a second open must close first, otherwise the first link
        // would be lost without being disposed and its reservation would stay held.
        lock (_sync) if (_link is not null)
                return BridgeMessage.Error("ioerror",
                    "Diese Verbindung hat bereits ein Geraet.");

        // The configuration is read fresh on each open, so a device withdrawn by the admin cannot
        // be opened again, but an already open session stays untouched.
        var config = _dienst.StatusQuelle();
        if (!DeviceRegistry.Resolve(config, m.Dev ?? string.Empty,
                out var port, out var fehler))
            return BridgeMessage.Error(fehler, $"Geraet '{m.Dev}' ist auf dieser Box nicht freigegeben.");

        // Resolve has already rejected null and blank aliases, so Dev is set here.
        var alias = m.Dev!;
        // Reservation comes before the port is opened, so two sessions racing for the same alias
        // cannot both reach the hardware; every failure path after this must call Freigeben.
        if (!_dienst.TryBelegen(alias, this))
            return BridgeMessage.Error("busy",
                $"Geraet '{alias}' ist bereits belegt.");

        var link = _fabrik.Erzeuge();
        try
        {
            // A missing parity defaults to "N", which ParitaetUmsetzen maps to None.
            link.Open(port, m.Baud, m.Bits, m.Parity ?? "N", m.Stop);
        }
        catch (System.Exception ex)
        {
            // Release the reservation before disposing, so a failed open never leaves the alias
            // blocked for other sessions.
            _dienst.Freigeben(alias, this);
            link.Dispose();
            _dienst.StatusVon(alias).LetzterFehler = ex.Message;
            _logger.LogWarning(ex, "Bruecke: {Alias} ({Port}) liess sich nicht oeffnen", alias, port);
            return BridgeMessage.Error("nodev", ex.Message);
        }

        // The fields are set before the handlers are attached; a handler that fires early still
        // finds its link in _link instead of being discarded as stale.
        lock (_sync)
        {
            _link = link;
            _alias = alias;
        }
        // The handlers capture this specific link, so a late event from a replaced link can be
        // recognised by reference and ignored.
        link.Empfangen += daten => AufEmpfang(link, daten);
        link.Abgerissen += grund => AufAbriss(link, grund);
        var status = _dienst.StatusVon(alias);
        status.Offen = true;
        status.VerbundenVon = _gegenstelle;
        status.Device = port;
        status.Baud = m.Baud;
        status.Bits = m.Bits;
        status.Parity = m.Parity;
        status.Stop = m.Stop;
        status.LetzterFehler = null;
        _logger.LogInformation("Bruecke: {Alias} ({Port}) offen fuer {Von}, {Baud} {Bits}{Parity}{Stop}",
            alias, port, _gegenstelle, m.Baud, m.Bits, m.Parity, m.Stop);
        return BridgeMessage.Opened(alias, port);
    }

    private BridgeMessage? Schreiben(BridgeMessage m)
    {
        ISerialLink? link;
        string? alias;
        lock (_sync)
        {
            link = _link;
            alias = _alias;
        }
        // IsOpen also turns false once the link has reported a disconnect, so writing after a
        // disconnect gets an error reply instead of an exception.
        if (link is null || alias is null || !link.IsOpen)
            return BridgeMessage.Error("ioerror", "Kein Geraet offen.");
        try
        {
            // A write without data sends zero bytes and still logs an empty TX entry.
            var daten = m.Data ?? [];
            link.Write(daten);
            _dienst.Notieren(alias, "TX", daten);
            // A successful write has no direct reply; any device answer arrives later through
            // Ausgang.
            return null;
        }
        catch (System.Exception ex)
        {
            // A failed write only sets the status; the session stays open until Abgerissen or a
            // close arrives.
            _dienst.StatusVon(alias).LetzterFehler = ex.Message;
            return BridgeMessage.Error("ioerror", ex.Message);
        }
    }

    /// <summary>
    /// Empfangene Daten laufen sofort raus; die Sitzung setzt nichts zusammen.
    /// Das Protokoll gibt die TTY-Byte-Grenzen bewusst ungefiltert weiter
    /// (ADR-0014); wer Geraete mit heiklen Protokollen anfasst, sitzt davor.
    /// </summary>
    private void AufEmpfang(ISerialLink link, byte[] daten)
    {
        string? alias;
        lock (_sync)
        {
            // Aufrufe eines schon aufgegebenen Links werden verworfen — der Link
            // haengt dann nicht mehr am Feld. Wir melden nicht „weg"; der Link
            // ist schon entsorgt.
            if (!ReferenceEquals(_link, link)) return;
            alias = _alias;
        }
        // Nur fuer die Statusanzeige mitschreiben; der Aufruf darf den Leser
        // nicht bremsen.
        if (alias is null) return;
        _dienst.Notieren(alias, "RX", daten);
        Ausgang?.Invoke(BridgeMessage.DataOf(daten));
    }

    /// <summary>Die Leitung ist weg (Abzug, Drahtbruch …) — die Gegenstelle soll
    /// es erfahren, statt im Leeren zu senden. Abriss und serverseitiges
    /// Schliessen begegnen sich ueber <see cref="Schliessen"/>, das erst
    /// entscheidet, wer noch aufzuraeumen hat.</summary>
    private void AufAbriss(ISerialLink link, string grund)
    {
        // Passing the link makes Schliessen do nothing if this disconnect belongs to a link that
        // has already been replaced.
        var nachricht = Schliessen(grund, link);
        // `closed` an den Aufrufer, damit seine Gegenstelle die Verbindung
        // schliesst. Ausserhalb des Sperrschlosses — die Gegenstelle kann
        // sofort wieder `open` schicken.
        if (nachricht is not null) Ausgang?.Invoke(nachricht);
    }

    /// <summary>
    /// Die Verbindung ist hin: Geraet entsorgen, Belegung loesen. Der
    /// Aufrufer schickt das gelieferte <c>closed</c> weiter. Zweimal gerufen —
    /// serverseitiges Schliessen und Leitungsabriss treffen sich — entscheidet
    /// nur der Erste; der Zweite liefert <c>null</c>, weil es dieselbe
    /// Leitung, nicht dasselbe Ereignis war. <c>erwarteterLink</c> sagt dem
    /// Abriss, auf welches Geraet er sich meldet — nach einem Wiederoeffnen
    /// kann sich die alte Leitung noch spaeter melden, und was sie dann meldet,
    /// darf die <em>neue</em> Verbindung nicht treffen.
    /// </summary>
    private BridgeMessage? Schliessen(string grund, ISerialLink? erwarteterLink = null)
    {
        ISerialLink link;
        string? alias;
        lock (_sync)
        {
            // A second call finds _link empty and returns null, so the alias is released and the
            // link disposed only once.
            if (_link is null) return null;
            if (erwarteterLink is not null && !ReferenceEquals(_link, erwarteterLink))
                return null;
            link = _link;
            alias = _alias;
            // _alias is deliberately kept; it is overwritten on the next open, and AufEmpfang only
            // reads it after the link comparison.
            _link = null;
        }
        if (alias is not null)
        {
            var status = _dienst.StatusVon(alias);
            status.Offen = false;
            status.VerbundenVon = null;
            // Only a disconnect (with an expected link) records its reason as the last error; a
            // close from the server leaves the previous error in place.
            if (erwarteterLink is not null) status.LetzterFehler = grund;
            // Ein `close` bei offenem Port ist kein Fehler und rafft das
            // vorige nicht mit; der Abriss hingegen schon.
            _dienst.Freigeben(alias, this);
        }
        // Dispose happens outside _sync so that events from the port thread, which need the same
        // lock, cannot deadlock.
        link.Dispose();
        _logger.LogInformation("Bruecke: {Alias} geschlossen ({Grund})", alias, grund);
        return BridgeMessage.Closed(grund);
    }

    public void Dispose()
    {
        // Close without a reply: after Dispose the transport is gone, so the returned closed
        // message is discarded.
        System.GC.SuppressFinalize(this);
        // Der Aufrufer meldet „weg" am Transport; `closed` geht nirgends hin.
        Schliessen("Verbindung beendet");
    }
}
