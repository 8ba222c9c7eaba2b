namespace PrisaVan.Services.Replikation;

/// <summary>Prüft, ob eine Replikations-Gegenstelle erreichbar ist.</summary>
public interface IGegenstellenProbe
{
    /// <summary>Prüft die Gegenstelle unter der Basis-Adresse (Name, dann GET /_up).</summary>
    Task<GegenstellenBefund> PruefeAsync(Uri basis, CancellationToken ct);
}
