/*
 * Mirrors every log entry of level Error or Critical into an error outbox as an
 * ApplianceErrorEvent. IsEnabled filters by level and by category prefix. Log formats the message
 * and exception text, truncates both, stamps a UTC time and maps Critical to "Fatal" and the rest
 * to "Error", then enqueues the event. The outbox is fetched through a delegate on each write, and
 * any failure inside Log is swallowed, so logging never throws into the caller.
 */
using System;
using Microsoft.Extensions.Logging;
using Zenrono.Api.Contracts.V1.Requests.Telemetry;
using PrisaVan.Interfaces;

namespace PrisaVan.Services
{
    /// <summary>
    /// ILogger-Provider: alle Error- und Critical-Eintraege aus
    /// PrisaVan und ASP.NET Core landen zusaetzlich als
    /// ApplianceErrorEvent in der <see cref="IErrorOutbox"/>, von wo der
    /// <see cref="ErrorReportSenderService"/> sie zum Lizenzserver
    /// spiegelt.
    /// </summary>
    public class ErrorReportLogger : ILogger
    {
        /// <summary>Eintraege aus diesen Kategorien bewusst ausschliessen,
        /// sonst entsteht eine Feedback-Schleife (Sende-Fehler -> Log ->
        /// Outbox -> Sende-Versuch -> ...).</summary>
        private static readonly string[] IgnoredCategoryPrefixes =
        {
            "PrisaVan.Services.Error",
            "System.Net.Http"
        };

        /// <summary>
        /// Messages longer than this are cut to their first 8192 characters; a 10000-character
        /// message keeps characters 0 to 8191 and loses the rest.
        /// </summary>
        private const int MaxMessageLength = 8192;

        /// <summary>
        /// Limit for the whole exception text from ToString, which includes the stack trace and
        /// inner exceptions; longer text is cut the same way as the message.
        /// </summary>
        private const int MaxExceptionLength = 16384;

        private readonly string _category;
        /// <summary>
        /// Invoked on each Log call rather than once in the constructor, so the outbox is resolved
        /// only when an event is actually written.
        /// </summary>
        private readonly Func<IErrorOutbox> _outbox;

        public ErrorReportLogger(string category, Func<IErrorOutbox> outbox)
        {
            _category = category;
            _outbox = outbox;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull
        {
            // Scopes werden nicht unterstuetzt.
            return null;
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            if (logLevel < LogLevel.Error)
            {
                return false;
            }

            foreach (string prefix in IgnoredCategoryPrefixes)
            {
                // Ordinal prefix match, so case must agree: the category
                // "PrisaVan.Services.ErrorReportSenderService", which ILogger<T> uses for that
                // type, starts with the first prefix and is skipped.
                if (_category.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string>? formatter)
        {
            try
            {
                // Without a formatter there is no message text, so the entry is dropped.
                if (!IsEnabled(logLevel) || formatter == null)
                {
                    return;
                }

                string message = formatter(state, exception) ?? string.Empty;
                if (message.Length > MaxMessageLength)
                {
                    message = message.Substring(0, MaxMessageLength);
                }

                string? exceptionDetails = exception?.ToString();
                if (exceptionDetails != null && exceptionDetails.Length > MaxExceptionLength)
                {
                    exceptionDetails = exceptionDetails.Substring(0, MaxExceptionLength);
                }

                var evt = new ApplianceErrorEvent
                {
                    Ts = DateTime.UtcNow.ToString(
                        "yyyy-MM-ddTHH:mm:ss.fffZ",
                        System.Globalization.CultureInfo.InvariantCulture),
                    Level = logLevel == LogLevel.Critical ? "Fatal" : "Error",
                    Category = _category,
                    Message = message,
                    Exception = exceptionDetails,
                    EventId = eventId.Id,
                };

                _outbox().Enqueue(evt);
            }
            catch
            {
                // Telemetrie-Logging darf NIEMALS eine Exception in den
                // aufrufenden Code werfen.
            }
        }
    }
}
