namespace PrisaVan.Services;

/// <summary>
/// Bereinigt eine Kartenkennung, bevor sie verglichen, gemeldet oder umgerechnet wird: Leerraum
/// und NUL-Zeichen am Rand fallen weg, Gross-/Kleinschreibung bleibt. "0" steht fuer "keine
/// Karte"; eine leere Kennung (auch null) wird dazu.
/// </summary>
public static class CardIdNormalizer
{
    public const string KeineKarte = "0";

    public static string Normalize(string? kartenId)
    {
        var bereinigt = (kartenId ?? "").Trim().Trim('\0').Trim();
        return bereinigt.Length == 0 ? KeineKarte : bereinigt;
    }
}
