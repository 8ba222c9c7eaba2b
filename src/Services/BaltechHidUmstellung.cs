using System.Text;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

/// <summary>
/// Stellt Baltech-Leser, die im HID-Modus stehen, automatisch auf BRP seriell um und startet
/// sie danach neu, damit die Einstellung wirkt. Die Umstellung bleibt je Leser vermerkt,
/// statt bei jedem Lauf neu anzusetzen.
/// </summary>
sealed class BaltechHidUmstellung
{
    /// <summary>Nach einer Umstellung frühestens dieser Abstand vor einem erneuten automatischen Versuch.</summary>
    static readonly TimeSpan Abstand = TimeSpan.FromHours(24);

    /// <summary>Kurze Antwortfrist für Abfragen.</summary>
    const int KurzFristMs = 1000;

    /// <summary>Frist für das Setzen der Protokolle.</summary>
    const int SetzenFristMs = 10000;

    /// <summary>Höchstzahl automatischer Umstellungen je Leser.</summary>
    const int MaxUmstellungen = 2;

    /// <summary>Höchstzahl Prüfungen schweigender Leser ohne ausdrücklichen Anstoß.</summary>
    const int MaxStummVersuche = 3;

    readonly ILogger _logger;
    readonly Func<IReadOnlyList<IBaltechHidKandidat>> _suche;
    readonly BaltechUmstellMerker _merker;
    readonly Func<DateTime> _jetzt;
    readonly Func<bool> _darfUmstellen;
    readonly Dictionary<string, int> _ruhig = new();
    readonly HashSet<string> _gemeldet = new();

    public BaltechHidUmstellung(ILogger logger, Func<IReadOnlyList<IBaltechHidKandidat>> suche,
        BaltechUmstellMerker merker, Func<DateTime> jetzt, Func<bool>? darfUmstellen = null)
    {
        _logger = logger;
        _suche = suche;
        _merker = merker;
        _jetzt = jetzt;
        // Without a check delegate the switch is always allowed.
        _darfUmstellen = darfUmstellen ?? (() => true);
    }

    /// <summary>Das Merkbuch, in dem die Umstellungen je Leser vermerkt sind.</summary>
    public BaltechUmstellMerker Merker => _merker;

    /// <summary>Wie der letzte Umstellversuch ausging (<c>null</c>, bevor einer unternommen wurde).</summary>
    public HidUmstellErgebnis? LetztesErgebnis { get; private set; }

    /// <summary>Wann zuletzt ein Leser tatsächlich umgestellt wurde (<c>null</c>, solange keiner).</summary>
    public DateTime? LetzteUmstellungUtc { get; private set; }

    /// <summary>Die Umstellung für den laufenden Rechner mit der Suche für Linux bzw. Windows;
    /// unter Windows nur, wenn der Baltech-Treiber da ist. An jeder anderen Plattform <c>null</c>.</summary>
    public static BaltechHidUmstellung? Standard(ILogger logger)
    {
        Func<IReadOnlyList<IBaltechHidKandidat>>? suche =
            OperatingSystem.IsLinux() ? () => BaltechHidLinux.Suche("/", logger) :
            OperatingSystem.IsWindows() ? () => BaltechHidWindows.Suche(logger) : null;
        // On platforms other than Linux and Windows there is no search, so no instance is created.
        if (suche is null) return null;
        return new BaltechHidUmstellung(logger, suche, BaltechUmstellMerker.Standard(logger), () => DateTime.UtcNow,
            OperatingSystem.IsWindows() ? (Func<bool>)BaltechHidWindows.TreiberDa : null);
    }

