using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace Zenrono.HardwareAgent.Core;

/// <summary>
/// Rohdruck ueber TCP (z. B. Port 9100): verbinden, die Daten schreiben, die Sendeseite schliessen
/// und warten, bis der Drucker die Verbindung beendet oder die Nachlaufzeit um ist.
/// </summary>
public sealed class TcpRawPrinterClient : IRawPrinterClient
{
    /// <summary>So lange darf der Verbindungsaufbau dauern.</summary>
    public static readonly TimeSpan Verbindungsfrist = TimeSpan.FromSeconds(10);

    /// <summary>So lange wird nach dem Schreiben auf das Ende der Verbindung durch den Drucker gewartet.</summary>
    public static readonly TimeSpan Nachlauf = TimeSpan.FromSeconds(5);

    private readonly ILogger<TcpRawPrinterClient> _logger;

    public TcpRawPrinterClient(ILogger<TcpRawPrinterClient> logger)
    {
        _logger = logger;
    }

    public async Task SendAsync(string ip, int port, byte[] daten, CancellationToken ct)
    {
        using var client = new TcpClient();
        using (var frist = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            frist.CancelAfter(Verbindungsfrist);
            try
            {
                await client.ConnectAsync(ip, port, frist.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Die eigene Frist ist abgelaufen, nicht der Aufrufer: wie ein nicht erreichbarer Drucker.
                throw new SocketException((int)SocketError.TimedOut);
            }
        }

        var strom = client.GetStream();
        await strom.WriteAsync(daten, ct);
        await strom.FlushAsync(ct);
        // Sendeseite schliessen: der Drucker sieht das Ende des Auftrags.
        client.Client.Shutdown(SocketShutdown.Send);
        _logger.LogInformation("Rohdruck: {Anzahl} Bytes an {Ip}:{Port} geschickt.", daten.Length, ip, port);

        // Einige Drucker antworten (Status) oder schliessen erst nach dem Druck; beides abwarten, aber
        // nicht laenger als den Nachlauf.
        using var nachlauf = CancellationTokenSource.CreateLinkedTokenSource(ct);
        nachlauf.CancelAfter(Nachlauf);
        var puffer = new byte[256];
        try
        {
            while (await strom.ReadAsync(puffer, nachlauf.Token) > 0)
            {
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException && !ct.IsCancellationRequested)
        {
            // Kein Ende vom Drucker oder Verbindung zurueckgesetzt: die Daten sind geschrieben.
        }
    }
}
