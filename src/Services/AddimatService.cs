/*
 * Reads tag numbers from a serial reader and exposes the latest one as CurrentSerial, where "0"
 * means no valid read. A config change from the subscribed observable, or a call to Start, picks a
 * port: it is either parsed from the Addimat value or found by scanning port names. StartSerial
 * then opens that port and launches a background thread. The thread reads chunks. HandleData joins
 * them until a line feed arrives, and HandleResultData turns the finished frame into a decimal
 * string. CloseSerialPort cancels and joins the thread before it disposes the port, and a port
 * error inside the thread clears _serialPort so that a later Start or config change can reopen it.
 */
using System.Globalization;
using System.IO.Ports;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

/// <summary>
/// Liest Barcodes von einem Addimat-Leser über RS232/USB-Serial.
/// </summary>
public class AddimatService : INfcReader, IDisposable
{
    private const string AddimatUsbName = "addimat";
    private const string AddimatUsbNameWindows = "microsoft";

    private readonly ILogger<AddimatService> _logger;
    private readonly IConfigService _configService;
    private readonly IOsToolsService _osToolsService;
    /// <summary>
    /// Null means no port object exists. StartSerial sets it, and it is cleared by CloseSerialPort
    /// or by the read thread after a port error.
    /// </summary>
    private SerialPort? _serialPort;
    /// <summary>
    /// Holds the bytes of a frame that is not finished yet, carried over between reads; null when
    /// no frame is pending.
    /// </summary>
    private byte[]? _receiveBuffer;
    private bool _disposed;
    private IDisposable? _configSubscription;
    private Thread? _readThread;
    private CancellationTokenSource? _readCts;

    /// <summary>
    /// Gibt true zurück, wenn der Port des Lesers geöffnet ist.
    /// </summary>
    public bool HaveCardReader => _serialPort?.IsOpen ?? false;

    /// <summary>
    /// Aktuell gelesene Käfigkarten-Nummer (String-Format für Kompatibilität mit anderen Lesern).
    /// </summary>
    public string CurrentSerial { get; private set; } = "0";

    /// <summary>
    /// Name of the port taken from config or from the scan; empty makes the start paths scan for a
    /// reader.
    /// </summary>
    private string _comPort = string.Empty;

    /// <summary>
    /// Initialisiert eine neue Instanz des AddimatService.
    /// </summary>
    public AddimatService(
        ILogger<AddimatService> logger,
        IConfigService configService,
        IOsToolsService osToolsService)
    {
        _logger = logger;
        _configService = configService;
        _osToolsService = osToolsService;

        // Konfigurationsänderungen abonnieren
        _configSubscription = configService.ConfigObservable.Subscribe(OnConfigChanged);
    }

    /// <summary>
    /// Runs for every published config; the awaited scan completes synchronously, so the port opens
    /// within this call.
    /// </summary>
    private async void OnConfigChanged(AppConfig config)
    {
        // Empty or "false" disables the reader; clearing _comPort forces a fresh scan once it is
        // enabled again.
        if (string.IsNullOrEmpty(config.Addimat) || config.Addimat == "false")
        {
            CloseSerialPort();
            _comPort = string.Empty;
            return;
        }

        _logger.LogDebug("Addimat config: {Config}", config.Addimat);

        // Config-Parsing wenn nicht auto
        if (!string.IsNullOrEmpty(config.Addimat) && config.Addimat != "auto")
        {
            // A value that is neither a /dev path nor an integer leaves _comPort as it was.
            GetComPortFromConfig(config);
        }

        // Prüfen, ob ein Leser vorhanden ist
        if (string.IsNullOrEmpty(_comPort))
        {
            // Reached with "auto", or when parsing produced no port, and falls back to scanning.
            await CheckReaderExistsAsync();
        }

        // Serial öffnen wenn Port vorhanden
        if (!string.IsNullOrEmpty(_comPort))
        {
            // StartSerial returns early if a port object already exists, so a config with an
            // unchanged port does not reopen it.
            StartSerial();
        }
    }

    /// <summary>
    /// Startet die Serial-Port Verbindung.
    /// </summary>
    public void Start()
    {
        if (_serialPort != null) return;

        CurrentSerial = "0";
        // Fire-and-forget; opening errors are logged inside StartSerial rather than surfaced here.
        _ = CheckStartReaderAsync();
    }

    /// <summary>
    /// Stoppt die Serial-Port Verbindung.
    /// </summary>
    public void Stop()
    {
        CloseSerialPort();
    }

    /// <summary>
    /// Sucht bei Bedarf den Leser und öffnet den Port.
    /// </summary>
    private async Task CheckStartReaderAsync()
    {
        if (_serialPort != null) return;

        if (string.IsNullOrEmpty(_comPort))
        {
            await CheckReaderExistsAsync();
        }

        if (!string.IsNullOrEmpty(_comPort))
        {
            StartSerial();
        }
    }

