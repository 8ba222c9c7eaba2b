// Platzhalter fuer pcsc-sharp: die Aufrufe in libpcsclite (PC/SC-Lite, Dienst pcscd).
// Unter PC/SC-Lite sind DWORD und LONG "unsigned long"/"long": 8 Byte auf 64-Bit-Linux, 4 Byte auf 32 Bit.
using System.Runtime.InteropServices;

namespace PCSC;

internal static unsafe class Nativ
{
    private const string Lib = "libpcsclite.so.1";

    public const uint Erfolg = 0;
    public const uint Unendlich = 0xFFFFFFFF;
    public const uint KarteLassen = 0; // SCARD_LEAVE_CARD

    // Zustandsbits von SCARD_READERSTATE.
    public const uint ZustandUnbekanntGemeldet = 0x0000; // SCARD_STATE_UNAWARE
    public const uint ZustandGeaendert = 0x0002;
    public const uint ZustandKarteDa = 0x0020;

    /// <summary>SCARD_READERSTATE von PC/SC-Lite (ATR-Puffer 33 Byte).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct LeserZustand
    {
        public IntPtr Leser;
        public IntPtr Nutzerdaten;
        public nuint Bisher;
        public nuint Jetzt;
        public nuint AtrLaenge;
        public fixed byte Atr[33];
    }

    /// <summary>SCARD_IO_REQUEST: Protokoll und Groesse der Struktur.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct IoAnfrage
    {
        public nuint Protokoll;
        public nuint Laenge;
    }

    [DllImport(Lib)]
    public static extern nint SCardEstablishContext(nuint scope, IntPtr r1, IntPtr r2, out nint kontext);

    [DllImport(Lib)]
    public static extern nint SCardReleaseContext(nint kontext);

    [DllImport(Lib)]
    public static extern nint SCardListReaders(nint kontext, byte* gruppen, byte* leser, ref nuint laenge);

    [DllImport(Lib)]
    public static extern nint SCardGetStatusChange(nint kontext, nuint frist, LeserZustand* zustaende, nuint anzahl);

    [DllImport(Lib)]
    public static extern nint SCardCancel(nint kontext);

    [DllImport(Lib)]
    public static extern nint SCardConnect(nint kontext, [MarshalAs(UnmanagedType.LPUTF8Str)] string leser,
        nuint teilen, nuint protokolle, out nint karte, out nuint aktivesProtokoll);

    [DllImport(Lib)]
    public static extern nint SCardDisconnect(nint karte, nuint verbleib);

    [DllImport(Lib)]
    public static extern nint SCardTransmit(nint karte, IoAnfrage* senden, byte* daten, nuint laenge,
        IoAnfrage* empfangen, byte* antwort, ref nuint antwortLaenge);

    /// <summary>Der Rueckgabewert (LONG) als PC/SC-Fehlercode (die unteren 32 Bit).</summary>
    public static SCardError Code(nint rueckgabe) => (SCardError)unchecked((uint)rueckgabe);

    /// <summary>Wirft die passende Ausnahme, wenn der Aufruf nicht gelang.</summary>
    public static void Pruefe(nint rueckgabe, string aufruf)
    {
        var code = Code(rueckgabe);
        if (code != SCardError.Success)
            throw Exceptions.PCSCException.Fuer(code, aufruf);
    }
}
