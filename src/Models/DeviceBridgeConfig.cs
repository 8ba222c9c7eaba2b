namespace PrisaVan.Models;

/// <summary>Einstellungen der Geraete-Bruecke (Abschnitt "DeviceBridge" der prisavan.json).</summary>
public class DeviceBridgeConfig
{
    /// <summary>Bruecke eingeschaltet?</summary>
    public bool Enabled { get; set; }

    /// <summary>Server, die die Bruecke (TCP 3000) erreichen duerfen.</summary>
    public List<string> AllowFrom { get; set; } = new();

    /// <summary>Freigegebene Geraete: Name (Alias) und Geraetepfad.</summary>
    public List<DeviceBridgeDevice> Devices { get; set; } = new();

    /// <summary>Von Hand gesetztes Geheimnis; leer: aus Master-Secret und DB-Name abgeleitet.</summary>
    public string? Secret { get; set; }

    /// <summary>Stand der Kopplung mit dem Server; null: noch keine.</summary>
    public BridgePairingState? Pairing { get; set; }
}
