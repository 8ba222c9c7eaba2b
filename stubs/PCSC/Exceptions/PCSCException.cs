// Platzhalter fuer pcsc-sharp: die Ausnahmen eines fehlgeschlagenen PC/SC-Aufrufs.
namespace PCSC.Exceptions;

/// <summary>Ein PC/SC-Aufruf ist fehlgeschlagen; <see cref="SCardError"/> nennt den Code.</summary>
public class PCSCException : Exception
{
    public SCardError SCardError { get; }

    public PCSCException(SCardError fehler, string? meldung = null)
        : base(meldung ?? $"PC/SC-Fehler 0x{(uint)fehler:X8} ({fehler})")
    {
        SCardError = fehler;
    }

    /// <summary>Die Ausnahme zu einem Code: fehlender Kartendienst und fehlende Leser eigens.</summary>
    internal static PCSCException Fuer(SCardError fehler, string aufruf)
    {
        var text = $"{aufruf}: PC/SC-Fehler 0x{(uint)fehler:X8} ({fehler})";
        return fehler switch
        {
            SCardError.NoService or SCardError.ServiceStopped => new NoServiceException(fehler, text),
            SCardError.NoReadersAvailable => new NoReadersAvailableException(fehler, text),
            _ => new PCSCException(fehler, text),
        };
    }
}

/// <summary>Der Kartendienst (pcscd) laeuft nicht oder wurde beendet.</summary>
public class NoServiceException(SCardError fehler, string? meldung = null) : PCSCException(fehler, meldung);

/// <summary>Am Kartendienst ist kein Leser angeschlossen.</summary>
public class NoReadersAvailableException(SCardError fehler, string? meldung = null) : PCSCException(fehler, meldung);
