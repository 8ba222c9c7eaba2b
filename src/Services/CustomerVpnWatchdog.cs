namespace PrisaVan.Services;

/// <summary>
/// Zaehlt aufeinanderfolgende fehlgeschlagene Gesundheitspruefungen des Kunden-VPNs.
/// Drei Fehler in Folge loesen einen Neustart aus.
/// </summary>
public sealed class CustomerVpnWatchdog
{
    public const int FailuresUntilRestart = 3;
    private int _consecutiveFailures;

    public bool RegisterProbe(bool healthy)
    {
        if (healthy)
        {
            _consecutiveFailures = 0;
            return false;
        }

        _consecutiveFailures++;
        // With a limit of 3, failures one and two return false and the third returns true.
        if (_consecutiveFailures < FailuresUntilRestart) return false;

        // The count restarts after a trigger, so continued failures cause another restart every
        // three checks, about every three minutes.
        _consecutiveFailures = 0;
        return true;
    }

    public void Reset() => _consecutiveFailures = 0;
}
