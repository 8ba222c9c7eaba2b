namespace PrisaVan.Controllers;

/// <summary>
/// Eine eingespielte Vorversion eines Pakets, auf die zurückgestellt werden kann.
/// </summary>
public sealed record VorversionInfo(string Paket, string Version);
