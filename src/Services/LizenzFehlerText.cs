using System.Net;
using System.Net.Sockets;

namespace PrisaVan.Services;

/// <summary>
/// Macht aus einem Fehler der Lizenzabfrage den Text für den Anwender und unterscheidet ein
/// Betriebsproblem (Lizenzserver nicht erreichbar, Zeitüberschreitung, Serverfehler) von einer
/// Ablehnung des Schlüssels.
/// </summary>
public static class LizenzFehlerText
{
    /// <summary>
    /// True, wenn der Lizenzserver nicht erreicht wurde, nicht rechtzeitig antwortete oder selbst
    /// einen Fehler (HTTP 5xx) meldete — nicht, wenn er den Schlüssel abgelehnt hat.
    /// </summary>
    public static bool IstBetriebsproblem(Exception ex) => ex switch
    {
        // Without a status code the request never got an answer (DNS, connection refused, TLS).
        HttpRequestException http => http.StatusCode is null || (int)http.StatusCode >= 500,
        TaskCanceledException or TimeoutException or SocketException or IOException => true,
        _ => ex.InnerException is { } innen && IstBetriebsproblem(innen),
    };

    /// <summary>Der Text, der dem Anwender zu einem Fehler der Lizenzabfrage gezeigt wird.</summary>
    public static string FuerAnwender(Exception ex)
    {
        if (ex is HttpRequestException { StatusCode: { } status } abgelehnt)
        {
            if ((int)status >= 500)
                return $"Der Lizenzserver hat einen Fehler gemeldet (HTTP {(int)status}) — bitte in einigen Minuten erneut versuchen.";
            if (status == HttpStatusCode.NotFound)
                return $"Zu diesem Schlüssel gibt es keine Lizenz — bitte den Schlüssel prüfen. ({abgelehnt.Message})";
            if (status == HttpStatusCode.TooManyRequests)
                return "Der Lizenzserver hat zu viele Anfragen erhalten — bitte in einigen Minuten erneut versuchen.";
            return $"Der Lizenzserver hat den Schlüssel abgelehnt: {abgelehnt.Message}";
        }

        if (ex is TaskCanceledException or TimeoutException)
            return "Der Lizenzserver antwortet nicht (Zeitüberschreitung) — bitte die Internetverbindung prüfen und erneut versuchen.";

        if (IstBetriebsproblem(ex))
            return "Der Lizenzserver ist nicht erreichbar — bitte die Internetverbindung prüfen und erneut versuchen.";

        return ex.Message;
    }
}
