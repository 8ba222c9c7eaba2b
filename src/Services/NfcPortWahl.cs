/*
 * Chooses the serial port for the NFC reader from a configured name, the ports present on the
 * machine and the port names that the Windows registry lists for USB devices with vendor prefix
 * VID_13AD. Every name passes through Bereinigen first, and all comparisons ignore case. A
 * configuration counts as explicit when a flag says so or, with no flag, when it is anything other
 * than COM3. Non-explicit configurations accept only a detected Baltech port. The remaining
 * methods build the sorted port list, the selection entries, the no-reader message and the check
 * whether the choice has changed.
 */
using System.Text.RegularExpressions;

namespace PrisaVan.Services;

public static class NfcPortWahl
{
    public const string StandardPort="COM3";
    public const int AuswahlBis=8;

    public static string WindowsPort(string konfiguriert,IEnumerable<string> vorhandene)=>WindowsPort(konfiguriert,vorhandene,null);

    public static string WindowsPort(string konfiguriert,IEnumerable<string> vorhandene,IEnumerable<string>? baltechPorts)
    {
        // An empty or whitespace-only configuration falls back to COM3.
        var wunsch=string.IsNullOrWhiteSpace(konfiguriert)?StandardPort:konfiguriert.Trim();
        var alle=(vorhandene??[]).Select(Bereinigen).Where(p=>p.Length>0).ToList();
        // Returns the trimmed configured spelling rather than the present one; for example, " com5
        // " with COM5 present returns "com5".
        if(alle.Contains(wunsch,StringComparer.OrdinalIgnoreCase))return wunsch;
        // Otherwise returns the first Baltech port that is also present, or an empty string if
        // there is none.
        return(baltechPorts??[]).Select(Bereinigen).FirstOrDefault(p=>p.Length>0&&alle.Contains(p,StringComparer.OrdinalIgnoreCase))??"";
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static IReadOnlyList<string> BaltechPortsAusRegistry()
    {
        var list=new List<string>();
        // Returns an empty list if the USB enumeration key cannot be opened.
        using var usbKey=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
        if(usbKey==null)return list;
        // Only device keys whose names start with VID_13AD are searched, ignoring case.
        foreach(var geraet in usbKey.GetSubKeyNames().Where(n=>n.StartsWith("VID_13AD",StringComparison.OrdinalIgnoreCase)))
        {
            using var geraetKey=usbKey.OpenSubKey(geraet);
            if(geraetKey==null)continue;
            foreach(var instanz in geraetKey.GetSubKeyNames())
            {
                // A missing Device Parameters key or PortName value is skipped, and duplicates are
                // kept.
                using var dp=geraetKey.OpenSubKey(instanz+"\\Device Parameters");
                var v=dp?.GetValue("PortName") as string;
                if(v!=null&&!string.IsNullOrWhiteSpace(v))list.Add(v.Trim());
            }
        }
        return list;
    }

    public static bool IstBaltechPort(string port,IEnumerable<string>? baltechPorts)
    {
        var p=Bereinigen(port);
        // An empty port never matches, even if the Baltech list contains blank entries.
        return p.Length>0&&(baltechPorts??[]).Select(Bereinigen).Contains(p,StringComparer.OrdinalIgnoreCase);
    }

    public static bool IstAusdruecklich(string konfiguriert) => IstAusdruecklich(konfiguriert,null);

    public static bool IstAusdruecklich(string konfiguriert,bool? ausdruecklich)
    {
        // An empty configuration is never explicit, whatever the flag says.
        if(string.IsNullOrWhiteSpace(Bereinigen(konfiguriert)))return false;
        // Without a flag, "COM3" gives false and "COM4" gives true; a given flag decides on its
        // own.
        return ausdruecklich??!Bereinigen(konfiguriert).Equals(StandardPort,StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Bleibt ein externer Windows-Port <c>COM3</c>, wird nur noch der Baltech-Scan genutzt.</summary>
    public static string WindowsPortNurBaltech(string konfiguriert,IEnumerable<string> vorhandene,IEnumerable<string>? baltechPorts,bool? ausdruecklich = null)
    {
        if(IstAusdruecklich(konfiguriert,ausdruecklich))
            return WindowsPort(konfiguriert,vorhandene,baltechPorts);
        // Standard COM3 (oder leer): nur Baltech-Ports zulassen – kein blindes Fallback auf anderes Geraet.
        var alle=(vorhandene??[]).Select(Bereinigen).Where(p=>p.Length>0).ToList();
        // Unlike WindowsPort, the configured name is not consulted here, even if that port is
        // present.
        return(baltechPorts??[]).Select(Bereinigen)
            .FirstOrDefault(p=>p.Length>0&&alle.Contains(p,StringComparer.OrdinalIgnoreCase))??"";
    }

    /// <summary>Ein gebundener Baltech-Port, der nicht oeffnen laesst, ist ein defekter Leser/Treiber – kein Fehlgriff.</summary>
    public static bool OeffnungsfehlerIstDefekt(string konfiguriert,string port,IEnumerable<string>? baltechPorts,bool? ausdruecklich = null)
        =>IstBaltechPort(port,baltechPorts)
          ||(IstAusdruecklich(konfiguriert,ausdruecklich)&&Bereinigen(port).Equals(Bereinigen(konfiguriert),StringComparison.OrdinalIgnoreCase));

    /// <summary>Meldung, wenn kein Leser gefunden wird.</summary>
    public static string KeinLeserMeldung(string konfiguriert,bool? ausdruecklich = null)
    {
        // The message names the configured port only when the configuration is explicit.
        if(!IstAusdruecklich(konfiguriert,ausdruecklich))
            return"Kein Baltech-Leser (USB 13AD) gefunden – Port bei Bedarf in der Konfiguration setzen (BaltechComport)";
        return $"Kein Baltech-Leser an {Bereinigen(konfiguriert)} und keiner mit USB 13AD gefunden";
    }

    public static string? NormalisierePortName(string eingabe)
    {
        // For example, "com12 " becomes "COM12", while "COM0", "COM1000" and "COM05" give null, so
        // only COM1 to COM999 are accepted.
        var s=Bereinigen(eingabe).ToUpperInvariant();
        return System.Text.RegularExpressions.Regex.IsMatch(s,@"^COM[1-9][0-9]{0,2}$")?s:null;
    }

    /// <summary>
    /// Sorts by the number after "COM", so COM9 comes before COM10. Names without a numeric COM
    /// suffix go last in alphabetical order. Distinct keeps the first spelling seen.
    /// </summary>
    public static IReadOnlyList<Anschluss> Anschluesse(IEnumerable<string> vorhandene,IEnumerable<string>? baltechPorts)
        => (vorhandene??[]).Select(Bereinigen).Where(p=>p.Length>0).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p=>int.TryParse(p.StartsWith("COM",StringComparison.OrdinalIgnoreCase)?p[3..]:"",out var n)?n:int.MaxValue).ThenBy(p=>p,StringComparer.OrdinalIgnoreCase)
            .Select(p=>new Anschluss(p,IstBaltechPort(p,baltechPorts))).ToList();

    public static IReadOnlyList<AuswahlEintrag> Auswahl(string gespeichert,IEnumerable<string> vorhandene,IEnumerable<string>? baltechPorts)
    {
        // The fixed slots are COM1 to COM8.
        var slots=Enumerable.Range(1,AuswahlBis).Select(i=>$"COM{i}").ToList();
        // A valid COM name is stored in upper case; anything else is kept as its cleaned raw text.
        // It is appended as an extra slot only if it is not already one of the fixed slots.
        var cfg=NormalisierePortName(gespeichert)??Bereinigen(gespeichert);
        if(cfg.Length>0&&!slots.Contains(cfg,StringComparer.OrdinalIgnoreCase))slots.Add(cfg);

        // Only when both lists are supplied can presence be judged; otherwise every entry gets
        // null flags and the same hint.
        var bekannt=vorhandene!=null&&baltechPorts!=null;
        var wirklich=(vorhandene??[]).Select(Bereinigen).Where(p=>p.Length>0).ToList();
        var baltech=(baltechPorts??[]).ToList();
        return slots.Select(name=>{
            if(!bekannt)return new AuswahlEintrag(name,null,null,name,"Die Anschlüsse dieses PCs sind gerade nicht lesbar — ob hier ein Baltech-Leser hängt, ist unbekannt.");
            var vorhanden=wirklich.Contains(name,StringComparer.OrdinalIgnoreCase);
            // Baltech status is checked only for ports that are actually present.
            var istBaltech=vorhanden&&IstBaltechPort(name,baltech);
            if(istBaltech)return new AuswahlEintrag(name,true,true,$"{name} — Baltech-Leser erkannt",null);
            if(vorhanden)return new AuswahlEintrag(name,true,false,$"{name} — kein Baltech-Leser erkannt",
                $"An {name} wurde kein Baltech-Leser erkannt. Hängt hier das EC-Terminal oder ein anderes Gerät, diesen Anschluss nicht wählen. Nur für einen älteren Leser an einem USB-Seriell-Adapter.");
            return new AuswahlEintrag(name,false,false,$"{name} — nicht vorhanden",
                $"{name} ist an diesem PC gerade nicht vorhanden. Der Leser wird erst gefunden, wenn er an diesem Anschluss steckt.");
        }).ToList();
    }

    /// <summary>
    /// Compares only the effective explicit choice, so "com4" and "COM4" count as equal, and
    /// switching between empty and non-explicit COM3 counts as no change.
    /// </summary>
    public static bool PortWahlGeaendert((string Port,bool? Ausdruecklich) alt,(string Port,bool? Ausdruecklich) neu)
    {
        string? Wunsch((string Port,bool? Ausdruecklich) x)
            => IstAusdruecklich(x.Port,x.Ausdruecklich)?Bereinigen(x.Port).ToUpperInvariant():null;
        return Wunsch(alt)!=Wunsch(neu);
    }

    /// <summary>
    /// Null becomes "". Trims whitespace, then trailing NUL characters, then whitespace again.
    /// </summary>
    private static string Bereinigen(string port)=>(port??"").Trim().TrimEnd('\0').Trim();

    public sealed record Anschluss(string Name,bool IstBaltech);

    /// <summary>
    /// Null in Vorhanden and IstBaltech means the port lists could not be read.
    /// </summary>
    public sealed record AuswahlEintrag(string Name,bool? Vorhanden,bool? IstBaltech,string Bezeichnung,string? Hinweis);
}