    /// <summary>
    /// Prüft jeden gefundenen Leser und stellt einen HID-Leser auf BRP seriell um.
    /// <paramref name="ausdruecklich"/>: von Hand angestoßen — dann wird jeder Leser gefragt,
    /// auch ein schon mehrfach stummer oder bereits umgestellter.
    /// </summary>
    public HidUmstellErgebnis Versuche(bool ausdruecklich = false)
    {
        IReadOnlyList<IBaltechHidKandidat> funde;
        // A failing search is treated like finding no readers, so the result becomes KeinHidLeser.
        try { funde = _suche(); }
        catch (Exception ex)
        {
            MeldeEinmal("suche", LogLevel.Warning, "Suche nach Baltech-HID-Schnittstellen gescheitert: " + ex.Message);
            funde = Array.Empty<IBaltechHidKandidat>();
        }
        HidUmstellErgebnis bericht = HidUmstellErgebnis.KeinHidLeser;
        foreach (var k in funde)
        {
            // Ein Leser, der schon wiederholt ohne Ergebnis geprüft wurde, wird ohne
            // ausdrücklichen Anstoß nicht mehr abgefragt.
            if (!ausdruecklich && _ruhig.GetValueOrDefault(k.Geraet) >= MaxStummVersuche) continue;
            HidUmstellErgebnis einzeln;
            try
            {
                // The channel is disposed after each reader, including when Einer throws.
                using var kanal = k.Oeffne();
                einzeln = Einer(k, kanal, ausdruecklich);
            }
            catch (Exception ex)
            {
                MeldeEinmal("fehler:" + k.Geraet, LogLevel.Warning,
                    "Baltech-Leser " + k.Geraet + " (HID) laesst sich nicht ansprechen: " + ex.Message);
                einzeln = HidUmstellErgebnis.Fehler;
            }
            // Only outcomes that leave the reader unchanged without an error add to its quiet
            // count. Fehler, SchonVersucht and TastaturGewuenscht do not. After 3 such counts the
            // reader is skipped unless the run is manual. The count lives only in memory and
            // resets when the object is recreated.
            if (einzeln is HidUmstellErgebnis.SchonBrp or HidUmstellErgebnis.KeineAntwort or HidUmstellErgebnis.OhneTreiber)
                _ruhig[k.Geraet] = _ruhig.GetValueOrDefault(k.Geraet) + 1;   // Prüfung ohne Umstellung mitzählen
            bericht = einzeln;
            // The loop stops after the first reader actually switched. Otherwise bericht holds the
            // outcome of the last reader checked, not the worst one.
            if (einzeln == HidUmstellErgebnis.Umgestellt) { LetzteUmstellungUtc = _jetzt(); break; }   // ein Leser je Kasse genügt
        }
        // A run that found no reader, or skipped them all, keeps the previous LetztesErgebnis
        // instead of overwriting it with KeinHidLeser.
        if (bericht != HidUmstellErgebnis.KeinHidLeser) LetztesErgebnis = bericht;
        return bericht;
    }

