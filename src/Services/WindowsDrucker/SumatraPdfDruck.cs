/*
 * Prints a PDF byte array on an installed Windows printer by starting an external PDF program with
 * print-to and silent arguments. The steps run in a fixed order, and each failed check returns a
 * PdfDruckErgebnis with a fixed code instead of throwing. First the printer name is checked, then
 * the executable is located (a configured path first, otherwise the candidate folders), then the
 * name is matched against the installed printer list. Only after that are the bytes written to a
 * uniquely named temp file and the program run under a 90-second limit, with success judged by its
 * exit code. Exceptions from writing or running are not caught here, but the temp file is removed
 * in every case.
 */
using PrisaVan.Interfaces;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services.WindowsDrucker;

// Druckt PDF-Bytes schweigend ueber SumatraPDF (-print-to <Drucker> -silent).
// Erfolg oder Misserfolg wird ueber den Prozess-Rueckgabewert bewertet.
public sealed class SumatraPdfDruck
{
    /// <summary>Pfad der SumatraPDF-Datei relativ zum Programmordner.</summary>
    public static readonly string RelativerPfad =
        Path.Combine("third-party", "SumatraPDF", "SumatraPDF.exe");

    /// <summary>Harte Zeitgrenze fuer den SumatraPDF-Aufruf.</summary>
    public static readonly TimeSpan Zeitlimit = TimeSpan.FromSeconds(90);

    private readonly IOsToolsService _os;
    private readonly IWindowsDruckSchreiber _drucker;
    /// <summary>
    /// Invoked on every print call, so a changed configured path takes effect without building a
    /// new instance.
    /// </summary>
    private readonly Func<string> _konfigPfad;
    /// <summary>
    /// Program folder from which the fallback candidate paths are derived.
    /// </summary>
    private readonly string _basis;
    /// <summary>
    /// Folder that receives the short-lived PDF file passed to the external program.
    /// </summary>
    private readonly string _temp;
    private readonly ILogger<SumatraPdfDruck> _logger;

    public SumatraPdfDruck(IOsToolsService os, IWindowsDruckSchreiber drucker,
        Func<string> konfigPfad, string basis, string temp,
        ILogger<SumatraPdfDruck> logger)
    {
        _os = os;
        _drucker = drucker;
        _konfigPfad = konfigPfad;
        _basis = basis;
        _temp = temp;
        _logger = logger;
    }

    /// <summary>Kandidaten: Programmordner selbst, dann die Geschwisterordner dikascore und core.</summary>
    public static IEnumerable<string> Kandidaten(string basis)
    {
        // Trailing separators are trimmed so GetDirectoryName yields the real parent: "C:\App\"
        // becomes "C:\App", whose parent is "C:\".
        var programm = basis.TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var eltern = Path.GetDirectoryName(programm);
        yield return Path.Combine(programm, RelativerPfad);
        // Without a parent folder, only the candidate inside the program folder is offered.
        if (eltern is null)
        {
            yield break;
        }
        yield return Path.Combine(eltern, "dikascore", RelativerPfad);
        yield return Path.Combine(eltern, "core", RelativerPfad);
    }

    /// <summary>Eine angegebene SumatraExe gilt vorrangig und wird NICHT durch Rahmen-Kandidaten ersetzt.
    /// Gibt null zurueck, wenn nichts Ausfuehrbares gefunden wird (wird zu SUMATRA_FEHLT).</summary>
    public static string FindeProgramm(string konfigPfad, string basis, Func<string, bool> existiert)
    {
        // A configured path is exclusive: if it is set but the file does not exist, the result is
        // null and the candidates are not tried.
        if (!string.IsNullOrWhiteSpace(konfigPfad))
        {
            return existiert(konfigPfad) ? konfigPfad : null;
        }
        // The iterator is lazy, so candidates are checked in order and the search stops at the
        // first one for which existiert returns true.
        return Kandidaten(basis).FirstOrDefault(existiert);
    }

    public async Task<PdfDruckErgebnis> DruckeAsync(string druckerName, byte[] pdf)
    {
        // Blank names, names longer than 260 characters and names with control characters are
        // rejected before any file or process work, using the same code as an unknown printer.
        if (string.IsNullOrWhiteSpace(druckerName) || druckerName.Length > 260
            || druckerName.Any(char.IsControl))
        {
            return new PdfDruckErgebnis(false, "DRUCKER_NICHT_GEFUNDEN",
                "Es ist kein gueltiger Druckername angegeben.");
        }
        // File.Exists is passed as the existence test; other callers can supply their own test.
        var programm = FindeProgramm(_konfigPfad(), _basis, File.Exists);
        if (programm is null)
        {
            return new PdfDruckErgebnis(false, "SUMATRA_FEHLT",
                "SumatraPDF fehlt. Die Installation ist unvollstaendig - bitte DiKAS neu installieren "
                + "oder aktualisieren.");
        }
        IReadOnlyList<string> drucker;
        try
        {
            drucker = _drucker.InstallierteDrucker();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Windows-Druckerliste nicht lesbar.");
            return new PdfDruckErgebnis(false, "DRUCKERLISTE_NICHT_LESBAR",
                "Die Windows-Druckerliste ist nicht lesbar.");
        }
        // The match ignores case, and the spelling Windows reports is used from here on. For
        // example, "hp laser" finds "HP Laser", and "HP Laser" is what goes into the arguments and
        // messages.
        var name = drucker.FirstOrDefault(n => string.Equals(n, druckerName, StringComparison.OrdinalIgnoreCase));
        if (name is null)
        {
            return new PdfDruckErgebnis(false, "DRUCKER_NICHT_GEFUNDEN",
                $"Der Drucker '{druckerName}' ist in Windows nicht installiert.");
        }

        // The GUID in "N" format adds 32 hex digits, so concurrent print calls never share a file
        // name.
        var datei = Path.Combine(_temp, "dikas-a4-" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            await File.WriteAllBytesAsync(datei, pdf);
            // Each argument is a separate array item, so a printer name with spaces stays one
            // argument. -exit-when-done lets the process end, so its exit code can be judged
            // within Zeitlimit.
            var ergebnis = await _os.RunProgAsync(programm,
                new[] { "-print-to", name, "-silent", "-exit-when-done", datei }, null, Zeitlimit);
            // Any exit code other than zero counts as failure; the message notes that the code is
            // a count of failed files, not a cause.
            if (ergebnis.ExitCode != 0)
            {
                _logger.LogWarning("SumatraPDF endete mit Exitcode {Code} beim Druck an '{Drucker}': {Fehler}",
                    ergebnis.ExitCode, name, ergebnis.Error);
                return new PdfDruckErgebnis(false, "SUMATRA_ERROR",
                    $"SumatraPDF-Fehler (Exitcode {ergebnis.ExitCode}) beim Druck an '{name}'. "
                    + "SumatraPDF meldet die Zahl der gescheiterten Dateien, nicht die Ursache.");
            }
            return new PdfDruckErgebnis(true, "OK", $"PDF an '{name}' gesendet");
        }
        finally
        {
            // The existence check covers the case where the write failed before the file was
            // created.
            if (File.Exists(datei))
            {
                File.Delete(datei);
            }
        }
    }
}
