using System.Collections.Concurrent;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services.DeviceBridge;

/// <summary>Belegung und Zustand eines freigegebenen Geraets.</summary>
public class BridgeDeviceStatus
{
    public string Alias { get; set; } = string.Empty;
    public string Device { get; set; } = string.Empty;
    public bool Offen { get; set; }
    public string? VerbundenVon { get; set; }
    public int Baud { get; set; }
    public int Bits { get; set; }
    public string? Parity { get; set; }
    public int Stop { get; set; }
    public string? LetzterFehler { get; set; }
    /// <summary>Die letzten ausgetauschten Datensaetze — reicht zum Diagnostizieren,
    /// braucht keinen Rekorder (ADR-0014 §5). Gepuffert mit fester Grenze.</summary>
    public List<string> Mitschnitt { get; set; } = [];
}

/// <summary>
/// Zentraler Zustand der Geraete-Bruecke (ADR-0014): wer welches Geraet belegt,
/// dazu eine leichtgewichtige Mitschnitt-Anzeige. Eine Instanz je Anwendung —
/// die Belegung zaehlt ueber alle Verbindungen hinweg.
/// </summary>
public class DeviceBridgeService
{
    /// <summary>
    /// At most 200 lines are kept per device; the oldest entry is dropped first.
    /// </summary>
    private const int MitschnittGrenze = 200;

    private readonly IConfigService _configService;
    private readonly ILogger<DeviceBridgeService> _logger;
    /// <summary>
    /// The value is the owning session; comparing it by reference in Freigeben prevents a late
    /// close of an old session from releasing a new owner's reservation.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _belegt = new();
    private readonly ConcurrentDictionary<string, BridgeDeviceStatus> _status = new();

    public DeviceBridgeService(IConfigService configService, ILogger<DeviceBridgeService> logger)
    {
        _configService = configService;
        _logger = logger;
    }

    /// <summary>Belegt das Geraet fuer <paramref name="besitzer"/> — <c>true</c> nur,
    /// wenn es vorher frei war (ADR-0014 §2: eine Verbindung je Geraet).</summary>
    public bool TryBelegen(string alias, object besitzer) => _belegt.TryAdd(alias, besitzer);

    /// <summary>Gibt das Geraet frei, aber nur fuer den tatsaechlichen Besitzer.</summary>
    public void Freigeben(string alias, object besitzer)
    {
        // Check and remove are two steps and not atomic with each other; ownership is only
        // compared at the moment of the check.
        if (_belegt.TryGetValue(alias, out var aktuell) && ReferenceEquals(aktuell, besitzer))
            _belegt.TryRemove(alias, out _);
    }

    /// <summary>
    /// Das Bruecken-Geheimnis: <c>DeviceBridge:Secret</c> schlaegt die Ableitung
    /// aus Master-Secret und DB-Name — die abgeleitete Form ist der bewaehrte
    /// Weg (Hardware-Agent-ADR-0014 §3); was die Ableitung nicht braucht,
    /// wird auch nicht gefordert.
    /// </summary>
    public string? Geheimnis(AppConfig config)
    {
        // A manually set secret takes precedence; whitespace only counts as not set.
        var manuell = config.DeviceBridge?.Secret?.Trim();
        if (!string.IsNullOrEmpty(manuell)) return manuell;
        var master = config.HardwareAgentMasterSecret?.Trim();
        var db = config.DatabaseName?.Trim();
        // Without both master secret and database name there is no secret, and the result is null.
        return string.IsNullOrEmpty(master) || string.IsNullOrEmpty(db)
            ? null
            : Zenrono.Api.Contracts.V1.HardwareAgent.HardwareAgentSecret.Derive(master, db);
    }

    /// <summary>Aktuelle Konfiguration — fuer die Freigabepruefung der Geraete.</summary>
    public AppConfig StatusQuelle() => _configService.CurrentConfig;

    /// <summary>Status des Geraets (legt ihn an, falls noch keine Verbindung es
    /// je angefasst hat).</summary>
    public BridgeDeviceStatus StatusVon(string alias) =>
        _status.GetOrAdd(alias, a => new BridgeDeviceStatus { Alias = a });

    /// <summary>
    /// Snapshot aller freigegebenen Geraete fuer die Anzeige. Listet auch die,
    /// die frisch freigegeben, aber noch nie angefasst wurden — sonst steht das
    /// Seitenfeld bis zum ersten <c>open</c> leer.
    /// </summary>
    public IReadOnlyList<BridgeDeviceStatus> Status()
    {
        var config = _configService.CurrentConfig;
        // Status entries are created and the device path updated, but entries for aliases that
        // have since been removed stay in the list.
        foreach (var d in config.DeviceBridge?.Devices ?? [])
            StatusVon(d.Alias).Device = d.Device;
        // The list is a copy of the entries, but the objects themselves are live and can keep
        // changing.
        return _status.Values.ToList();
    }

    /// <summary>Haengt einen Datensatz ans Ende des Mitschnitts.</summary>
    public void Notieren(string alias, string richtung, byte[] daten)
    {
        var status = StatusVon(alias);
        // Locking the list itself, because RX from the port thread and TX from the socket loop
        // append at the same time.
        lock (status.Mitschnitt)
        {
            // Begrenzt auf die letzten Eintraege (ADR-0014 §5); Uhrzeit ohne
            // Datum, Daten als Hex.
            status.Mitschnitt.Add(
                $"{System.DateTime.Now:HH:mm:ss.fff} {richtung} {System.Convert.ToHexString(daten)}");
            // A loop rather than a single removal, so the limit holds even after a lower limit
            // value.
            while (status.Mitschnitt.Count > MitschnittGrenze)
                status.Mitschnitt.RemoveAt(0);
        }
    }
}
