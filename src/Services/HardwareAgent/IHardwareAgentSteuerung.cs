namespace PrisaVan.Services.HardwareAgent;

/// <summary>Steuerung und Zustand des laufenden Hardware-Agenten.</summary>
public interface IHardwareAgentSteuerung
{
    /// <summary>Ob die Cloud-Verbindung gerade steht.</summary>
    bool Connected { get; }

    /// <summary>Die Cloud-Adresse der aktiven Kopplung, sonst <c>null</c>.</summary>
    string? CloudUrl { get; }

    AgentZustand Zustand { get; }

    /// <summary>Ob das Gerät von der Cloud gesperrt ist.</summary>
    bool Gesperrt => Zustand == AgentZustand.Gesperrt;

    /// <summary>Wendet die aktuelle Kopplung aus den Einstellungen neu an.</summary>
    Task NeuVerbindenAsync(CancellationToken ct);
}
