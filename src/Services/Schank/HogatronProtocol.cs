/*
 * Drives a Hogatron dispensing unit over a serial link through the send-and-wait delegate from
 * SetPortHandler, building plain ASCII commands whose field widths come from the config. _lastCmd
 * records the last command sent, so HandleResponse can tell a finished reply from a partial one.
 * SendBookingAsync passes a booking straight to SendBookingWithCountAsync or, when no count can be
 * sent, through SendBookingSingleAsync one unit at a time; replies and error counts decide whether
 * the booking is done or given up. GetBookingsAsync polls with "E" and hands the reply to
 * TranslateNewBooking, which confirms it with "R" and raises BookingReceived.
 */
using PrisaVan.Interfaces;
using PrisaVan.Models;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace PrisaVan.Services.Schank;

/// <summary>
/// Hogatron serial protocol for schankanlage.
/// Supports modes: 0 = Kellner+PLU, 1 and 2 = PLU only
/// </summary>
public class HogatronProtocol : ISchankProtocol
{
    private readonly ILogger<HogatronProtocol> _logger;
    private readonly SchankConfig _config;
    private Func<byte[], Task<byte[]>>? _sendFunc;

    public string Name => "Hogatron";

    public event Action<PluBooking>? BookingReceived;

    public HogatronProtocol(
        ILogger<HogatronProtocol> logger,
        SchankConfig config)
    {
        _logger = logger;
        _config = config;

        // A zero width in the config is replaced with a default: 3 for table, waiter and PLU, and
        // 4 for count.
        if (_config.TableLength == 0) _config.TableLength = 3;
        if (_config.KellnerLength == 0) _config.KellnerLength = 3;
        if (_config.PLULength == 0) _config.PLULength = 3;
        if (_config.CountLength == 0) _config.CountLength = 4;
    }

    public void SetPortHandler(Func<byte[], Task<byte[]>> sendFunc)
    {
        _sendFunc = sendFunc;
    }

    /// <summary>
    /// Set before each send so HandleResponse knows which reply shape to expect.
    /// </summary>
    private string _lastCmd = string.Empty;

    public bool HandleResponse(byte[] data)
    {
        if (data == null || data.Length == 0) return false;

        // For "E" command, check if we have a full booking response
        if (_lastCmd == "E")
        {
            // A booking reply needs one character per waiter, PLU and table digit; with default
            // widths that is 3 + 3 + 3 = 9 bytes.
            var expectedLen = _config.KellnerLength + _config.PLULength + _config.TableLength;
            var hasFull = data.Length >= expectedLen;
            if (_config.Verbose)
                _logger.LogDebug("Check Response len {Expected} vs {Actual} = {Result}", expectedLen, data.Length, hasFull);
            return hasFull;
        }

        // Normal responses are single bytes
        if (_config.Verbose)
            _logger.LogDebug("Normal response: {Length} bytes", data.Length);
        return true;
    }

    public async Task<bool> SendBookingAsync(PluBooking booking, CancellationToken cancellationToken = default)
    {
        if (_sendFunc == null) return false;

        try
        {
            if (booking.PLU == -1)
            {
                // Reset command
                _logger.LogInformation("Sending Schank Reset");
                _lastCmd = "C";
                // The reset is sent as bare "C000" without a checksum, and its reply is not
                // checked.
                var response = await _sendFunc(System.Text.Encoding.ASCII.GetBytes("C000"));
                return true;
            }

            // Mode 2, or any mode with counts switched off, cannot carry a count, so the booking
            // is split into single units.
            if (!_config.UseCount || _config.Mode == 2)
            {
                return await SendBookingSingleAsync(booking);
            }

            return await SendBookingWithCountAsync(booking);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending Hogatron booking");
            return false;
        }
    }

