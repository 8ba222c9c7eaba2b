namespace PrisaVan.Services.HardwareAgent;

/// <summary>Zustand der Cloud-Verbindung des Hardware-Agenten.</summary>
public enum AgentZustand
{
    /// <summary>Keine Kopplung eingerichtet.</summary>
    Unkonfiguriert,
    /// <summary>Nicht verbunden; ein neuer Versuch folgt.</summary>
    Getrennt,
    Verbunden,
    /// <summary>Die Cloud hat die Verbindung sofort wieder beendet; ein neuer Versuch folgt.</summary>
    Abgewiesen,
    /// <summary>Die Cloud kennt das Gerätetoken nicht (mehr): neu koppeln nötig.</summary>
    NeuKoppeln,
    /// <summary>Das Gerät ist gesperrt: keine Verbindung bis zur neuen Kopplung.</summary>
    Gesperrt,
}
