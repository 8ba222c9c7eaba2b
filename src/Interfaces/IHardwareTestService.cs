namespace PrisaVan.Interfaces;

/// <summary>Eine Platte, deren SMART-Selbstprüfung die Testmaschine noch abwartet.</summary>
public record HwTestSmartWarten(string Platte, int? RestProzent);

/// <summary>
/// Stand des Hardware-Funktionstests.
/// </summary>
public record HwTestStatus(
    bool Laeuft,
    string? Phase,
    int? RestMin,
    string? Urteil,
    IReadOnlyList<string> Befunde,
    string? Versand,
    string? Auftrag,
    IReadOnlyList<HwTestSmartWarten> WartetAufSmart);
