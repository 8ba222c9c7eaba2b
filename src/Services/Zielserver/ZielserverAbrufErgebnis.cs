namespace PrisaVan.Services.Zielserver;

/// <summary>Was der Abruf eines Kassen-Servers ergeben hat.</summary>
public sealed class ZielserverAbrufErgebnis
{
    /// <summary>Das Standort-CA-Zertifikat als PEM; null, wenn der Server keines vorlegt.</summary>
    public string? CaPem { get; init; }
}
