namespace Zenrono.Api.Contracts.V1.Responses.Tse;

/// <summary>Der TSE-Zustand, wie ihn der Kassenserver meldet.</summary>
public class TseStatusResponse
{
    /// <summary>Ob eine TSE eingerichtet ist; <c>null</c>, wenn unbekannt.</summary>
    public bool? IsConfigured { get; set; }

    public bool IsAvailable { get; set; }

    /// <summary>Cloud-TSE statt Hardware-Token.</summary>
    public bool IsCloudTse { get; set; }

    public bool HasPassedSelfTest { get; set; }

    public bool HasValidTime { get; set; }

    /// <summary>Ablauf des Zertifikats als Unix-Zeit in Sekunden; 0 oder weniger, wenn unbekannt.</summary>
    public long CertificateExpirationDate { get; set; }
}
