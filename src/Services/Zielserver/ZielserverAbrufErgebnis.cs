namespace PrisaVan.Services.Zielserver;

/// <summary>Was der Abruf eines Kassen-Servers ergeben hat.</summary>
public sealed class ZielserverAbrufErgebnis
{
    /// <summary>Der Server hat über https geantwortet.</summary>
    public bool Beantwortet { get; init; }

    /// <summary>Die Ursache, wenn er nicht geantwortet hat.</summary>
    public string? Fehler { get; init; }

    /// <summary>Das Standort-CA-Zertifikat als PEM; null, wenn der Server keines vorlegt.</summary>
    public string? CaPem { get; init; }

    /// <summary>SHA-256-Fingerabdruck der Standort-CA (Kleinbuchstaben-Hex); null ohne CA.</summary>
    public string? CaSha256 { get; init; }

    /// <summary>Der Standort aus dem Namen der Standort-CA; null ohne CA.</summary>
    public string? Standort { get; init; }

    /// <summary>Das Serverzertifikat ist von der Standort-CA ausgestellt.</summary>
    public bool VonCaAusgestellt { get; init; }

    /// <summary>Das Serverzertifikat nennt den abgefragten Host.</summary>
    public bool GiltFuerHost { get; init; }

    /// <summary>Serverzertifikat und Standort-CA sind jetzt gültig (nicht abgelaufen).</summary>
    public bool ZeitlichGueltig { get; init; }
}