    /// <summary>
    /// Config-Parsing für COM-Port.
    /// </summary>
    private void GetComPortFromConfig(AppConfig config)
    {
        var oldPort = _comPort;

        if (config.Addimat.Contains("/dev"))
        {
            _comPort = config.Addimat;
        }
        else if (int.TryParse(config.Addimat, out var portNum))
        {
            if (_osToolsService.IsLinux)
            {
                if (portNum >= 0)
                {
                    // Example: "0" becomes /dev/ttyS0.
                    _comPort = $"/dev/ttyS{portNum}";
                }
                else
                {
                    // Negative numbers select USB adapters: -1 gives ttyUSB0 and -3 gives ttyUSB2.
                    var usbNum = -portNum - 1;
                    _comPort = $"/dev/ttyUSB{usbNum}";
                }
            }
            else
            {
                // Example: 2 gives COM3; 0 and negative values give COM1.
                _comPort = portNum > 0 ? $"COM{portNum + 1}" : "COM1";
            }
        }

        // Only a changed port closes the old connection, so the callers' StartSerial opens the new
        // one.
        if (oldPort != _comPort)
        {
            CloseSerialPort();
        }
    }

    /// <summary>
    /// Öffnet den Serial-Port.
    /// </summary>
    private void StartSerial()
    {
        if (_serialPort != null) return;

        try
        {
            var portName = _comPort;
            // Example: a bare "ttyUSB0" becomes "/dev/ttyUSB0" on non-Windows systems.
            if (!OperatingSystem.IsWindows() && !portName.StartsWith("/dev/"))
            {
                portName = "/dev/" + portName;  // ← Prefix hinzufügen!
            }

            // The 200 ms ReadTimeout makes the blocking Read return regularly, so the loop can
            // notice cancellation.
            _serialPort = new SerialPort(portName, 9600)
            {
                DataBits = 8,
                StopBits = StopBits.One,
                Parity = Parity.None,
                Handshake = Handshake.None,
                ReadTimeout = 200,
                WriteTimeout = 1000
            };

            _logger.LogDebug("Addimat connect to {Port}", portName);

            // ErrorReceived-Event
            _serialPort.ErrorReceived += OnErrorReceived;

            _serialPort.Open();

            // KRITISCH: DTR und RTS setzen! Viele USB-Leser brauchen das.
            _serialPort.DtrEnable = true;
            _serialPort.RtsEnable = true;
            // Drops any bytes that arrived before setup, so the first frame starts clean.
            _serialPort.DiscardInBuffer();
            _serialPort.DiscardOutBuffer();

            _logger.LogInformation("Addimat opened: {Port} (DTR/RTS enabled)", portName);

            // Read-Loop in eigenem Thread starten
            _readCts = new CancellationTokenSource();
            // A background thread does not keep the process alive at exit.
            _readThread = new Thread(() => ReadLoop(_readCts.Token))
            {
                IsBackground = true,
                Name = "AddimatReader"
            };
            _readThread.Start();

            // Kurz warten bis Thread bereit ist
            Thread.Sleep(100);
        }
        catch (Exception ex)
        {
            // The port is disposed and nulled, so a later Start or config change retries with the
            // same _comPort.
            _logger.LogError(ex, "Error opening Addimat port: {Port}", _comPort);
            _readCts?.Cancel();
            _serialPort?.Dispose();
            _serialPort = null;
        }
    }

