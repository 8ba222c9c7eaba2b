namespace PrisaVan.Services.Install;

/// <summary>
/// Was vom Altsystem auf das neue übergeht: der gewählte Startmodus (mit der Messung, falls es eine
/// gibt), die networkd-Dateien, das Kunden-VPN, die Kassenrolle und die Meldungen dazu fürs Protokoll.
/// </summary>
public sealed record UmzugsDaten(
    BootWahl Boot,
    GemessenerBoot? Gemessen,
    IReadOnlyList<NetworkdDatei> Netz,
    VpnUebernahmeErgebnis Vpn,
    ClientRollenErgebnis Rolle,
    IReadOnlyList<string> Meldungen);
