using System.IO.Ports;
using System.Text;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

/// <summary>
/// Baltech-Leser über BRP seriell: sucht den Anschluss des Lesers, fragt ihn im Takt nach einer
/// Karte und meldet deren Kennung (UID, Hex klein) als <see cref="CurrentSerial"/>. Ohne
/// seriellen Leser wird ein Leser im HID-Modus auf BRP seriell gestellt, solange auf dieser Kasse
/// nicht die Tastatur-Emulation gewählt ist.
/// </summary>
public class NfcBaltechService : INfcReader, IDisposable
{
    // VHL-Kommandos (Kartenzugriff).
    internal const ushort VhlSelect = 0x0100;
    internal const ushort VhlGetSnr = 0x0101;

    /// <summary>Status von VHL.Select: keine Karte im Feld.</summary>
    internal const byte StatusKeineKarte = 0x01;

    /// <summary>
    /// VHL.Select: alle Kartenfamilien (die oberen vier Bits sind reserviert), Reselect an, damit
    /// eine liegende Karte bei jeder Abfrage wieder gefunden wird, keine Konfigurationskarte.
    /// </summary>
    private static readonly byte[] SelectNutzlast = [0x0F, 0xFF, 0x01, 0x00];

    private const int Baudrate = 115200;

    private readonly ILogger<NfcBaltechService> _logger;
    private readonly IConfigService _configService;
    private readonly BaltechZeiten _zeiten;
    private readonly Func<IReadOnlyList<BaltechPortFund>> _portSuche;
    private readonly BaltechHidUmstellung? _hid;
    private readonly BaltechUmstellMerker _merker;
    private readonly NfcLeserMeldung _meldung = new();
    /// <summary>Schützt den Port: Abfragen des Wächters und Umstellungen wechseln sich ab.</summary>
    private readonly object _portSperre = new();
    private readonly object _laufSperre = new();
    private readonly SemaphoreSlim _anstoss = new(0);
    private IDisposable? _configSubscription;
    private CancellationTokenSource? _lauf;
    private Thread? _waechter;
    private SerialPort? _port;
    private string _portName = "";
    private string? _konfigPort;
    private bool _disposed;

    public string CurrentSerial { get; private set; } = "0";

    /// <summary>Ein Leser antwortet über BRP seriell.</summary>
    public bool HaveCardReader { get; private set; }

    public string ReaderMode =>
        HaveCardReader ? "Brp" : _merker.TastaturGewuenscht ? "KeyboardEmulation" : "Unknown";

    public NfcBaltechService(ILogger<NfcBaltechService> logger, IConfigService configService)
        : this(logger, configService, BaltechZeiten.Standard, SuchePorts, BaltechHidUmstellung.Standard(logger))
    { }

    internal NfcBaltechService(
        ILogger<NfcBaltechService> logger,
        IConfigService configService,
        BaltechZeiten zeiten,
        Func<IReadOnlyList<BaltechPortFund>> portSuche,
        BaltechHidUmstellung? hid)
    {
        _logger = logger;
        _configService = configService;
        _zeiten = zeiten;
        _portSuche = portSuche;
        _hid = hid;
        _merker = hid?.Merker ?? BaltechUmstellMerker.Standard(logger);

        _configSubscription = _configService.ConfigObservable.Subscribe(OnConfigChanged);
    }

    private void OnConfigChanged(AppConfig config)
    {
        if (_configService.IsAutoInstall) return;

        // Ein anderer Anschlusswunsch gilt erst nach einem Neuaufbau der Verbindung.
        var alt = _konfigPort;
        _konfigPort = config.BaltechComport;
        if (alt != null && NfcPortWahl.PortWahlGeaendert((alt, null), (config.BaltechComport, null)))
        {
            Stop();
        }

        if (config.NfcBaltech)
        {
            Start();
        }
        else
        {
            Stop();
        }
    }

    /// <summary>Startet den Wächter; läuft er schon, sucht er sofort wieder nach dem Leser.</summary>
    public void Start()
    {
        lock (_laufSperre)
        {
            if (_disposed) return;
            if (_waechter is { IsAlive: true })
            {
                Anstossen();
                return;
            }

            _logger.LogDebug("Start Baltech-Leser");
            var lauf = new CancellationTokenSource();
            _lauf = lauf;
            _waechter = new Thread(() => Waechter(lauf.Token)) { IsBackground = true, Name = "BaltechLeser" };
            _waechter.Start();
        }
    }

    /// <summary>Verkürzt die laufende Wartezeit des Wächters.</summary>
    private void Anstossen()
    {
        lock (_anstoss)
        {
            if (_anstoss.CurrentCount == 0) _anstoss.Release();
        }
    }

