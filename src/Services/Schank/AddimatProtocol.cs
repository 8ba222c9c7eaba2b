/*
 * Drives an Addimat dispensing unit over a serial link through the send-and-wait delegate that
 * SetPortHandler installs; until it is set, both SendBookingAsync and GetBookingsAsync return
 * false. Each exchange starts with an ENQ that must be answered with ACK, then sends a telegram
 * that FormatCommand frames as STX, ASCII payload, ETX and an XOR checksum. Outgoing bookings are
 * written into fixed-width fields with FormatNumber. Incoming ones are read by ParseBookingData
 * and raised through BookingReceived.
 */
using PrisaVan.Interfaces;
using PrisaVan.Models;

namespace PrisaVan.Services.Schank;

/// <summary>
/// Addimat serial protocol for Addimat schankanlage.
/// </summary>
public class AddimatProtocol : ISchankProtocol
{
    private const byte STX = 0x02;
    private const byte ETX = 0x03;
    private const byte ENQ = 0x05;
    private const byte ACK = 0x06;
    private const byte NAK = 0x15;

    private readonly ILogger<AddimatProtocol> _logger;
    private Func<byte[], Task<byte[]>>? _sendFunc;

    public string Name => "Addimat";

    public event Action<PluBooking>? BookingReceived;

    public AddimatProtocol(ILogger<AddimatProtocol> logger)
    {
        _logger = logger;
    }

    public void SetPortHandler(Func<byte[], Task<byte[]>> sendFunc)
    {
        _sendFunc = sendFunc;
    }

    /// <summary>
    /// Returns true as soon as any byte in the chunk is ETX, ACK or NAK; an empty array gives
    /// false.
    /// </summary>
    public bool HandleResponse(byte[] data)
    {
        foreach (var b in data)
        {
            if (b == ETX || b == ACK || b == NAK)
                return true;
        }
        return false;
    }

    public async Task<bool> SendBookingAsync(PluBooking booking, CancellationToken cancellationToken = default)
    {
        if (_sendFunc == null) return false;

        // The count field carries no sign, so a negative count is sent as its magnitude with "-"
        // in front. Example: Kellner 7, PLU 123, Count -2 gives "/00700123-00002".
        var sign = "+";
        var count = booking.Count;
        if (count < 0)
        {
            count = -count;
            sign = "-";
        }

        var s = $"/{FormatNumber(booking.Kellner, 3)}{FormatNumber(booking.PLU, 5)}{sign}{FormatNumber(count, 5)}";
        _logger.LogDebug("Send CMD: {Command}", s);

        var cmdBytes = FormatCommand(s);

        // ENQ handshake
        byte[]? response;
        response = await _sendFunc(new[] { ENQ });
        if (response == null || response.Length == 0 || response[0] != ACK)
        {
            _logger.LogWarning("No ACK after ENQ");
            return false;
        }

        // Send command
        response = await _sendFunc(cmdBytes);
        if (response == null || response.Length == 0) return false;

        switch (response[0])
        {
            case ACK:
                _logger.LogDebug("Booking OK");
                // Only an ACK as the first reply byte marks the booking done; NAK, other bytes and
                // empty replies leave IsDone unchanged.
                booking.IsDone = true;
                return true;
            case NAK:
                _logger.LogWarning("Booking NAK");
                return false;
            default:
                _logger.LogWarning("Booking unknown response: {Response}", response[0]);
                return false;
        }
    }

    public async Task<bool> GetBookingsAsync(CancellationToken cancellationToken = default)
    {
        if (_sendFunc == null) return false;

        var cmdBytes = FormatCommand("K");

        byte[]? response;
        response = await _sendFunc(new[] { ENQ });
        if (response == null || response.Length == 0 || response[0] != ACK)
            return false;

        response = await _sendFunc(cmdBytes);
        if (response == null || response.Length == 0) return false;

        // An STX reply carries a booking. The unit gets an ACK only when that booking parsed, yet
        // true is returned for any STX reply. A plain ACK means nothing is pending.
        switch (response[0])
        {
            case STX:
                var booking = ParseBookingData(response);
                if (booking != null)
                {
                    BookingReceived?.Invoke(booking);
                    await _sendFunc(new[] { ACK });
                }
                return true;
            case ACK:
                return false;
            case NAK:
                _logger.LogWarning("Get bookings NAK");
                return false;
            default:
                return false;
        }
    }

    private PluBooking? ParseBookingData(byte[] data)
    {
        try
        {
            var s = System.Text.Encoding.ASCII.GetString(data);
            // Index 0 is the STX byte; the waiter sits at 1-3, table at 4-8, PLU at 9-13, count at
            // 14-18 and the sign at 19, so at least 20 characters are needed. A non-numeric field
            // throws and is caught, giving null.
            if (s.Length < 20) return null;

            var booking = new PluBooking
            {
                Kellner = int.Parse(s.Substring(1, 3)),
                Tisch = int.Parse(s.Substring(4, 5)),
                PLU = int.Parse(s.Substring(9, 5)),
                Count = int.Parse(s.Substring(14, 5)),
                Date = DateTime.Now
            };

            if (s.Length > 19 && s[19] == '-')
            {
                booking.Count = -booking.Count;
            }

            return booking;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error parsing booking data");
            return null;
        }
    }

    private byte[] FormatCommand(string s)
    {
        var buffer = new List<byte>();
        buffer.Add(STX);

        // The checksum is the XOR of every payload byte and ETX; STX is left out.
        byte crc = 0;
        foreach (var c in s)
        {
            buffer.Add((byte)c);
            crc ^= (byte)c;
        }

        buffer.Add(ETX);
        crc ^= ETX;
        buffer.Add(crc);

        return buffer.ToArray();
    }

    private static string FormatNumber(int value, int length)
    {
        var s = value.ToString();
        // Short values get leading zeros and longer ones keep only their leading digits, so 123456
        // at length 5 becomes "12345".
        if (s.Length < length) s = s.PadLeft(length, '0');
        else if (s.Length > length) s = s.Substring(0, length);
        return s;
    }
}
