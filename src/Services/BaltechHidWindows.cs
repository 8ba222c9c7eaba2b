/*
 * Finds Baltech HID interfaces on Windows in two stages. SetupAPI enumerates every present HID
 * interface, and each one is opened without read or write access only to read its vendor ID and
 * report lengths. A device with vendor 13AD and an output report becomes a candidate whose Oeffne
 * reopens it read/write and overlapped inside a FileStream. Because Windows reports only maximum
 * lengths, report sizes are derived from the standard sizes, and the channel pads writes and reads
 * with a deadline.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace PrisaVan.Services;

/// <summary>
/// Sucht unter Windows die HID-Schnittstellen der Baltech-Leser (USB 13AD) über SetupAPI und hid.dll
/// und öffnet sie zum Senden und Empfangen von Reports. Auf anderen Plattformen ist sie nicht
/// verfügbar: die Suche wirft, der Treiber gilt als fehlend.
/// </summary>
internal static class BaltechHidWindows
{
    private const ushort BaltechHersteller = 0x13AD;

    /// <summary>Die HID-Schnittstellen mit Hersteller 13AD und Output-Reports.</summary>
    public static IReadOnlyList<IBaltechHidKandidat> Suche(ILogger logger)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Baltech-HID-Suche ueber SetupAPI gibt es nur unter Windows");
        }

        // The HID class GUID, with DIGCF_PRESENT and DIGCF_DEVICEINTERFACE, limits the list to
        // connected devices enumerated by interface.
        HidD_GetHidGuid(out var hidKlasse);
        var liste = SetupDiGetClassDevsW(ref hidKlasse, IntPtr.Zero, IntPtr.Zero, DigcfPresent | DigcfDeviceInterface);
        // INVALID_HANDLE_VALUE means no list could be built, which is treated as no devices.
        if (liste == new IntPtr(-1)) return [];

        var funde = new List<IBaltechHidKandidat>();
        try
        {
            // cbSize has to be set before enumerating, and the same struct is reused for every
            // index.
            var schnittstelle = new GeraeteSchnittstelle { Groesse = Marshal.SizeOf<GeraeteSchnittstelle>() };
            // Enumeration stops at the first index for which SetupDiEnumDeviceInterfaces returns
            // false.
            for (uint i = 0; SetupDiEnumDeviceInterfaces(liste, IntPtr.Zero, ref hidKlasse, i, ref schnittstelle); i++)
            {
                var pfad = Pfad(liste, ref schnittstelle);
                if (pfad is null) continue;
                try
                {
                    // Access 0 is enough for attributes and preparsed data, so devices that cannot
                    // be opened for reading are still inspected.
                    using var h = Oeffne(pfad, zugriff: 0);
                    var merkmale = new HidMerkmale { Groesse = Marshal.SizeOf<HidMerkmale>() };
                    if (!HidD_GetAttributes(h, ref merkmale) || merkmale.Hersteller != BaltechHersteller) continue;
                    var (eingabe, ausgabe) = Laengen(h);
                    // Ohne Output-Report (etwa die Tastatur-Schnittstelle) ist kein BRP möglich.
                    if (ausgabe <= 1) continue;
                    // Windows lengths include the leading report-ID byte, so an AusgabeLaenge of
                    // 65 passes 64 to Groessen, and a value of at most 1 means no output report at
                    // all.
                    funde.Add(new Kandidat(pfad, Groessen(ausgabe - 1), eingabe, ausgabe));
                }
                catch (IOException ex)
                {
                    // A device that cannot be opened is only skipped, and the remaining interfaces
                    // are still checked.
                    logger.LogDebug(ex, "HID-Schnittstelle {Pfad} nicht lesbar", pfad);
                }
            }
        }
        finally
        {
            // The device info list is released even if an exception other than IOException leaves
            // the loop.
            SetupDiDestroyDeviceInfoList(liste);
        }
        return funde;
    }

    /// <summary>
    /// Ist der Baltech-Treiber eingerichtet? Ein im Treiberspeicher abgelegtes INF (oem*.inf), das
    /// USB\VID_13AD nennt. Ausserhalb von Windows: nein.
    /// </summary>
    public static bool TreiberDa()
    {
        if (!OperatingSystem.IsWindows()) return false;
        // The INF folder under the Windows directory holds the oem*.inf copies of installed
        // third-party driver packages.
        var inf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
        try
        {
            // Any stops at the first file naming VID_13AD, and each file is read whole.
            return Directory.EnumerateFiles(inf, "oem*.inf")
                .Any(d => File.ReadAllText(d).Contains("VID_13AD", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable folder or file counts as no driver.
            return false;
        }
    }

    /// <summary>Windows nennt nur die größte Report-Länge: die Standardgrößen bis zu ihr.</summary>
    private static BaltechHidGroessen Groessen(int hoechstens)
    {
        // A standard size larger than the device maximum could not be sent, so its report ID is
        // dropped.
        var passend = BaltechBrp.StandardGroessen.Ausgabe.Where(kv => kv.Value <= hoechstens)
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        // If nothing fits, report 1 alone gets the maximum, so the result is never empty, and the
        // same dictionary serves as both the input and the output sizes.
        if (passend.Count == 0) passend[1] = hoechstens;
        return new BaltechHidGroessen(passend, passend);
    }

    private static string? Pfad(IntPtr liste, ref GeraeteSchnittstelle schnittstelle)
    {
        // The first call passes no buffer only to learn the required size, and its false result is
        // expected.
        SetupDiGetDeviceInterfaceDetailW(liste, ref schnittstelle, IntPtr.Zero, 0, out var noetig, IntPtr.Zero);
        if (noetig == 0) return null;
        var puffer = Marshal.AllocHGlobal((int)noetig);
        try
        {
            // cbSize der Detail-Struktur: 8 unter 64 Bit, 6 unter 32 Bit (DWORD + WCHAR, gepackt).
            Marshal.WriteInt32(puffer, IntPtr.Size == 8 ? 8 : 6);
            // The device path string starts at offset 4, directly after the cbSize DWORD.
            return SetupDiGetDeviceInterfaceDetailW(liste, ref schnittstelle, puffer, noetig, out _, IntPtr.Zero)
                ? Marshal.PtrToStringUni(puffer + 4)
                : null;
        }
        finally
        {
            Marshal.FreeHGlobal(puffer);
        }
    }

    private static (int Eingabe, int Ausgabe) Laengen(SafeFileHandle h)
    {
        // Without preparsed data the lengths are (0, 0), which makes Suche skip the device.
        if (!HidD_GetPreparsedData(h, out var daten)) return (0, 0);
        try
        {
            // Any status other than HIDP_STATUS_SUCCESS also gives (0, 0).
            return HidP_GetCaps(daten, out var f) == HidpStatusOk ? (f.EingabeLaenge, f.AusgabeLaenge) : (0, 0);
        }
        finally
        {
            HidD_FreePreparsedData(daten);
        }
    }

    private static SafeFileHandle Oeffne(string pfad, uint zugriff, uint flags = 0)
    {
        // Sharing read and write lets other handles to the same device stay open at the same time.
        var h = CreateFileW(pfad, zugriff, FileShareLesenSchreiben, IntPtr.Zero, OpenExisting, flags, IntPtr.Zero);
        if (h.IsInvalid)
        {
            // The Win32 error becomes an IOException, which Suche catches per device.
            throw new IOException($"{pfad} laesst sich nicht oeffnen (Fehler {Marshal.GetLastPInvokeError()})");
        }
        return h;
    }

    private sealed class Kandidat(string geraet, BaltechHidGroessen groessen, int eingabe, int ausgabe) : IBaltechHidKandidat
    {
        public string Geraet { get; } = geraet;
        public BaltechHidGroessen Groessen { get; } = groessen;

        /// <summary>
        /// FILE_FLAG_OVERLAPPED is needed because Kanal wraps the handle in a FileStream with
        /// isAsync: true.
        /// </summary>
        public IBaltechHidKanal Oeffne() => new Kanal(
            BaltechHidWindows.Oeffne(Geraet, GenericRead | GenericWrite, FileFlagOverlapped), eingabe, ausgabe);
    }

    /// <summary>Eine geöffnete HID-Schnittstelle; Windows nimmt und liefert Reports in voller Länge.</summary>
    private sealed class Kanal(SafeFileHandle h, int eingabe, int ausgabe) : IBaltechHidKanal
    {
        /// <summary>
        /// A buffer size of 0 disables FileStream buffering, so each Write and each ReadAsync goes
        /// straight to the device.
        /// </summary>
        private readonly FileStream _strom = new(h, FileAccess.ReadWrite, 0, isAsync: true);

        public void Schreibe(byte[] report)
        {
            // Shorter reports are zero-padded to the full output length: a 10-byte report with
            // ausgabe 65 is written as 65 bytes, while a longer report keeps its length.
            var voll = new byte[Math.Max(ausgabe, report.Length)];
            report.CopyTo(voll, 0);
            _strom.Write(voll, 0, voll.Length);
        }

        public byte[]? Lese(int fristMs)
        {
            // The buffer holds a full input report, with at least 2 bytes.
            var puffer = new byte[Math.Max(eingabe, 2)];
            // Deadlines below 1 ms are raised to 1 ms, and the token cancels the pending
            // overlapped read.
            using var frist = new CancellationTokenSource(Math.Max(1, fristMs));
            try
            {
                // Blocking on the async read keeps Lese synchronous for the caller.
                var n = _strom.ReadAsync(puffer, frist.Token).AsTask().GetAwaiter().GetResult();
                return n > 0 ? puffer[..n] : null;
            }
            catch (OperationCanceledException)
            {
                // A read that is cancelled by the deadline means no report arrived in time.
                return null;
            }
        }

        /// <summary>
        /// Disposing the FileStream also closes the handle that it owns.
        /// </summary>
        public void Dispose() => _strom.Dispose();
    }

    /// <summary>
    /// Win32 values for SetupDiGetClassDevs, CreateFile and the HidP success status.
    /// </summary>
    private const uint DigcfPresent = 0x2;
    private const uint DigcfDeviceInterface = 0x10;
    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint FileShareLesenSchreiben = 0x3;
    private const uint OpenExisting = 3;
    private const uint FileFlagOverlapped = 0x40000000;
    private const int HidpStatusOk = 0x00110000;

    /// <summary>
    /// Mirrors SP_DEVICE_INTERFACE_DATA, and Groesse is its cbSize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct GeraeteSchnittstelle
    {
        public int Groesse;
        public Guid Klasse;
        public int Merker;
        public IntPtr Reserviert;
    }

    /// <summary>
    /// Mirrors HIDD_ATTRIBUTES, and Groesse must be set before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct HidMerkmale
    {
        public int Groesse;
        public ushort Hersteller;
        public ushort Produkt;
        public ushort Version;
    }

    /// <summary>
    /// Mirrors HIDP_CAPS, in which the report lengths include the report-ID byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct HidFaehigkeiten
    {
        public ushort Verwendung;
        public ushort VerwendungsSeite;
        public ushort EingabeLaenge;
        public ushort AusgabeLaenge;
        public ushort FeatureLaenge;
        /// <summary>17 reservierte Felder und die zehn Zaehler der Faehigkeiten.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 27)]
        public ushort[] Rest;
    }

    [DllImport("hid.dll")]
    private static extern void HidD_GetHidGuid(out Guid klasse);

    [DllImport("hid.dll")]
    private static extern bool HidD_GetAttributes(SafeFileHandle h, ref HidMerkmale merkmale);

    [DllImport("hid.dll")]
    private static extern bool HidD_GetPreparsedData(SafeFileHandle h, out IntPtr daten);

    [DllImport("hid.dll")]
    private static extern bool HidD_FreePreparsedData(IntPtr daten);

    [DllImport("hid.dll")]
    private static extern int HidP_GetCaps(IntPtr daten, out HidFaehigkeiten faehigkeiten);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevsW(ref Guid klasse, IntPtr aufzaehler, IntPtr fenster, uint flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInterfaces(IntPtr liste, IntPtr geraet, ref Guid klasse, uint index,
        ref GeraeteSchnittstelle schnittstelle);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiGetDeviceInterfaceDetailW(IntPtr liste, ref GeraeteSchnittstelle schnittstelle,
        IntPtr detail, uint groesse, out uint noetig, IntPtr geraet);

    [DllImport("setupapi.dll")]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr liste);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string pfad, uint zugriff, uint teilen, IntPtr sicherheit,
        uint anlegen, uint flags, IntPtr vorlage);
}
