/*
 * Reads contactless card IDs through PC/SC and publishes the current one as CurrentSerial, where
 * "0" means no card. Each configuration change picks the command bytes and trim mode, enables
 * pcscd on non-Windows systems, and then calls Start or Stop. Start opens a context and lists the
 * readers. If that fails, it frees everything and schedules another Start on a one-shot timer
 * whose delay keeps growing. If readers are found, a monitor is attached, and its insert and
 * remove events feed the command response, decoded by ProcessCardResponse, into HandleNewCard.
 * Stop and CleanupResources release the monitor and context, and Dispose ends the configuration
 * subscription.
 */
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PCSC;
using PCSC.Exceptions;
using PCSC.Monitoring;

namespace PrisaVan.Services;

public class NfcPcscdService : INfcReader, IDisposable
{
    private readonly ILogger<NfcPcscdService> _logger;
    private readonly IConfigService _configService;
    private readonly IOsToolsService _osToolsService;
    private readonly bool _isWindows;
    private readonly IContextFactory _kontexte;
    private readonly IMonitorFactory _monitore;
    private ISCardContext? _context;
    private ISCardMonitor? _monitor;
    private int _cardCutCode;
    /// <summary>
    /// The APDU sent to every card; the default set in OnConfigChanged is the PC/SC Get Data
    /// command for the card UID.
    /// </summary>
    private byte[] _cardCmd = [];
    private string[] _readerNames = [];
    private bool _disposed;
    private IDisposable? _configSubscription;
    private System.Threading.Timer? _retryTimer;
    private bool _pcscEnabled;
    private const int ReaderRetryStartMs = 5_000;
    private const int ReaderRetryMaxMs = 30_000;
    /// <summary>
    /// Delay for the next retry. ScheduleReaderRetry doubles it each time up to the cap (5000,
    /// 10000, 20000, 30000, 30000 ms), and StopRetry resets it.
    /// </summary>
    private int _readerRetryDelayMs = ReaderRetryStartMs;
    /// <summary>
    /// Set after the first failed start so later failures log at Debug; StopRetry clears it once
    /// readers are found or the service is stopped.
    /// </summary>
    private bool _readerMissingLogged;

    public string CurrentSerial { get; private set; } = "0";
    public string ReaderMode => "PCSC";
    public bool HaveCardReader { get; private set; }

    public NfcPcscdService(
        ILogger<NfcPcscdService> logger,
        IConfigService configService,
        IOsToolsService osToolsService) : this(logger, configService, osToolsService, OperatingSystem.IsWindows()) { }

    internal NfcPcscdService(
        ILogger<NfcPcscdService> logger,
        IConfigService configService,
        IOsToolsService osToolsService,
        bool isWindows,
        IContextFactory kontexte,
        IMonitorFactory monitore)
    {
        _kontexte = kontexte;
        _monitore = monitore;
        _logger = logger;
        _configService = configService;
        _osToolsService = osToolsService;
        _isWindows = isWindows;

        // The subscription is kept so Dispose can end it; until a configuration arrives, _cardCmd
        // is empty and nothing is started.
        _configSubscription = _configService.ConfigObservable.Subscribe(OnConfigChanged);
    }

    internal NfcPcscdService(
        ILogger<NfcPcscdService> logger,
        IConfigService configService,
        IOsToolsService osToolsService,
        bool isWindows)
        : this(logger, configService, osToolsService, isWindows, ContextFactory.Instance, MonitorFactory.Instance)
    { }

    private async void OnConfigChanged(AppConfig config)
    {
        // During auto-install, configuration changes are ignored entirely, including the command
        // bytes and the start or stop.
        if (_configService.IsAutoInstall) return;

        if (config.NfcMode == 1)
        {
            _cardCutCode = 1;
            _cardCmd = [0x00, 0x00];
        }
        else
        {
            _cardCutCode = 0;
            _cardCmd = [0xFF, 0xCA, 0x00, 0x00, 0x00];
        }

        _pcscEnabled = config.NfcPcsc;

        if (config.NfcPcsc)
        {
            if (!_isWindows)
            {
                await _osToolsService.UpdateServiceAsync("pcscd", enable: true, active: true);
            }
            Start();
        }
        else
        {
            Stop();
        }
    }

