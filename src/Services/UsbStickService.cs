using System.Text.Json;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services.Netzwerk;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

/// <summary>
/// Erstellt einen Stick aus der hinterlegten ISO, exakt ein Auftrag zugleich. Die ISO wird zuerst
/// beschafft, das Schreiben selbst übernimmt die Unit zenrono-stick.service; Pfad und Größe der ISO gehen
/// über die Umgebungsdatei an die Unit. Der Start ist eine Anfrage, keine Antwort: IsOk sagt nur
/// „Auftrag angenommen", den Fortgang liefert StatusAsync. Der gemeinsame Zustand und die Download-CTS
/// liegen unter einer Sperre.
/// </summary>
public sealed partial class UsbStickService : IUsbStickService
{
    /// <summary>
    /// Collaborators: system tools, the image supplier and the logger. The job state below is
    /// guarded by _sperre; the cached image size has its own lock, _groesseSperre.
    /// </summary>
    private readonly IOsToolsService OS;
    private readonly IIsoBeschaffer Iso;
    private readonly ILogger<UsbStickService> Log;
    private readonly string Statusdatei;

    /// <summary>
    /// The unit does the actual writing. StartenAsync refuses while it is still active, and
    /// AbbrechenAsync stops it even when no job of this service is known.
    /// </summary>
    internal const string Unit = "zenrono-stick.service";

    /// <summary>Größe der hinterlegten ISO als Annahme, falls die Größe nicht ermittelbar ist.</summary>
    internal const long GroesseFallback = 1_500_000_000L;
    /// <summary>
    /// A real size is trusted for five minutes. The fallback is only kept for one minute, so that a
    /// size that can be determined again replaces the assumption soon.
    /// </summary>
    internal static readonly TimeSpan GroesseGueltig = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan FallbackGueltig = TimeSpan.FromMinutes(1);

    private const string Belegt = "Es läuft bereits eine Stick-Erstellung (belegt).";

    private readonly TimeProvider _zeit;
    private readonly object _groesseSperre;
    private long _isoGroesse;
    private DateTimeOffset _isoGroesseBis;

    private readonly object _sperre;
    /// <summary>
    /// Non-null from the reservation in StartenAsync until the unit start is reached or the run
    /// ends. While it is set, a second start is refused and a cancel can reach the download.
    /// </summary>
    private CancellationTokenSource? _download;
    /// <summary>Phasen, die aus der Statusdatei übernommen werden.</summary>
    private static readonly string[] DateiPhasen = ["start", "schreiben", "kontrolle", "fertig", "fehler", "abgebrochen"];
    private string _phase;
    private int _prozent;
    /// <summary>Fehlermeldung eines beendeten Laufs (leer sonst).</summary>
    private string _fehler;
    /// <summary>Modell des aktuellen Ziels (Anzeige), leer ohne Auftrag.</summary>
    private string _ziel;
    /// <summary>Auftragsnummer des aktuellen Auftrags.</summary>
    private string _auftrag;

    internal const string FstabUnlesbar = "Die Liste der fest eingebundenen Laufwerke (/etc/fstab) ist nicht lesbar – es wird kein Stick angeboten.";
    internal const string LsblkFehler = "Die USB-Geräte sind gerade nicht abfragbar (lsblk) – bitte einen Moment warten.";

    private const string StartFehlgeschlagen = "Das Schreiben konnte nicht gestartet werden.";
    private const string StatusUnlesbar = "Status unlesbar. Bitte noch einmal versuchen.";
    private const string NichtAbfragbar = "Status gerade nicht abfragbar – bitte einen Moment warten.";
    /// <summary>Status des laufenden Auftrags gerade nicht lesbar, Unit läuft aber.</summary>
    internal const string StatusGeradeUnlesbar = "Status gerade nicht lesbar – der Stick wird weiter beschrieben.";
    /// <summary>Der Start wurde nicht bestätigt, die Unit läuft aber.</summary>
    internal const string StartNichtBestaetigt = "Der Start wurde nicht bestätigt, die Stick-Erstellung läuft aber – der Stick wird beschrieben.";
    internal const string AbbruchFehlgeschlagen = "Abbruch fehlgeschlagen – der Stick wird weiter beschrieben.";
    internal const string Unterbrochen = "Der Auftrag wurde unterbrochen (Dienst neu gestartet). Es wurde nichts auf den Stick geschrieben.";

