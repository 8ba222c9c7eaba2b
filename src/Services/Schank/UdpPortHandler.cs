/*
 * Sends each Schank request as one UDP datagram to the configured server on port 28001. It then
 * gathers reply datagrams until the response validator accepts the collected bytes or the wait
 * runs out. No socket is kept between calls: every SendDataAsync creates and disposes its own
 * UdpClient, so Close and Dispose have nothing to release. Failures are logged and returned as
 * null instead of being thrown.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using PrisaVan.Interfaces;
using PrisaVan.Models;

namespace PrisaVan.Services.Schank
{
    /// <summary>
    /// UDP handler for Schank communication
    /// </summary>
    public class UdpPortHandler : ISchankPortHandler, IDisposable
    {
        private readonly ILogger<UdpPortHandler> _logger;
        private readonly SchankConfig _config;
        private Func<byte[], bool>? _responseValidator;

        /// <summary>
        /// The port is fixed; configuration only supplies the address.
        /// </summary>
        private const int DefaultUdpPort = 28001;

        /// <summary>
        /// Means only that a server is configured; nothing is checked on the network.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                return !string.IsNullOrEmpty(_config.Server);
            }
        }

        public UdpPortHandler(ILogger<UdpPortHandler> logger, SchankConfig config)
        {
            _logger = logger;
            _config = config;

            if (string.IsNullOrEmpty(_config.Server))
            {
                _logger.LogWarning("No UDP server configured");
                return;
            }

            _logger.LogInformation("UDP handler ready: {Server}:{Port}", _config.Server, DefaultUdpPort);
        }

        public void SetResponseValidator(Func<byte[], bool> validator) => _responseValidator = validator;

        /// <summary>
        /// Server must be an IP address literal because IPAddress.Parse is used. A host name raises
        /// FormatException and the call returns null.
        /// </summary>
        public async Task<byte[]?> SendDataAsync(byte[] data, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(_config.Server))
            {
                return null;
            }

            UdpClient? udpClient = null;
            try
            {
                // Timeout from configuration, default 2000 ms
                var timeoutMs = _config.SendTimeOut > 0 ? _config.SendTimeOut : 2000;

                var endpoint = new IPEndPoint(IPAddress.Parse(_config.Server), DefaultUdpPort);
                
                udpClient = new UdpClient();
                udpClient.Client.ReceiveTimeout = timeoutMs;

                if (_config.Verbose)
                {
                    _logger.LogDebug("UDP send to {Server}:{Port}: {Ascii} ({Hex})",
                        _config.Server, DefaultUdpPort,
                        System.Text.Encoding.ASCII.GetString(data),
                        BitConverter.ToString(data));
                }

                await udpClient.SendAsync(data, data.Length, endpoint);

                // Wait for response with multiple packets possible
                var buffer = new List<byte>();
                // Two limits apply. endTime restarts after every datagram that is not yet a
                // complete answer, while maxWait caps the whole wait at 5000 ms. Example with a
                // 2000 ms timeout: a partial packet at 1500 ms moves endTime to 3500 ms, another
                // at 3000 ms would allow 5000 ms, and there maxWait ends the loop.
                var endTime = DateTime.Now.AddMilliseconds(timeoutMs);
                var maxWait = DateTime.Now.AddMilliseconds(5000); // 5 second max

                while (DateTime.Now < endTime && DateTime.Now < maxWait && !cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        // Polls Available every 10 ms, so ReceiveAsync is only awaited when a
                        // datagram is already waiting. Between polls the loop checks both
                        // deadlines again.
                        if (udpClient.Available > 0)
                        {
                            var result = await udpClient.ReceiveAsync();
                            buffer.AddRange(result.Buffer);

                            if (_config.Verbose)
                            {
                                _logger.LogDebug("UDP recv: {Ascii} ({Hex})",
                                    System.Text.Encoding.ASCII.GetString(result.Buffer),
                                    BitConverter.ToString(result.Buffer));
                            }

                            // Check if we have a valid response
                            var bufferArray = buffer.ToArray();
                            // Without a validator the first datagram is taken as the answer.
                            if (_responseValidator == null || _responseValidator(bufferArray))
                            {
                                return bufferArray;
                            }

                            // Extend timeout when more data comes in
                            endTime = DateTime.Now.AddMilliseconds(timeoutMs);
                        }
                        else
                        {
                            // No data yet - small delay then check again
                            await Task.Delay(10, cancellationToken);
                        }
                    }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
                    {
                        if (_config.Verbose)
                        {
                            _logger.LogDebug("UDP receive timeout");
                        }
                        break;
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation by the caller ends the wait, and whatever arrived so far is
                        // returned just as on timeout.
                        break;
                    }
                }

                // Partial data is returned as is; null only means nothing arrived.
                return buffer.Count > 0 ? buffer.ToArray() : null;
            }
            catch (SocketException ex)
            {
                _logger.LogError("UDP socket error: {Message}", ex.Message);
                return null;
            }
            catch (FormatException ex)
            {
                _logger.LogError("UDP invalid server address: {Message}", ex.Message);
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "UDP error");
                return null;
            }
            finally
            {
                try
                {
                    udpClient?.Close();
                    udpClient?.Dispose();
                }
                catch { }
            }
        }

        public void Close() { }
        public void Dispose() { }
    }
}
