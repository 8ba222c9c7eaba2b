// Platzhalter fuer pcsc-sharp: Kontext zum Kartendienst (SCardEstablishContext), Leserliste und Verbindung.
using System.Text;
using PCSC.Exceptions;

namespace PCSC;

/// <summary>Baut Kontexte zum Kartendienst.</summary>
public interface IContextFactory
{
    ISCardContext Establish(SCardScope scope);
}

/// <summary>Ein Kontext zum Kartendienst; Freigeben beendet ihn (SCardReleaseContext).</summary>
public interface ISCardContext : IDisposable
{
    /// <summary>Die Namen der angeschlossenen Leser; leer, wenn keiner da ist.</summary>
    string[] GetReaders();

    /// <summary>Verbindet mit der Karte im Leser; wirft, wenn keine Karte darin liegt.</summary>
    ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol);
}

public sealed class ContextFactory : IContextFactory
{
    public static ContextFactory Instance { get; } = new();

    public ISCardContext Establish(SCardScope scope)
    {
        Nativ.Pruefe(Nativ.SCardEstablishContext((nuint)scope, IntPtr.Zero, IntPtr.Zero, out var kontext),
            "SCardEstablishContext");
        return new SCardContext(kontext);
    }
}

internal sealed unsafe class SCardContext(nint kontext) : ISCardContext
{
    private nint _kontext = kontext;

    public string[] GetReaders()
    {
        nuint laenge = 0;
        var r = Nativ.SCardListReaders(_kontext, null, null, ref laenge);
        // Kein Leser ist eine gueltige Antwort: die Liste ist dann leer.
        if (Nativ.Code(r) == SCardError.NoReadersAvailable)
            return [];
        Nativ.Pruefe(r, "SCardListReaders");

        var puffer = new byte[(int)laenge];
        fixed (byte* p = puffer)
        {
            r = Nativ.SCardListReaders(_kontext, null, p, ref laenge);
        }
        if (Nativ.Code(r) == SCardError.NoReadersAvailable)
            return [];
        Nativ.Pruefe(r, "SCardListReaders");

        // Mehrfach-Zeichenkette: Namen mit NUL getrennt, am Ende ein zweites NUL.
        return Encoding.UTF8.GetString(puffer, 0, (int)laenge)
            .Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    public ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol)
    {
        Nativ.Pruefe(Nativ.SCardConnect(_kontext, readerName, (nuint)mode, (nuint)preferredProtocol,
            out var karte, out var protokoll), "SCardConnect");
        return new CardReader(karte, (SCardProtocol)protokoll);
    }

    public void Dispose()
    {
        var kontext = _kontext;
        if (kontext == 0)
            return;
        _kontext = 0;
        Nativ.Pruefe(Nativ.SCardReleaseContext(kontext), "SCardReleaseContext");
    }
}