    private async Task<bool> SendBookingSingleAsync(PluBooking booking)
    {
        var targetCount = Math.Abs(booking.Count);
        var sentCount = 0;

        // Without count support the booking is sent as repeated single units; any failure stops
        // the loop and returns false, leaving only the units not yet sent in the booking's count.
        while (sentCount < targetCount)
        {
            var singleBooking = new PluBooking
            {
                PLU = booking.PLU,
                Kellner = booking.Kellner,
                Tisch = booking.Tisch,
                Count = booking.Count > 0 ? 1 : -1,
                ErrorCount = booking.ErrorCount
            };

            var result = await SendBookingWithCountAsync(singleBooking);
            // ErrorCount is carried across units, so errors add up over the whole booking.
            booking.ErrorCount = singleBooking.ErrorCount;
            if (!result)
            {
                booking.Count = singleBooking.Count * (targetCount - sentCount);
                return false;
            }
            // A unit that returned true without IsDone was given up after repeated errors. The
            // rest of the booking is then dropped, and true is returned with the booking not
            // marked done.
            if (!singleBooking.IsDone) return true;
            sentCount++;
        }

        booking.IsDone = true;
        return true;
    }

    private async Task<bool> SendBookingWithCountAsync(PluBooking booking)
    {
        if (_sendFunc == null) return false;

        var isStorno = booking.Count < 0;
        var count = Math.Abs(booking.Count);

        string cmd;
        // Modes 1 and 2 use "K", or "S" for a storno, and carry no waiter; any other mode uses "Q"
        // or "q" with the waiter. Example with counts and default widths: Count 2, Kellner 5, PLU
        // 42 give "Q0002005042" in mode 0 and "K0002042" in mode 1.
        if (_config.Mode == 1 || _config.Mode == 2)
        {
            // Kellner disabled - PLU only
            cmd = isStorno ? "S" : "K";
            if (_config.Mode == 1 && _config.UseCount)
            {
                cmd += FormatNumber(count, _config.CountLength) +
                       FormatNumber(booking.PLU, _config.PLULength);
            }
            else
            {
                cmd += FormatNumber(booking.PLU, _config.PLULength);
            }
        }
        else
        {
            // Kellner + PLU
            cmd = isStorno ? "q" : "Q";
            if (_config.UseCount)
            {
                cmd += FormatNumber(count, _config.CountLength) +
                       FormatNumber(booking.Kellner, _config.KellnerLength) +
                       FormatNumber(booking.PLU, _config.PLULength);
            }
            else
            {
                cmd += FormatNumber(booking.Kellner, _config.KellnerLength) +
                       FormatNumber(booking.PLU, _config.PLULength);
            }
        }

        var sendBuffer = GetSendBuffer(cmd);

        if (_config.Verbose)
            _logger.LogDebug("Send PLU:{PLU} Kellner:{Kellner} Count:{Count} -> {Cmd}",
                booking.PLU, booking.Kellner, booking.Count, cmd);

        _lastCmd = cmd;
        var response = await _sendFunc(sendBuffer);

        if (response == null || response.Length == 0)
        {
            // An empty reply counts as one error; CheckMaxErrors then decides whether the booking
            // is given up.
            booking.ErrorCount++;
            _logger.LogError("No response for booking");
            return CheckMaxErrors(booking);
        }

        // Only the first character after trimming is judged. "R" or "r" confirm a booking, and for
        // a storno "f" does as well.
        var result = System.Text.Encoding.ASCII.GetString(response).Trim();
        if (result.Length > 1) result = result.Substring(0, 1);

        if (result == "R" || result == "r" || (isStorno && result == "f"))
        {
            _logger.LogInformation("OK P:{PLU} K:{Kellner} A:{Count} -> {Response}",
                booking.PLU, booking.Kellner, booking.Count, result);
            booking.IsDone = true;
            return true;
        }

        _logger.LogError("NOK Error {Response} CMD:{Cmd}", result, cmd);

        // Here "f" or "F" counts as an error, and on the third such error the booking is given up:
        // true is returned without IsDone. Other replies add no error and fall through to
        // CheckMaxErrors.
        if (result == "f" || result == "F")
        {
            booking.ErrorCount++;
            if (booking.ErrorCount > 2)
            {
                _logger.LogError("Removing booking after errors: {Cmd}", cmd);
                return true;
            }
        }

        return CheckMaxErrors(booking);
    }

    private bool CheckMaxErrors(PluBooking booking)
    {
        // Returns true from the 31st error on, with IsDone still false; below that it returns
        // false.
        if (booking.ErrorCount > 30)
        {
            _logger.LogError("Removing booking after {Count} errors", booking.ErrorCount);
            return true;
        }
        return false;
    }

