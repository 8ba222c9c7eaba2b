namespace Zenrono.HardwareAgent.Core;

/// <summary>Sucht Drucker und Terminals im lokalen Netz.</summary>
public interface ILocalDeviceScanner
{
}
