/*
 * Talks to the Schank device over a serial line, one request and one answer at a time.
 * SendDataAsync writes a frame and waits on a TaskCompletionSource. OnDataReceived completes that
 * task once the collected bytes pass the response validator. A timer running CheckTimeout every
 * 500 ms completes the same task with any partial bytes once the deadline passes, and reopens the
 * port after repeated timeouts. The receive buffer, pending task, deadline, busy flag and error
 * count are shared by the event handler, the timer and callers, and are guarded by _lockObj.
 * Initialize runs from the constructor and again whenever a send finds the port closed.
 */
using System.IO.Ports;
using Microsoft.Extensions.Logging;
using PrisaVan.Interfaces;
using PrisaVan.Models;

namespace PrisaVan.Services.Schank
{
    /// <summary>
    /// Serial port handler for Schank communication
    /// </summary>
    public class SerialPortHandler : ISchankPortHandler, IDisposable
    {
        private readonly ILogger<SerialPortHandler> _logger;
        private readonly SchankConfig _config;
        private SerialPort? _serialPort;

        private readonly object _lockObj = new();
        /// <summary>
        /// Bytes collected since the last request. They may span several DataReceived events until
        /// the validator accepts them.
        /// </summary>
        private List<byte> _receiveBuffer = new();
        /// <summary>
        /// Completion for the request in flight. OnDataReceived, CheckTimeout or the cancellation
        /// callback may complete it, and TrySetResult ignores every attempt after the first.
        /// </summary>
        private TaskCompletionSource<byte[]?>? _responseTask;
        /// <summary>
        /// Deadline the timer checks. It is set for each request and pushed out by 1000 ms whenever
        /// an incomplete frame arrives.
        /// </summary>
        private DateTime _timeoutDate;
        /// <summary>
        /// Counts consecutive timeouts. An accepted response or a reopen clears it, and a count
        /// above 5 triggers a reopen.
        /// </summary>
        private int _errorCount;
        private System.Threading.Timer? _timeoutTimer;
        /// <summary>
        /// True while a request waits for its answer; CheckTimeout only acts when this is set.
        /// </summary>
        private bool _inUse;
        /// <summary>
        /// Decides when the buffered bytes form a complete answer. With no validator, every
        /// received chunk counts as the answer.
        /// </summary>
        private Func<byte[], bool>? _responseValidator;

