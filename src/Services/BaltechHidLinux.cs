using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

/// <summary>
/// Sucht unter Linux die HID-Schnittstellen der Baltech-Leser (hidraw, USB 13AD) und öffnet sie
/// zum Senden und Empfangen von Reports. Alle Pfade liegen unter einem Wurzelordner ("/" im Betrieb).
/// </summary>
internal static class BaltechHidLinux
{
    private const uint BaltechHersteller = 0x13AD;

    /// <summary>
    /// Die hidraw-Geräte unter <paramref name="wurzel"/>/sys/class/hidraw, deren HID_ID den Hersteller
    /// 13AD nennt. Die Report-Größen kommen aus dem Report-Deskriptor; eine Schnittstelle, deren
    /// Deskriptor keinen BRP-Report 1 trägt (etwa die Tastatur), zählt nicht. Ist der Deskriptor nicht
    /// lesbar, gelten die Standardgrößen.
    /// </summary>
    public static IReadOnlyList<IBaltechHidKandidat> Suche(string wurzel, ILogger logger)
    {
        var klasse = Path.Combine(wurzel, "sys", "class", "hidraw");
        if (!Directory.Exists(klasse)) return [];

        var funde = new List<IBaltechHidKandidat>();
        foreach (var eintrag in Directory.GetFileSystemEntries(klasse, "hidraw*").Order(StringComparer.Ordinal))
        {
            var name = Path.GetFileName(eintrag);
            var uevent = Path.Combine(eintrag, "device", "uevent");
            if (!File.Exists(uevent) || Hersteller(File.ReadLines(uevent)) != BaltechHersteller) continue;

            BaltechHidGroessen? groessen;
            try
            {
                groessen = BaltechBrp.LeseDeskriptor(File.ReadAllBytes(Path.Combine(eintrag, "device", "report_descriptor")));
                if (groessen is null)
                {
                    logger.LogDebug("Baltech-HID {Geraet}: keine BRP-Schnittstelle (Report 1 fehlt)", name);
                    continue;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger.LogDebug(ex, "Baltech-HID {Geraet}: Deskriptor nicht lesbar — Standardgroessen", name);
                groessen = BaltechBrp.StandardGroessen;
            }
            funde.Add(new Kandidat(Path.Combine(wurzel, "dev", name), groessen));
        }
        return funde;
    }

    /// <summary>Der Hersteller aus "HID_ID=Bus:Hersteller:Produkt" (hex), sonst <c>null</c>.</summary>
    private static uint? Hersteller(IEnumerable<string> uevent)
    {
        foreach (var zeile in uevent)
        {
            if (!zeile.StartsWith("HID_ID=")) continue;
            var teile = zeile["HID_ID=".Length..].Split(':');
            return teile.Length == 3 && uint.TryParse(teile[1], System.Globalization.NumberStyles.HexNumber, null, out var h)
                ? h : null;
        }
        return null;
    }

    private sealed class Kandidat(string geraet, BaltechHidGroessen groessen) : IBaltechHidKandidat
    {
        public string Geraet { get; } = geraet;
        public BaltechHidGroessen Groessen { get; } = groessen;
        public IBaltechHidKanal Oeffne() => new Kanal(Geraet);
    }

    /// <summary>Ein geöffnetes hidraw-Gerät: ein write je Report, ein read liefert einen Report.</summary>
    private sealed class Kanal : IBaltechHidKanal
    {
        private const int LesenSchreiben = 0x2;       // O_RDWR
        private const int BeiExecSchliessen = 0x80000; // O_CLOEXEC

        private int _fd;

        public Kanal(string geraet)
        {
            _fd = open(geraet, LesenSchreiben | BeiExecSchliessen);
            if (_fd < 0)
            {
                throw new IOException($"{geraet} laesst sich nicht oeffnen (errno {Marshal.GetLastPInvokeError()})");
            }
        }

        public void Schreibe(byte[] report)
        {
            if (write(_fd, report, report.Length) != report.Length)
            {
                throw new IOException($"HID-Report nicht geschrieben (errno {Marshal.GetLastPInvokeError()})");
            }
        }

        public byte[]? Lese(int fristMs)
        {
            if (!LibcPoll.WarteAufDaten(_fd, fristMs)) return null;

            var puffer = new byte[2048];
            var n = read(_fd, puffer, puffer.Length);
            return n > 0 ? puffer[..(int)n] : null;
        }

        public void Dispose()
        {
            if (_fd >= 0)
            {
                close(_fd);
                _fd = -1;
            }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string pfad, int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern nint read(int fd, byte[] puffer, nint anzahl);

        [DllImport("libc", SetLastError = true)]
        private static extern nint write(int fd, byte[] puffer, nint anzahl);

        [DllImport("libc")]
        private static extern int close(int fd);
    }
}
