namespace PrisaVan.Services;

/// <summary>Ein Namenseintrag: Rechnername und IP-Adresse.</summary>
public sealed record HostEintrag(string Name, string Ip);
