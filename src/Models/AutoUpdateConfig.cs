namespace PrisaVan.Models;

/// <summary>Einstellungen des lokalen Auto-Updates (Abschnitt "AutoUpdate" der prisavan.json).</summary>
public class AutoUpdateConfig
{
    /// <summary>
    /// Startstunde (0–23) des Einspielfensters; null oder ausserhalb 0–23: das Standardfenster
    /// (Gastro 06:00, Disco 09:00) gilt.
    /// </summary>
    public int? FensterStunde { get; set; }
}