    /// <summary>letzter beobachteter Lauf des aktuellen Auftrags (für die Zwischenstände)</summary>
    private (string Phase, int Prozent) _letzterLauf;
    /// <summary>
    /// Hinweistext (Start nicht bestätigt oder Stop fehlgeschlagen), normalerweise leer.
    /// </summary>
    private string _hinweis;
    /// <summary>Zähler der Hinweisänderungen: der Abbruch leert den Hinweis nur, wenn dazwischen kein neuer gesetzt wurde.</summary>
    private int _hinweisNr;
    /// <summary>der Lauf hat den Start der Unit erreicht</summary>
    private bool _unitStartet;
    /// <summary>Logschlüssel ("Auftrag|Phase|Fehler") des zuletzt protokollierten Endzustands, gegen Doppeleinträge</summary>
    private string _geloggtesEnde;

    /// <summary>
    /// The status file path and the time provider can be passed in. Without a provider, the system
    /// clock is used.
    /// </summary>
    public UsbStickService(IOsToolsService os, IIsoBeschaffer iso, ILogger<UsbStickService> log, string statusDatei = "/run/zenrono-stick/status.json", TimeProvider? zeit = null)
    {
        OS = os;
        Iso = iso;
        Log = log;
        Statusdatei = statusDatei;
        _zeit = zeit ?? TimeProvider.System;
        _groesseSperre = new object();
        _isoGroesseBis = DateTimeOffset.MinValue;
        _sperre = new object();
        _phase = "keiner";
        _fehler = "";
        _ziel = "";
        _hinweis = "";
        _geloggtesEnde = "";
        _letzterLauf = ("schreiben", 0);
    }

    /// <summary>
    /// Größe der hinterlegten ISO, zwischengespeichert. Nicht ermittelbar: Annahme 1,5 GB, die nur
    /// kurz gemerkt wird.
    /// </summary>
    private async Task<long> IsoGroesseAsync(CancellationToken ct)
    {
        // The check and the refresh use two separate lock sections, so the query is not awaited
        // under the lock. Two concurrent callers may both query, and the last one to finish wins.
        lock (_groesseSperre)
        {
            if (_zeit.GetUtcNow() < _isoGroesseBis)
            {
                return _isoGroesse;
            }
        }

        long wert;
        TimeSpan gueltig;
        try
        {
            var erfragt = await Iso.GroesseErmittelnAsync(ct);
            wert = erfragt;
            gueltig = GroesseGueltig;
            // A size of zero or less counts as not determinable. It gets the same short-lived
            // fallback as a failed query.
            if (wert <= 0)
            {
                wert = GroesseFallback;
                gueltig = FallbackGueltig;
            }
        }
        catch (StickFehler ex)
        {
            Log.LogWarning("ISO-Größe nicht erfragbar ({Grund}) – Annahme {Fallback} Byte", ex.Message, GroesseFallback);
            wert = GroesseFallback;
            gueltig = FallbackGueltig;
        }

        lock (_groesseSperre)
        {
            _isoGroesse = wert;
            _isoGroesseBis = _zeit.GetUtcNow() + gueltig;
        }

        return wert;
    }

    /// <summary>
    /// Stickliste: die Geräte aus lsblk, geprüft gegen die fest eingebundenen Laufwerke aus /etc/fstab
    /// und die Größe der ISO. Ohne lesbare /etc/fstab keine Liste.
    /// </summary>
    public async Task<IReadOnlyList<StickGeraet>> GeraeteAsync(CancellationToken ct)
    {
        // The size is fetched first, so that a device list can be checked against it. The size
        // query does not throw StickFehler; it only logs and falls back.
        var groesse = await IsoGroesseAsync(ct);

        var fstabErgebnis = await OS.RunProgAsync("findmnt", StickKandidaten.FindmntFstabArgumente, null, TimeSpan.FromSeconds(15));
        var fstab = StickKandidaten.FstabEintraege(fstabErgebnis);
        // A null result means the fstab entries could not be read. The service then offers no
        // stick at all, rather than one that might be a permanently mounted drive.
        if (fstab is null)
        {
            Log.LogWarning("Stickliste: /etc/fstab nicht lesbar (findmnt Exit {Exit}: {Meldung}) – kein Stick angeboten", fstabErgebnis.ExitCode, ErsteZeile(fstabErgebnis.Error));
            throw new StickFehler(FstabUnlesbar);
        }

        // The -b option gives sizes in bytes, so they compare directly with the image size, and -J
        // gives JSON output for StickKandidaten.Ermitteln.
        var args = new[] { "-J", "-b", "-o", "NAME,PATH,TYPE,TRAN,SIZE,VENDOR,MODEL,SERIAL,UUID,LABEL,PARTUUID,PARTLABEL,MOUNTPOINTS" };
        var ergebnis = await OS.RunProgAsync("lsblk", args, null, TimeSpan.FromSeconds(15));
        if (ergebnis.ExitCode != 0)
        {
            Log.LogWarning("Stickliste: lsblk fehlgeschlagen (Exit {Exit}): {Fehler}", ergebnis.ExitCode, ergebnis.Error.Trim());
            throw new StickFehler(LsblkFehler);
        }

        return StickKandidaten.Ermitteln(ergebnis.Output, groesse, fstab);
    }

