namespace PrisaVan.Services.Zielserver;

/// <summary>Befund der Prüfung eines Kassen-Servers.</summary>
public sealed class ZielserverBefund
{
    /// <summary>Der Server kann übernommen werden (bzw. wurde übernommen).</summary>
    public bool IsOk { get; set; }

    /// <summary>Ergebnis oder Ursache in Worten.</summary>
    public string Meldung { get; set; } = string.Empty;

    /// <summary>Host[:Port] des Servers.</summary>
    public string Host { get; set; } = string.Empty;

    /// <summary>Die https-Adresse des Servers.</summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>Der Standort aus der Standort-CA; null ohne CA.</summary>
    public string? Standort { get; set; }

    /// <summary>SHA-256-Fingerabdruck der Standort-CA (Kleinbuchstaben-Hex); null ohne CA.</summary>
    public string? CaSha256 { get; set; }

    /// <summary>Kurzform des Fingerabdrucks für die Anzeige; null ohne CA.</summary>
    public string? CaSha256Kurz { get; set; }

    /// <summary>Trotz nicht bestandener Prüfung darf übernommen werden.</summary>
    public bool TrotzdemMoeglich { get; set; }

    /// <summary>Der Server wurde trotz Befund übernommen.</summary>
    public bool TrotzdemUebernommen { get; set; }
}