    /// <summary>Fragt einen Leser an der geöffneten Schnittstelle, stellt um und meldet das Ergebnis.</summary>
    HidUmstellErgebnis Einer(IBaltechHidKandidat k, IBaltechHidKanal kanal, bool ausdruecklich)
    {
        // 1) Antwortet der Leser über BRP? Die Nutzlast von GET_SYS_INFO liefert die Kennung.
        var sys = Sende(kanal, k.Groessen, BaltechBrp.SysGetInfo, Array.Empty<byte>(), KurzFristMs);
        if (sys is not { Fehler: false })
        {
            MeldeEinmal("stumm:" + k.Geraet, LogLevel.Warning,
                "Baltech-Leser " + k.Geraet + " antwortet nicht ueber BRP-HID — keine automatische Umstellung (ggf. mit BALTECH ToolSet/ConfigCard auf BRP seriell stellen)");
            return HidUmstellErgebnis.KeineAntwort;
        }
        // Trailing NULs and spaces from the fixed-length payload are removed so that Kennung sees
        // clean text.
        var kennung = Encoding.ASCII.GetString(sys.Value.Nutzlast).TrimEnd('\0', ' ');
        // The merker is keyed by this name. It falls back to the device path only when the reader
        // sends no identification, so entries then follow the port rather than the reader.
        var name = Kennung(kennung) ?? k.Geraet;
        // 2) Welche Protokolle hat der Leser eingestellt? Jede andere Antwort als eine lesbare
        //    Liste oder Status 0x03 wird nicht geraten, sondern gemeldet.
        var cfg = Sende(kanal, k.Groessen, BaltechBrp.SysCfgGetValue, BaltechBrp.ProtokolleLesen(), KurzFristMs);
        byte[] protokolle;
        // The first payload byte gives the number of protocol bytes that follow. Take clamps it,
        // so a count larger than the payload yields only the bytes present.
        if (cfg is { Fehler: false, Nutzlast.Length: >= 1 })
            protokolle = cfg.Value.Nutzlast.Skip(1).Take(cfg.Value.Nutzlast[0]).ToArray();
        else if (cfg is { Fehler: true, Status: BaltechBrp.StatusCfgNichtGefunden })
            protokolle = new byte[] { BaltechBrp.BrpHid };
        else
        {
            MeldeEinmal("cfg:" + name, LogLevel.Warning, $"Baltech-Leser {name}: Protokoll-Einstellung nicht lesbar ({(cfg is null ? "keine Antwort" : $"Status 0x{cfg.Value.Status:X2}")}) — keine Umstellung");
            // A missing answer is reported as KeineAntwort and counts as quiet in Versuche. A
            // readable error status is reported as Fehler and does not count.
            return cfg is null ? HidUmstellErgebnis.KeineAntwort : HidUmstellErgebnis.Fehler;
        }

        // The readers already on BRP are recognised here, before the keyboard choice and the
        // driver are consulted. Such readers therefore never produce those messages.
        if (!BaltechBrp.BrauchtUmstellung(protokolle)) return HidUmstellErgebnis.SchonBrp;   // steht schon auf BRP: nichts tun
        if (_merker.TastaturGewuenscht)
        {
            MeldeEinmal("tastatur", LogLevel.Information,
                "Baltech-Leser " + name + " bleibt im Tastatur-/HID-Modus: auf dieser Kasse wurde Tastatur bewusst gewaehlt (switch-keyboard)");
            return HidUmstellErgebnis.TastaturGewuenscht;
        }
        // This check only happens on Windows. On Linux the default delegate always allows the
        // switch.
        if (!_darfUmstellen())
        {
            MeldeEinmal("treiber:" + name, LogLevel.Warning,
                "Baltech-Leser " + name + " steht im HID-Modus, der Baltech-Treiber fehlt aber — " +
                "ohne ihn bekaeme der Leser nach der Umstellung keinen COM-Anschluss. " +
                "Erst den Treiber einrichten (ZenroNo-Setup erneut ausfuehren), dann den Leser neu anstecken");
            return HidUmstellErgebnis.OhneTreiber;
        }
        // The old protocol list is kept as text for the log and the merker entry, before anything
        // is changed.
        var alt = BaltechBrp.Hex(protokolle);
        // Frühere Umstellungen stehen im Merkbuch und überdauern Neustarts des Agenten.
        var vorher = _merker.Eintrag(name);
        // One timestamp is taken and used both for the Abstand comparison and for the new entry,
        // so the two always agree.
        var jetzt = _jetzt();
        // A manual trigger skips every merker limit. Otherwise a reader with an earlier entry is
        // left alone if it was refused, has reached 2 switches, or was switched less than 24 hours
        // ago. For example, a switch at 08:00 blocks automatic runs until 08:00 the next day.
        if (!ausdruecklich && vorher is not null &&
            (vorher.Verweigert || vorher.Umstellungen >= MaxUmstellungen || jetzt - vorher.LetzteUtc < Abstand))
        {
            MeldeEinmal("schon:" + name, LogLevel.Warning,
                $"Baltech-Leser {name} steht wieder auf Protokollen {alt}, wurde aber schon {vorher.Umstellungen}x umgestellt" +
                (vorher.Verweigert ? " (Konfiguration geschuetzt)" : "") + " — keine weitere automatische Umstellung");
            return HidUmstellErgebnis.SchonVersucht;
        }
        // 3) Den Versuch vermerken, dann die Protokolle auf BRP seriell setzen.
        _merker.Vermerke(name, new BaltechUmstellMerker.LeserEintrag((vorher?.Umstellungen ?? 0) + 1, jetzt, alt, false));
        // The attempt was already recorded before this send, so a reader that restarts or hangs
        // mid-write still counts toward MaxUmstellungen. A lost answer therefore cannot cause
        // endless retries.
        var gesetzt = Sende(kanal, k.Groessen, BaltechBrp.SysCfgSetValue,
            BaltechBrp.ProtokolleSetzen(new byte[] { BaltechBrp.BrpSerial }), SetzenFristMs);
        // Status 0x05 oder 0x0A: die Konfiguration ist geschützt — vermerken und nicht wiederholen.
        if (gesetzt is { Fehler: true, Status: BaltechBrp.StatusCfgZugriffVerweigert or BaltechBrp.StatusCfgSicherheitscode })
        {
            // This overwrites the entry just written with the same count and time but the refused
            // flag set. Later automatic runs then stop at the Verweigert check instead of waiting
            // out the 24 hours.
            _merker.Vermerke(name, new BaltechUmstellMerker.LeserEintrag((vorher?.Umstellungen ?? 0) + 1, jetzt, alt, true));
            _logger.LogWarning(
                "Baltech-Leser {Kennung}: Konfiguration ist geschuetzt (Status 0x{Status:X2}) — Umstellung auf BRP seriell nur mit BALTECH ToolSet/ConfigCard moeglich; wird nicht wiederholt",
                name, gesetzt.Value.Status);
            return HidUmstellErgebnis.Verweigert;
        }
        if (gesetzt is not { Fehler: false })
        {
            _logger.LogWarning("Baltech-Leser {Kennung}: Umstellung auf BRP seriell gescheitert ({Grund})",
                name, gesetzt is null ? "keine Antwort" : $"Status 0x{gesetzt.Value.Status:X2}");
            return gesetzt is null ? HidUmstellErgebnis.KeineAntwort : HidUmstellErgebnis.Fehler;
        }
        // 4) Den Leser neu starten, damit das neue Protokoll wirkt.
        Sende(kanal, k.Groessen, BaltechBrp.SysReset, Array.Empty<byte>(), KurzFristMs);
        _logger.LogWarning(
            "Baltech-Leser {Kennung} ({Info}, {Geraet}) automatisch von Protokollen {Alt} auf BRP seriell umgestellt (Umstellung {Nr}) — Leser startet neu und meldet sich als serieller Port",
            name, kennung, k.Geraet, alt, (vorher?.Umstellungen ?? 0) + 1);
        return HidUmstellErgebnis.Umgestellt;
    }

