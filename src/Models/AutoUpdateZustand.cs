namespace PrisaVan.Models;

/// <summary>
/// Der gemerkte Arbeitsstand der Stammverwaltung für Prüfung, Ablage und Einspielung.
/// </summary>
public class AutoUpdateZustand
{
    /// <summary>true: die Stammverwaltung holt Updates selbst.</summary>
    public bool VerwalteterFeedAktiv { get; set; }

    /// <summary>Sofortanstoß vom Stammserver.</summary>
    public DateTime? RolloutAngefordertUtc { get; set; }
    /// <summary>
    /// Rollout fields are copied straight into the status shown in the settings tab; only the
    /// request and completion times stay internal.
    /// </summary>
    public string? RolloutStatus { get; set; }
    public bool RolloutSofort { get; set; }
    public string? RolloutHinweis { get; set; }
    public DateTime? RolloutAbgeschlossenUtc { get; set; }

    public DateTime? LetztePruefungUtc { get; set; }
    public DateTime? LetzterVersuchUtc { get; set; }
    public DateTime? NaechsterVersuchAbUtc { get; set; }
    public DateTime? NachholenBisUtc { get; set; }

    /// <summary>Fehlversuche in der laufenden Serie.</summary>
    public int FehlversucheInSerie { get; set; }

    /// <summary>Setzt die Wiederholungsserie zurück.</summary>
    public void WiederholungRaeumen()
    {
        // All four retry fields are cleared together so a new series does not inherit a stale
        // next-attempt time or failure count.
        LetzterVersuchUtc = null;
        NaechsterVersuchAbUtc = null;
        NachholenBisUtc = null;
        FehlversucheInSerie = 0;
    }

    /// <summary>Erstes Sehen einer fehlenden Dienstliste.</summary>
    public DateTime? ErstmalsGesehenUtc { get; set; }

    /// <summary>Letzter angebotener Updatestand.</summary>
    public string? LetzteMarke { get; set; }
    /// <summary>
    /// Kept next to the last offered version, so it presumably restarts whenever that version
    /// changes.
    /// </summary>
    public DateTime? MarkeUnveraendertSeitUtc { get; set; }

    /// <summary>Datum, auf das das Update verschoben ist.</summary>
    public DateOnly? VerschobenAuf { get; set; }
    public DateTime? LetzteEinspielungUtc { get; set; }
    public string? LetzterFehler { get; set; }
    /// <summary>
    /// The only member here with an English name; it is kept under that name as it stands.
    /// </summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>Versionsstand des Basis-Bodensatzes auf diesem Rechner.</summary>
    public string? BasisStand { get; set; }

    /// <summary>Zustand für die Basis-Version, vorab gezogen.</summary>
    public string? BasisVorabZustand { get; set; }
    public string? BasisVorabText { get; set; }
    public DateTime? BasisVorabLetzterVersuchUtc { get; set; }

    /// <summary>Ergebnis einer beim Start angestoßenen Basis-Version.</summary>
    public string? BasisBeimStartErgebnisZeit { get; set; }

    /// <summary>
    /// The members from here on carry no summary; their names are the only description.
    /// </summary>
    public string? UpdateSchutzErgebnisKennung { get; set; }

    public DateOnly? SprungVerschobenAuf { get; set; }

    public DateTime? SprungStehtAnSeitUtc { get; set; }

    /// <summary>
    /// The raw measurement, the verdict, its time and its source are stored separately; the status
    /// view only trusts the verdict when time and a known source are also present.
    /// </summary>
    public BetriebsruheMessung? LetzteBetriebsruhe { get; set; }
    public RuheUrteil? BetriebsruheUrteil { get; set; }
    public DateTime? BetriebsruheGemessenUtc { get; set; }
    public string? BetriebsruheQuelle { get; set; }

    /// <summary>
    /// Rolle im Suchverbund.
    /// </summary>
    public string? SucheRolle { get; set; }

    /// <summary>Wartende Stände je Pfad.</summary>
    public Dictionary<string, string> Wartend { get; set; } = new();

    /// <summary>Freigegebenes Paket je UUID.</summary>
    public Dictionary<string, FreigegebenesUpdatePaket> Freigegeben { get; set; } = new();

    /// <summary>
    /// Initialised empty like the other dictionaries, so callers can add entries without a null
    /// check.
    /// </summary>
    public Dictionary<string, string> Begleitend { get; set; } = new();

    public DateTime? AnzeigeNeustartUtc { get; set; }
}

/// <summary>
/// Freigegebenes Paket mit Ablagepfad.
/// </summary>
public class FreigegebenesUpdatePaket
{
    /// <summary>
    /// Empty strings rather than null mark a package whose fields were never filled.
    /// </summary>
    public string Version { get; set; } = string.Empty;
    public string DateiPfad { get; set; } = string.Empty;
    public long Groesse { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}