    /// <summary>Erste nicht leere Zeile, auf 200 Zeichen gekürzt (für Logzeilen).</summary>
    private static string ErsteZeile(string text)
    {
        // Null is treated as empty. If no line has text, "keine Meldung" is used. Lines longer
        // than 200 characters are cut.
        var zeile = (text ?? "").Split('\n').Select(x => x.Trim()).FirstOrDefault(x => x.Length > 0) ?? "keine Meldung";
        return zeile.Length > 200 ? zeile[..200] : zeile;
    }

    /// <summary>
    /// Startet die Stick-Erstellung. Anfrage, keine Antwort: IsOk sagt nur, ob der Auftrag angenommen
    /// wurde. Weigert sich, solange ein Auftrag läuft oder die Unit noch arbeitet.
    /// </summary>
    public async Task<RestResponse> StartenAsync(string kennung)
    {
        CancellationTokenSource cts;
        // The CTS is reserved under the lock before any await. This makes the busy check and the
        // claim atomic, so two concurrent starts cannot both pass.
        lock (_sperre)
        {
            if (_download is not null)
            {
                return Nein(Belegt);
            }
            cts = new CancellationTokenSource();
            _download = cts;
        }

        // The CTS stays reserved only if the background run took it over. Every early return
        // releases it in the finally block.
        var gestartet = false;
        try
        {
            var unit = await OS.GetUnitStatusAsync(Unit);
            if (!unit.AbfrageGeglueckt)
            {
                return Nein("Der Systemstatus ist gerade nicht abfragbar – bitte noch einmal versuchen.");
            }

            if (unit.LaeuftNoch)
            {
                return Nein(Belegt);
            }

            // Gewählt wird allein über die Kennung, und nur ein wählbarer Stick der aktuellen Liste.
            IReadOnlyList<StickGeraet> geraete;
            try
            {
                // The list is read again and is not cancellable here, so the chosen stick must
                // still be present and selectable now, not just when the page was drawn.
                geraete = await GeraeteAsync(CancellationToken.None);
            }
            catch (StickFehler ex)
            {
                return Nein(ex.Message);
            }

            var stick = geraete.FirstOrDefault(g => g.Kennung == kennung && g.Waehlbar);
            if (stick is null)
            {
                return Nein("Der Stick ist nicht mehr da oder wurde getauscht. Bitte neu auswählen.");
            }

            // A new job number on every start. The status file and the end-of-run log key are told
            // apart by it.
            var auftrag = Guid.NewGuid().ToString("N");
            (string Phase, int Prozent, string Fehler, string Hinweis, string Auftrag, bool UnitStartet, string Ziel) alt;
            // The old state is saved so that a failed status-file write can put it back exactly,
            // including the previous end state.
            lock (_sperre)
            {
                // Der vorige Endzustand muss weg, sonst zeigt die Seite nach dem Start den alten Stand.
                alt = (_phase, _prozent, _fehler, _hinweis, _auftrag, _unitStartet, _ziel);
                _phase = "laden";
                _prozent = 0;
                _fehler = "";
                _hinweis = "";
                // Every change to the hint, even clearing it, bumps the counter. A cancel that is
                // already running then leaves the hint alone.
                _hinweisNr++;
                _auftrag = auftrag;
                _unitStartet = false;
                // Example: a size of 15_931_539_456 bytes is shown as "15 GB", because 15.93 is
                // rounded to the nearest whole GB.
                _ziel = $"{stick.Name}, {Math.Round(stick.Groesse / 1e9)} GB";
            }

            // The status file is reset to "start" for the new job before the run begins, so a
            // reader never sees the previous job's end state under the new job.
            var statusOk = await OS.WriteFileAsRootAsync(Statusdatei, StartStatus(auftrag));
            if (!statusOk)
            {
                lock (_sperre)
                {
                    (_phase, _prozent, _fehler, _hinweis, _auftrag, _unitStartet, _ziel) = alt;
                    // The restore is also a hint change, so it bumps the counter as well.
                    _hinweisNr++;
                }
                return Nein("Die Stick-Erstellung konnte nicht vorbereitet werden (Statusdatei). Bitte noch einmal versuchen.");
            }

            gestartet = true;
            Log.LogInformation("Stick-Erstellung gestartet: {Pfad}, {Groesse} Byte, Auftrag {Auftrag}", kennung.Split('|')[0], stick.Groesse, auftrag);
            // Fire and forget. From here, the run owns the CTS and releases it in its own finally
            // block.
            _ = Task.Run(() => LaufenAsync(stick, auftrag, cts));
            return new RestResponse { IsOk = true, Message = "Stick-Erstellung gestartet" };
        }
        finally
        {
            if (!gestartet)
            {
                Freigeben(cts);
            }
        }
    }

