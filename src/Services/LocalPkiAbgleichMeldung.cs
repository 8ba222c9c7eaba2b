using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

/// <summary>
/// Ordnet Fehlschläge beim PKI-Abgleich ein: Solange der Kern noch anläuft
/// (Verbindung verweigert oder noch nicht aktiviert), wird innerhalb der
/// Kulanz nur gewarnt. Dauert das länger, oder ist es ein anderer Fehler,
/// wird es als Fehler gemeldet.
/// </summary>
public sealed class LocalPkiAbgleichMeldung
{
    /// <summary>
    /// Wie lange ein anlaufender Kern nur als Warnung gemeldet wird.
    /// </summary>
    public static readonly TimeSpan Kulanz = TimeSpan.FromMinutes(10);

    public static readonly TimeSpan KurzePause = TimeSpan.FromMinutes(1);

    private DateTime? _kernVerweigertSeit;

    public Einordnung Fehlschlag(Exception fehler, DateTime jetztUtc)
    {
        if (!IstAnlauf(fehler))
        {
            _kernVerweigertSeit = null;
            return new Einordnung(LogLevel.Error, KernNochNichtDa: false);
        }

        _kernVerweigertSeit ??= jetztUtc;
        if (jetztUtc - _kernVerweigertSeit.Value >= Kulanz)
        {
            return new Einordnung(LogLevel.Error, KernNochNichtDa: false);
        }

        return new Einordnung(LogLevel.Warning, KernNochNichtDa: true);
    }

    public void Erfolg() => _kernVerweigertSeit = null;

    /// <summary>
    /// Der Kern läuft, ist aber noch nicht aktiviert: <b>423</b> mit dem Wort
    /// NEXT_NOT_ACTIVATED in der Meldung.
    /// </summary>
    internal static bool IstKernNochNichtAktiviert(Exception fehler) =>
        fehler is HttpRequestException
        {
            StatusCode: HttpStatusCode.Locked,
            Message: var meldung,
        } && meldung.Contains("NEXT_NOT_ACTIVATED", StringComparison.Ordinal);

    /// <summary>
    /// Noch nicht am Horchen? Nur die echte Verbindungs-Ablehnung zählt als
    /// Anlauf.
    /// </summary>
    internal static bool IstVerbindungVerweigert(Exception fehler) =>
        fehler is HttpRequestException
        {
            HttpRequestError: HttpRequestError.ConnectionError,
            InnerException: SocketException { SocketErrorCode: SocketError.ConnectionRefused },
        };

    private static bool IstAnlauf(Exception fehler) =>
        IstVerbindungVerweigert(fehler) || IstKernNochNichtAktiviert(fehler);

    public readonly record struct Einordnung(
        LogLevel Stufe,
        bool KernNochNichtDa);
}
