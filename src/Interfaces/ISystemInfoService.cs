using PrisaVan.Models;

namespace PrisaVan.Interfaces;

/// <summary>Stellt die Systeminformation der Box zusammen.</summary>
public interface ISystemInfoService
{
    /// <summary>Die Systeminformation; <paramref name="isFull"/> misst auch die teuren Teile.</summary>
    Task<SystemInfo> GetSystemInfoAsync(bool isFull);
}
