/*
 * Computes retry delays: Verzoegerung steps through 0, 2, 10 and 30 seconds by attempt index and
 * then stays at 60 seconds, and NachAbweisung doubles from 30 seconds per rejection up to 15
 * minutes.
 */
namespace PrisaVan.Services.HardwareAgent;

/// <summary>Wiederholungsverzoegerung des Dienstkanals.</summary>
public static class AgentWiederholung
{
    private static readonly TimeSpan[] Stufen = [TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)];
    private static readonly TimeSpan Dauertakt = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan StabilFrist = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Attempt 3 gives 30 s; 4 or any negative value gives 60 s.
    /// </summary>
    public static TimeSpan Verzoegerung(int versuch) => versuch < 0 || versuch >= Stufen.Length ? Dauertakt : Stufen[versuch];

    /// <summary>Wartezeit nach einer Ablehnung: 30 Sekunden, verdoppelt sich, bleibt bei 15 Minuten.</summary>
    private static readonly TimeSpan ErsteAbweisung = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan HoechstensNachAbweisung = TimeSpan.FromMinutes(15);

    public static TimeSpan NachAbweisung(int abweisungen)
    {
        if (abweisungen <= 1) return ErsteAbweisung;
        // Three rejections give 30·2² = 120 s; six give 960 s, which is capped to 900 s.
        var sekunden = ErsteAbweisung.TotalSeconds * Math.Pow(2, Math.Min(abweisungen - 1, 16));
        return sekunden >= HoechstensNachAbweisung.TotalSeconds ? HoechstensNachAbweisung : TimeSpan.FromSeconds(sekunden);
    }
}