    public async Task<bool> GetBookingsAsync(CancellationToken cancellationToken = default)
    {
        if (_sendFunc == null) return false;

        try
        {
            if (_config.Verbose)
                _logger.LogDebug("Querying bookings from Schankanlage");

            _lastCmd = "E";
            var response = await _sendFunc(System.Text.Encoding.ASCII.GetBytes("E"));

            if (response == null || response.Length == 0)
            {
                if (_config.Verbose)
                    _logger.LogDebug("No data received");
                return false;
            }

            var data = System.Text.Encoding.ASCII.GetString(response);

            // Replies of five characters or fewer are not treated as bookings.
            if (data.Length > 5)
            {
                return TranslateNewBooking(data);
            }

            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting Hogatron bookings");
            return false;
        }
    }

    private bool TranslateNewBooking(string data)
    {
        try
        {
            // Fields are fixed-width, in the order waiter, PLU, table. Example with default
            // widths: "005042012" gives Kellner 5, PLU 42 and Tisch 12, and Count is always 1. A
            // waiter of 0 means no booking. A reply that is too short, or not numeric in the
            // waiter or PLU field, throws and is caught, giving false.
            if (data.Length <= _config.KellnerLength)
            {
                if (_config.Verbose)
                    _logger.LogDebug("Booking wrong format: {Data}", data);
                return false;
            }

            var booking = new PluBooking
            {
                Tisch = 0,
                Count = 1,
                Kellner = 0,
                PLU = 0,
                Date = DateTime.Now
            };

            var pos = 0;
            booking.Kellner = int.Parse(data.Substring(pos, _config.KellnerLength));

            if (booking.Kellner <= 0)
            {
                if (_config.Verbose)
                    _logger.LogDebug("Empty booking (no waiter): {Data}", data);
                return false;
            }

            pos += _config.KellnerLength;
            booking.PLU = int.Parse(data.Substring(pos, _config.PLULength));
            pos += _config.PLULength;

            if (data.Length > pos)
            {
                // The table may be shorter than its width; if it does not parse, Tisch stays 0.
                var tableStr = data.Substring(pos, Math.Min(_config.TableLength, data.Length - pos));
                if (_config.Verbose)
                    _logger.LogDebug("Table ({Pos}): {Table}", pos, tableStr);
                if (int.TryParse(tableStr, out var table))
                    booking.Tisch = table;
            }

            if (booking.PLU <= 0)
            {
                _logger.LogError("No PLU in: {Data}", data);
                return false;
            }

            if (_config.Verbose)
                _logger.LogDebug("Accept booking: R");

            _lastCmd = "R";
            // The "R" acceptance goes out before BookingReceived fires.
            _sendFunc(System.Text.Encoding.ASCII.GetBytes("R"));

            BookingReceived?.Invoke(booking);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error translating booking: {Data}", data);
            return false;
        }
    }

    private byte[] GetSendBuffer(string command)
    {
        // With CRCCheck one byte is appended: the XOR of all command bytes, with no STX or ETX
        // framing. Example: "K042" gets 0x4B ^ 0x30 ^ 0x34 ^ 0x32 = 0x7D.
        if (_config.CRCCheck)
        {
            var buffer = new byte[command.Length + 1];
            System.Text.Encoding.ASCII.GetBytes(command, 0, command.Length, buffer, 0);
            buffer[buffer.Length - 1] = CalculateChecksum(buffer, buffer.Length - 1);
            return buffer;
        }
        return System.Text.Encoding.ASCII.GetBytes(command);
    }

    private static byte CalculateChecksum(byte[] buffer, int length)
    {
        byte crc = buffer[0];
        for (int i = 1; i < length; i++)
        {
            crc ^= buffer[i];
        }
        return crc;
    }

    private static string FormatNumber(int value, int length)
    {
        // The sign is dropped because the command letter carries it. Wider values keep their
        // leading digits, so 1234 at width 3 becomes "123".
        var s = Math.Abs(value).ToString();
        if (s.Length < length) s = s.PadLeft(length, '0');
        else if (s.Length > length) s = s.Substring(0, length);
        return s;
    }
}
