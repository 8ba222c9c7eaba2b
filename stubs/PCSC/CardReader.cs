// Platzhalter fuer pcsc-sharp: eine Verbindung zur Karte (SCardConnect) und der APDU-Austausch (SCardTransmit).
namespace PCSC;

/// <summary>Eine Verbindung zur Karte in einem Leser; Freigeben trennt sie und laesst die Karte liegen.</summary>
public interface ICardReader : IDisposable
{
    /// <summary>Sendet eine APDU und gibt die Anzahl der empfangenen Bytes im Antwortpuffer zurueck.</summary>
    int Transmit(byte[] sendBuffer, byte[] receiveBuffer);
}

internal sealed unsafe class CardReader(nint karte, SCardProtocol protokoll) : ICardReader
{
    private nint _karte = karte;

    public int Transmit(byte[] sendBuffer, byte[] receiveBuffer)
    {
        var anfrage = new Nativ.IoAnfrage { Protokoll = (nuint)protokoll, Laenge = (nuint)sizeof(Nativ.IoAnfrage) };
        nuint empfangen = (nuint)receiveBuffer.Length;
        nint r;
        fixed (byte* senden = sendBuffer)
        fixed (byte* antwort = receiveBuffer)
        {
            r = Nativ.SCardTransmit(_karte, &anfrage, senden, (nuint)sendBuffer.Length, null, antwort, ref empfangen);
        }
        Nativ.Pruefe(r, "SCardTransmit");
        return (int)empfangen;
    }

    public void Dispose()
    {
        var karte = _karte;
        if (karte == 0)
            return;
        _karte = 0;
        Nativ.Pruefe(Nativ.SCardDisconnect(karte, Nativ.KarteLassen), "SCardDisconnect");
    }
}
