using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using PrisaVan.Interfaces;
using PrisaVan.Models;

namespace PrisaVan.Services;

/// <summary>
/// Haelt die ueber Avahi gefundenen Dienste im Netz (Kassen-Server, Drucker, ...) vor und sucht
/// auf Anforderung neu. Gesucht wird mit avahi-browse aus avahi-utils; die erste Suche laeuft
/// beim Start im Hintergrund an.
/// </summary>
public class AvahiService : IAvahiService
{
    internal const string AvahiBrowse = "/usr/bin/avahi-browse";

    /// <summary>
    /// -a alle Diensttypen, -r aufloesen, -p maschinenlesbar, -t nach dem Cache-Stand beenden,
    /// -k Diensttypen roh ("_ipp._tcp") statt als Klartext ("Internet Printer").
    /// </summary>
    private static readonly string[] SuchArgumente = ["-a", "-r", "-p", "-t", "-k"];

    private static readonly TimeSpan SuchZeitlimit = TimeSpan.FromSeconds(20);

    private readonly ILogger<AvahiService> _logger;
    private readonly IOsToolsService _osTools;
    private readonly SemaphoreSlim _suche = new(1, 1);
    private readonly object _stand = new();
    private List<AvahiServiceInfo> _gefunden = new();

    public AvahiService(ILogger<AvahiService> logger, IOsToolsService osTools)
    {
        _logger = logger;
        _osTools = osTools;
        // Erste Suche im Hintergrund, damit der Start nicht auf avahi-browse wartet.
        if (_osTools.IsLinux)
            _ = Task.Run(RefreshAsync);
    }

    /// <summary>Eine Kopie der zuletzt gefundenen Dienste.</summary>
    public List<AvahiServiceInfo> GetDiscoveredServers()
    {
        lock (_stand)
            return _gefunden.ToList();
    }

    /// <summary>
    /// Sucht neu. Schlaegt die Suche fehl, bleibt der bisherige Stand erhalten; eine Ausnahme
    /// geht nicht an den Aufrufer.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (!_osTools.IsLinux)
            return;

        await _suche.WaitAsync();
        try
        {
            var ergebnis = await _osTools.RunProgAsync(AvahiBrowse, SuchArgumente, zeitlimit: SuchZeitlimit);
            // Ein Zeitlimit liefert die bis dahin gelesenen Zeilen; die sind weiter brauchbar.
            if (ergebnis.ExitCode != 0 && string.IsNullOrWhiteSpace(ergebnis.Output))
            {
                _logger.LogWarning("Avahi-Suche fehlgeschlagen (Exit {Code}): {Fehler}",
                    ergebnis.ExitCode, ergebnis.Error.Trim());
                return;
            }

            var dienste = Auswerten(ergebnis.Output);
            lock (_stand)
                _gefunden = dienste;
            _logger.LogInformation("Avahi-Suche: {Anzahl} Dienste gefunden", dienste.Count);
        }
        catch (Win32Exception ex)
        {
            _logger.LogWarning("Avahi-Suche nicht moeglich, {Programm} fehlt: {Grund}", AvahiBrowse, ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Avahi-Suche fehlgeschlagen");
        }
        finally
        {
            _suche.Release();
        }
    }

    /// <summary>
    /// Liest die aufgeloesten Zeilen ("=") von avahi-browse -p:
    /// =;Schnittstelle;Protokoll;Name;Typ;Domaene;Host;Adresse;Port;"txt" "txt" ...
    /// Je Name und Typ bleibt ein Eintrag (der erste; IPv4 ersetzt einen IPv6-Eintrag), auch wenn
    /// der Dienst auf mehreren Schnittstellen gemeldet wird.
    /// </summary>
    internal static List<AvahiServiceInfo> Auswerten(string ausgabe)
    {
        var dienste = new List<AvahiServiceInfo>();
        foreach (var zeile in ausgabe.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!zeile.StartsWith('=')) continue;
            // Die TXT-Eintraege am Ende koennen selbst ';' enthalten: nur bis zum Port teilen.
            var teile = zeile.TrimEnd('\r').Split(';', 10);
            if (teile.Length < 9 || !int.TryParse(teile[8], out var port)) continue;

            var info = new AvahiServiceInfo
            {
                Status = teile[0],
                Interface = teile[1],
                Protocol = teile[2],
                Name = Entschluesseln(teile[3]),
                Type = teile[4],
                Domain = teile[5],
                Host = teile[6],
                Address = teile[7],
                Port = port,
                Txt = teile.Length > 9 ? TxtEintraege(teile[9]) : new List<string>(),
            };
            var tse = info.Txt.FirstOrDefault(t => t.StartsWith("tse=", StringComparison.OrdinalIgnoreCase));
            if (tse != null && tse.Length > 4)
                info.TseLevel = tse[4..];

            var bestehend = dienste.FindIndex(d => d.Name == info.Name && d.Type == info.Type);
            if (bestehend < 0)
                dienste.Add(info);
            else if (info.Protocol == "IPv4" && dienste[bestehend].Protocol != "IPv4")
                dienste[bestehend] = info;
        }
        return dienste;
    }

    /// <summary>avahi-browse schreibt Sonderzeichen als \DDD (dezimales Byte) und \x.</summary>
    internal static string Entschluesseln(string text)
    {
        if (!text.Contains('\\')) return text;
        var bytes = new List<byte>();
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\\' && i + 3 < text.Length && char.IsAsciiDigit(text[i + 1])
                && char.IsAsciiDigit(text[i + 2]) && char.IsAsciiDigit(text[i + 3]))
            {
                bytes.Add((byte)int.Parse(text.AsSpan(i + 1, 3)));
                i += 3;
            }
            else if (text[i] == '\\' && i + 1 < text.Length)
            {
                bytes.AddRange(Encoding.UTF8.GetBytes(text[i + 1].ToString()));
                i++;
            }
            else
            {
                bytes.AddRange(Encoding.UTF8.GetBytes(text[i].ToString()));
            }
        }
        return Encoding.UTF8.GetString(bytes.ToArray());
    }

    private static List<string> TxtEintraege(string feld) =>
        Regex.Matches(feld, "\"((?:[^\"\\\\]|\\\\.)*)\"").Select(m => m.Groups[1].Value).ToList();
}
