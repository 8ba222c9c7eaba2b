using Zenrono.Api.Contracts.Common;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PrisaVan.Services
{
public class PrinterService : IDisposable
{
    /// <summary>
    /// Die Druckports der Bruecke; welches Geraet dahinter haengt, sagt DruckGeraete.FuerPort.
    /// 9104 ist nicht dabei.
    /// </summary>
    private static readonly int[] PrinterPorts = new[]
        { 9100, 9101, 9102, 9103, 9105, 9106, 9107, 9108, 9109, 9110, 9111, 9112 };

    private readonly ILogger<PrinterService> _logger;
    private readonly IConfigService _configService;
    private readonly string _geraeteWurzel;
    private bool _disposed;
    private IDisposable? _configSubscription;
    private readonly DruckGeraeteSignal? _signal;
    private AppConfig? _letzteConfig;
    private bool? _gemeldetOhneDrucker;

    /// <summary>
    /// Wie oft ein einzelner Auftrag gegen ein belegtes USB-Geraet versucht wird.
    /// </summary>
    private const int UsbBusyRetries = 3;
    private static readonly TimeSpan UsbBusyRetryDelay = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Offene Listener nach Port. Welcher Drucker gerade da ist, wechselt;
    /// offen ist nur, wo gerade ein Geraet haengt.
    /// </summary>
    private readonly object _schalter = new object();
    private readonly Dictionary<int, (TcpListener Server, CancellationTokenSource Cts)> _offen = new();
    private readonly HashSet<int> _bindFehlerGemeldet = new();

    public PrinterService(
        ILogger<PrinterService> logger,
        IConfigService configService,
        string geraeteWurzel = "/",
        DruckGeraeteSignal? signal = null)
    {
        _logger = logger;
        _configService = configService;
        _geraeteWurzel = geraeteWurzel;
        _configSubscription = configService.ConfigObservable.Subscribe(OnConfigChanged);
        _signal = signal;
        if (_signal != null)
            _signal.Geaendert += Nachschauen;
    }

    /// <summary>
    /// Schaut aufs Geraet und stellt die Ports mit der letzten Konfiguration nach.
    /// </summary>
    internal void Nachschauen()
    {
        var config = _letzteConfig;
        if (config != null)
            OnConfigChanged(config);
    }

    private void OnConfigChanged(AppConfig config)
    {
        // Config changes, device signals and Dispose all switch ports under this lock, so _offen
        // and the log flags are only touched by one caller at a time.
        lock (_schalter)
        {
            Schalten(config);
        }
    }

    /// <summary>Ist der Drucker hinter einem Port da? Ueber das Wurzel-Verzeichnis des Dienstes.</summary>
    private bool GeraetAmPort(int port) => DruckGeraete.AmPort(port, _geraeteWurzel);

    private void Schalten(AppConfig config)
    {
        // After Dispose no listener may be reopened by a late configuration or device signal.
        if (_disposed)
            return;

        // Kept even during auto-install or when no port opens, so Nachschauen can replay the
        // newest configuration later.
        _letzteConfig = config;

        // Waehrend der automatischen Installation bleibt die Bruecke zu.
        if (_configService.IsAutoInstall)
            return;

        // Offen sind nur die Ports, hinter denen gerade ein Drucker haengt.
        var soll = config.PrintServer
            ? PrinterPorts.Where(GeraetAmPort).ToHashSet()
            : new HashSet<int>();

        // Druck-Server an, aber kein Drucker gefunden: gemeldet wird nur beim
        // Wechsel in diesen Zustand.
        var ohneDrucker = config.PrintServer && soll.Count == 0;
        // Compared against true rather than negated so the first call, while the flag is still
        // null, also logs.
        if (ohneDrucker && _gemeldetOhneDrucker != true)
        {
            _logger.LogInformation(
                "Druck-Bruecke 9100-9112 bleibt zu: kein USB-Drucker und keine serielle Schnittstelle");
        }
        // Stored on every call so leaving the no-printer state rearms the message for the next
        // time it is entered.
        _gemeldetOhneDrucker = ohneDrucker;

        // Wessen Geraet weg ist, wird geschlossen.
        foreach (var port in _offen.Keys.Where(p => !soll.Contains(p)).ToList())
        {
            Schliessen(port, config.PrintServer ? "Geraet fehlt" : "Druck-Bruecke ausgeschaltet");
        }

        foreach (var port in soll.Where(p => !_offen.ContainsKey(p)))
        {
            Oeffnen(port);
        }
    }

    private void Oeffnen(int port)
    {
        var cts = new CancellationTokenSource();
        try
        {
            var server = new TcpListener(IPAddress.Any, port);
            server.Start();
            // Registered only after Start succeeds, so a failed bind leaves no entry and is
            // retried on the next switch.
            _offen[port] = (server, cts);
            _logger.LogInformation("TCP Print Server on {Port} → {Device}", port, GeraetePfad(port));
            _ = AcceptClientsAsync(server, port, cts.Token);
            // Ein frueher gescheiterter Bind darf nicht dauerhaft stumm bleiben:
            // ist der Port wieder offen, ist auch die naechste Meldung wieder angebracht.
            _bindFehlerGemeldet.Remove(port);
        }
        catch (Exception ex)
        {
            // On a failed bind the token source was never handed out, so it is disposed here.
            cts.Dispose();
            // Gemeldet wird nur einmal; die Wiederholung ist nur im Debug-Protokoll zu sehen.
            if (_bindFehlerGemeldet.Add(port))
                _logger.LogError(ex, "Failed to start print server on port {Port}", port);
            else
                _logger.LogDebug("Port {Port} weiter nicht zu oeffnen: {Grund}", port, ex.Message);
        }
    }

    private void Schliessen(int port, string grund)
    {
        if (!_offen.Remove(port, out var offen))
            return;

        _logger.LogInformation("Druck-Bruecke Port {Port} geschlossen ({Grund}: {Device}) — Auftraege dorthin werden abgelehnt", port, grund, GeraetePfad(port));
        // Cancel first so the accept loop treats the exception caused by Stop as a normal shutdown
        // instead of logging an error.
        offen.Cts.Cancel();
        try { offen.Server.Stop(); } catch (Exception ex) { _logger.LogDebug(ex, "Error stopping TCP server"); }
        offen.Cts.Dispose();
    }

    /// <summary>Ist der Port gerade auf?</summary>
    internal bool IstOffen(int port)
    {
        lock (_schalter)
            return _offen.ContainsKey(port);
    }

    private async Task AcceptClientsAsync(TcpListener server, int port, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var client = await server.AcceptTcpClientAsync(cancellationToken);
                // Each client runs unawaited so one slow job does not block accepting the next;
                // its errors are logged inside HandleClientAsync.
                _ = HandleClientAsync(client, port);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error accepting clients on port {Port}", port);
        }
    }

    private async Task HandleClientAsync(TcpClient client, int port)
    {
        // Jeder Client bekommt seinen eigenen Puffer.
        using var ms = new MemoryStream();
        string remote = "?";
        try
        {
            using (client)
            {
                remote = client.Client.RemoteEndPoint?.ToString() ?? "?";
                var printer = GetPrinterForPort(port);
                var present = GeraetAmPort(port);

                // Fehlt der Drucker, wird der Auftrag nicht angenommen: die Verbindung
                // wird zurueckgesetzt und die Ports werden nachgestellt.
                if (!present)
                {
                    _logger.LogWarning("Druck-Bruecke: {Device} fehlt — Verbindung von {Remote} auf Port {Port} zurueckgesetzt, Port wird geschlossen", printer.Device, remote, port);
                    // Linger with zero timeout makes the close send a reset, so the client sees
                    // the job refused instead of a normal end of stream.
                    client.LingerState = new LingerOption(true, 0);
                    // Re-evaluated on the thread pool because Nachschauen takes the switching lock
                    // and may close this port.
                    _ = Task.Run(Nachschauen);
                    return;
                }

                var stream = client.GetStream();
                var buffer = new byte[4096];
                int count;
                // The job ends only when the client closes its sending side; data arrives in
                // chunks of up to 4096 bytes and is buffered completely before printing.
                while ((count = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    await ProcessIncomingAsync(stream, printer, present, buffer, count, ms);

                var data = ms.ToArray();
                // A connection that sent only status queries or nothing at all produces no print
                // and no reply.
                if (data.Length == 0)
                    return;

                _logger.LogInformation("Data from {Remote} {Length} Bytes to port {Port}",
                    client.Client.RemoteEndPoint, data.Length, port);
                var ok = await PrintDataAsync(port, data);
                // The reply is sent only after the whole job was handed to the device, on the same
                // connection.
                var response = Encoding.ASCII.GetBytes(ok ? "OK" : "ERROR");
                await stream.WriteAsync(response, 0, response.Length);
            }
        }
        catch (Exception ex) when (IstVomClientGetrennt(ex))
        {
            // Trennt der Client ohne Druckdaten, war es nur eine Sondierung.
            var stufe = StufeFuerGetrenntenClient(ms.Length);
            if (stufe == LogLevel.Debug)
            {
                _logger.LogDebug("Sondierung von {Remote} auf Port {Port} ohne Druckdaten beendet ({Grund})", remote, port, ex.GetBaseException().Message);
            }
            else
            {
                _logger.LogWarning("Client {Remote} hat die Verbindung auf Port {Port} nach {Length} Bytes abgebrochen - Druckauftrag verworfen ({Grund})", remote, port, ms.Length, ex.GetBaseException().Message);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling print client on port {Port} from {Remote}", port, remote);
        }
    }

    /// <summary>
    /// Null gelesene Bytes bedeuten eine reine Statussondierung ohne Druckauftrag.
    /// </summary>
    internal static LogLevel StufeFuerGetrenntenClient(long bytesGelesen) =>
        bytesGelesen == 0 ? LogLevel.Debug : LogLevel.Warning;

    /// <summary>
    /// Verbindungsabbrueche auf der Client-Seite, die kein Druckerfehler sind.
    /// </summary>
    internal static bool IstVomClientGetrennt(Exception ex)
    {
        var grund = ex.GetBaseException();
        // GetBaseException unwraps IOException around the SocketException raised by NetworkStream.
        return grund is SocketException s &&
            s.SocketErrorCode is SocketError.ConnectionAborted
                              or SocketError.ConnectionReset
                              or SocketError.Shutdown
                              or SocketError.TimedOut
                              or SocketError.Disconnecting;
    }

    /// <summary>
    /// Die Geraetedatei hat keine UART dahinter.
    /// </summary>
    internal static bool IstGeraeteDateiOhneUart(Exception ex) =>
        ex is ArgumentException;

    private async Task ProcessIncomingAsync(NetworkStream stream, PrinterConfig printer, bool present, byte[] buffer, int count, MemoryStream printBuffer)
    {
        // Ohne 0x10 im Block gibt es keine Statusabfrage: der Block geht unveraendert in den Puffer.
        int erstes = Array.IndexOf(buffer, (byte)0x10, 0, count);
        if (erstes < 0)
        {
            printBuffer.Write(buffer, 0, count);
            return;
        }

        int pos = 0;
        while (pos < count)
        {
            var b = buffer[pos];
            // A status query needs all three bytes in this block; a DLE EOT split across two reads
            // is not recognized and its bytes go into the print buffer as data.
            if (b == 0x10 && pos + 2 < count && buffer[pos + 1] == 0x04)
            {
                var n = buffer[pos + 2];
                // Only n from 1 to 4 counts as a status query; any other third byte leaves the
                // 0x10 to be copied as print data and scanning continues at the next byte.
                if (n >= 1 && n <= 4)
                {
                    // DLE EOT n: Statusabfrage, beantwortet wenn der Drucker da ist
                    if (present)
                    {
                        var answer = await QueryPrinterStatusAsync(printer, new[] { (byte)0x10, (byte)0x04, n });
                        // If the device gives no answer within the timeout or the query fails, a
                        // fixed default status byte is sent so the client still gets exactly one
                        // byte per query.
                        var antwort = answer ?? DefaultStatus(n);
                        await stream.WriteAsync(new[] { antwort }, 0, 1);
                    }
                    pos += 3;
                    continue;
                }
            }
            printBuffer.WriteByte(b);
            pos++;
        }
    }

    private static byte DefaultStatus(byte n) => n switch
    {
        1 => 0x16,  // online, kein Fehler
        _ => 0x12,  // kein Fehler
    };

    private async Task<byte?> QueryPrinterStatusAsync(PrinterConfig printer, byte[] query)
    {
        try
        {
            // Antwortfrist je Abfrage: 400 ms
            if (printer.BaudRate == -1)
                return await QueryUsbStatusAsync(printer.Device, query, 400);
            return await QuerySerialStatusAsync(printer.Device, printer.BaudRate, query, 400);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Status-Abfrage am Drucker {Device} fehlgeschlagen", printer.Device);
            return null;
        }
    }

    /// <summary>
    /// Statusabfrage exklusiv gegen jeden anderen Zugriff auf dasselbe Geraet.
    /// </summary>
    private static Task<byte?> QueryUsbStatusAsync(string device, byte[] query, int timeoutMs) =>
        DeviceLock.RunExclusiveAsync(device, () => QueryUsbStatusCoreAsync(device, query, timeoutMs));

    private static async Task<byte?> QueryUsbStatusCoreAsync(string device, byte[] query, int timeoutMs)
    {
        FileStream? fs = null;
        try
        {
            fs = new FileStream(device, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            await fs.WriteAsync(query, 0, query.Length);
            await fs.FlushAsync();

            var buf = new byte[1];
            // A read on the device cannot be cancelled, so poll waits for the answer and the read
            // starts only once a byte is there; no read is left behind to take a later answer.
            var fd = (int)fs.SafeFileHandle.DangerousGetHandle();
            if (!await Task.Run(() => LibcPoll.WarteAufDaten(fd, timeoutMs)))
                return null;
            // zero bytes read counts as no answer.
            return await fs.ReadAsync(buf, 0, 1) > 0 ? buf[0] : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            fs?.Dispose();
        }
    }

    private static Task<byte?> QuerySerialStatusAsync(string device, int baud, byte[] query, int timeoutMs) =>
        DeviceLock.RunExclusiveAsync(device, () => Task.FromResult(QuerySerialStatusCore(device, baud, query, timeoutMs)));

    private static byte? QuerySerialStatusCore(string device, int baud, byte[] query, int timeoutMs)
    {
        try
        {
            using var port = new SerialPort(device, baud)
            {
                DataBits = 8,
                StopBits = StopBits.One,
                Parity = Parity.None,
                Handshake = Handshake.None,
                ReadTimeout = timeoutMs,
                WriteTimeout = timeoutMs,
            };
            port.Open();
            port.DtrEnable = true;
            port.RtsEnable = true;
            // Stale input is discarded so the byte read afterwards is the answer to this query.
            port.DiscardInBuffer();

            port.Write(query, 0, query.Length);
            var value = port.ReadByte();
            // A ReadByte timeout throws and ends up as null in the catch below.
            return value < 0 ? null : (byte)value;
        }
        catch
        {
            return null;
        }
    }

    private async Task<bool> PrintDataAsync(int port, byte[] data)
    {
        var printer = GetPrinterForPort(port);

        try
        {
            // BaudRate -1: USB
            if (printer.BaudRate == -1)
                return await PrintUsbAsync(printer, data);
            
            // BaudRate > 0: serial
            return await PrintSerialAsync(printer, data);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Print error on {Device}", printer.Device);
            return false;
        }
    }

    /// <summary>
    /// Welcher Drucker an welchem Port haengt, entscheidet sich beim Druck,
    /// nicht beim Start.
    /// </summary>
    private PrinterConfig GetPrinterForPort(int port)
    {
        var geraet = DruckGeraete.FuerPort(port)
            ?? throw new ArgumentOutOfRangeException(nameof(port), port, "Kein Port der Druck-Bruecke");

        return new PrinterConfig
        {
            Device = GeraetePfad(port),
            BaudRate = geraet.Item2,
        };
    }

    /// <summary>Der Geraetepfad unter der Wurzel des Dienstes.</summary>
    private string GeraetePfad(int port)
    {
        var relativ = DruckGeraete.FuerPort(port)?.Item1 ?? "?";
        // With the root "/" the device path is used unchanged; otherwise the leading slash is
        // stripped so Path.Combine does not discard the root.
        return _geraeteWurzel == "/"
            ? relativ
            : Path.Combine(_geraeteWurzel, relativ.TrimStart('/'));
    }

    private async Task<bool> PrintUsbAsync(PrinterConfig printer, byte[] data)
    {
        // Checked outside the device lock so a missing printer is reported at once and triggers a
        // port re-evaluation.
        if (!File.Exists(printer.Device))
        {
            _logger.LogError("Bon nicht gedruckt: USB-Drucker {Device} fehlt ({Length} Bytes verworfen, die Kasse haelt den Auftrag fuer gedruckt)", printer.Device, data.Length);
            _ = Task.Run(Nachschauen);
            return false;
        }

        // The lock is held for the write and its drain delay, so a status query or another job
        // cannot touch the device until the printer has had time to process.
        return await DeviceLock.RunExclusiveAsync(printer.Device, async () =>
        {
            var attempt = 1;
            // Up to UsbBusyRetries attempts in total, with UsbBusyRetryDelay between them; the
            // last busy error falls through to the general catch and returns false.
            while (attempt <= UsbBusyRetries)
            {
                try
                {
                    await SchreibenMitNachlaufAsync(
                        printer.Device, data.Length, printer.BaudRate,
                        () => File.WriteAllBytesAsync(printer.Device, data));
                    return true;
                }
                catch (IOException ex) when (IsDeviceBusy(ex) && attempt < UsbBusyRetries)
                {
                    // Ein belegtes Geraet ist kein bestaetigter Druck: kurz warten und erneut versuchen.
                    _logger.LogWarning(ex, "USB printer busy, retry {Attempt}/{Max}: {Device}", attempt, UsbBusyRetries, printer.Device);
                    await Task.Delay(UsbBusyRetryDelay);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "USB print error: {Device}", printer.Device);
                    return false;
                }
                attempt++;
            }
            return false;
        });
    }

    /// <summary>
    /// Schreibt den Auftrag und wartet danach die Leitungszeit ab, damit der
    /// Port nicht freigegeben wird, solange noch Bytes unterwegs sind. Der
    /// Nachlauf folgt der Leitungsgeschwindigkeit (10 Bit je Byte) plus der
    /// Abarbeitungszeit nach Auftragsgroesse.
    /// </summary>
    internal static async Task SchreibenMitNachlaufAsync(
        string device, int bytes, int baudRate,
        Func<Task> schreiben, Func<int, Task>? warten = null,
        long bereitsVergangenMs = -1)
    {
        var uhr = Stopwatch.StartNew();
        await schreiben();
        // A caller may pass the elapsed time in; any negative value means "measure it here" with
        // the stopwatch.
        var vergangen = bereitsVergangenMs >= 0 ? bereitsVergangenMs : uhr.ElapsedMilliseconds;
        // Only the part of the theoretical line time not already spent in the write is waited;
        // e.g. 1000 bytes at 9600 baud is 1000*10000/9600 = 1041 ms, and if the write took 300 ms
        // the rest is 741 ms. Never negative.
        var rest = (int)Math.Max(0, LeitungszeitMs(bytes, baudRate) - vergangen);
        var nachlauf = rest + PrintDrainTiming.ComputeDrainDelayMs(bytes);
        await (warten ?? (ms => Task.Delay(ms)))(nachlauf);
    }

    internal static int LeitungszeitMs(int bytes, int baudRate) =>
        baudRate > 0 ? (int)Math.Min(int.MaxValue, (long)bytes * 10_000 / baudRate) : 0;

    /// <summary>
    /// Das USB-Geraet meldet sich als belegt.
    /// </summary>
    private static bool IsDeviceBusy(IOException ex) =>
        ex.Message.Contains("busy", StringComparison.OrdinalIgnoreCase);

    private Task<bool> PrintSerialAsync(PrinterConfig printer, byte[] data)
    {
        // Gleiche exklusive Sperre wie beim USB-Druck, gegen gleichzeitige
        // Nutzung des Geraets durch zwei Auftraege.
        return DeviceLock.RunExclusiveAsync(printer.Device, () => PrintSerialCoreAsync(printer, data));
    }

    private async Task<bool> PrintSerialCoreAsync(PrinterConfig printer, byte[] data)
    {
        try
        {
            using var port = new SerialPort(printer.Device, printer.BaudRate)
            {
                DataBits = 8,
                StopBits = StopBits.One,
                Parity = Parity.None,
                Handshake = Handshake.None,
                WriteTimeout = 5000,
            };
            try
            {
                port.Open();
            }
            catch (Exception ex) when (IstGeraeteDateiOhneUart(ex))
            {
                // Ohne Schnittstelle hinter der Geraetedatei scheitert der Auftrag,
                // statt als gedruckt zu gelten.
                _logger.LogWarning(
                    "Kein serieller Anschluss an {Device}: die Geraetedatei " +
                    "hat keine UART dahinter - Auftrag ({Length} Bytes) nicht gedruckt",
                    printer.Device, data.Length);
                return false;
            }
            
            // Some printers need DTR/RTS to be asserted to respond correctly
            port.DtrEnable = true;
            port.RtsEnable = true;

            // Old buffered data in either direction is dropped before the job so it cannot be
            // mixed into this print.
            port.DiscardInBuffer();
            port.DiscardOutBuffer();

            // Short pause after raising DTR and RTS before the first byte is sent.
            await Task.Delay(50);

            await SchreibenMitNachlaufAsync(
                printer.Device, data.Length, printer.BaudRate,
                () => Task.Run(() => port.Write(data, 0, data.Length)));

            // Closed only after the drain delay, so closing cannot cut off bytes still leaving the
            // port.
            port.Close();
            
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Serial print error: {Device}", printer.Device);
            return false;
        }
    }

    public void Dispose()
    {
        // The flag is set under the lock so a concurrent switch either finishes before or sees
        // _disposed and does nothing.
        lock (_schalter)
        {
            if (_disposed)
                return;
            _disposed = true;
        }

        // Unsubscribed before closing the ports so a device signal cannot reopen anything after
        // this point.
        if (_signal != null)
            _signal.Geaendert -= Nachschauen;

        lock (_schalter)
        {
            foreach (var port in _offen.Keys.ToList())
            {
                Schliessen(port, "Dienst endet");
            }
        }

        // Disposed last; a config change arriving meanwhile returns early because _disposed is
        // already set.
        _configSubscription?.Dispose();
    }
}
}
