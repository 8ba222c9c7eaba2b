using PrisaVan.Models;

namespace PrisaVan.Interfaces;

/// <summary>
/// Hardware-Testmodus: starten, Zustand abfragen, beenden.
/// </summary>
public interface IHwTestService
{
    Task<RestResponse> StartenAsync(int stunden);
    Task<HwTestStatus> StatusAsync();
    Task<RestResponse> StoppenAsync();
}
