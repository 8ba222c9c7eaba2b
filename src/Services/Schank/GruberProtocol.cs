/*
 * Drives a Gruber dispensing unit over a serial link through the send-and-wait delegate set by
 * SetPortHandler. Bookings go out as one framed telegram without an ENQ handshake, and each
 * carries a rolling telegram number. GetBookingsAsync polls with a bare ENQ and answers an STX
 * reply with ACK or NAK, depending on whether ParseBookingData could read it. A PLU of -1 turns a
 * booking into a reset command. FormatCommand frames telegrams as STX, ASCII payload, ETX and an
 * XOR checksum.
 */
using PrisaVan.Interfaces;
using PrisaVan.Models;

namespace PrisaVan.Services.Schank;

/// <summary>
/// Gruber serial protocol for Gruber schankanlage.
/// </summary>
public class GruberProtocol : ISchankProtocol
{
    private const byte STX = 0x02;
    private const byte ETX = 0x03;
    private const byte ENQ = 0x05;
    private const byte ACK = 0x06;
    private const byte NAK = 0x15;

    private readonly ILogger<GruberProtocol> _logger;
    private Func<byte[], Task<byte[]>>? _sendFunc;
    /// <summary>
    /// Two-digit telegram number added to every booking telegram; it cycles from 0 to 99.
    /// </summary>
    private int _telegrammId = 0;

    public string Name => "Gruber";

    public event Action<PluBooking>? BookingReceived;

    public GruberProtocol(ILogger<GruberProtocol> logger)
    {
        _logger = logger;
    }

    public void SetPortHandler(Func<byte[], Task<byte[]>> sendFunc)
    {
        _sendFunc = sendFunc;
    }

    public bool HandleResponse(byte[] data)
    {
        // Any non-empty chunk counts as a complete response.
        return data.Length > 0;
    }

    public async Task<bool> SendBookingAsync(PluBooking booking, CancellationToken cancellationToken = default)
    {
        if (_sendFunc == null) return false;

        if (booking.PLU == -1)
        {
            // Reset booking
            _logger.LogInformation("Sende Schank Reset");
            // The reply to the reset is not read; true is returned once the reset is sent.
            var resetCmd = FormatCommand("C000");
            await _sendFunc(resetCmd);
            return true;
        }

        var isStorno = booking.Count < 0;
        var count = Math.Abs(booking.Count);
        var sign = isStorno ? "-" : "+";

        // Example: Kellner 12, PLU 345, Count 3 and telegram number 7 give "b0120345+000030007".
        var cmd = $"b{FormatNumber(booking.Kellner, 3)}" +
                  $"{FormatNumber(booking.PLU, 4)}" +
                  $"{sign}{FormatNumber(count, 5)}" +
                  $"00" +
                  $"{FormatNumber(_telegrammId, 2)}";

        // The number advances before the send, so a failed booking still uses one up.
        _telegrammId = (_telegrammId + 1) % 100;

        _logger.LogDebug("Send CMD: {Command} (PLU:{PLU} K:{Kellner} A:{Count})",
            cmd, booking.PLU, booking.Kellner, booking.Count);

        var cmdBytes = FormatCommand(cmd);

        // Gruber uses direct command-response (no ENQ/ACK preamble)
        var response = await _sendFunc(cmdBytes);
        if (response != null && response.Length > 0 && response[0] == ACK)
        {
            _logger.LogDebug("Booking OK");
            booking.IsDone = true;
            return true;
        }

        _logger.LogWarning("Booking failed: no ACK (response: {Response})",
            response != null ? BitConverter.ToString(response) : "null");
        return false;
    }

    public async Task<bool> GetBookingsAsync(CancellationToken cancellationToken = default)
    {
        if (_sendFunc == null) return false;

        // Send ENQ (0x05) to fetch a booking
        var response = await _sendFunc(new[] { ENQ });
        if (response == null || response.Length == 0) return false;

        // Only an STX reply carries a booking. True means a telegram arrived, even if it could not
        // be parsed.
        if (response[0] == STX)
        {
            var booking = ParseBookingData(response);
            if (booking != null)
            {
                BookingReceived?.Invoke(booking);
                // Acknowledge receipt of booking data
                await _sendFunc(new[] { ACK });
            }
            else
            {
                await _sendFunc(new[] { NAK });
            }
            return true;
        }

        // No STX — no booking available
        return false;
    }

    private PluBooking? ParseBookingData(byte[] data)
    {
        try
        {
            var s = System.Text.Encoding.ASCII.GetString(data);
            // Layout after STX: waiter 1-4, table 6-8, PLU 9-13, sign at 14, count 15-19.
            if (s.Length < 20) return null;

            var booking = new PluBooking
            {
                Kellner = int.Parse(s.Substring(1, 4)),
                Tisch = int.Parse(s.Substring(6, 3)),
                PLU = int.Parse(s.Substring(9, 5)),
                Count = int.Parse(s.Substring(15, 5)),
                Date = DateTime.Now
            };

            // The sign at index 14 negates the count. A non-numeric field throws and is caught,
            // giving null.
            if (s[14] == '-')
            {
                booking.Count = -booking.Count;
            }

            return booking;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error parsing Gruber booking data");
            return null;
        }
    }

    private byte[] FormatCommand(string s)
    {
        // Three bytes beyond the payload hold STX, ETX and the checksum, which is the XOR of the
        // payload bytes and ETX.
        var buffer = new byte[s.Length + 3];
        buffer[0] = STX;
        byte crc = 0;

        for (int i = 0; i < s.Length; i++)
        {
            buffer[i + 1] = (byte)s[i];
            crc ^= (byte)s[i];
        }

        buffer[^2] = ETX;
        crc ^= ETX;
        buffer[^1] = crc;

        return buffer;
    }

    private static string FormatNumber(int value, int length)
    {
        var s = value.ToString();
        // Only pads with zeros. A value wider than the length is kept whole, so the field widens.
        return s.PadLeft(length, '0');
    }
}
