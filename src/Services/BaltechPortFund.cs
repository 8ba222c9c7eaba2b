namespace PrisaVan.Services;

/// <summary>
/// Gefundener Port eines Baltech-Lesers; <see cref="SicherBaltech"/> gibt an, ob der
/// Port sicher einem Baltech-Gerät zugeordnet ist.
/// </summary>
internal readonly record struct BaltechPortFund(string Pfad, bool SicherBaltech);
