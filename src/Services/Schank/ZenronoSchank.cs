/*
 * Runs one dispenser endpoint: an HttpListener on Config.TcpPort accepts bookings and config
 * requests, while a protocol chosen by Config.Protokoll talks to the dispenser through a serial or
 * UDP port handler. Bookings posted over HTTP are queued in _openJobs, and a 100 ms timer loop
 * sends them one at a time, dropping a booking at its fifth failure. When the queue is empty, the
 * loop polls the dispenser if CheckUmsatz is set. Bookings reported by the protocol are recorded
 * and passed to the ZenronoServerHandler. Status holds bounded logs and recent bookings for GET
 * /status.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services.Schank;

/// <summary>
/// Schank-Service: handhabt die TCP/HTTP-Verbindung zu einer Zenrono-Schankanlage.
/// Port aus Config.TcpPort, Verbindung über ISchankProtocol.
/// </summary>
public class ZenronoSchank : IDisposable
{
    private readonly ILogger<ZenronoSchank> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IConfigService _configService;
    private ISchankProtocol? _protocol;
    private ISchankPortHandler? _portHandler;
    private ZenronoServerHandler? _serverHandler;
    private HttpListener? _httpListener;
    private CancellationTokenSource? _httpCts;
    private System.Threading.Timer? _loopTimer;
    /// <summary>
    /// Set while RunLoop is busy, so timer ticks that overlap it return at once instead of sending
    /// in parallel.
    /// </summary>
    private bool _inUse;
    private bool _disposed;
    private string? _updateKey;

    public SchankConfig Config { get; private set; }
    public SchankStatus Status { get; } = new();
    /// <summary>
    /// HTTP bookings waiting to go to the dispenser; AddBookings fills it on request threads and
    /// RunLoop drains it on timer threads, so every access takes _jobsLock.
    /// </summary>
    private readonly List<PluBooking> _openJobs = new();
    private readonly object _jobsLock = new();
    /// <summary>
    /// Earliest time RunLoop may poll the dispenser again; MinValue lets polling start on the first
    /// idle tick.
    /// </summary>
    private DateTime _nextCheck = DateTime.MinValue;
    private AppConfig? _mainConfig;

    private const int MaxLogEntries = 30;
    /// <summary>
    /// Also caps Status.FromServerBookings and Status.ToServerBookings, not only the error log.
    /// </summary>
    private const int MaxErrorLogEntries = 10;

    // JSON options
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = null,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Request-Wrapper fuer POST /schank: { "Data": [...], "PrintData": [...] }
    /// </summary>
    private class SchankBookingWrapper
    {
        /// <summary>
        /// Bookings to queue; when this is null or empty the body is parsed again as a plain array.
        /// </summary>
        public List<PluBooking>? Data { get; set; }
        /// <summary>
        /// Only checked for presence; the lines are not printed here, the case is just logged
        /// through Verbose.
        /// </summary>
        public List<string>? PrintData { get; set; }
    }

    public ZenronoSchank(
        ILogger<ZenronoSchank> logger,
        ILoggerFactory loggerFactory,
        SchankConfig config,
        IConfigService configService)
    {
        _logger = logger;
        _loggerFactory = loggerFactory;
        _configService = configService;
        Config = config;

        Log("Zenrono Schankhandler");

        // Caches the latest AppConfig for SaveConfig, which does nothing until a value has
        // arrived.
        _configService.ConfigObservable.Subscribe(c => _mainConfig = c);

        InitHttpServer(config.TcpPort);
        SetupConfig();
        // _serverHandler is created after SetupConfig has attached HandleBookingFromDispenser,
        // which calls it with ?. so a booking raised before this point is logged but not
        // forwarded.
        _serverHandler = new ZenronoServerHandler(_loggerFactory.CreateLogger<ZenronoServerHandler>(), this);
        // The timer starts last, once the protocol and the server handler exist.
        StartLoop();
    }

    private void InitHttpServer(int port)
    {
        // Port 0 falls back to 3010, the same base that FindFreePort in SchankService starts from.
        if (port == 0) port = 3010;

        // One token source serves the listen loop; Dispose cancels it before stopping the
        // listener.
        _httpCts = new CancellationTokenSource();

        // Erst netzweit ('+') versuchen — braucht unter Windows ggf. UrlAcl/Admin.
        try
        {
            _httpListener = new HttpListener();
            // The '+' prefix binds every host name on the port.
            _httpListener.Prefixes.Add($"http://+:{port}/");
            _httpListener.Start();
            Log($"Zenrono Schank auf Port {port} (Netzwerkzugriff)");
            _ = HttpListenLoopAsync(_httpCts.Token);
            return;
        }
        catch (HttpListenerException)
        {
            // Kein Recht auf den '+'-Prefix (UrlAcl) → nur auf localhost lauschen.
            _httpListener?.Close();
            // Clearing the field lets the fallback build a fresh listener.
            _httpListener = null;
        }

        // Fallback: nur Localhost
        try
        {
            _httpListener = new HttpListener();
            // HttpListener matches on the Host header, so both local host names are registered.
            _httpListener.Prefixes.Add($"http://localhost:{port}/");
            _httpListener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _httpListener.Start();
            Log($"Zenrono Schank auf Port {port} (nur localhost)");
            _ = HttpListenLoopAsync(_httpCts.Token);
        }
        catch (Exception ex)
        {
            // If both attempts fail, no listen loop runs and the dispenser works without its HTTP
            // interface.
            _logger.LogError(ex, "Error starting HTTP server on port {Port}", port);
        }
    }

    private async Task HttpListenLoopAsync(CancellationToken cancellationToken)
    {
        // Runs until cancellation or until the listener stops listening.
        while (!cancellationToken.IsCancellationRequested && _httpListener?.IsListening == true)
        {
            try
            {
                // Stop or Close from Dispose makes this throw; the loop exits on that, while any
                // other error is logged and accepting continues.
                var context = await _httpListener.GetContextAsync();
                // Each request is handled without awaiting, so a slow request does not block the
                // next accept; requests can therefore run concurrently.
                _ = HandleHttpRequestAsync(context);
            }
            catch (HttpListenerException) when (cancellationToken.IsCancellationRequested) { break; }
            catch (ObjectDisposedException) { break; }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in HTTP listen loop");
            }
        }
    }

    private async Task HandleHttpRequestAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;

        // Enable CORS
        response.Headers.Add("Access-Control-Allow-Origin", "*");
        // The CORS headers are added before routing, so the OPTIONS preflight answer carries them
        // too.
        response.Headers.Add("Access-Control-Allow-Methods", "GET,PUT,POST,DELETE");
        response.Headers.Add("Access-Control-Allow-Headers", "x-pass, Content-Type");

        // A preflight gets 200 and no body.
        if (request.HttpMethod == "OPTIONS")
        {
            response.StatusCode = 200;
            response.Close();
            return;
        }

        try
        {
            var path = request.Url?.AbsolutePath ?? "/";
            var method = request.HttpMethod;

            object? result = null;

            if (method == "POST" && path == "/schank")
            {
                result = await HandlePostSchankAsync(request);
            }
            else if (method == "GET" && path.StartsWith("/schank/") &&
                     path.Count(c => c == '/') == 4) // /schank/kellner/plu/cnt
            {
                // Reached only with exactly four slashes, as in /schank/7/1234/2, which books
                // Kellner 7, PLU 1234, Count 2.
                result = HandleGetSchankBooking(path);
            }
            else if (method == "GET" && path.StartsWith("/checkpw/"))
            {
                result = HandleCheckPassword(path);
            }
            else if (method == "GET" && path == "/status")
            {
                // Status is serialized as it stands, so callers see its bounded logs and the
                // password-free config copy made by UpdateStatus.
                result = Status;
            }
            else if (method == "GET" && path == "/config")
            {
                // GetSafeConfig leaves out SystemPasswort.
                result = GetSafeConfig();
            }
            else if (method == "POST" && path.StartsWith("/update/"))
            {
                result = await HandleUpdateConfigAsync(request, path);
            }
            else if (method == "POST" && path == "/testdikasserver")
            {
                result = await HandleTestZenronoServerAsync(request);
            }
            else if (method == "POST" && path == "/testprinter")
            {
                result = HandleTestPrinter(request);
            }
            else
            {
                // Unknown method or path combinations get 404 with a JSON error body.
                response.StatusCode = 404;
                result = new { error = "Not found" };
            }

            response.ContentType = "application/json";
            // JsonOptions keeps property names as declared, so anonymous results serialize as
            // {"success":true}; reading matches names case-insensitively.
            var json = JsonSerializer.Serialize(result, JsonOptions);
            var buffer = System.Text.Encoding.UTF8.GetBytes(json);
            response.ContentLength64 = buffer.Length;
            await response.OutputStream.WriteAsync(buffer);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling HTTP request");
            // An exception gives status 500; the finally block closes the response either way.
            response.StatusCode = 500;
        }
        finally
        {
            response.Close();
        }
    }

    private async Task<object?> HandlePostSchankAsync(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
        var body = await reader.ReadToEndAsync();

        // Try wrapper format: { "Data": [...], "PrintData": [...] }
        List<PluBooking>? bookings = null;
        try
        {
            // A JSON array body cannot bind to the wrapper object and throws JsonException, which
            // leads to the plain-array parse below.
            var wrapper = JsonSerializer.Deserialize<SchankBookingWrapper>(body, JsonOptions);
            if (wrapper?.Data != null && wrapper.Data.Count > 0)
            {
                bookings = wrapper.Data;

                // Serverbons bei konfiguriertem PrinterPort
                if (!string.IsNullOrEmpty(Config.PrinterPort) &&
                    wrapper.PrintData != null && wrapper.PrintData.Count > 0)
                {
                    Verbose("Print Bon " + Config.PrinterPort);
                }
            }
        }
        catch (JsonException)
        {
            // Not wrapper format, try plain array
        }

        // Also reached when the wrapper parsed but Data was empty; an object body then fails as an
        // array and is only logged at debug level.
        if (bookings == null)
        {
            try
            {
                bookings = JsonSerializer.Deserialize<List<PluBooking>>(body, JsonOptions);
            }
            catch (JsonException ex)
            {
                _logger.LogDebug(ex, "Error parsing schank booking JSON");
            }
        }

        // Both paths answer success, so an empty or unparsable body is acknowledged without
        // queuing anything.
        if (bookings != null && bookings.Count > 0)
        {
            Verbose("recv: Zenrono " + body);
            AddBookings(bookings);
            return new { success = true };
        }

        return new { success = true };
    }

    private object? HandleGetSchankBooking(string path)
    {
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // A PLU of 0 is refused here; a zero Kellner or count passes this check, but AddBookings
        // then records the booking without queuing it.
        if (parts.Length >= 4 &&
            int.TryParse(parts[1], out var kellner) &&
            int.TryParse(parts[2], out var plu) &&
            int.TryParse(parts[3], out var count) &&
            plu != 0)
        {
            var booking = new PluBooking
            {
                Kellner = kellner,
                PLU = plu,
                Count = count
            };
            AddBookings(new[] { booking });
            return new { success = true, kellner, plu, count };
        }

        return new { success = false };
    }

    private object? HandleCheckPassword(string path)
    {
        // Everything after /checkpw/ is the candidate password.
        var key = path.Replace("/checkpw/", "");
        // With no SystemPasswort set, any key passes and the update key is handed out.
        if (string.IsNullOrEmpty(Config.SystemPasswort) || Config.SystemPasswort == key)
        {
            Verbose("Password check OK");
            // The returned key is what /update/{key} expects while a password is set.
            return new { success = true, key = GetUpdateKey() };
        }

        Log("Password check failed");
        return new { success = false };
    }

    private SchankConfig GetSafeConfig()
    {
        // Copy returned by GET /config; SystemPasswort is not copied.
        return new SchankConfig
        {
            TcpPort = Config.TcpPort,
            Name = Config.Name,
            ComDevice = Config.ComDevice,
            ComBaud = Config.ComBaud,
            Protokoll = Config.Protokoll,
            ZenronoUrl = Config.ZenronoUrl,
            Server = Config.Server,
            Mode = Config.Mode,
            PLULength = Config.PLULength,
            KellnerLength = Config.KellnerLength,
            CountLength = Config.CountLength,
            TableLength = Config.TableLength,
            CheckUmsatz = Config.CheckUmsatz,
            CheckTime = Config.CheckTime,
            CRCCheck = Config.CRCCheck,
            UseCount = Config.UseCount,
            Verbose = Config.Verbose,
            PrinterPort = Config.PrinterPort,
            Parity = Config.Parity,
            Databits = Config.Databits,
            Stopbits = Config.Stopbits,
            SendTimeOut = Config.SendTimeOut
        };
    }

    private async Task<object?> HandleUpdateConfigAsync(HttpListenerRequest request, string path)
    {
        var key = path.Replace("/update/", "");
        // Without a SystemPasswort, ValidateUpdateKey accepts any key.
        if (!ValidateUpdateKey(key))
        {
            Log("Update error: invalid key");
            return new { success = false };
        }

        try
        {
            using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
            var body = await reader.ReadToEndAsync();

            var incoming = JsonSerializer.Deserialize<SchankConfig>(body, JsonOptions);
            // A body of literally null deserializes to null and falls through to the failure
            // result.
            if (incoming != null)
            {
                // Der Port einer Schankanlage gehoert zur Konfiguration (prisavan.json),
                // nicht zur Laufzeit: ein /update mit einem fremden Port wird ignoriert.
                if (incoming.TcpPort != 0 && incoming.TcpPort != Config.TcpPort)
                {
                    // Only logged: UebernehmeUpdate overwrites the port either way, and a port of
                    // 0 in the body is replaced the same way without a log entry.
                    LogError($"Update: Port {incoming.TcpPort} ignoriert — der Port einer Schankanlage ist nur per " +
                             $"prisavan.json aenderbar (bleibt {Config.TcpPort})");
                }

                incoming = UebernehmeUpdate(incoming, Config);

                Log("Update der Einstellungen");
                // UpdateConfig rebuilds status, protocol and port handler from the new object;
                // SaveConfig then stores it in the main config under the unchanged port.
                UpdateConfig(incoming);
                SaveConfig();
                return new { success = true };
            }
        }
        catch (Exception ex)
        {
            LogError("Update error: " + ex.Message);
        }

        return new { success = false };
    }

    /// <summary>
    /// Wendet eine per /update eingegangene Konfiguration an. Der TCP-Port gehoert zur
    /// Konfiguration (prisavan.json), nicht zur Laufzeit und bleibt unveraendert.
    /// Leeres SystemPasswort = nicht geaendert, das gespeicherte Passwort stehen lassen.
    /// </summary>
    internal static PrisaVan.Models.SchankConfig UebernehmeUpdate(
        PrisaVan.Models.SchankConfig eingehend, PrisaVan.Models.SchankConfig aktuell)
    {
        // An incoming port of 4000 with an empty password, against a current port of 3010, yields
        // the incoming object carrying 3010 and the current password; every other field comes from
        // the request.
        eingehend.TcpPort = aktuell.TcpPort;
        if (string.IsNullOrEmpty(eingehend.SystemPasswort))
        {
            eingehend.SystemPasswort = aktuell.SystemPasswort;
        }

        return eingehend;
    }

    private async Task<object?> HandleTestZenronoServerAsync(HttpListenerRequest request)
    {
        try
        {
            using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
            var body = await reader.ReadToEndAsync();

            var config = JsonSerializer.Deserialize<SchankConfig>(body, JsonOptions);
            if (config != null && _serverHandler != null)
            {
                // Only ZenronoUrl of the posted config is used; the running Config stays
                // unchanged.
                var success = await _serverHandler.TestServerAsync(config.ZenronoUrl);
                return new { success };
            }
        }
        catch (Exception ex)
        {
            LogError("Test server error: " + ex.Message);
        }

        return new { success = false };
    }

    private object? HandleTestPrinter(HttpListenerRequest request)
    {
        return new { success = true };
    }

    public void UpdateConfig(SchankConfig config)
    {
        // SetupConfig may fill in a default Protokoll and then runs UpdateStatus again, so the
        // status reflects the value that is in effect.
        Config = config;
        UpdateStatus();
        SetupConfig();
    }

    public void AddBookings(IEnumerable<PluBooking> bookings)
    {
        // Every incoming booking is recorded for /status, including those filtered out below; the
        // list keeps the newest 10, dropping from the front.
        Status.FromServerBookings ??= new List<PluBooking>();
        Status.FromServerBookings.AddRange(bookings);

        // Aufraeumen: nur die aktuellen Bons behalten
        while (Status.FromServerBookings.Count > MaxErrorLogEntries)
        {
            Status.FromServerBookings.RemoveAt(0);
        }

        // Only bookings with a nonzero Count, Kellner and PLU are queued, each stamped with the
        // time it was queued.
        var validBookings = bookings.Where(b => b.Count != 0 && b.Kellner != 0 && b.PLU != 0).ToList();
        if (validBookings.Count > 0)
        {
            // The lock keeps this from interleaving with RunLoop's peek and removal on the timer
            // thread.
            lock (_jobsLock)
            {
                foreach (var b in validBookings)
                {
                    b.Date = DateTime.Now;
                    _openJobs.Add(b);
                }
                Status.OpenFromServer = _openJobs.Count;
            }
        }
    }

    public void HandleBookingFromDispenser(PluBooking booking)
    {
        // A PLU of 0 or below is dropped without a log entry.
        if (booking.PLU > 0)
        {
            booking.Date = DateTime.Now;
            Log($"New PLU:{booking.PLU} K:{booking.Kellner} T:{booking.Tisch} Count:{booking.Count}");

            Status.ToServerBookings ??= new List<PluBooking>();
            Status.ToServerBookings.Add(booking);

            // Aufraeumen: nur die aktuellen Bons behalten
            while (Status.ToServerBookings.Count > MaxErrorLogEntries)
            {
                Status.ToServerBookings.RemoveAt(0);
            }

            // The booking is forwarded only once _serverHandler exists.
            _serverHandler?.HandleData(booking);
        }
    }

    public string GetUpdateKey()
    {
        // 16 random bytes give a 32-character hex key, created on first use and kept for the life
        // of this instance; a new instance issues a new key.
        _updateKey ??= Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        return _updateKey;
    }

    public bool ValidateUpdateKey(string key)
    {
        // Without a password, every key, including an empty one, is accepted.
        if (string.IsNullOrEmpty(Config.SystemPasswort)) return true;
        return key == GetUpdateKey();
    }

    public void SaveConfig()
    {
        if (_mainConfig == null) return;

        // Update the config in the main config
        _mainConfig.Schankanlagen = _mainConfig.Schankanlagen
            .Where(c => c.TcpPort != Config.TcpPort)
            .ToList();
        // All entries on this port are filtered out before the current Config is appended, so the
        // saved list holds exactly one entry for this port, now at the end.
        _mainConfig.Schankanlagen.Add(Config);

        _configService.Save(_mainConfig);
    }

    public void Log(string message)
    {
        // Status.Log keeps the newest 30 entries, dropping the oldest first.
        Status.Log.Add(new LogEntry(message));
        while (Status.Log.Count > MaxLogEntries)
        {
            Status.Log.RemoveAt(0);
        }
        _logger.LogInformation("[{Port}] {Message}", Config.TcpPort, message);
    }

    public void Verbose(string message)
    {
        // Verbose messages go only to the logger at debug level, never into Status.
        if (Config.Verbose)
        {
            _logger.LogDebug("[{Port}] {Message}", Config.TcpPort, message);
        }
    }

    public void LogError(string message)
    {
        // Status.ErrorLog keeps the newest 10 entries.
        Status.ErrorLog.Add(new LogEntry(message));
        while (Status.ErrorLog.Count > MaxErrorLogEntries)
        {
            Status.ErrorLog.RemoveAt(0);
        }
        _logger.LogError("[{Port}] {Message}", Config.TcpPort, message);
    }

    private void UpdateStatus()
    {
        // Remove sensitive data from status
        var safeConfig = new SchankConfig
        {
            TcpPort = Config.TcpPort,
            Name = Config.Name,
            ComDevice = Config.ComDevice,
            ComBaud = Config.ComBaud,
            Protokoll = Config.Protokoll,
            ZenronoUrl = Config.ZenronoUrl,
            Server = Config.Server,
            Mode = Config.Mode,
            PLULength = Config.PLULength,
            KellnerLength = Config.KellnerLength,
            CountLength = Config.CountLength,
            TableLength = Config.TableLength,
            CheckUmsatz = Config.CheckUmsatz,
            CheckTime = Config.CheckTime,
            CRCCheck = Config.CRCCheck,
            UseCount = Config.UseCount,
            Verbose = Config.Verbose,
            PrinterPort = Config.PrinterPort,
            SystemPasswort = string.Empty // Don't expose password
        };

        // Status carries a copy with SystemPasswort emptied, so GET /status never returns the
        // password.
        Status.Config = safeConfig;
        // Tells HTTP clients whether they must call /checkpw before /update.
        Status.NeedPassword = !string.IsNullOrEmpty(Config.SystemPasswort);
    }

    private void SetupConfig()
    {
        if (string.IsNullOrEmpty(Config.Protokoll))
        {
            // The default is written back into Config, so the saved config and the status show the
            // protocol actually in use.
            Config.Protokoll = "Addimat";
        }

        // An existing protocol is kept only while its Name equals Config.Protokoll; otherwise it
        // is rebuilt.
        if (_protocol != null && _protocol.Name != Config.Protokoll)
        {
            _protocol = null;
        }

        // Each concrete protocol declares its own BookingReceived event, so the handler is
        // attached per type after construction.
        if (_protocol == null)
        {
            switch (Config.Protokoll)
            {
                case "Addimat":
                    _protocol = new AddimatProtocol(_loggerFactory.CreateLogger<AddimatProtocol>());
                    break;
                case "Gruber":
                    _protocol = new GruberProtocol(_loggerFactory.CreateLogger<GruberProtocol>());
                    break;
                case "Hogatron":
                    _protocol = new HogatronProtocol(_loggerFactory.CreateLogger<HogatronProtocol>(), Config);
                    break;
                default:
                    // Names that are not listed get the Addimat protocol.
                    _protocol = new AddimatProtocol(_loggerFactory.CreateLogger<AddimatProtocol>());
                    break;
            }

            // Subscribe to booking events
            if (_protocol is HogatronProtocol hogatron)
                hogatron.BookingReceived += HandleBookingFromDispenser;
            else if (_protocol is GruberProtocol gruber)
                gruber.BookingReceived += HandleBookingFromDispenser;
            else if (_protocol is AddimatProtocol addimat)
                addimat.BookingReceived += HandleBookingFromDispenser;
        }

        Log($"Using {_protocol.Name} ({Config.Protokoll})");

        // The port handler is rebuilt on every call, even when the protocol was kept.
        UpdatePortHandler();
        UpdateStatus();
    }

    private void UpdatePortHandler()
    {
        // The old handler is disposed at once and the new one is created 500 ms later on a pool
        // thread; RunLoop stays idle while _portHandler is null.
        _portHandler?.Dispose();
        _portHandler = null;

        // Give some time for port to be released
        Task.Delay(500).ContinueWith(_ => InitPortHandler());
    }

    private void InitPortHandler()
    {
        // With no device there is no port handler, so RunLoop neither sends nor polls.
        if (string.IsNullOrEmpty(Config.ComDevice)) return;

        if (Config.ComDevice == "sim")
        {
            Log("Simulation mode");
            return;
        }

        if (Config.ComDevice == "udp")
        {
            _portHandler = new UdpPortHandler(_loggerFactory.CreateLogger<UdpPortHandler>(), Config);
            if (_portHandler is UdpPortHandler udpHandler)
            {
                // Incoming data is judged by the current protocol's HandleResponse; with no
                // protocol it counts as accepted.
                udpHandler.SetResponseValidator(data => _protocol?.HandleResponse(data) ?? true);
            }
            // The delegate reads _portHandler only when it is called, so sends use whichever
            // handler is set at that time.
            _protocol?.SetPortHandler(async data => await _portHandler.SendDataAsync(data));
        }
        else
        {
            // Any other ComDevice value is taken as a serial port name.
            var serialHandler = new SerialPortHandler(_loggerFactory.CreateLogger<SerialPortHandler>(), Config);
            serialHandler.SetResponseValidator(data => _protocol?.HandleResponse(data) ?? true);
            _portHandler = serialHandler;
            _protocol?.SetPortHandler(async data => await _portHandler.SendDataAsync(data));
        }
    }

    private void StartLoop()
    {
        // First tick after 100 ms, then every 100 ms.
        _loopTimer = new System.Threading.Timer(RunLoop, null, 100, 100);
    }

    private async void RunLoop(object? state)
    {
        // Timer ticks can overlap; _inUse makes a tick return while the previous one is still
        // awaiting, and ticks without an open port do nothing.
        if (_inUse || _portHandler == null || !_portHandler.IsOpen)
        {
            return;
        }

        _inUse = true;

        try
        {
            // Handle pending jobs first
            PluBooking? booking = null;
            lock (_jobsLock)
            {
                if (_openJobs.Count > 0)
                {
                    Status.OpenFromServer = _openJobs.Count;
                    // The job stays queued while it is being sent, so a failed send leaves it
                    // first in line for the next tick.
                    booking = _openJobs[0]; // Peek first booking
                }
            }

            if (booking != null)
            {
                // With no protocol, the tick counts as a failed attempt.
                var success = await (_protocol?.SendBookingAsync(booking) ?? Task.FromResult(false));

                lock (_jobsLock)
                {
                    if (success)
                    {
                        _openJobs.Remove(booking);
                        Status.OpenFromServer = _openJobs.Count;
                        Status.FromServer++;
                    }
                    else
                    {
                        booking.ErrorCount++;
                        // A booking that fails on five ticks reaches ErrorCount 5 and is dropped
                        // here, with an error entry and FromServerError counted up.
                        if (booking.ErrorCount >= 5)
                        {
                            LogError($"Booking failed after {booking.ErrorCount} attempts: PLU={booking.PLU} Kellner={booking.Kellner}");
                            _openJobs.Remove(booking);
                            Status.FromServerError++;
                        }
                    }
                }
            }
            else
            {
                // Check for new bookings from dispenser
                if (Config.CheckUmsatz && _protocol != null && DateTime.Now > _nextCheck)
                {
                    // Polling happens only when no job is queued.
                    var success = await _protocol.GetBookingsAsync();
                    if (!success)
                    {
                        // After a failed poll, the next one waits CheckTime ms, or 1000 ms when
                        // CheckTime is 0 or less; a successful poll leaves _nextCheck in the past,
                        // so the next idle tick polls again.
                        _nextCheck = DateTime.Now.AddMilliseconds(Config.CheckTime > 0 ? Config.CheckTime : 1000);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The error goes to Status.ErrorLog, and the finally block clears _inUse so the next
            // tick can run.
            LogError("Error in Schank loop: " + ex.Message);
        }
        finally
        {
            _inUse = false;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;

        // Cancelling before Stop lets the listen loop treat the resulting exception as shutdown.
        _httpCts?.Cancel();

        try
        {
            _httpListener?.Stop();
            _httpListener?.Close();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error stopping HTTP listener");
        }

        _loopTimer?.Dispose();
        _portHandler?.Dispose();
        _serverHandler?.Dispose();

        _httpCts?.Dispose();
        _disposed = true;
    }
}
