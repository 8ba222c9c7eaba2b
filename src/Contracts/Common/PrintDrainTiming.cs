namespace Zenrono.Api.Contracts.Common;

/// <summary>
/// Wie lange ein Bondrucker nach dem Empfang eines Auftrags noch mit dessen Abarbeitung
/// beschaeftigt ist. Die Leitungszeit (serielle Uebertragung) ist nicht enthalten, die
/// rechnet der Aufrufer selbst dazu.
/// </summary>
public static class PrintDrainTiming
{
    /// <summary>Sockel je Auftrag: Papiertransport, Schnitt.</summary>
    public const int GrundMs = 100;

    /// <summary>Zuschlag je angefangenem Kilobyte Auftragsgroesse.</summary>
    public const int JeKilobyteMs = 50;

    /// <summary>Obergrenze, damit ein grosser Auftrag den Port nicht beliebig lange haelt.</summary>
    public const int HoechstMs = 5000;

    /// <summary>
    /// Nachlauf in Millisekunden fuer einen Auftrag von <paramref name="bytes"/> Bytes:
    /// ohne Daten kein Nachlauf, sonst Sockel plus Zuschlag je angefangenem Kilobyte,
    /// hoechstens <see cref="HoechstMs"/>.
    /// </summary>
    public static int ComputeDrainDelayMs(int bytes)
    {
        if (bytes <= 0)
            return 0;
        var kilobytes = (bytes + 1023L) / 1024;
        return (int)Math.Min(HoechstMs, GrundMs + kilobytes * JeKilobyteMs);
    }
}