    /// <summary>
    /// Lese-Schleife - liest synchron ohne async/await.
    /// </summary>
    private void ReadLoop(CancellationToken ct)
    {
        byte[] readBuffer = new byte[256];

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Leaves the loop once the port is closed or another thread has cleared the field.
                if (_serialPort?.IsOpen != true)
                {
                    break;
                }

                // Synchrones Read mit dem ReadTimeout des Ports
                int bytesRead;
                try
                {
                    // Blocks until data arrives or ReadTimeout elapses, which throws
                    // TimeoutException.
                    bytesRead = _serialPort.Read(readBuffer, 0, readBuffer.Length);
                }
                catch (TimeoutException)
                {
                    // Timeout normal - weitermachen
                    continue;
                }

                if (bytesRead > 0)
                {
                    // Copies only the bytes read, because readBuffer is reused on the next pass.
                    var received = new byte[bytesRead];
                    Array.Copy(readBuffer, received, bytesRead);
                    _logger.LogDebug("AddiData: {Data}", BitConverter.ToString(received));
                    HandleData(received);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Exceptions after cancellation come from closing the port and are ignored.
                if (!ct.IsCancellationRequested)
                {
                    // Other exceptions are logged and the loop keeps reading.
                    _logger.LogError(ex, "Error in Addimat read loop");

                    // Bei Port-Fehlern exit, damit Reconnect passiert
                    if (ex is IOException or InvalidOperationException)
                    {
                        _logger.LogWarning("Addimat reader disconnected");
                        // Clears the shared field atomically before disposing, so HaveCardReader
                        // turns false and Start can open a new port.
                        var lostPort = Interlocked.Exchange(ref _serialPort, null);
                        try
                        {
                            lostPort?.Dispose();
                        }
                        catch (Exception disposeEx)
                        {
                            _logger.LogDebug(disposeEx, "Error closing serial port");
                        }
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Serial ErrorReceived event handler.
    /// </summary>
    private void OnErrorReceived(object sender, SerialErrorReceivedEventArgs e)
    {
        _logger.LogError("Addimat serial error: {Error}", e.EventType);
    }

    /// <summary>
    /// HandleData - sammelt empfangene Bytes bis zum Zeilenende.
    /// </summary>
    private void HandleData(byte[] buffer)
    {
        // Neuen Empfangspuffer zusammenbauen
        if (_receiveBuffer == null)
        {
            // The array from ReadLoop is a fresh copy, so keeping it directly is enough.
            _receiveBuffer = buffer;
        }
        else
        {
            // Appends the new chunk to the pending bytes.
            var temp = new byte[_receiveBuffer.Length + buffer.Length];
            Buffer.BlockCopy(_receiveBuffer, 0, temp, 0, _receiveBuffer.Length);
            Buffer.BlockCopy(buffer, 0, temp, _receiveBuffer.Length, buffer.Length);
            _receiveBuffer = temp;
        }

        // Daten sind vollständig, wenn letztes Byte = 0x0A (Line Feed)
        if (_receiveBuffer[^1] == 0x0A)
        {
            // Example: bytes 02 41 0A become "02410a".
            HandleResultData(BitConverter.ToString(_receiveBuffer).Replace("-", "").ToLowerInvariant());
            _receiveBuffer = null;  // Buffer zurücksetzen
        }
    }

    /// <summary>
    /// HandleResultData - Serial extraction und hex-to-decimal conversion.
    /// </summary>
    private void HandleResultData(string data)
    {
        // Fewer than 11 hex characters counts as no read. Frames shorter than 28 characters throw
        // in Substring and also end as "0" through the catch.
        if (string.IsNullOrEmpty(data) || data.Length < 11)
        {
            CurrentSerial = "0";
            return;
        }

        try
        {
            // Nutzdaten: 24 Hex-Zeichen ab Position 4
            var hexPart = data.Substring(4, 24);

            // Hex-String in Bytes wandeln
            var payloadBytes = Convert.FromHexString(hexPart);

            // Payload-Bytes als ASCII-Text lesen
            var payload = System.Text.Encoding.ASCII.GetString(payloadBytes);

            // Als Hex interpretieren und zu Dezimal konvertieren
            if (long.TryParse(payload, NumberStyles.HexNumber, null, out var decimalValue))
            {
                _logger.LogDebug("Found Addimat serial: {Serial}", decimalValue);
                // The 24 hex characters are 12 bytes read as ASCII. Example:
                // "303030303030303030303141" gives "00000000001A", which parses as hex to 26.
                CurrentSerial = decimalValue.ToString();
            }
            else
            {
                // The ASCII text was not a valid hex number.
                CurrentSerial = "0";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error parsing Addimat data");
            CurrentSerial = "0";
        }
    }

    /// <summary>
    /// Schließt den Port und beendet den Read-Thread.
    /// </summary>
    private void CloseSerialPort()
    {
        _logger.LogDebug("Addimat close port");

        // Read-Thread stoppen
        _readCts?.Cancel();
        try
        {
            // Waits at most one second; if the thread is still reading, closing goes ahead anyway.
            _readThread?.Join(1000);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error joining read thread");
        }
        _readThread = null;
        _readCts?.Dispose();
        _readCts = null;

        // Serial Port schließen
        if (_serialPort != null)
        {
            try
            {
                if (_serialPort.IsOpen)
                {
                    // Closes before Dispose so an open handle is released first.
                    _serialPort.Close();
                }
                _serialPort.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error closing serial port");
            }
            _serialPort = null;
        }
    }

    /// <summary>
    /// Prüft ob Addimat Reader vorhanden ist.
    /// </summary>
    private Task<bool> CheckReaderExistsAsync()
    {
        // Cleared first so that no match leaves it empty.
        _comPort = string.Empty;

        try
        {
            var allPorts = SerialPort.GetPortNames();

            foreach (var portName in allPorts)
            {
                // The first name containing ttyUSB or ttyACM wins; names such as COM3 never match.
                if (portName.Contains("ttyUSB") || portName.Contains("ttyACM"))
                {
                    _logger.LogInformation("Addimat found: {Port}", portName);
                    _comPort = portName;
                    // The work is synchronous, so an already completed task is returned.
                    return Task.FromResult(true);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking for Addimat reader");
        }

        return Task.FromResult(false);
    }

    /// <summary>
    /// Gibt Ressourcen frei.
    /// </summary>
    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed) return;

        CloseSerialPort();
        // Unsubscribing stops later config changes from reopening the port after disposal.
        _configSubscription?.Dispose();

        _disposed = true;
    }
}
