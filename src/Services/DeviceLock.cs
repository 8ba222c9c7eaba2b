/*
 * Keeps one single-slot semaphore per device string (ordinal keys), created on first use and kept
 * afterwards. RunExclusiveAsync lets only one action run per device while other callers wait. The
 * release in finally also happens when the action throws.
 */
namespace PrisaVan.Services;

/// <summary>
/// Serialisiert Zugriffe auf dieselbe Geraetedatei.
/// </summary>
internal static class DeviceLock
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> Locks =
        new(StringComparer.Ordinal);

    private static SemaphoreSlim GetLock(string device)
        => Locks.GetOrAdd(device, _ => new SemaphoreSlim(1, 1));

    public static async Task<T> RunExclusiveAsync<T>(string device, Func<Task<T>> action)
    {
        var sem = GetLock(device);
        await sem.WaitAsync();
        try
        {
            return await action();
        }
        finally
        {
            sem.Release();
        }
    }
}
