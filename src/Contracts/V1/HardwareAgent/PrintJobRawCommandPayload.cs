namespace Zenrono.Api.Contracts.V1.HardwareAgent;

/// <summary>Nutzdaten eines Rohdruck-Auftrags: Adresse und Port des Druckers und die Druckdaten.</summary>
public sealed class PrintJobRawCommandPayload
{
    public string Ip { get; set; } = string.Empty;

    /// <summary>Druckerport, ohne Angabe 9100.</summary>
    public int Port { get; set; } = 9100;

    /// <summary>Die Druckdaten, im JSON als Base64.</summary>
    public byte[]? Data { get; set; }
}