    /// <summary>Was das Ergebnis dem Prüfer sagt — knapp, ohne Rätselraten.</summary>
    internal static string Meldung(HidUmstellErgebnis e) => e switch
    {
        HidUmstellErgebnis.Umgestellt => "Serial-Modus aktiviert — der Leser startet neu und meldet sich als serieller Port",
        HidUmstellErgebnis.SchonBrp => "Leser steht schon auf BRP seriell",
        HidUmstellErgebnis.KeinHidLeser => "Umschaltung nicht moeglich: kein Baltech im HID-Modus gefunden (Leser angesteckt? Kassen-Log nennt Lesefehler)",
        HidUmstellErgebnis.KeineAntwort => "Umschaltung nicht moeglich: der Baltech im HID-Modus antwortet nicht ueber BRP — mit BALTECH ToolSet/ConfigCard umstellen",
        HidUmstellErgebnis.Verweigert => "Umschaltung nicht moeglich: Konfiguration des Lesers ist geschuetzt — nur mit BALTECH ToolSet/ConfigCard",
        HidUmstellErgebnis.OhneTreiber => "Umschaltung nicht moeglich: Baltech-Treiber fehlt — ZenroNo-Setup erneut ausfuehren, dann Leser neu anstecken",
        HidUmstellErgebnis.TastaturGewuenscht => "Umschaltung nicht moeglich: Tastatur-Modus ist auf dieser Kasse gewaehlt",
        HidUmstellErgebnis.SchonVersucht => "Umschaltung nicht moeglich: Leser wurde schon umgestellt",
        _ => "Umschaltung fehlgeschlagen: Fehler beim Ansprechen des Lesers (Kassen-Log)",
    };

