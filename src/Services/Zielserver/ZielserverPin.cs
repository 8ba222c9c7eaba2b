namespace PrisaVan.Services.Zielserver;

/// <summary>Die bestätigte Standort-CA des Kassen-Servers, gespeichert in prisavan.json.</summary>
public sealed class ZielserverPin
{
    /// <summary>Host[:Port] des Kassen-Servers.</summary>
    public string Host { get; set; } = string.Empty;

    /// <summary>SHA-256-Fingerabdruck der Standort-CA (Kleinbuchstaben-Hex).</summary>
    public string CaSha256 { get; set; } = string.Empty;

    /// <summary>Das Standort-CA-Zertifikat als PEM.</summary>
    public string? CaPem { get; set; }

    /// <summary>Zeitpunkt der Bestätigung (UTC).</summary>
    public DateTime BestaetigtUtc { get; set; }
}
