namespace PrisaVan.Services;

/// <summary>
/// Entscheidet, wie Support-VPN und Kunden-VPN beim Boot zusammenspielen.
/// </summary>
public static class CustomerVpnAutostart
{
    /// <param name="supportActive">ist das Support-VPN aktiv</param>
    /// <param name="supportEnabled">ist das Support-VPN autostart-aktiviert</param>
    /// <param name="customerActive">ist das Kunden-VPN aktiv</param>
    /// <param name="customerEnabled">ist das Kunden-VPN autostart-aktiviert</param>
    public static Plan Decide(bool supportActive, bool supportEnabled, bool customerActive, bool customerEnabled)
    {
        // Support autostart is always turned off when enabled, and the customer VPN is stopped
        // only while both tunnels run at once.
        return new Plan(
            DisableSupportAutostart: supportEnabled,
            StopCustomer: supportActive && customerActive,
            EnableCustomerAutostart: !customerEnabled);
    }

    /// <param name="DisableSupportAutostart">Autostart des Support-VPNs ausschalten</param>
    /// <param name="StopCustomer">Kunden-VPN beenden</param>
    /// <param name="EnableCustomerAutostart">Autostart des Kunden-VPNs einschalten</param>
    public readonly record struct Plan(
        bool DisableSupportAutostart,
        bool StopCustomer,
        bool EnableCustomerAutostart);
}
