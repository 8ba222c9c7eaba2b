namespace Zenrono.Api.Contracts.V1.Responses.Tse;

/// <summary>
/// Geteilte Bewertung der TSE-Stufen (<c>none</c>, <c>bad</c>, <c>soon</c>, <c>ok</c>), wie sie
/// <see cref="PrisaVan.Services.TseHealth.Level"/> vergibt.
/// </summary>
public static class TseHealth
{
    /// <summary>Gesund genug: die TSE arbeitet (<c>ok</c>), auch wenn ihr Zertifikat bald
    /// ablaeuft (<c>soon</c>).</summary>
    public static bool IsHealthy(string level) => RankForOrdering(level) >= RankForOrdering("soon");

    /// <summary>Rang zum Sortieren, hoeher ist besser: <c>ok</c> 3, <c>soon</c> 2, <c>bad</c> 1,
    /// <c>none</c> und Unbekanntes 0.</summary>
    public static int RankForOrdering(string level) => level switch
    {
        "ok" => 3,
        "soon" => 2,
        "bad" => 1,
        _ => 0,
    };
}
