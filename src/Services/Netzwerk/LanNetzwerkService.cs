/*
 * Manages whether each wired card uses DHCP or a fixed address, in two stages. FestSetzenAsync and
 * DhcpSetzenAsync validate the input, write the systemd .network files through ILanUmgebung and
 * record the card in _ausstehend with a due time. ExecuteAsync calls TaktAsync once a second, and
 * TaktAsync applies each card whose due time has passed. UebersichtAsync reads the cards, their
 * active files and DNS for the dialog. All three paths run under the single-slot semaphore
 * _sperre, so writing, applying and reading never interleave.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Sockets;

namespace PrisaVan.Services.Netzwerk;

/// <summary>
/// Netzwerkeinstellung der kabelgebundenen Karten: DHCP oder feste Adresse. Der Dienst schreibt die
/// systemd-Netzwerkdateien über ILanUmgebung und wendet sie nach einer kurzen Wartezeit im Takt an.
/// Schlägt das Anwenden fehl, steht der Grund in der Meldung der Übersicht.
/// </summary>
public sealed class LanNetzwerkService : BackgroundService
{
    /// <summary>
    /// Wartezeit nach dem Schreiben, bevor die Schnittstelle neu konfiguriert wird.
    /// </summary>
    public static readonly TimeSpan AnwendenNach = TimeSpan.FromSeconds(2);

    private readonly ILogger<LanNetzwerkService> _logger;
    private readonly ILanUmgebung _umgebung;
    private readonly TimeProvider _zeit;
    private readonly Func<bool> _istServer;
    /// <summary>
    /// Admits one caller at a time and guards _ausstehend and _letztes, which have no thread safety
    /// of their own.
    /// </summary>
    private readonly SemaphoreSlim _sperre = new(1, 1);
    /// <summary>
    /// Maps an interface name to the UTC time from which TaktAsync may apply it. A second change
    /// before then pushes the time out again, so quick successive edits are applied once.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _ausstehend = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the last apply failure shown in the overview. A successful write clears it, and a
    /// failed apply in TaktAsync sets it.
    /// </summary>
    private LanMeldung? _letztes;

    public LanNetzwerkService(ILogger<LanNetzwerkService> logger, ILanUmgebung umgebung, TimeProvider zeit,
                              Func<bool> istServer)
    {
        _logger = logger;
        _umgebung = umgebung;
        _zeit = zeit;
        _istServer = istServer;
    }

    /// <summary>Übersicht für den Dialog. Liest das Betriebssystem, schreibt nichts.</summary>
    public async Task<LanUebersicht> UebersichtAsync()
    {
        await _sperre.WaitAsync();
        try
        {
            var ueber = new LanUebersicht { LetztesErgebnis = _letztes, NichtVerfuegbar = _umgebung.NichtVerfuegbarGrund };
            var dateien = _umgebung.Dateien();
            foreach (var s in _umgebung.Schnittstellen().Where(s => s.IstEthernet).OrderBy(s => s.Name, StringComparer.Ordinal))
            {
                // Finds the file that currently governs this card, by name and MAC, among all
                // .network files. Its parsed content supplies mode, gateway and DNS where the
                // system reports none.
                var aktiv = LanDatei.AktiveDatei(dateien, s.Name, s.Mac);
                var info = aktiv == null ? null : LanDatei.Lies(aktiv.Inhalt);
                var erste = s.Adressen.FirstOrDefault();

                // Live DNS comes first; the configured list is used only when the live list is
                // empty.
                var dns = (await _umgebung.DnsAsync(s.Name)).ToList();
                if (dns.Count == 0 && info != null) dns = info.Dns.ToList();
                ueber.Schnittstellen.Add(new LanSchnittstellenStatus
                {
                    Name = s.Name,
                    Mac = s.Mac,
                    Modus = ModusText(info?.Modus),
                    Adressen = s.Adressen.ToList(),
                    Gateway = s.Gateway ?? info?.Gateway,
                    Dns = dns,
                    Datei = aktiv?.Dateiname,
                    Quelle = LanDatei.QuelleText(aktiv?.Dateiname),
                    VorschlagAdresse = erste?.Split('/')[0],
                    VorschlagPraefix = erste != null && erste.Contains('/') && int.TryParse(erste.Split('/')[1], out var p) ? p : null,
                    Ausstehend = _ausstehend.ContainsKey(s.Name),
                });
            }
            return ueber;
        }
        finally { _sperre.Release(); }
    }

    /// <summary>Feste Adresse: prüft die Eingabe und schreibt die Datei der Karte.</summary>
    public Task<LanErgebnis> FestSetzenAsync(LanFestEingabe e)
    {
        // Validation runs before the lock and before any system access. On failure, all error
        // texts are joined by spaces into one message.
        var pruef = LanValidierung.Pruefe(e.Adresse, e.Praefix, e.Gateway, e.Dns);
        if (pruef.Einstellung == null)
            return Task.FromResult(new LanErgebnis(string.Join(" ", pruef.Fehler)));
        var einstellung = pruef.Einstellung;
        return AendernAsync(e.Schnittstelle, einstellung, mac => LanDatei.SchreibeFest(mac, einstellung));
    }

    /// <summary>DHCP für die Karte.</summary>
    public Task<LanErgebnis> DhcpSetzenAsync(LanDhcpEingabe e) => AendernAsync(e.Schnittstelle, null, LanDatei.SchreibeDhcp);

    /// <summary>
    /// This is the common path for both modes. Under the lock it finds the card, lets
    /// LanDatei.Plane choose the files to write or remove, writes them and schedules the apply. It
    /// returns LanErgebnis(null) on success. The fest argument is used only for the log entry and
    /// the server warning.
    /// </summary>
    private async Task<LanErgebnis> AendernAsync(string schnittstelle, LanFestEinstellung? fest,
                                                 Func<string, string> inhaltFuer)
    {
        var grund = _umgebung.NichtVerfuegbarGrund;
        if (grund != null) return new LanErgebnis(grund);
        if (!LanValidierung.IstSchnittstellenName(schnittstelle))
            return new LanErgebnis("Unbekannte Netzwerkkarte.");

        await _sperre.WaitAsync();
        try
        {
            // The card is looked up again inside the lock. A card that is missing, not Ethernet or
            // has no usable MAC is rejected.
            var karte = _umgebung.Schnittstellen().FirstOrDefault(s => s.Name == schnittstelle && s.IstEthernet);
            var mac = LanDatei.NormalisiereMac(karte?.Mac);
            if (karte == null || mac == null)
                return new LanErgebnis($"Keine kabelgebundene Netzwerkkarte \"{schnittstelle}\" gefunden.");

            // Plane sees every current .network file, so it can refuse the change or include
            // removals, which are actions whose Inhalt is null.
            var plan = LanDatei.Plane(_umgebung.Dateien(), karte.Name, mac, inhaltFuer(mac));
            if (plan.Fehler != null)
            {
                _logger.LogWarning("LAN-Dialog: Aenderung an {Schnittstelle} verweigert: {Grund}", karte.Name, plan.Fehler);
                return new LanErgebnis(plan.Fehler);
            }

            // If a write or removal fails, the card is not scheduled, so nothing is applied.
            if (await SchreibeAsync(plan.Aktionen) is { } fehler)
            {
                _logger.LogError("LAN-Dialog: {Schnittstelle} nicht geaendert — {Fehler}", karte.Name, fehler);
                return new LanErgebnis($"Die Einstellung konnte nicht gespeichert werden ({fehler}).");
            }

            // A card written at time t becomes due at t + 2 s. The first tick at or after that
            // time applies it.
            _ausstehend[karte.Name] = _zeit.GetUtcNow() + AnwendenNach;
            _letztes = null;
            var vorher = karte.Adressen.Count == 0 ? "(keine)" : string.Join(", ", karte.Adressen);
            var nachher = fest == null ? "DHCP"
                : $"{fest.Adresse}/{fest.Praefix} via {fest.Gateway}, DNS {string.Join(" ", fest.Dns)}";
            _logger.LogInformation("LAN-Dialog: {Schnittstelle} ({Mac}): {Alt} -> {Neu} geschrieben ({Dateien}), wird angewendet",
                karte.Name, mac, vorher, nachher,
                string.Join(", ", plan.Aktionen.Select(a => (a.Inhalt == null ? "-" : "+") + a.Dateiname)));

            // Ist diese Kasse selbst Server und ändert sich ihre Adresse, warnt das Journal:
            // andere Kassen erreichen sie unter der alten Adresse nicht mehr.
            if (_istServer() && (fest == null || !karte.Adressen.Any(a => a.Split('/')[0] == fest.Adresse)))
                _logger.LogWarning("LAN-Dialog: diese Kasse ist lokaler Server — Kassen, deren Server-Adresse auf {Alt} zeigt, erreichen sie nach der Aenderung nicht mehr, bis ihre Adresse nachgezogen ist", vorher);

            return new LanErgebnis(null);
        }
        finally { _sperre.Release(); }
    }

    /// <summary>Erst schreiben, dann löschen. null = gelungen, sonst der Grund für das Logbuch.</summary>
    private async Task<string?> SchreibeAsync(IReadOnlyList<LanDateiStand> aktionen)
    {
        // OrderBy puts writes (false) before removals (true), and it is stable, so the plan's
        // order holds within each group. If a write fails, no old file has been removed yet.
        foreach (var a in aktionen.OrderBy(a => a.Inhalt == null))
        {
            var gelungen = a.Inhalt == null
                ? await _umgebung.LoescheAsync(a.Dateiname)
                : await _umgebung.SchreibeAsync(a.Dateiname, a.Inhalt);
            if (!gelungen) return (a.Inhalt == null ? "Entfernen" : "Schreiben") + $" von {a.Dateiname} gescheitert";
        }
        return null;
    }

    /// <summary>
    /// Ein Takt: wendet jede Schnittstelle an, deren Wartezeit abgelaufen ist. Scheitert das, steht
    /// der Grund in der Meldung der Übersicht.
    /// </summary>
    public async Task TaktAsync()
    {
        await _sperre.WaitAsync();
        try
        {
            var jetzt = _zeit.GetUtcNow();
            // ToList takes a snapshot because the loop removes entries while iterating.
            foreach (var (name, faellig) in _ausstehend.ToList())
            {
                if (jetzt < faellig) continue;
                // The entry is removed before applying, so a failed apply is not retried on every
                // tick.
                _ausstehend.Remove(name);
                if (await _umgebung.AnwendenAsync(name))
                    _logger.LogInformation("LAN-Dialog: neue Einstellung an {Schnittstelle} angewendet", name);
                else
                {
                    _logger.LogError("LAN-Dialog: networkctl konnte {Schnittstelle} nicht neu konfigurieren — die Datei ist gespeichert und gilt nach einem Neustart", name);
                    _letztes = new LanMeldung { Zeit = jetzt, Art = "fehler", Text =
                        $"Die Einstellung für {name} ist gespeichert, konnte aber nicht angewendet werden (networkctl). Sie gilt nach einem Neustart." };
                }
            }
        }
        finally { _sperre.Release(); }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The timer uses the injected TimeProvider, and its first tick comes one second after
        // start.
        using var takt = new PeriodicTimer(TimeSpan.FromSeconds(1), _zeit);
        try
        {
            while (await takt.WaitForNextTickAsync(stoppingToken))
            {
                try { await TaktAsync(); }
                catch (Exception ex) { _logger.LogError(ex, "LAN-Dialog: Takt gescheitert"); }
            }
        }
        catch (OperationCanceledException) { }
    }

    private static string ModusText(LanModus? modus) => modus switch
    {
        LanModus.Dhcp => "DHCP",
        LanModus.Fest => "fest",
        _ => "unbekannt",
    };
}
