using System;

namespace PrisaVan.Services
{
    /// <summary>
    /// Meldet, dass sich ein Druckgerät an oder abgesteckt hat.
    /// </summary>
    public sealed class DruckGeraeteSignal
    {
        public event Action? Geaendert;

        /// <summary>
        /// Handlers run synchronously on the caller's thread; with no subscriber nothing happens.
        /// </summary>
        public void Melden() => Geaendert?.Invoke();

        /// <summary>
        /// Accepts both the full path and the form relative to /dev; blank input is never a
        /// printer.
        /// </summary>
        public static bool IstDruckgeraet(string geraet) =>
            !string.IsNullOrWhiteSpace(geraet) &&
            (geraet.StartsWith("/dev/usb/lp", StringComparison.Ordinal) ||
             geraet.StartsWith("usb/lp", StringComparison.Ordinal));
    }
}
