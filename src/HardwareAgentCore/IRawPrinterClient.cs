namespace Zenrono.HardwareAgent.Core;

/// <summary>Schickt Rohdruckdaten an einen Netzwerkdrucker.</summary>
public interface IRawPrinterClient
{
    /// <summary>
    /// Schickt <paramref name="daten"/> an <paramref name="ip"/>:<paramref name="port"/>. Wirft eine
    /// <see cref="System.Net.Sockets.SocketException"/>, wenn der Drucker nicht erreichbar war (nichts
    /// gedruckt); jeder spaetere Fehler laesst offen, wie viel schon ankam.
    /// </summary>
    Task SendAsync(string ip, int port, byte[] daten, CancellationToken ct);
}
