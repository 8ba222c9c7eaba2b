using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace PrisaVan.Services.WindowsDrucker;

/// <summary>
/// Druckt roh per Winspool.drv: StartDoc(RAW) → WritePrinter. Der Treiber erzeugt
/// aus den rohen ESC/POS-Bytes den Druckjob; jede Ziel-Art (LPT, USB, TCP, Ablage)
/// ist dem Spooler überlassen.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WinspoolDruckSchreiber : IWindowsDruckSchreiber
{
    // EnumPrinters-Stufe 4 liefert nur Namen und Attribute (MSDN).
    private const uint EnumLocal = 2;            // PRINTER_ENUM_LOCAL
    private const uint EnumConnections = 4;      // PRINTER_ENUM_CONNECTIONS
    private const int ErrorInvalidPrinterName = 1801;
    private const int ErrorInvalidDatatype = 1804;

    public bool Verfuegbar => System.OperatingSystem.IsWindows();

    public IReadOnlyList<string> InstallierteDrucker()
    {
        // A first call with no buffer only asks the spooler for the byte count it needs; its false
        // return is expected and ignored.
        EnumPrintersW(EnumLocal | EnumConnections, null, 4, nint.Zero, 0,
            out var bedarf, out _);
        // Zero needed bytes means no local or connected printers, so an empty list comes back
        // without allocating.
        if (bedarf == 0) return [];

        var puffer = Marshal.AllocHGlobal((int)bedarf);
        try
        {
            // The list can change between the two calls; a larger need now makes this call fail
            // and raises a Win32Exception.
            if (!EnumPrintersW(EnumLocal | EnumConnections, null, 4, puffer, bedarf,
                    out _, out var anzahl))
            {
                throw new System.ComponentModel.Win32Exception(
                    Marshal.GetLastWin32Error(), "Windows-Druckerliste nicht lesbar");
            }

            var groesse = Marshal.SizeOf<PrinterInfo4>();
            var namen = new List<string>();
            // Each PRINTER_INFO_4 sits back to back at the start of the buffer; its string
            // pointers point further into the same buffer, so it must stay allocated until every
            // entry is read.
            for (var i = 0; i < (long)anzahl; i++)
            {
                var info = Marshal.PtrToStructure<PrinterInfo4>(puffer + i * groesse);
                if (!string.IsNullOrWhiteSpace(info.PrinterName))
                    namen.Add(info.PrinterName);
            }
            // A printer seen both as local and as connection appears once, compared and sorted
            // without regard to case.
            return
            [
                .. namen
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            ];
        }
        finally
        {
            Marshal.FreeHGlobal(puffer);
        }
    }

    public WindowsDruckErgebnis Schreibe(string druckerName, byte[] daten, string dokumentName)
    {
        // A failed open leaves no handle, so it returns before the try whose finally closes the
        // handle.
        if (!OpenPrinterW(druckerName, out var drucker, nint.Zero))
        {
            var fehler = Marshal.GetLastWin32Error();
            // An unknown name gets its own short message; any other error carries the system text
            // and the code.
            if (fehler == ErrorInvalidPrinterName)
                return WindowsDruckErgebnis.Fehlgeschlagen(
                    $"Drucker {druckerName} nicht gefunden");
            return WindowsDruckErgebnis.Fehlgeschlagen(
                $"Drucker {druckerName} nicht zu oeffnen: " +
                $"{new System.ComponentModel.Win32Exception(fehler).Message} ({fehler})");
        }

        try
        {
            // Hat der Spooler den Drucker angehalten, nimmt er nichts mehr an —
            // StartDocPrinter endete vor Zeiten mit Erfolg, der Zettel blieb aber weg.
            var sperrgrund = LeseSperrgrund(drucker, druckerName);
            if (sperrgrund is not null)
                return WindowsDruckErgebnis.Fehlgeschlagen(sperrgrund);

            var dokument = new DocInfo1
            {
                DocName = dokumentName,
                OutputFile = null,
                Datatype = "RAW"
            };
            // Datatype RAW hands the bytes to the driver unchanged; a driver that only takes
            // rendered pages refuses with 1804.
            var docId = StartDocPrinterW(drucker, 1, ref dokument);
            if (docId == 0)
            {
                var fehler = Marshal.GetLastWin32Error();
                // A refused start leaves no job to abort, so this is a clear failure, not the
                // uncertain result of Abbruch.
                return fehler == ErrorInvalidDatatype
                    ? WindowsDruckErgebnis.Fehlgeschlagen(
                        $"Der Treiber von Drucker {druckerName} nimmt keine RAW-Daten an " +
                        $"(Fehler {fehler}); ein Bondrucker-Treiber oder \"Generic / Text Only\" ist noetig.")
                    : WindowsDruckErgebnis.Fehlgeschlagen(
                        $"Drucker {druckerName}: Druckauftrag nicht begonnen: " +
                        $"{new System.ComponentModel.Win32Exception(fehler).Message} ({fehler})");
            }

            if (!StartPagePrinter(drucker))
                return Abbruch(drucker, druckerName, "Seite nicht begonnen");

            // WritePrinter takes an unmanaged pointer, so the bytes are copied into native memory
            // freed right after the write.
            var puffer = Marshal.AllocHGlobal(daten.Length);
            try
            {
                Marshal.Copy(daten, 0, puffer, daten.Length);
                if (!WritePrinter(drucker, puffer, daten.Length, out var geschrieben))
                    return Abbruch(drucker, druckerName,
                        "Schreiben in den Spooler gescheitert");
                // A partial write counts as failure too; the job is aborted rather than printing a
                // cut receipt.
                if (geschrieben != daten.Length)
                    return Abbruch(drucker, druckerName,
                        $"nur {geschrieben} von {daten.Length} Bytes geschrieben");
            }
            finally
            {
                Marshal.FreeHGlobal(puffer);
            }

            if (!EndPagePrinter(drucker))
                return Abbruch(drucker, druckerName, "Seite nicht abgeschlossen");

            // EndDocPrinter endet mit Erfolg, sobald der Spooler die Daten angenommen
            // hat; der Treiber schickt sie danach ohne weitere Rueckmeldung zum Kopf.
            return EndDocPrinter(drucker)
                ? WindowsDruckErgebnis.Ok
                : Abbruch(drucker, druckerName, "Dokument nicht abgeschlossen");
        }
        finally
        {
            ClosePrinter(drucker);
        }
    }

    /// <summary>
    /// Used only after the job has started, so the outcome is reported as uncertain rather than
    /// failed.
    /// </summary>
    private static WindowsDruckErgebnis Abbruch(nint drucker, string druckerName, string was)
    {
        // The last error is read first, because AbortPrinter may overwrite it.
        var fehler = Marshal.GetLastWin32Error();
        AbortPrinter(drucker);
        return WindowsDruckErgebnis.Ungewiss(
            $"Drucker {druckerName}: {was}: " +
            $"{new System.ComponentModel.Win32Exception(fehler).Message} ({fehler})");
    }

    /// <summary>Sperrgrund des Druckers, oder null, wenn er Jobs annimmt (GetPrinter Stufe 2).</summary>
    private static string? LeseSperrgrund(nint drucker, string druckerName)
    {
        // Same two-step size query as for the list; any failure is treated as not blocked, so
        // printing is still tried.
        GetPrinterW(drucker, 2, nint.Zero, 0, out var bedarf);
        if (bedarf == 0) return null;
        var puffer = Marshal.AllocHGlobal((int)bedarf);
        try
        {
            if (!GetPrinterW(drucker, 2, puffer, bedarf, out _)) return null;
            // Only Attributes and Status are used; the field order must follow PRINTER_INFO_2
            // exactly or those two land on other fields.
            var info = Marshal.PtrToStructure<PrinterInfo2>(puffer);
            return WindowsDruckerStatus.Sperrgrund(druckerName, info.Attributes, info.Status);
        }
        finally
        {
            Marshal.FreeHGlobal(puffer);
        }
    }

    /// <summary>
    /// Field order and Unicode strings follow DOC_INFO_1 for the W call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        public string DocName;
        public string? OutputFile;
        public string? Datatype;
    }

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinterW(string name, out nint drucker, nint vorgabe);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(nint drucker);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint StartDocPrinterW(nint drucker, uint stufe, ref DocInfo1 dokument);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(nint drucker);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(nint drucker, nint bytes, int anzahl, out int geschrieben);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(nint drucker);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(nint drucker);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool AbortPrinter(nint drucker);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo2
    {
        public string? ServerName;
        public string? PrinterName;
        public string? ShareName;
        public string? PortName;
        public string? DriverName;
        public string? Comment;
        public string? Location;
        public nint DevMode;
        public string? SepFile;
        public string? PrintProcessor;
        public string? Datatype;
        public string? Parameters;
        public nint SecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint Jobs;
        public uint AveragePpm;
    }

    /// <summary>
    /// Layout follows PRINTER_INFO_4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo4
    {
        public string? PrinterName;
        public string? ServerName;
        public uint Attributes;
    }

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetPrinterW(nint drucker, uint stufe, nint puffer,
        uint groesse, out uint gebraucht);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool EnumPrintersW(uint flags, string? name, uint stufe,
        nint puffer, uint groesse, out uint gebraucht, out uint anzahl);
}
