namespace Zenrono.HardwareAgent.Core;

/// <summary>Die Adresse des Hardware-Agenten-Hubs der Cloud.</summary>
public static class HardwareAgentConnection
{
    /// <summary>Pfad des Hubs unter der Cloud-Adresse.</summary>
    public const string HubPfad = "/hubs/hardware-agent";

    /// <summary>
    /// Die Hub-Adresse aus der Cloud-Basisadresse: ein abschliessender Schraegstrich faellt weg,
    /// dann folgt <see cref="HubPfad"/> (<c>https://firma.next.zenrono.de</c> wird
    /// <c>https://firma.next.zenrono.de/hubs/hardware-agent</c>).
    /// </summary>
    public static string BuildUrl(HardwareAgentClientOptions optionen)
    {
        if (string.IsNullOrWhiteSpace(optionen.CloudBaseUrl))
            throw new ArgumentException("Die Cloud-Adresse fehlt.", nameof(optionen));
        return optionen.CloudBaseUrl.Trim().TrimEnd('/') + HubPfad;
    }
}
