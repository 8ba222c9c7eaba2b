namespace PrisaVan.Models;

/// <summary>Statusbild des automatischen Updates für die Anzeige im Einstellungen-Tab.</summary>
/// <param name="LetztePruefungUtc">Letzte Prüfung.</param>
/// <param name="Wartend">Wartende Stände je Pfad.</param>
/// <param name="NaechstesFenster">Nächste Arbeitsfenster automatischer Updates.</param>
/// <param name="VerschobenAuf">Datum, auf das das Update verschoben ist.</param>
public record AutoUpdateStatus(
    DateTime? LetztePruefungUtc,
    IReadOnlyDictionary<string, string> Wartend,
    string NaechstesFenster,
    DateOnly? VerschobenAuf,
    string? LetzterFehler,
    string? BasisStand,
    string? BasisStandPaket,
    bool VerwalteterFeedAktiv,
    string? RolloutStatus,
    string? RolloutHinweis)
{
    /// <summary>Baut den Status aus dem gespeicherten Arbeitsstand.</summary>
    public static AutoUpdateStatus Aus(
        AutoUpdateZustand zustand,
        bool istDisco,
        int? uebersteuert,
        string? basisStandPaket = null)
    {
        // The window is computed here from the start hour, not read from the stored state, so it
        // reflects the current override even if nothing was saved since it changed.
        var (von, bis) = Services.AutoUpdate.AutoUpdateFenster.Grenzen(
            Services.AutoUpdate.AutoUpdateFenster.StartStunde(istDisco, uebersteuert));

        // The window is shown as "von–bis" with an en dash; the package name is passed in by the
        // caller because the stored state does not keep it.
        return new AutoUpdateStatus(
            zustand.LetztePruefungUtc,
            zustand.Wartend,
            $"{von}–{bis}",
            zustand.VerschobenAuf,
            zustand.LetzterFehler,
            zustand.BasisStand,
            basisStandPaket,
            zustand.VerwalteterFeedAktiv,
            zustand.RolloutStatus,
            zustand.RolloutHinweis);
    }
}
