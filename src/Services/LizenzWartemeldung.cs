using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

/// <summary>
/// Solange auf die Lizenz gewartet wird, bleibt die Meldung bis zur Wartefrist
/// leise; danach wird genau einmal laut gemeldet, alles Weitere wieder leise.
/// </summary>
public sealed class LizenzWartemeldung
{
    public static readonly TimeSpan Wartefrist = TimeSpan.FromMinutes(5);

    private bool _bereitsLautGemeldet;

    public LogLevel Naechste(TimeSpan wartetSeit)
    {
        if (wartetSeit < Wartefrist || _bereitsLautGemeldet)
        {
            return LogLevel.Debug;
        }

        _bereitsLautGemeldet = true;
        return LogLevel.Error;
    }
}
