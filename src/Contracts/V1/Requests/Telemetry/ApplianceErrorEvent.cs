namespace Zenrono.Api.Contracts.V1.Requests.Telemetry;

/// <summary>Ein protokollierter Fehler des Geräts, wie er an den Lizenzserver gemeldet wird.</summary>
public class ApplianceErrorEvent
{
    /// <summary>Zeitpunkt in UTC, ISO 8601 mit Millisekunden.</summary>
    public string Ts { get; init; } = string.Empty;

    /// <summary><c>Error</c> oder <c>Fatal</c>.</summary>
    public string Level { get; init; } = string.Empty;

    /// <summary>Kategorie des Loggers.</summary>
    public string Category { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    /// <summary>Die Ausnahme als Text, falls vorhanden.</summary>
    public string? Exception { get; init; }

    public int EventId { get; init; }
}
