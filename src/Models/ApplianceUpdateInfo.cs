namespace PrisaVan.Models;

/// <summary>Update-Stand der Box für die Systeminformation.</summary>
public class ApplianceUpdateInfo
{
    /// <summary>Die Box bezieht den Beta-Kanal.</summary>
    public bool BetaKanal { get; set; }

    /// <summary>Versionsstand der Grundpakete laut Arbeitsstand.</summary>
    public string? BasisStand { get; set; }

    /// <summary>Stand der Grundpakete laut Paketquelle.</summary>
    public string? BasisStandPaket { get; set; }

    /// <summary>Letzte Prüfung auf Updates.</summary>
    public DateTime? LetztePruefungUtc { get; set; }

    /// <summary>Letzte Einspielung.</summary>
    public DateTime? LetzteEinspielungUtc { get; set; }

    /// <summary>Letzter Fehler des automatischen Updates.</summary>
    public string? LetzterFehler { get; set; }

    /// <summary>Baut die Anzeige aus dem gespeicherten Arbeitsstand.</summary>
    public static ApplianceUpdateInfo Aus(AutoUpdateZustand zustand, bool istBetaKanal, string? basisStandPaket)
    {
        ArgumentNullException.ThrowIfNull(zustand);
        return new ApplianceUpdateInfo
        {
            BetaKanal = istBetaKanal,
            BasisStand = zustand.BasisStand,
            BasisStandPaket = basisStandPaket,
            LetztePruefungUtc = zustand.LetztePruefungUtc,
            LetzteEinspielungUtc = zustand.LetzteEinspielungUtc,
            LetzterFehler = zustand.LetzterFehler,
        };
    }
}
