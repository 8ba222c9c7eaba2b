namespace Zenrono.Api.Contracts.V1.Requests.Telemetry;

/// <summary>Ein Stapel Fehlermeldungen eines Geräts an den Lizenzserver.</summary>
public sealed class ApplianceErrorBatchRequest
{
    public string OnlineName { get; set; } = string.Empty;

    public string SystemId { get; set; } = string.Empty;

    /// <summary>Paketversion, unter der die Ereignisse entstanden.</summary>
    public string? Version { get; set; }

    public string? LicenseKey { get; set; }

    public List<ApplianceErrorEvent> Events { get; set; } = new();
}
