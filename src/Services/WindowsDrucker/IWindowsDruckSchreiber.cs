namespace PrisaVan.Services.WindowsDrucker;

/// <summary>
/// Schreibt Rohdrucke an einen Windows-Drucker.
/// </summary>
public interface IWindowsDruckSchreiber
{
    /// <summary>Ob hier überhaupt gedruckt werden kann (nur unter Windows).</summary>
    bool Verfuegbar { get; }

    /// <summary>Die am Rechner eingerichteten Drucker (für Diagnose und Einrichtung).</summary>
    IReadOnlyList<string> InstallierteDrucker();

    /// <summary>
    /// Schreibt <paramref name="daten"/> an <paramref name="druckerName"/>. Wirft nie — was auch
    /// passiert, wird ein Ergebnis; ist der Ausgang ungewiss, ist
    /// <see cref="WindowsDruckErgebnis.Unbestaetigt"/> gesetzt.
    /// </summary>
    WindowsDruckErgebnis Schreibe(string druckerName, byte[] daten, string dokumentName);
}

/// <summary>Ergebnis eines Rohdrucks.</summary>
public sealed record WindowsDruckErgebnis(bool Erfolg, string? Fehler = null, bool Unbestaetigt = false)
{
    public static WindowsDruckErgebnis Ok { get; } = new(true);

    /// <summary>
    /// Plain failure: Unbestaetigt stays false, so the agent reports it without the uncertainty
    /// marker.
    /// </summary>
    public static WindowsDruckErgebnis Fehlgeschlagen(string grund) => new(false, grund);

    /// <summary>
    /// Der Ausgang ist ungewiss: nicht gedruckt gemeldet, aber als unbestätigt gekennzeichnet.
    /// </summary>
    public static WindowsDruckErgebnis Ungewiss(string grund) => new(false, grund, true);
}

/// <summary>
/// Ersatz für Plattformen ohne Windows-Spooler: nicht verfügbar, jeder Druck schlägt fehl.
/// </summary>
public sealed class NichtWindowsDruckSchreiber : IWindowsDruckSchreiber
{
    /// <summary>
    /// Because this is false, the agent never starts a polling loop, so Schreibe is not reached
    /// through the agent.
    /// </summary>
    public bool Verfuegbar => false;

    public IReadOnlyList<string> InstallierteDrucker() => Array.Empty<string>();

    public WindowsDruckErgebnis Schreibe(string druckerName, byte[] daten, string dokumentName) =>
        WindowsDruckErgebnis.Fehlgeschlagen("Windows-Drucker gibt es nur unter Windows.");
}