    /// <summary>Download-CTS nur mit eigener Identität freigeben – der Abbruch kann zuerst dran sein.</summary>
    private void Freigeben(CancellationTokenSource cts)
    {
        // The reference may already be null, or belong to a newer job. Only the owner's own
        // reference is cleared, but its own CTS is always disposed.
        lock (_sperre)
        {
            if (_download == cts)
            {
                _download = null;
            }
            cts.Dispose();
        }
    }

    /// <summary>
    /// Umgebung fürs Schreiben mit Gerät, Kennung, Pfad und Größe der ISO und Auftragsnummer. Nur
    /// prüfbare Zeichen, sonst verweigert.
    /// </summary>
    internal static string BaueEnv(string kennung, string isoPfad, long isoGroesse, string auftrag)
    {
        // The device path is the part of the key before the first '|'. Every value is checked
        // before it enters the line-based env file, so a newline cannot inject an extra variable.
        var pfad = kennung.Split('|')[0];
        if (!StickKandidaten.ZeichenOk(kennung) || !StickKandidaten.ZeichenOk(pfad) || !StickKandidaten.ZeichenOk(isoPfad) || !StickKandidaten.ZeichenOk(auftrag))
        {
            throw new StickFehler("Der Stick meldet ungültige Zeichen in seiner Kennung – nichts geschrieben.");
        }

        return $"STICK_DEV={pfad}\nSTICK_PRUEF_DEV={pfad}\nSTICK_KENNUNG={kennung}\nSTICK_ISO={isoPfad}\nSTICK_ISO_SIZE={isoGroesse}\n" +
               $"STICK_AUFTRAG={auftrag}\n";
    }

    /// <summary>Inhalt der Statusdatei beim Start eines Auftrags.</summary>
    private static string StartStatus(string auftrag) => "{\"phase\":\"start\",\"prozent\":0,\"fehler\":\"\",\"stick\":\"\",\"auftrag\":\"" + auftrag + "\"}";

