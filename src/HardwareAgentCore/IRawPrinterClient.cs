namespace Zenrono.HardwareAgent.Core;

/// <summary>Schickt Rohdruckdaten an einen Netzwerkdrucker.</summary>
public interface IRawPrinterClient
{
}
