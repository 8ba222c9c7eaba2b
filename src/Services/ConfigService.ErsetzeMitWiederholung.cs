namespace PrisaVan.Services;

public partial class ConfigService
{
    /// <summary>
    /// Führt das Ersetzen aus; bei verwehrtem Zugriff wird es, wenn gewünscht, nach einer Pause
    /// wiederholt, höchstens <paramref name="versuche"/> Mal.
    /// </summary>
    internal static void ErsetzeMitWiederholung(Action ersetzen, bool wiederholeBeiVerwehrung, int versuche, int pauseMs)
    {
        for (var versuch = 1; ; versuch++)
        {
            try
            {
                ersetzen();
                return;
            }
            catch (UnauthorizedAccessException) when (wiederholeBeiVerwehrung && versuch < versuche)
            {
                Thread.Sleep(pauseMs);
            }
        }
    }
}