    /// <summary>Die Leserkennung aus der GET_SYS_INFO-Nutzlast: das letzte Token, wenn es eine
    /// achtstellige Nummer ist, sonst der ganze Text (<c>null</c>, wenn er leer ist).</summary>
    internal static string? Kennung(string info)
    {
        var letztes = info.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        // An 8-digit last token is taken as the identification. For "ID-ENGINE Z 12345678" the
        // result is "12345678". A 7-digit token or one containing letters yields the whole text
        // instead.
        if (letztes is { Length: 8 } && letztes.All(char.IsAsciiDigit)) return letztes;
        // Whitespace-only input is returned unchanged, because only an empty string maps to null.
        return info.Length > 0 ? info : null;
    }

    /// <summary>
    /// Sendet einen BRP-Befehl in den Kanal und wartet bis <paramref name="fristMs"/> auf eine
    /// passende Antwort. Unlesbare Rahmen werden verworfen; Status 0x40 heißt weiter warten.
    /// </summary>
    BrpAntwort? Sende(IBaltechHidKanal kanal, BaltechHidGroessen groessen, ushort cmd, byte[] nutzlast, int fristMs)
    {
        kanal.Schreibe(BaltechBrp.Verpacke(BaltechBrp.Rahmen(cmd, nutzlast), groessen));
        var frist = Environment.TickCount64 + fristMs;
        while (true)
        {
            // The remaining time is recomputed on every pass. Discarded frames and 0x40 answers
            // therefore use up the one overall deadline rather than restarting it. With fristMs
            // 1000 and a read returning after 300 ms, the next read gets about 700.
            var rest = (int)(frist - Environment.TickCount64);
            if (rest <= 0) return null;
            var empfang = kanal.Lese(rest);
            // A read that returns nothing ends the wait at once as "no answer", even if time is
            // left.
            if (empfang is null) return null;
            var zeile = BaltechBrp.Entpacke(empfang);
            if (zeile is null) continue;
            var antwort = BaltechBrp.LeseAntwort(zeile, cmd);
            // An answer with a non-matching command gives null from LeseAntwort and is skipped.
            // Only a status 0x40 error keeps waiting; any other error ends the wait and is
            // returned to the caller.
            if (antwort is { } a && (!a.Fehler || a.Status != BaltechBrp.StatusCmdWork)) return antwort;   // 0x40: noch einmal warten
        }
    }

    /// <summary>Eine Meldung je Schlüssel in voller Stufe; Wiederholungen nur noch als Debug.</summary>
    void MeldeEinmal(string schluessel, LogLevel stufe, string text)
    {
        // Keys that contain the reader name are per reader, while "suche" and "tastatur" are
        // global. One full-level message per key is kept for the object's lifetime, and repeats
        // drop to Debug.
        if (_gemeldet.Add(schluessel)) _logger.Log(stufe, "{Meldung}", text);
        else _logger.LogDebug("{Meldung}", text);
    }
}