        /// <summary>
        /// Reflects only the serial port state, so it is false before a port exists and after a
        /// failed open.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                return _serialPort?.IsOpen == true;
            }
        }

        public SerialPortHandler(ILogger<SerialPortHandler> logger, SchankConfig config)
        {
            _logger = logger;
            _config = config;
            Initialize();
        }

        public void SetResponseValidator(Func<byte[], bool> validator) => _responseValidator = validator;

        /// <summary>
        /// Opens the port from configuration. With no ComDevice nothing is opened and IsOpen stays
        /// false. Any failure is logged and leaves _serialPort null, so the next SendDataAsync
        /// tries again.
        /// </summary>
        private void Initialize()
        {
            if (string.IsNullOrEmpty(_config.ComDevice))
            {
                return;
            }

            try
            {
                // Databits of 0 or less fall back to 8. Only a Stopbits value of 2 selects two
                // stop bits, and a null or unknown Parity string means no parity.
                var dataBits = _config.Databits > 0 ? _config.Databits : 8;
                var stopBits = _config.Stopbits == 2 ? StopBits.Two : StopBits.One;
                var parity = _config.Parity?.ToLowerInvariant() switch
                {
                    "even" => Parity.Even,
                    "odd" => Parity.Odd,
                    "mark" => Parity.Mark,
                    "space" => Parity.Space,
                    _ => Parity.None
                };

                // Handle Linux USB serial port naming
                string portName = _config.ComDevice;
                // On Windows the last character of a /dev/ttyUSB name becomes the COM number plus
                // one, so /dev/ttyUSB0 turns into COM1. int.Parse throws if that character is not
                // a digit, and the catch below handles it. Elsewhere a bare name such as ttyS0
                // becomes /dev/ttyS0.
                if (OperatingSystem.IsWindows() && portName.StartsWith("/dev/ttyUSB"))
                {
                    // Old Linux-style name mapped to Windows COM port
                    int comNum = int.Parse(portName.Substring(portName.Length - 1)) + 1;
                    portName = $"COM{comNum}";
                }
                else if (!OperatingSystem.IsWindows() && !portName.StartsWith("/dev/"))
                {
                    portName = "/dev/" + portName;
                }

                _logger.LogInformation("Opening COM port {Port} {Baud} {Data},{Parity},{Stop}",
                    portName, _config.ComBaud, dataBits, _config.Parity ?? "none", _config.Stopbits);

                // Reset error count on new port initialization
                _errorCount = 0;

                // Close existing port if open
                if (_serialPort?.IsOpen == true)
                {
                    try { _serialPort.Close(); } catch { }
                }

                // A SendTimeOut of 0 or less means 2000 ms for the read and write timeouts, and
                // SendDataAsync uses the same value for its request deadline.
                _serialPort = new SerialPort(portName, _config.ComBaud)
                {
                    DataBits = dataBits,
                    StopBits = stopBits,
                    Parity = parity,
                    Handshake = Handshake.None,
                    ReadTimeout = _config.SendTimeOut > 0 ? _config.SendTimeOut : 2000,
                    WriteTimeout = _config.SendTimeOut > 0 ? _config.SendTimeOut : 2000
                };

                // SerialPort raises these events on a secondary thread, which is why the handlers
                // lock _lockObj before touching shared state.
                _serialPort.DataReceived += OnDataReceived;
                _serialPort.ErrorReceived += OnErrorReceived;

                _serialPort.Open();

                // Activate DTR and RTS signals - critical for Schank hardware
                _serialPort.DtrEnable = true;
                _serialPort.RtsEnable = true;

                // Clear any old data in buffers
                _serialPort.DiscardInBuffer();
                _serialPort.DiscardOutBuffer();

                // Clears the busy flag so the new timer does not time out a request started before
                // the reopen.
                _inUse = false;

                // Start timeout timer
                _timeoutTimer?.Dispose();
                // Ticks every 500 ms, so a deadline can be noticed up to about half a second late.
                // Disposing the old timer first leaves a single timer after a reopen.
                _timeoutTimer = new System.Threading.Timer(CheckTimeout, null, 500, 500);

                // Short pause
                Thread.Sleep(100);

                _logger.LogInformation("Schank serial port opened: {Device} (DTR/RTS enabled)", portName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error opening Schank serial port: {Device}", _config.ComDevice);
                _serialPort?.Dispose();
                _serialPort = null;
            }
        }

        /// <summary>
        /// Reads all available bytes, adds them to the buffer, then asks the validator whether the
        /// whole buffer is now a complete answer. A frame split over several events is therefore
        /// delivered only once it is complete.
        /// </summary>
        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                var port = (SerialPort)sender;
                int bytesToRead = port.BytesToRead;
                byte[] buffer = new byte[bytesToRead];
                port.Read(buffer, 0, bytesToRead);

                lock (_lockObj)
                {
                    _receiveBuffer.AddRange(buffer);

                    if (_config.Verbose)
                    {
                        _logger.LogDebug("recv: {Data} ({Buffer})",
                            System.Text.Encoding.ASCII.GetString(buffer),
                            System.Text.Encoding.ASCII.GetString(_receiveBuffer.ToArray()));
                    }

                    // Check if we have a valid response
                    var currentBuffer = _receiveBuffer.ToArray();
                    // On acceptance the error count and busy flag reset, and the pending task gets
                    // the full buffer, which is then cleared. Otherwise the deadline moves to 1000
                    // ms from now so the rest of the frame can still arrive.
                    if (_responseValidator == null || _responseValidator(currentBuffer))
                    {
                        _errorCount = 0;
                        _inUse = false;

                        if (_responseTask != null)
                        {
                            _receiveBuffer.Clear();
                            _responseTask.TrySetResult(currentBuffer);
                        }
                        else if (_config.Verbose)
                        {
                            _logger.LogDebug("(End no CB): {Data}", System.Text.Encoding.ASCII.GetString(currentBuffer));
                            _receiveBuffer.Clear();
                        }
                    }
                    else
                    {
                        // Incomplete frame - wait longer
                        _timeoutDate = DateTime.Now.AddMilliseconds(1000);
                        if (_config.Verbose)
                        {
                            _logger.LogDebug("waiting... Max: {Timeout}", _timeoutDate);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in Schank data received");
            }
        }

        private void OnErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            _logger.LogError("Schank serial error: {Error}", e.EventType);
        }

        /// <summary>
        /// Timer callback. If a request is still busy past its deadline, it counts a timeout and
        /// reopens the port after more than 5 in a row or when the port has closed. It then
        /// completes the pending task with the partial bytes, or with null if none arrived.
        /// Example: with SendTimeOut 0, a request is dropped after about 2000 to 2500 ms, or later
        /// if partial frames kept moving the deadline.
        /// </summary>
        private void CheckTimeout(object? state)
        {
            lock (_lockObj)
            {
                if (_inUse && DateTime.Now > _timeoutDate)
                {
                    _logger.LogWarning("Timeout COM port {Device}", _config.ComDevice);
                    _inUse = false;

                    _errorCount++;

                    // Reinitialize port after multiple errors (close and reopen)
                    if (_errorCount > 5 || !IsOpen)
                    {
                        _logger.LogWarning("ReInit COM port after {Count} errors", _errorCount);
                        Initialize();
                    }

                    // Initialize does not touch the receive buffer, so even after a reopen the
                    // caller still gets the bytes collected before it.
                    if (_responseTask != null)
                    {
                        var result = _receiveBuffer.Count > 0 ? _receiveBuffer.ToArray() : null;
                        _receiveBuffer.Clear();
                        _responseTask.TrySetResult(result);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the validated answer, partial bytes on timeout, or null. Null comes back when
        /// nothing arrived or the write failed. A closed port triggers a reopen, but that call
        /// still returns null, so the caller has to send again.
        /// </summary>
        public async Task<byte[]?> SendDataAsync(byte[] data, CancellationToken cancellationToken = default)
        {
            if (_serialPort == null || !_serialPort.IsOpen)
            {
                if (_config.Verbose)
                {
                    _logger.LogDebug("Error no senddata - Reinit COM port");
                }
                Initialize();
                return null;
            }

            try
            {
                TaskCompletionSource<byte[]?> tcs;
                // The buffer is emptied and the new task installed before writing, so reply bytes
                // cannot be matched to an earlier request.
                lock (_lockObj)
                {
                    _receiveBuffer.Clear();
                    tcs = new TaskCompletionSource<byte[]?>();
                    _responseTask = tcs;
                    _timeoutDate = DateTime.Now.AddMilliseconds(_config.SendTimeOut > 0 ? _config.SendTimeOut : 2000);
                    _inUse = true;
                }

                if (_config.Verbose)
                {
                    // Log as hex format
                    var hex = BitConverter.ToString(data).Replace("-", " ");
                    _logger.LogDebug("send: {Hex}", hex);
                }

                _serialPort.Write(data, 0, data.Length);

                // Wait for response with cancellation
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // A hard cap that does not depend on SendTimeOut. After 5000 ms, or when the
                // caller cancels, the callback completes the task with null rather than throwing.
                cts.CancelAfter(5000); // 5 second timeout

                try
                {
                    using var registration = cts.Token.Register(() =>
                    {
                        lock (_lockObj)
                        {
                            // Clears the busy flag only if no newer request has replaced this one.
                            if (_responseTask == tcs)
                            {
                                _inUse = false;
                            }
                            tcs.TrySetResult(null);
                        }
                    });

                    return await tcs.Task;
                }
                catch (OperationCanceledException)
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Write failures end up here. The busy flag is cleared so the timer does not count
                // a timeout for a frame that was never sent.
                _logger.LogError(ex, "Error sending Schank data");
                lock (_lockObj)
                {
                    _inUse = false;
                }
                return null;
            }
        }

        /// <summary>
        /// Stops the timer before closing, so later ticks cannot reopen the port. A later
        /// SendDataAsync still calls Initialize and opens it again.
        /// </summary>
        public void Close()
        {
            try
            {
                _timeoutTimer?.Dispose();
                _timeoutTimer = null;

                if (_serialPort?.IsOpen == true)
                {
                    _serialPort.Close();
                }
                _serialPort?.Dispose();
                _serialPort = null;
                _logger.LogInformation("Schank serial port closed");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error closing Schank serial port");
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
