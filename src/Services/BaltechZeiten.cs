namespace PrisaVan.Services;

/// <summary>
/// Zeitvorgaben für die Baltech-Anbindung.
/// </summary>
internal sealed record BaltechZeiten(int AbfrageMs = 500, int NeuversuchMs = 5000, int AbrissPauseMs = 2000,
    int AntwortFristMs = 3000, int WaechterTaktMs = 1000)
{
    /// <summary>
    /// This is one shared default instance. Use a with expression to vary single timings.
    /// </summary>
    public static BaltechZeiten Standard { get; } = new();
}
