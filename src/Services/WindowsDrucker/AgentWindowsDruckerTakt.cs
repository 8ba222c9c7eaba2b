namespace PrisaVan.Services.WindowsDrucker;

/// <summary>Zeiten der Abholschleife für Windows-Drucker.</summary>
/// <param name="Abgleich">Abstand, in dem die Schleifen mit den Einstellungen abgeglichen werden.</param>
/// <param name="WarteSekunden">So lange wartet der Core serverseitig auf einen Auftrag.</param>
/// <param name="BackoffStart">Erste Pause nach einem Fehler; verdoppelt sich bis <paramref name="BackoffMax"/>.</param>
/// <param name="BackoffMax">Längste Pause nach Fehlern.</param>
/// <param name="Druckfrist">So lange darf der Spooler für einen Auftrag brauchen.</param>
public sealed record AgentWindowsDruckerTakt(
    TimeSpan Abgleich,
    int WarteSekunden,
    TimeSpan BackoffStart,
    TimeSpan BackoffMax,
    TimeSpan Druckfrist)
{
    /// <summary>Die Zeiten im Betrieb; die Wartezeit bleibt unter der Zeitgrenze des Core-Clients.</summary>
    public static AgentWindowsDruckerTakt Standard { get; } = new(
        Abgleich: TimeSpan.FromSeconds(30),
        WarteSekunden: 25,
        BackoffStart: TimeSpan.FromSeconds(2),
        BackoffMax: TimeSpan.FromSeconds(60),
        Druckfrist: TimeSpan.FromSeconds(60));
}
