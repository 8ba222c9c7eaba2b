/*
 * Forwards PLU bookings to the Zenrono server as HTTP GET requests and buffers them in a queue of
 * at most 100 entries. HandleData enqueues from any thread under _queueLock. A 100 ms timer runs
 * Transfer, which sends one booking per tick and puts failed ones back at the end of the queue.
 * Counters and log lines go to the shared ZenronoSchank status. TestServerAsync skips the queue
 * and sends a zero booking directly.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using PrisaVan.Models;

namespace PrisaVan.Services.Schank
{
    /// <summary>
    /// Handler for Zenrono Server transfer
    /// </summary>
    public class ZenronoServerHandler : IDisposable
    {
        private readonly ILogger<ZenronoServerHandler> _logger;
        private readonly ZenronoSchank _schank;
        /// <summary>
        /// Pending bookings. Both HandleData and the retry paths keep it at 100 entries or fewer.
        /// </summary>
        private readonly Queue<PluBooking> _openElements = new();
        private readonly object _queueLock = new();
        private readonly Timer _transferTimer;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Set while a send is in flight; a timer tick that sees it set returns at once.
        /// </summary>
        private bool _isTransfer;
        private bool _disposed;

        public ZenronoServerHandler(
            ILogger<ZenronoServerHandler> logger,
            ZenronoSchank schank)
        {
            _logger = logger;
            _schank = schank;
            
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(10)
            };

            // Start transfer timer (100ms interval)
            _transferTimer = new Timer(Transfer, null, 100, 100);
        }

        /// <summary>
        /// Handle incoming booking data
        /// </summary>
        public void HandleData(PluBooking booking)
        {
            lock (_queueLock)
            {
                // Bookings with a PLU of 0 or less are dropped without a log entry. When the queue
                // is full the booking is dropped and logged. Accepted bookings get the enqueue
                // time as their Date.
                if (booking.PLU > 0 && _openElements.Count < 100)
                {
                    booking.Date = DateTime.Now;
                    _openElements.Enqueue(booking);
                }
                else if (_openElements.Count >= 100)
                {
                    _schank.LogError("Element discarded: queue full (>100)");
                }
            }
        }

        /// <summary>
        /// Check connection to Zenrono Server with booking 0,0,0
        /// Returns true if server responds with a success status
        /// </summary>
        public async Task<bool> TestServerAsync(string serverUrl)
        {
            // A booking of all zeros would never be queued by HandleData, so this request only
            // probes the server.
            var testBooking = new PluBooking { PLU = 0, Kellner = 0, Tisch = 0 };
            return await SendToServerAsync(serverUrl, testBooking);
        }

        /// <summary>
        /// Transfer thread - processes queue every 100ms
        /// </summary>
        private async void Transfer(object? state)
        {
            // Async void timer callback. The flag and the _disposed check stop it from starting
            // while an earlier send is still awaiting, or after Dispose.
            if (_isTransfer || _disposed) return;

            PluBooking? booking;
            lock (_queueLock)
            {
                // The status shows the queue length on every tick, even when there is nothing to
                // send.
                _schank.Status.OpenFromSchank = _openElements.Count;

                if (_openElements.Count == 0) return;
                
                _isTransfer = true;
                booking = _openElements.Dequeue();
            }

            try
            {
                var success = await SendToServerAsync(_schank.Config.ZenronoUrl, booking);

                if (success)
                {
                    booking.IsDone = true;
                    _schank.Status.ToServer++;
                    _schank.Log($"Send Zenrono OK P:{booking.PLU} K:{booking.Kellner} T:{booking.Tisch} A:{booking.Count}");
                }
                else
                {
                    // A failed booking goes back to the end of the queue if there is room, so
                    // later bookings may be sent before it. The 500 ms delay before _isTransfer
                    // clears pauses transfers after each failure.
                    _schank.Status.ToServerError++;
                    
                    lock (_queueLock)
                    {
                        if (_openElements.Count < 100)
                        {
                            _openElements.Enqueue(booking);
                        }
                    }

                    await Task.Delay(500);
                }
            }
            catch (Exception ex)
            {
                _schank.LogError($"Send Zenrono Error: {ex.Message}");
                _schank.Status.ToServerError++;
                lock (_queueLock)
                {
                    if (_openElements.Count < 100)
                    {
                        _openElements.Enqueue(booking);
                    }
                }

                await Task.Delay(500);
            }
            finally
            {
                _isTransfer = false;
            }
        }

        private async Task<bool> SendToServerAsync(string url, PluBooking data)
        {
            if (string.IsNullOrEmpty(url))
            {
                _schank.LogError("No Zenrono server configured");
                return false;
            }

            try
            {
                // Hosts containing ".zenrono" get https, and every other host gets plain http.
                // The url is a bare host, optionally with a port, and has no scheme.
                var protocol = url.Contains(".zenrono") ? "https" : "http";
                // Example: url kasse:8080 with PLU 12, Kellner 3, Tisch 7 and Count 2 requests
                // path /rest/gastro/schank with query p=12&k=3&t=7&c=2 over http. Any status
                // outside 2xx counts as failure.
                var fullUrl = $"{protocol}://{url}/rest/gastro/schank?p={data.PLU}&k={data.Kellner}&t={data.Tisch}&c={data.Count}";
                
                _schank.Verbose($"URL {fullUrl}");
                
                var response = await _httpClient.GetAsync(fullUrl);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                // Exceptions, including the 10 s HttpClient timeout, are only reported through
                // Verbose and turned into false, which makes Transfer requeue the booking.
                _schank.Verbose($"SendToServer Error: {ex.Message}");
                return false;
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            // _disposed is set before the timer is disposed, so ticks still pending return early.
            _disposed = true;
            
            _transferTimer.Dispose();
            _httpClient.Dispose();
        }
    }
}
