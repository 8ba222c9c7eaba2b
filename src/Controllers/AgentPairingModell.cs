namespace PrisaVan.Controllers;

/// <summary>
/// Anfrage an <c>POST /rest/agent/pairing</c>: Die Shell reicht hier ihre Koppeldaten
/// herein. Der Geräetetoken wird nie protokolliert.
/// </summary>
/// <param name="CloudUrl">Die von der Shell freigegebene Cloud-Adresse.</param>
/// <param name="DeviceToken">Der an die Anmeldung gebundene Geräetoken.</param>
/// <param name="EigenerHost">Optional: Host der eigenen Arch-API der Shell.</param>
public sealed record AgentPairingAnfrage(string CloudUrl, string DeviceToken, string? EigenerHost = null);

/// <summary>Antwort des Kopplungsendpunkts nach Übernahme.</summary>
public sealed record AgentPairingAntwort(string CloudUrl, bool Verbunden);

/// <summary>Fehlerantwort des Kopplungsendpunkts (maschinenlesbarer Code + Klartext).</summary>
public sealed record AgentPairingFehler(string Code, string Meldung);
