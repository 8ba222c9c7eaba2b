namespace Zenrono.HardwareAgent.Core;

/// <summary>Führt ZVT-Befehle am lokalen Zahlungsterminal aus.</summary>
public interface ILocalZvtExecutor
{
}
