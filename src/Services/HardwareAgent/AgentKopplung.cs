namespace PrisaVan.Services.HardwareAgent;

/// <summary>
/// Was die Hardware-Anbindung zur Anmeldung braucht — wahlweise Geraetetoken im Token-Header
/// oder Geheimnis im Geheimnis-Header.
/// </summary>
public sealed record AgentKopplung(
    string CloudBaseUrl,
    string? Secret,
    string? DeviceToken);