    public void Stop()
    {
        lock (_laufSperre)
        {
            var lauf = _lauf;
            var waechter = _waechter;
            _lauf = null;
            _waechter = null;
            if (lauf is null) return;

            _logger.LogDebug("Stop Baltech-Leser");
            lauf.Cancel();
            if (waechter != Thread.CurrentThread) waechter?.Join(_zeiten.AntwortFristMs + 1000);
            lauf.Dispose();
            Schliesse();
        }
    }

    private void Waechter(CancellationToken ct)
    {
        var naechsteWache = 0L;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (_port is null)
                {
                    if (!Verbinde())
                    {
                        Warte(_zeiten.NeuversuchMs, ct);
                        continue;
                    }
                    naechsteWache = Environment.TickCount64 + _zeiten.WaechterTaktMs;
                }

                // Im Wächter-Takt: ist der Anschluss noch da (Leser abgezogen)?
                if (Environment.TickCount64 >= naechsteWache)
                {
                    naechsteWache = Environment.TickCount64 + _zeiten.WaechterTaktMs;
                    if (!AnschlussDa(_portName))
                    {
                        Abriss("Anschluss verschwunden", ct);
                        continue;
                    }
                }

                if (!Abfrage())
                {
                    Abriss("keine Antwort", ct);
                    continue;
                }
                Warte(_zeiten.AbfrageMs, ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Baltech-Leser: Fehler im Wächter");
                Abriss(ex.GetType().Name, ct);
            }
        }
    }

    /// <summary>
    /// Fragt nach einer Karte: VHL.Select, dann VHL.GetSnr. <c>false</c>, wenn der Leser nicht
    /// mehr antwortet.
    /// </summary>
    private bool Abfrage()
    {
        var auswahl = Befehl(VhlSelect, SelectNutzlast);
        if (auswahl is null) return false;
        if (auswahl.Value.Fehler)
        {
            // Keine Karte im Feld (oder nicht lesbar): die Karte gilt als weggenommen.
            if (auswahl.Value.Status != StatusKeineKarte)
            {
                _logger.LogDebug("Baltech VHL.Select: Status 0x{Status:X2}", auswahl.Value.Status);
            }
            MeldeKarte("0");
            return true;
        }

        var snr = Befehl(VhlGetSnr, []);
        if (snr is null) return false;
        if (!snr.Value.Fehler)
        {
            MeldeKarte(Convert.ToHexString(snr.Value.Nutzlast).ToLowerInvariant());
        }
        return true;
    }

    private void MeldeKarte(string kartenId)
    {
        kartenId = CardIdNormalizer.Normalize(kartenId);
        if (CurrentSerial == kartenId) return;

        CurrentSerial = kartenId;
        if (kartenId != "0")
        {
            _logger.LogDebug("Card Found: {CardId}", kartenId);
        }
    }

    /// <summary>Sucht den Anschluss, öffnet ihn und fragt den Leser nach seiner Kennung.</summary>
    private bool Verbinde()
    {
        var konfiguriert = _configService.CurrentConfig.BaltechComport;
        var funde = Suche();
        var pfad = WaehlePort(konfiguriert, funde, OperatingSystem.IsWindows() ? SerialPort.GetPortNames() : null);
        if (pfad.Length == 0)
        {
            // Kein serieller Leser: vielleicht steht einer im HID-Modus.
            _hid?.Versuche();
            Fehlschlag("kein-leser", NfcPortWahl.KeinLeserMeldung(konfiguriert), nurAbwesend: true);
            return false;
        }

        var baltechPorts = funde.Where(f => f.SicherBaltech).Select(f => f.Pfad).ToList();
        SerialPort port;
        try
        {
            port = new SerialPort(pfad, Baudrate)
            {
                DataBits = 8,
                StopBits = StopBits.One,
                Parity = Parity.None,
                Handshake = Handshake.None,
                ReadTimeout = _zeiten.AntwortFristMs,
                WriteTimeout = _zeiten.AntwortFristMs,
            };
            port.Open();
        }
        catch (Exception ex)
        {
            var defekt = NfcPortWahl.OeffnungsfehlerIstDefekt(konfiguriert, pfad, baltechPorts);
            Fehlschlag("oeffnen:" + pfad, defekt
                ? $"Baltech-Leser an {pfad} laesst sich nicht oeffnen (Leser oder Treiber defekt?): {ex.Message}"
                : $"Anschluss {pfad} laesst sich nicht oeffnen: {ex.Message}");
            return false;
        }

        lock (_portSperre)
        {
            _port = port;
            _portName = pfad;
        }
        var info = Befehl(BaltechBrp.SysGetInfo, []);
        if (info is not { Fehler: false })
        {
            Schliesse();
            Fehlschlag("stumm:" + pfad, $"Am Anschluss {pfad} antwortet kein Baltech-Leser ueber BRP seriell");
            return false;
        }

        var versuche = _meldung.Erfolg();
        HaveCardReader = true;
        _logger.LogInformation("Baltech-Leser an {Port} verbunden: {Info} (nach {Versuche} Fehlversuchen)",
            pfad, Encoding.ASCII.GetString(info.Value.Nutzlast).TrimEnd('\0', ' '), versuche);
        return true;
    }

    /// <summary>
    /// Sendet einen BRP-Befehl und wartet bis zur Antwortfrist auf die passende Antwort;
    /// Status 0x40 heißt weiter warten. <c>null</c>: keine Antwort oder kein offener Port.
    /// </summary>
    private BrpAntwort? Befehl(ushort cmd, byte[] nutzlast)
    {
        lock (_portSperre)
        {
            var port = _port;
            if (port is null) return null;
            try
            {
                port.DiscardInBuffer();
                var rahmen = BaltechBrp.Rahmen(cmd, nutzlast);
                port.Write(rahmen, 0, rahmen.Length);

                var frist = Environment.TickCount64 + _zeiten.AntwortFristMs;
                var empfang = new List<byte>();
                var puffer = new byte[512];
                while (true)
                {
                    var rest = (int)(frist - Environment.TickCount64);
                    if (rest <= 0) return null;
                    port.ReadTimeout = rest;
                    var n = port.Read(puffer, 0, puffer.Length);
                    empfang.AddRange(puffer.AsSpan(0, n));
                    var antwort = BaltechBrp.LeseAntwort(empfang.ToArray(), cmd);
                    if (antwort is { Fehler: true, Status: BaltechBrp.StatusCmdWork })
                    {
                        empfang.Clear();
                        continue;
                    }
                    if (antwort is not null) return antwort;
                }
            }
            catch (TimeoutException)
            {
                return null;
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
            {
                _logger.LogDebug(ex, "Baltech-Leser an {Port}: Senden/Lesen gescheitert", _portName);
                return null;
            }
        }
    }

    private void Abriss(string grund, CancellationToken ct)
    {
        var port = _portName;
        Schliesse();
        if (ct.IsCancellationRequested) return;
        Fehlschlag("abriss:" + port,
            $"Baltech-Leser an {port}: Verbindung abgerissen ({grund}) — neuer Versuch in {_zeiten.AbrissPauseMs} ms");
        Warte(_zeiten.AbrissPauseMs, ct);
    }

    private void Schliesse()
    {
        lock (_portSperre)
        {
            var port = _port;
            _port = null;
            if (port != null)
            {
                try { port.Close(); } catch (Exception ex) { _logger.LogDebug(ex, "Baltech-Port liess sich nicht schliessen"); }
                port.Dispose();
            }
            HaveCardReader = false;
            // Ohne Verbindung gilt keine Karte mehr als aufgelegt.
            CurrentSerial = "0";
        }
    }

    private void Fehlschlag(string kennung, string text, bool nurAbwesend = false)
    {
        var stufe = _meldung.Fehlschlag(kennung, DateTime.UtcNow, nurAbwesend);
        _logger.Log(stufe, "{Meldung}", text);
    }

    private void Warte(int ms, CancellationToken ct)
    {
        try { _anstoss.Wait(ms, ct); }
        catch (OperationCanceledException) { }
    }

    private IReadOnlyList<BaltechPortFund> Suche()
    {
        try { return _portSuche(); }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Suche nach Baltech-Anschluessen gescheitert");
            return [];
        }
    }

    /// <summary>
    /// Der Anschluss für den Leser: unter Windows nach <see cref="NfcPortWahl"/> aus den vorhandenen
    /// COM-Ports (<paramref name="vorhandene"/>); sonst ein ausdrücklich eingestellter Anschluss
    /// (ein blosser Name liegt unter /dev), ohne ihn der erste gefundene Baltech-Port. "" heißt keiner.
    /// </summary>
    internal static string WaehlePort(string konfiguriert, IReadOnlyList<BaltechPortFund> funde, IEnumerable<string>? vorhandene)
    {
        var baltech = funde.Where(f => f.SicherBaltech).Select(f => f.Pfad).ToList();
        if (vorhandene != null)
        {
            return NfcPortWahl.WindowsPortNurBaltech(konfiguriert, vorhandene, baltech);
        }
        if (NfcPortWahl.IstAusdruecklich(konfiguriert))
        {
            var pfad = konfiguriert.Trim();
            return pfad.StartsWith('/') ? pfad : "/dev/" + pfad;
        }
        return baltech.FirstOrDefault() ?? "";
    }

    private static bool AnschlussDa(string pfad) =>
        OperatingSystem.IsWindows()
            ? SerialPort.GetPortNames().Contains(pfad, StringComparer.OrdinalIgnoreCase)
            : File.Exists(pfad);

    /// <summary>Die Anschlüsse der Baltech-Leser (USB 13AD) dieses Rechners.</summary>
    private static IReadOnlyList<BaltechPortFund> SuchePorts()
    {
        if (OperatingSystem.IsWindows())
        {
            return NfcPortWahl.BaltechPortsAusRegistry().Select(p => new BaltechPortFund(p, true)).ToList();
        }
        return SucheLinux("/");
    }

    /// <summary>
    /// Die seriellen USB-Geräte (ttyACM, ttyUSB) unter <paramref name="wurzel"/>/sys/class/tty, deren
    /// USB-Schnittstelle die Hersteller-Kennung 13AD (Baltech) meldet (PRODUCT=13ad/... im uevent).
    /// </summary>
    internal static IReadOnlyList<BaltechPortFund> SucheLinux(string wurzel)
    {
        var klasse = Path.Combine(wurzel, "sys", "class", "tty");
        if (!Directory.Exists(klasse)) return [];

        var funde = new List<BaltechPortFund>();
        foreach (var eintrag in Directory.GetFileSystemEntries(klasse).Order(StringComparer.Ordinal))
        {
            var name = Path.GetFileName(eintrag);
            if (!name.StartsWith("ttyACM") && !name.StartsWith("ttyUSB")) continue;

            var uevent = Path.Combine(eintrag, "device", "uevent");
            if (!File.Exists(uevent)) continue;
            if (File.ReadLines(uevent).Any(z => z.StartsWith("PRODUCT=13ad/", StringComparison.OrdinalIgnoreCase)))
            {
                funde.Add(new BaltechPortFund(Path.Combine(wurzel, "dev", name), true));
            }
        }
        return funde;
    }

    /// <summary>
    /// Stellt den Leser über BRP seriell auf Tastatur-Emulation (Protokolle Tastatur und BRP-HID, damit
    /// er über HID wieder umstellbar bleibt) und startet ihn neu. Die Wahl wird vermerkt, damit die
    /// HID-Umstellung ihn nicht zurückstellt.
    /// </summary>
    public Task<bool> SwitchToKeyboardModeAsync() => Task.Run(() =>
    {
        if (!HaveCardReader)
        {
            _logger.LogWarning("Tastatur-Modus: kein Baltech-Leser ueber BRP seriell verbunden");
            return false;
        }

        var gesetzt = Befehl(BaltechBrp.SysCfgSetValue,
            BaltechBrp.ProtokolleSetzen([BaltechBrp.Tastatur, BaltechBrp.BrpHid]));
        if (gesetzt is not { Fehler: false })
        {
            _logger.LogWarning("Baltech-Leser an {Port}: Umstellung auf Tastatur gescheitert ({Grund})",
                _portName, gesetzt is null ? "keine Antwort" : $"Status 0x{gesetzt.Value.Status:X2}");
            return false;
        }

        _merker.SetzeTastaturGewuenscht(true);
        // Der Leser startet neu; eine Antwort darauf kommt nicht mehr sicher.
        Befehl(BaltechBrp.SysReset, []);
        _logger.LogWarning("Baltech-Leser an {Port} auf Tastatur-Emulation umgestellt — Leser startet neu", _portName);
        Schliesse();
        return true;
    });

    /// <summary>
    /// Stellt den Leser auf BRP seriell: über den seriellen Anschluss, wenn er dort antwortet, sonst
    /// über HID (ausdrücklich, also auch einen schon umgestellten Leser).
    /// </summary>
    public Task<bool> SwitchToBrpModeAsync() => Task.Run(() =>
    {
        _merker.SetzeTastaturGewuenscht(false);
        if (HaveCardReader)
        {
            var gesetzt = Befehl(BaltechBrp.SysCfgSetValue, BaltechBrp.ProtokolleSetzen([BaltechBrp.BrpSerial]));
            return gesetzt is { Fehler: false };
        }
        if (_hid is null)
        {
            _logger.LogWarning("BRP-Modus: keine HID-Umstellung auf dieser Plattform");
            return false;
        }

        var ergebnis = _hid.Versuche(ausdruecklich: true);
        _logger.LogInformation("Baltech-Leser: {Meldung}", BaltechHidUmstellung.Meldung(ergebnis));
        if (ergebnis == HidUmstellErgebnis.Umgestellt)
        {
            // Der Leser meldet sich gleich als serieller Port: sofort wieder suchen.
            Anstossen();
        }
        return ergebnis == HidUmstellErgebnis.Umgestellt;
    });

    public void Dispose()
    {
        if (_disposed) return;

        Stop();
        _configSubscription?.Dispose();
        lock (_laufSperre)
        {
            _disposed = true;
        }
    }
}
