// Platzhalter fuer pcsc-sharp: die Aufzaehlungen mit den Werten der PC/SC-Schnittstelle (pcsclite.h).
namespace PCSC;

/// <summary>Geltungsbereich eines Kontexts (SCARD_SCOPE_*).</summary>
public enum SCardScope
{
    User = 0,
    Terminal = 1,
    System = 2,
}

/// <summary>Teilen der Karte mit anderen Anwendungen (SCARD_SHARE_*).</summary>
public enum SCardShareMode
{
    Exclusive = 1,
    Shared = 2,
    Direct = 3,
}

/// <summary>Uebertragungsprotokolle (SCARD_PROTOCOL_*).</summary>
[Flags]
public enum SCardProtocol
{
    Unset = 0,
    T0 = 1,
    T1 = 2,
    Raw = 4,
    Any = T0 | T1,
}

/// <summary>PC/SC-Rueckgabecodes, soweit hier unterschieden.</summary>
public enum SCardError : uint
{
    Success = 0,
    Cancelled = 0x80100002,
    InvalidHandle = 0x80100003,
    InsufficientBuffer = 0x80100008,
    UnknownReader = 0x80100009,
    Timeout = 0x8010000A,
    NoSmartcard = 0x8010000C,
    NoService = 0x8010001D,
    ServiceStopped = 0x8010001E,
    NoReadersAvailable = 0x8010002E,
    RemovedCard = 0x80100069,
}
