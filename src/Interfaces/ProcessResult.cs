namespace PrisaVan.Interfaces;

/// <summary>
/// Ergebnis eines Programmaufrufs: Rückgabewert, Ausgabe und Fehlerausgabe.
/// </summary>
public class ProcessResult
{
    public int ExitCode { get; set; }
    public string Output { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
}
