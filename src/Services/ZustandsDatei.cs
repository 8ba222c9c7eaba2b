namespace PrisaVan.Services;

/// <summary>
/// Schreibt eine Zustandsdatei atomar; ein Fehler wird nur protokolliert.
/// </summary>
public static class ZustandsDatei
{
    public static void Schreibe(string pfad, string inhalt, ILogger logger)
    {
        try
        {
            ConfigService.SchreibeAtomar(pfad, inhalt);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Zustandsdatei {Pfad} nicht geschrieben", pfad);
        }
    }
}
