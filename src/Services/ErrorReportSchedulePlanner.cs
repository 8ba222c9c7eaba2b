/*
 * Computes the wait before the next send attempt. BackoffDelay doubles the base interval for each
 * consecutive failure up to a cap. JitteredInterval then scales that delay by a factor taken from
 * a SHA-256 hash of a seed, so one seed always gets the same offset while different seeds spread
 * out.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace PrisaVan.Services
{
    /// <summary>
    /// Berechnet die Wartezeit bis zum naechsten Error-Report-Versand:
    /// exponentielles Backoff bei Fehlschlaegen, dazu ein stabiler Jitter
    /// je Installation.
    /// </summary>
    public static class ErrorReportSchedulePlanner
    {
        public static TimeSpan NextDelay(int consecutiveFailures, TimeSpan baseInterval,
            TimeSpan maxBackoffDelay, string stableSeed, double jitterFraction = 0.2)
        {
            TimeSpan backoff = BackoffDelay(consecutiveFailures, baseInterval, maxBackoffDelay);
            return JitteredInterval(backoff, stableSeed, jitterFraction);
        }

        public static TimeSpan JitteredInterval(TimeSpan interval, string stableSeed, double jitterFraction = 0.2)
        {
            if (jitterFraction < 0d || jitterFraction >= 1d)
            {
                throw new ArgumentOutOfRangeException(nameof(jitterFraction), "muss in [0,1) liegen");
            }

            double unit = StableUnitInterval(stableSeed);
            // A unit in [0,1] maps to a factor in [1-j, 1+j]; with unit 0.75 and j 0.2 the factor
            // is 1.1, so 60 s becomes 66 s. Jitter is applied after the cap, so a 15-minute
            // backoff ends between 12 and 18 minutes.
            double factor = 1d + (unit * 2d - 1d) * jitterFraction;
            double millis = interval.TotalMilliseconds * factor;
            return TimeSpan.FromMilliseconds(Math.Max(1d, millis));
        }

        public static TimeSpan BackoffDelay(int consecutiveFailures, TimeSpan baseInterval, TimeSpan maxDelay)
        {
            if (consecutiveFailures <= 0)
            {
                return baseInterval;
            }

            // Failures 1, 2 and 3 give multipliers 1, 2 and 4; with a 60 s base, 5 failures give
            // 960 s, which is above 15 minutes, so the cap applies. The exponent limit keeps
            // Math.Pow small for huge failure counts.
            int exponent = Math.Min(consecutiveFailures - 1, 32);
            double multiplier = Math.Pow(2d, exponent);
            double millis = baseInterval.TotalMilliseconds * multiplier;
            if (double.IsInfinity(millis) || millis > maxDelay.TotalMilliseconds)
            {
                return maxDelay;
            }

            return TimeSpan.FromMilliseconds(millis);
        }

        /// <summary>Bildet den Startwert stabil auf [0,1] ab; ohne Startwert
        /// gilt ein fester Ersatztext.</summary>
        internal static double StableUnitInterval(string seed)
        {
            string text = string.IsNullOrEmpty(seed) ? "prisavan-error-report-fallback-seed" : seed;
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
            uint value = BitConverter.ToUInt32(hash, 0);
            return value / (double)uint.MaxValue;
        }
    }
}
