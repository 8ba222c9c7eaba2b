namespace PrisaVan.Controllers;

/// <summary>
/// Eine eingespielte Vorversion eines Pakets, auf die zurückgestellt werden kann: die Version
/// und die Paketdatei im pacman-Cache, aus der der Downgrade sie einspielt.
/// </summary>
public sealed record VorversionInfo(string Paket, string Version, string Datei);