    /// <summary>
    /// Background run: fetch the image, write the env file, start the unit. Every failure or cancel
    /// before the unit runs ends in the state "fehler" or "abgebrochen", both in memory and in the
    /// status file.
    /// </summary>
    private async Task LaufenAsync(StickGeraet stick, string auftrag, CancellationTokenSource cts)
    {
        var ct = cts.Token;
        try
        {
            var iso = await Iso.BeschaffenAsync((ph, p) =>
            {
                lock (_sperre)
                {
                    _phase = ph;
                    _prozent = p;
                }
            }, ct);
            // The supplier may return normally even though a cancel came in. This check catches
            // that case.
            ct.ThrowIfCancellationRequested();

            var env = BaueEnv(stick.Kennung, iso.Pfad, iso.Groesse, auftrag);

            // The cancel check and the flag are set together under the lock. Once _unitStartet is
            // true, AbbrechenAsync no longer treats the job as download-only.
            lock (_sperre)
            {
                ct.ThrowIfCancellationRequested();
                _unitStartet = true;
            }

            var statusOk = await OS.WriteFileAsRootAsync(Statusdatei, StartStatus(auftrag));
            // The env file is only written if the status reset worked. Either write failing means
            // the unit is never started.
            var envOk = statusOk && await OS.WriteFileAsRootAsync("/run/zenrono-stick/env", env);
            if (!envOk)
            {
                throw new StickFehler(StartFehlgeschlagen);
            }

            var startHinweis = "";
            var startOk = await OS.SystemdAsync(Unit, SystemdAction.Start);
            if (!startOk)
            {
                // Ein Start, der als Fehlschlag gemeldet wird, während die Unit doch arbeitet, bleibt der laufende Auftrag.
                var unit = await UnitStatusOderUnbekanntAsync();
                if (unit.AbfrageGeglueckt && !unit.LaeuftNoch)
                {
                    throw new StickFehler(StartFehlgeschlagen);
                }

                Log.LogWarning("Stick-Erstellung: Start von {Unit} nicht bestätigt, Unit {Zustand} – kein Endzustand (Auftrag {Auftrag})",
                    Unit, unit.AbfrageGeglueckt ? "läuft" : "nicht abfragbar", auftrag);
                startHinweis = StartNichtBestaetigt;
            }

            bool abgebrochen;
            lock (_sperre)
            {
                // A cancel that arrived during the unit start is read under the same lock that
                // hands the job over to the writing phase.
                abgebrochen = ct.IsCancellationRequested;
                if (!abgebrochen)
                {
                    _phase = "schreiben";
                    _prozent = 0;
                    _letzterLauf = ("schreiben", 0);
                    if (startHinweis.Length > 0)
                    {
                        _hinweis = startHinweis;
                        _hinweisNr++;
                    }
                    // After the hand-over, the job no longer counts as a download. The CTS is
                    // still disposed later, in the finally block.
                    if (_download == cts)
                    {
                        _download = null;
                    }
                }
            }

            if (startHinweis.Length == 0)
            {
                Log.LogInformation("Stick-Erstellung: Unit {Unit} gestartet (Auftrag {Auftrag})", Unit, auftrag);
            }

            if (abgebrochen)
            {
                // Abbruch beim Unit-Start: die Unit hier noch einmal stoppen
                if (await OS.SystemdAsync(Unit, SystemdAction.Stop))
                {
                    Log.LogWarning("Stick-Erstellung abgebrochen beim Unit-Start (Auftrag {Auftrag})", auftrag);
                    Setze("abgebrochen", "Abgebrochen. Der Stick wurde eventuell schon teilweise beschrieben und ist dann nicht bootfähig.");
                    await EndzustandSchreibenAsync("abgebrochen", "Abgebrochen. Der Stick wurde eventuell schon teilweise beschrieben und ist dann nicht bootfähig.", stick, auftrag);
                }
                else
                {
                    Log.LogWarning("Stick-Erstellung: Stop von {Unit} beim Abbruch fehlgeschlagen – die Unit läuft weiter", Unit);
                    lock (_sperre)
                    {
                        // The stop failed, so the unit keeps writing. The state is set back to
                        // writing, and the hint stays until it is overwritten.
                        _phase = "schreiben";
                        _prozent = 0;
                        _hinweis = AbbruchFehlgeschlagen;
                        _hinweisNr++;
                    }
                }
            }
        }
        catch (StickFehler ex)
        {
            Log.LogWarning("Stick-Erstellung fehlgeschlagen: {Grund}", ex.Message);
            Setze("fehler", ex.Message);
            await EndzustandSchreibenAsync("fehler", ex.Message, stick, auftrag);
        }
        catch (OperationCanceledException)
        {
            Log.LogWarning("Stick-Erstellung abgebrochen vor dem Schreiben (Auftrag {Auftrag})", auftrag);
            Setze("abgebrochen", "Abgebrochen. Es wurde nichts auf den Stick geschrieben.");
            await EndzustandSchreibenAsync("abgebrochen", "Abgebrochen. Es wurde nichts auf den Stick geschrieben.", stick, auftrag);
        }
        catch (Exception ex)
        {
            // Einzelheiten stehen im Protokoll.
            Log.LogError(ex, "Stick-Erstellung: unerwarteter Fehler");
            Setze("fehler", "Unerwarteter Fehler beim Erstellen des Sticks. Einzelheiten stehen im Protokoll.");
            await EndzustandSchreibenAsync("fehler", "Unerwarteter Fehler beim Erstellen des Sticks. Einzelheiten stehen im Protokoll.", stick, auftrag);
        }
        finally
        {
            // Runs on every path, so the CTS is always disposed and the reservation cleared, if it
            // still belongs to this run.
            Freigeben(cts);
        }
    }

