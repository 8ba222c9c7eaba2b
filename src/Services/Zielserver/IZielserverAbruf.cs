namespace PrisaVan.Services.Zielserver;

/// <summary>Fragt einen Kassen-Server, wer er ist und welche Standort-CA er vorlegt.</summary>
public interface IZielserverAbruf
{
    /// <summary>Ruft den Server unter der https-Adresse ab, ohne seinem Zertifikat vorab zu vertrauen.</summary>
    Task<ZielserverAbrufErgebnis> AbrufenAsync(Uri adresse, CancellationToken ct);
}
