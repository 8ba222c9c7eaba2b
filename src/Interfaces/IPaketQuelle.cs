namespace PrisaVan.Interfaces;

/// <summary>Die Paketquelle des automatischen Updates (pacman).</summary>
public interface IPaketQuelle
{
    /// <summary>Frischt die Paketdatenbank auf (<c>pacman -Sy</c>).</summary>
    Task<bool> DatenbankAktualisierenAsync();

    /// <summary>Installierte und verfügbare Version eines Pakets.</summary>
    Task<PaketStand> StandAsync(string paket);

    /// <summary>Lädt die Pakete, ohne sie einzuspielen.</summary>
    Task<bool> LadeAsync(IReadOnlyCollection<string> pakete);

    /// <summary>Spielt ein Paket ein.</summary>
    Task<bool> SpieleEinAsync(string paket);

    /// <summary>Die installierten Pakete unserer Repos.</summary>
    Task<IReadOnlyList<string>> UnserePaketeAsync();

    /// <summary>Die Zielpakete, zu denen die Pakete aufgelöst werden; null, wenn die Auflösung scheitert.</summary>
    Task<IReadOnlyList<string>?> ZieleAsync(IReadOnlyCollection<string> pakete);

    /// <summary>Spielt alle Pakete in einem gemeinsamen Lauf ein.</summary>
    Task<bool> SpieleGemeinsamEinAsync(IReadOnlyCollection<string> pakete);

    /// <summary>Die installierte Version eines Pakets; null, wenn es nicht installiert ist.</summary>
    Task<string?> InstallierteVersionAsync(string paket);

    /// <summary>Spielt eine freigegebene Paketdatei ein.</summary>
    Task<bool> SpieleDateiEinAsync(string paketDatei);

    /// <summary>Basissprung: aktualisiert das ganze System.</summary>
    Task<bool> SystemAktualisierenAsync();

    /// <summary>Stutzt den Paket-Cache.</summary>
    Task CacheStutzenAsync();
}
