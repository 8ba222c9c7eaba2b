using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using PrisaVan.Interfaces;

namespace PrisaVan.Services;

/// <summary>
/// Prueft, ob der TTY-Webclient laeuft, indem er sich kurz auf dessen
/// lokalen, fest verdrahteten Port verbindet.
/// </summary>
public class TtydProbe : ITtydProbe
{
    public const int Port = 7681;
    private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(750);

    public async Task<bool> IsRunningAsync(System.Threading.CancellationToken ct = default)
    {
        try
        {
            using var client = new TcpClient();
            using var linkedCts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source fires on the caller's token or after the timeout, whichever comes
            // first. Both cases surface as OperationCanceledException.
            linkedCts.CancelAfter(Timeout);
            await client.ConnectAsync("127.0.0.1", Port, linkedCts.Token);
            return client.Connected;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
