using System.Runtime.InteropServices;

namespace PrisaVan.Services;

/// <summary>
/// poll aus der libc: wartet mit Frist, bis an einem Dateideskriptor Daten zum Lesen da sind.
/// </summary>
internal static class LibcPoll
{
    private const short DatenDa = 0x1;            // POLLIN

    /// <summary>True, sobald Daten da sind; false nach Ablauf der Frist oder bei einem Fehler.</summary>
    public static bool WarteAufDaten(int fd, int fristMs)
    {
        var warte = new PollFd { Fd = fd, Ereignisse = DatenDa };
        return poll(ref warte, 1, Math.Max(0, fristMs)) > 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
        public int Fd;
        public short Ereignisse;
        public short Antwort;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int poll(ref PollFd fds, nuint anzahl, int fristMs);
}
