using Zenrono.Api.Contracts.V1.Requests.Telemetry;

namespace PrisaVan.Interfaces;

/// <summary>Lokaler Ausgangskorb der Fehlerberichte (FIFO).</summary>
public interface IErrorOutbox
{
    /// <summary>Anzahl der wartenden Ereignisse.</summary>
    int Count { get; }

    /// <summary>Legt ein Ereignis ab.</summary>
    void Enqueue(ApplianceErrorEvent evt);

    /// <summary>Die ältesten Ereignisse, ohne sie zu entfernen.</summary>
    IReadOnlyList<ApplianceErrorEvent> TryPeekBatch(int max = 100);

    /// <summary>Entfernt die ältesten <paramref name="count"/> Ereignisse.</summary>
    void RemoveBatch(int count);
}
