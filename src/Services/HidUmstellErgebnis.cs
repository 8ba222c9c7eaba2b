namespace PrisaVan.Services;

/// <summary>Ausgang eines Versuchs, einen Baltech-Leser vom HID-Modus auf BRP seriell umzustellen.</summary>
public enum HidUmstellErgebnis
{
    /// <summary>Auf BRP seriell umgestellt; der Leser startet neu.</summary>
    Umgestellt,

    /// <summary>Steht schon auf BRP seriell.</summary>
    SchonBrp,

    /// <summary>Kein Baltech-Leser im HID-Modus gefunden.</summary>
    KeinHidLeser,

    /// <summary>Der Leser antwortet nicht über BRP.</summary>
    KeineAntwort,

    /// <summary>Die Konfiguration des Lesers ist geschützt.</summary>
    Verweigert,

    /// <summary>Der Baltech-Treiber fehlt (Windows).</summary>
    OhneTreiber,

    /// <summary>Auf dieser Kasse ist der Tastatur-Modus gewählt.</summary>
    TastaturGewuenscht,

    /// <summary>Der Leser wurde schon umgestellt.</summary>
    SchonVersucht,

    /// <summary>Fehler beim Ansprechen des Lesers.</summary>
    Fehler,
}