    private async Task<SystemDUnit> UnitStatusOderUnbekanntAsync()
    {
        try
        {
            return await OS.GetUnitStatusAsync(Unit);
        }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Stick-Erstellung: Status von {Unit} nicht abfragbar", Unit);
            // A failed query counts as unknown, not as stopped. The caller then keeps the job
            // open.
            return new SystemDUnit { Active = false, AbfrageGeglueckt = false };
        }
    }

    /// <summary>Endzustand für Abbruch/Fehler in die Statusdatei (übernimmt die Anzeige).</summary>
    private async Task EndzustandSchreibenAsync(string phase, string text, StickGeraet stick, string auftrag)
    {
        try
        {
            // Serialized with System.Text.Json, so the message text is escaped. StartStatus uses
            // plain concatenation; it only inserts the job number, which is made of hex digits.
            var json = JsonSerializer.Serialize(new
            {
                phase, prozent = 0, fehler = text, stick = stick.Name, auftrag
            });
            var ok = await OS.WriteFileAsRootAsync(Statusdatei, json);
            if (!ok)
            {
                Log.LogWarning("Stick-Erstellung: Endzustand {Phase} konnte nicht in die Statusdatei geschrieben werden (Auftrag {Auftrag})", phase, auftrag);
            }
        }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Stick-Erstellung: Endzustand {Phase} konnte nicht in die Statusdatei geschrieben werden (Auftrag {Auftrag})", phase, auftrag);
        }
    }

    /// <summary>Protokolliert einen beendeten Lauf genau einmal.</summary>
    private StickStatus Ende(string dateiAuftrag, StickStatus st)
    {
        var beendet = st.Phase is "fertig" or "fehler" or "abgebrochen";
        if (!beendet)
        {
            return st;
        }

        // The key includes the job, the phase and the text. Repeated status polls of the same end
        // state are logged only once, and a new job or a changed message is logged again.
        var schluessel = $"{dateiAuftrag}|{st.Phase}|{st.Fehler}";

        lock (_sperre)
        {
            if (_geloggtesEnde == schluessel)
            {
                return st;
            }
            _geloggtesEnde = schluessel;
        }

        if (st.Phase == "fertig")
        {
            Log.LogInformation("Stick-Erstellung fertig (Auftrag {Auftrag})", dateiAuftrag);
        }
        else
        {
            Log.LogWarning("Stick-Erstellung beendet: {Phase} – {Text} (Auftrag {Auftrag})", st.Phase, st.Fehler, dateiAuftrag);
        }

        return st;
    }

    /// <summary>
    /// Bricht den laufenden Auftrag ab: die Beschaffung wird gestoppt und die Unit angehalten. Schlägt
    /// der Stop fehl, während die Unit schon schreibt, bleibt ein Hinweis stehen.
    /// </summary>
    public async Task<RestResponse> AbbrechenAsync()
    {
        bool nurDownload;
        int hinweisNr;
        lock (_sperre)
        {
            // The counter is read before the stop is awaited. A hint set during the await is
            // therefore not wiped.
            hinweisNr = _hinweisNr;
            nurDownload = _download is not null && !_unitStartet;
            // Cancelling the token only affects the download and the checks. The unit is stopped
            // below anyway, even if no job is known.
            _download?.Cancel();
        }

        Log.LogWarning("Stick-Erstellung: Abbruch angefordert{Download}", nurDownload ? " (während Laden/Prüfen)" : "");

        var gestoppt = await OS.SystemdAsync(Unit, SystemdAction.Stop);
        if (!gestoppt)
        {
            Log.LogWarning("Stick-Erstellung: Stop von {Unit} fehlgeschlagen", Unit);
        }

        lock (_sperre)
        {
            // A download-only cancel counts as successful even if the stop fails, because the unit
            // was never started by this job.
            if (gestoppt || nurDownload)
            {
                if (_hinweisNr == hinweisNr)
                {
                    _hinweis = "";
                }
            }
            else
            {
                _hinweis = AbbruchFehlgeschlagen;
                _hinweisNr++;
            }
        }

        return gestoppt || nurDownload
            ? new RestResponse { IsOk = true, Message = "Abbruch angefordert" }
            : new RestResponse { IsOk = false, Message = AbbruchFehlgeschlagen };
    }

    private void Setze(string phase, string text)
    {
        lock (_sperre)
        {
            _phase = phase;
            _fehler = text;
            _prozent = 0;
        }
    }

    private static RestResponse Nein(string text) => new RestResponse { IsOk = false, Message = text };
}
