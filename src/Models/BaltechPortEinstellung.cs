namespace PrisaVan.Models;

/// <summary>Wunsch zur Baltech-Anschlusswahl.</summary>
public class BaltechPortWunsch
{
    /// <summary>Gewählter Anschluss.</summary>
    public string? Port { get; set; }
}

/// <summary>Das Ergebnis, das die Einstellung zeigt.</summary>
public class BaltechPortEinstellung
{
    /// <summary>Ist automatisch eingestellt?</summary>
    public bool Automatisch { get; set; }

    /// <summary>Der eingestellte Anschluss.</summary>
    public string? Port { get; set; }

    /// <summary>Die Anschlüsse stehen fest.</summary>
    public bool AnschluesseBekannt { get; set; }

    /// <summary>Läuft auf Windows.</summary>
    public bool Windows { get; set; }

    /// <summary>
    /// Alle gerade aktiven Anschlüsse mit ihrem Ergebnis.
    /// </summary>
    public List<BaltechAnschluss> Anschluesse { get; set; } = new();

    /// <summary>
    /// Die Auswahlliste.
    /// </summary>
    public List<BaltechAuswahlEintrag> Auswahl { get; set; } = new();
}

/// <summary>Ein aktiver Anschluss mit dem Befund des Gerätes auf ihm.</summary>
public class BaltechAnschluss
{
    /// <summary>
    /// Holds the port name in the same form as the selection list, for example "COM7" or "ttyUSB0".
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>true: Baltech gemeldet — false: aktiv, aber kein Baltech-Gerät.</summary>
    public bool IstBaltech { get; set; }
}

/// <summary>Ein Anschluss in der Auswahlliste, mit seinem Gerät.</summary>
public class BaltechAuswahlEintrag
{
    /// <summary>"COM7", "ttyUSB0".</summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Was die Auswahlliste dazu zeigt.
    /// </summary>
    public string Bezeichnung { get; set; } = "";

    /// <summary>Gerade vorhanden?</summary>
    public bool? Vorhanden { get; set; }

    /// <summary>
    /// Ergebnis der Geräteprüfung (Baltech-Gerät nachgewiesen).
    /// </summary>
    public bool? IstBaltech { get; set; }

    /// <summary>Kurze Prüf-Anmerkung.</summary>
    public string? Hinweis { get; set; }
}