    public void Start()
    {
        // Already running means a context exists and readers were found, so repeated config events
        // or timer ticks do nothing.
        if (_context != null && HaveCardReader)
        {
            return;
        }

        try
        {
            _logger.LogDebug("Start NFC PC/SC Service");

            // The context is reused when present; failure paths null it through CleanupResources,
            // so the next attempt establishes a fresh one.
            _context ??= _kontexte.Establish(SCardScope.System);

            _readerNames = _context.GetReaders();
            if (_readerNames.Length == 0)
            {
                if (!_readerMissingLogged)
                {
                    _readerMissingLogged = true;
                    _logger.LogWarning("No PC/SC readers found — retrying with increasing interval (max {MaxSeconds}s). Further attempts are logged at Debug level.", ReaderRetryMaxMs / 1000);
                }
                else
                {
                    _logger.LogDebug("No PC/SC readers found, next attempt in {DelayMs}ms", _readerRetryDelayMs);
                }
                HaveCardReader = false;

                // The context is freed before the retry is scheduled, so the next Start opens a
                // new context instead of querying a stale one.
                CleanupResources();
                ScheduleReaderRetry();
                return;
            }

            // Readers exist, so the backoff is reset to 5 s and the next missing-reader episode is
            // logged loudly again.
            StopRetry();
            _logger.LogInformation("Found {Count} PC/SC reader(s): {Readers}", _readerNames.Length, string.Join(", ", _readerNames));

            HaveCardReader = true;

            // Handlers are attached before the monitor starts, and CleanupResources detaches the
            // same three.
            _monitor = _monitore.Create(SCardScope.System);
            _monitor.CardInserted += OnCardInserted;
            _monitor.CardRemoved += OnCardRemoved;
            _monitor.MonitorException += OnMonitorException;
            _monitor.Start(_readerNames);

            _logger.LogInformation("PC/SC card monitoring started");
            // Picks up a card that already lies on a reader; only the first reader returning an ID
            // other than "0" is used.
            CheckExistingCards();
        }
        catch (Exception ex)
        {
            // The flag is read before being set, so only the first failure in a row gets Warning
            // or Error.
            var stufe = StartFehlschlagStufe(ex, _readerMissingLogged);
            _readerMissingLogged = true;

            if (stufe == LogLevel.Debug)
            {
                _logger.LogDebug(ex, "Error starting PC/SC service, next attempt in {DelayMs}ms", _readerRetryDelayMs);
            }
            else
            {
                _logger.Log(stufe, ex, "Error starting PC/SC service — retrying with increasing interval (max {MaxSeconds}s). Further attempts are logged at Debug level.", ReaderRetryMaxMs / 1000);
            }

            HaveCardReader = false;

            CleanupResources();
            ScheduleReaderRetry();
        }
    }

    private void ScheduleReaderRetry()
    {
        if (!_pcscEnabled || _disposed)
        {
            return;
        }

        // The timer is created once per retry episode and fires a single time (infinite period).
        // The callback checks the state again because the configuration may have disabled the
        // service in the meantime.
        _retryTimer ??= new System.Threading.Timer(
            _ =>
            {
                if (_pcscEnabled && !_disposed && !HaveCardReader)
                {
                    Start();
                }
            },
            null,
            Timeout.Infinite,
            Timeout.Infinite);

        // The current delay is used and only then doubled: the first retry comes after 5 s and the
        // next one is scheduled for 10 s.
        _retryTimer.Change(_readerRetryDelayMs, Timeout.Infinite);
        _readerRetryDelayMs = Math.Min(_readerRetryDelayMs * 2, ReaderRetryMaxMs);
    }

    private void StopRetry()
    {
        _retryTimer?.Dispose();
        _retryTimer = null;
        _readerRetryDelayMs = ReaderRetryStartMs;
        _readerMissingLogged = false;
    }

    public void Stop()
    {
        StopRetry();

        // Without a context there is nothing to release; only pending retries are cancelled.
        if (_context == null)
        {
            return;
        }

        try
        {
            _logger.LogDebug("Stop NFC PC/SC Service");
            CleanupResources();
            CurrentSerial = "0";
            HaveCardReader = false;
        }
        // Stop runs from OnConfigChanged's async void: an escaping exception
        // crashes the hosting process.
        catch (Exception ex) when (IstNurNichtLaufenderKartendienst(ex))
        {
            _logger.LogDebug(ex, "PC/SC-Kartendienst laeuft nicht — nichts zu stoppen");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stopping PC/SC service");
        }
    }

    internal static bool IstNurNichtLaufenderKartendienst(Exception ex) =>
        ex is NoServiceException;

    internal static LogLevel StartFehlschlagStufe(Exception ex, bool schonGemeldet)
    {
        if (schonGemeldet)
        {
            return LogLevel.Debug;
        }

        // Fehlender Kartendienst oder keine verfuegbaren Leser sind erwartbare
        // Zustaende und werden nur als Warnung gemeldet.
        return ex is NoServiceException or NoReadersAvailableException
            ? LogLevel.Warning
            : LogLevel.Error;
    }

