namespace PrisaVan.Services.Install;

/// <summary>
/// Die gemessenen Boot-Eigenschaften eines Rechners: EFI-Modus, Typ der
/// Partitionstabelle, Master Boot Record, Secure Boot sowie optional der
/// NVRAM-Eintrag, das Loader-Verzeichnis und die PARTUUID der ESP.
/// </summary>
public sealed record GemessenerBoot(
    bool Efi,
    string PtTyp,
    string Mbr,
    bool? SecureBoot,
    string? NvramDikas = null,
    string? LoaderVerzeichnis = null,
    string? EspPartuuid = null);

/// <summary>
/// Die aus dem gemessenen Boot abgeleitete Wahl: EFI oder nicht, ob sie
/// gemessen wurde, und eine Warnung fuer den Fall, dass nicht.
/// </summary>
public sealed record BootWahl(
    bool Efi,
    bool Gemessen,
    string Warnung);
