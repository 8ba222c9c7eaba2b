namespace PrisaVan.Services.Netzwerk;

/// <summary>Inhalt einer networkd-Datei in /etc/systemd/network (von außen gelesen).</summary>
public sealed record LanNetzDatei(string Dateiname, string Inhalt);
