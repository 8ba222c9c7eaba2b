namespace Zenrono.HardwareAgent.Core;

/// <summary>Einstellungen der Hub-Verbindung des Hardware-Agenten.</summary>
public sealed class HardwareAgentClientOptions
{
    /// <summary>Basisadresse der Cloud, aus der die Hub-Adresse gebildet wird.</summary>
    public string CloudBaseUrl { get; set; } = string.Empty;
}
