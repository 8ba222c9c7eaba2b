namespace PrisaVan.Interfaces;

/// <summary>Beschafft die Installations-ISO für den Stick.</summary>
public interface IIsoBeschaffer
{
    /// <summary>Größe der hinterlegten ISO in Bytes; wirft <see cref="PrisaVan.Models.StickFehler"/>, wenn sie nicht ermittelbar ist.</summary>
    Task<long> GroesseErmittelnAsync(CancellationToken ct);

    /// <summary>Lädt die ISO vollständig; <paramref name="fortschritt"/> erhält Phase und Prozent.</summary>
    Task<BeschaffteIso> BeschaffenAsync(Action<string, int> fortschritt, CancellationToken ct);
}
