namespace PrisaVan.Interfaces;

/// <summary>
/// Aktion, die systemctl auf eine Unit anwendet.
/// </summary>
public enum SystemdAction
{
    Start,
    Stop,
    Restart,
    Enable,
    Disable,
    Mask,
}