    /// <summary>
    /// Fields are cleared before disposal, and each step has its own try, so a failing monitor
    /// Cancel or Dispose does not prevent the context from being released.
    /// </summary>
    private void CleanupResources()
    {
        var monitor = _monitor;
        _monitor = null;
        if (monitor is not null)
        {
            monitor.CardInserted -= OnCardInserted;
            monitor.CardRemoved -= OnCardRemoved;
            monitor.MonitorException -= OnMonitorException;
            try { monitor.Cancel(); } catch (Exception ex) { _logger.LogDebug(ex, "PC/SC-Monitor liess sich nicht abbrechen (Kontext schon weg)"); }
            try { monitor.Dispose(); } catch (Exception ex) { _logger.LogDebug(ex, "PC/SC-Monitor liess sich nicht freigeben (Kontext schon weg)"); }
        }

        var context = _context;
        _context = null;
        // Der Kontext kann mit dem Kartendienst schon weg sein (NoService); das
        // Freigeben wirft dann und wird hier abgefangen.
        try { context?.Dispose(); } catch (Exception ex) { _logger.LogDebug(ex, "PC/SC-Kontext liess sich nicht freigeben (Kartendienst schon weg)"); }
    }

    private void CheckExistingCards()
    {
        foreach (var readerName in _readerNames)
        {
            try
            {
                // Connection or read errors just skip to the next reader.
                using var reader = _context!.ConnectReader(readerName, SCardShareMode.Shared, SCardProtocol.Any);
                var cardId = ReadCardUid(reader);
                if (!string.IsNullOrEmpty(cardId) && cardId != "0")
                {
                    HandleNewCard(cardId);
                    break;
                }
            }
            catch (Exception)
            {
                // no card in this reader
            }
        }
    }

    private void OnCardInserted(object? sender, CardStatusEventArgs e)
    {
        _logger.LogDebug("Card inserted in reader: {Reader}", e.ReaderName);

        try
        {
            using var reader = _context!.ConnectReader(e.ReaderName, SCardShareMode.Shared, SCardProtocol.Any);
            var cardId = ReadCardUid(reader);
            HandleNewCard(cardId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading card from reader {Reader}", e.ReaderName);
        }
    }

    private void OnCardRemoved(object? sender, CardStatusEventArgs e)
    {
        _logger.LogDebug("Card removed from reader: {Reader}", e.ReaderName);
        // Any removal event clears the serial, whatever reader it came from.
        HandleNewCard("0");
    }

    private void OnMonitorException(object? sender, PCSCException ex)
    {
        _logger.LogError(ex, "PC/SC monitor exception: {Error}", ex.SCardError);

        // The restart runs only while a context exists and the object is not disposed. Stop also
        // resets the retry backoff, so a failing Start begins again at 5 s.
        if (_context != null && !_disposed)
        {
            _logger.LogInformation("Attempting to restart PC/SC monitoring...");
            Stop();
            Start();
        }
    }

    private string ReadCardUid(ICardReader reader)
    {
        try
        {
            byte[] receiveBuffer = new byte[256];
            // Responses are limited to the 256-byte buffer; anything shorter than the two status
            // bytes counts as no card.
            int bytesReceived = reader.Transmit(_cardCmd, receiveBuffer);

            if (bytesReceived < 2)
            {
                return "0";
            }

            byte[] response = new byte[bytesReceived];
            Array.Copy(receiveBuffer, response, bytesReceived);

            return ProcessCardResponse(response);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error transmitting APDU command");
            return "0";
        }
    }

    private void HandleNewCard(string cardId)
    {
        // The ID is normalized before the comparison, so the same card read twice in a different
        // form does not count as a change.
        cardId = CardIdNormalizer.Normalize(cardId);
        if (CurrentSerial == cardId)
        {
            return;
        }

        CurrentSerial = cardId;

        if (cardId != "0")
        {
            _logger.LogDebug("Card Found: {CardId}", cardId);
        }
    }

    private string ProcessCardResponse(byte[] response)
    {
        if (response.Length < 2)
        {
            return "0";
        }

        // The last two bytes are the status word. For example, the response 04 A1 B2 C3 90 00
        // gives 0x9000 and the ID "04a1b2c3".
        int status = (response[^2] << 8) | response[^1];
        if (status != 0x9000)
        {
            return "0";
        }

        string cardId = BitConverter.ToString(response[..^2]).Replace("-", "").ToLowerInvariant();

        // Bei CardCutCode 1 werden die ersten drei Bytes abgeschnitten.
        if (_cardCutCode == 1 && cardId.Length > 6)
        {
            // With the example above, "04a1b2c3"[6..] leaves "c3"; IDs of six hex characters or
            // fewer are kept whole.
            cardId = cardId[6..];
        }

        return cardId;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Stop cancels the timer and frees the PC/SC resources before the configuration
        // subscription is ended.
        Stop();
        _configSubscription?.Dispose();
        _disposed = true;
    }
}
