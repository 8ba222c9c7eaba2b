namespace PrisaVan.Models;

/// <summary>
/// Hinweis, ob ein Update gerade kein laufendes Geschäft unterbricht.
/// </summary>
public class BetriebsruheInfo
{
    /// <summary>
    /// These four strings are the only sources the status accepts; any other stored value is mapped
    /// to the unknown source.
    /// </summary>
    public const string QuelleBetriebsruhe = "betriebsruhe";

    public const string QuelleDatenbankmarke = "datenbankmarke";

    public const string QuelleGeraete = "geraete";

    public const string QuelleUnbekannt = "unbekannt";

    /// <summary>Wahr, wenn keine Bedienerarbeit mehr läuft.</summary>
    public bool? Ruhend { get; set; }

    /// <summary>Quelle des Urteils (<see cref="QuelleBetriebsruhe"/>, <see cref="QuelleDatenbankmarke"/>,
    /// <see cref="QuelleGeraete"/> oder <see cref="QuelleUnbekannt"/>).</summary>
    public string Quelle { get; set; } = QuelleUnbekannt;

    /// <summary>Warum das Urteil so lautet.</summary>
    public string? Grund { get; set; }

    /// <summary>Zeitpunkt der letzten Buchung.</summary>
    public DateTime? LetzteBuchungUtc { get; set; }

    /// <summary>Zeitpunkt der zugrunde liegenden Messung.</summary>
    public DateTime? GemessenUtc { get; set; }

    /// <summary>
    /// Builds the display hint from the stored state; a stored source outside the known set is
    /// shown as unknown.
    /// </summary>
    public static BetriebsruheInfo Aus(AutoUpdateZustand zustand)
    {
        // Throws rather than returning an unknown hint when no state is passed.
        ArgumentNullException.ThrowIfNull(zustand);

        var quelle = zustand.BetriebsruheQuelle switch
        {
            QuelleBetriebsruhe => QuelleBetriebsruhe,
            QuelleDatenbankmarke => QuelleDatenbankmarke,
            QuelleGeraete => QuelleGeraete,
            _ => QuelleUnbekannt,
        };
        var urteil = zustand.BetriebsruheUrteil;
        var gemessen = zustand.BetriebsruheGemessenUtc;
        // A verdict counts only with a measurement time and a known source; otherwise Ruhend stays
        // null even when a verdict exists.
        var bekannt = urteil is not null && gemessen is not null && quelle != QuelleUnbekannt;

        // The reason is still shown when Ruhend is null, and a blank reason becomes null.
        return new BetriebsruheInfo
        {
            Ruhend = bekannt ? urteil!.Ruhig : null,
            Grund = urteil is null || string.IsNullOrWhiteSpace(urteil.Grund) ? null : urteil.Grund,
            LetzteBuchungUtc = quelle == QuelleBetriebsruhe
                ? zustand.LetzteBetriebsruhe?.LetzteBuchungUtc
                : null,
            GemessenUtc = gemessen,
            Quelle = quelle,
        };
    }
}

/// <summary>
/// Rohbild einer Messung vor der Einteilung.
/// </summary>
public sealed record BetriebsruheMessung(
    int OffeneBons,
    int OffeneTische,
    int LaufendeUhren,
    bool AbschlussLaeuft,
    DateTime? LetzteAktivitaetUtc,
    DateTime? LetzteBuchungUtc);

/// <summary>
/// Freigabeurteil der Betriebsruhe, mit Angabe, was verhindert.
/// </summary>
public sealed record RuheUrteil(bool Ruhig, string Grund);
