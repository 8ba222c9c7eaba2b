/*
 * Plain data holders for device state. NextStatus is an immutable record with a shared default
 * instance, while the NFC classes are mutable and carry a card scan result, reader status with
 * live health counters, and card format settings. NfcKartenformatWunsch uses nullable flags, so an
 * unset option stays distinct from false.
 */
namespace PrisaVan.Models;

public sealed record NextStatus(bool Active, bool Converting, string? Reason)
{
    /// <summary>
    /// Shared default with both flags false and no reason; records compare by value, so any
    /// new(false, false, null) equals it.
    /// </summary>
    public static readonly NextStatus Unbekannt = new(false, false, null);
}

/// <summary>
/// Ergebnis eines NFC-Kartenscans
/// </summary>
public class NfcResponse
{
    /// <summary>
    /// Id and Key start as the text "0" and Card as 0, not null.
    /// </summary>
    public string Id { get; set; } = "0";
    public string Key { get; set; } = "0";
    public int Card { get; set; } = 0;
    public string C { get; set; } = string.Empty;
    public string? Message { get; set; }
}

public class NfcStatusResponse
{
    public bool IsConnected { get; set; }
    /// <summary>
    /// Unlike the other strings in this class, SerialPort has no initializer, so it stays null
    /// until it is set.
    /// </summary>
    public string SerialPort { get; set; }
    public string ReaderType { get; set; } = "";
    public string ReaderMode { get; set; } = "";
    public string LastCardId { get; set; } = "0";
    public string KartenFormat { get; set; } = "zenrono";
    public string ByteReihenfolge { get; set; } = "lsb";
    // Live-Gesundheit
    public bool? Antwortet { get; set; }
    public DateTime? LetzteAntwortUtc { get; set; }
    public int Neuoeffnungen { get; set; }
    public string? LetzterNeuoeffnungsGrund { get; set; }
    public DateTime? LetzteNeuoeffnungUtc { get; set; }
    public int VerloreneAntworten { get; set; }
    public string? HidUmstellung { get; set; }
    public DateTime? HidUmgestelltUtc { get; set; }
}

public class NfcKartenformat
{
    public string Format { get; set; } = "zenrono";
    public string ByteReihenfolge { get; set; } = "lsb";
    public bool Zah { get; set; } = false;
    public bool MsbZuerst { get; set; } = false;
}

public class NfcKartenformatWunsch
{
    public bool? MsbZuerst { get; set; }
    public bool? Zah { get; set; }
}
