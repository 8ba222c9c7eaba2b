using System.Collections.Generic;

namespace PrisaVan.Services.Netzwerk;

/// <summary>Einstellungen einer festen Konfiguration der Systemnetzkarte (ADR-0026, ADR-0072).</summary>
public sealed record LanFestEinstellung(string Adresse, int Praefix, string Gateway, IReadOnlyList<string> Dns);
