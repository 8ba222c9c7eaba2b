namespace PrisaVan.Services.Update;

/// <summary>Befund der Prüfung eines Update-Angebots.</summary>
public enum ApplianceUpdateBefund
{
    /// <summary>Alle Prüfungen bestanden.</summary>
    Angenommen,
    /// <summary>Kein öffentlicher Update-Schlüssel vorhanden.</summary>
    KeinSchluessel,
    /// <summary>Die Signatur passt nicht zum Manifest.</summary>
    SignaturUngueltig,
    /// <summary>Das Manifest ist unlesbar oder unvollständig.</summary>
    ManifestUngueltig,
    /// <summary>Das Manifest gehört zu einem anderen Kanal.</summary>
    FalscherKanal,
    /// <summary>Das Manifest nennt kein Paket für diese Station.</summary>
    KeinPaket,
    /// <summary>Größe oder Prüfsumme der geladenen Datei weichen ab.</summary>
    DateiPasstNicht,
}
