/*
 * Models cloud migration status: two internal classes match response data for a queued flag and
 * for a status, and the public result class adds a success flag to the same status fields.
 */
using System.Text.Json.Serialization;

namespace PrisaVan.Models;

public class CloudMigrationStatusResult
{
    public bool Success { get; set; }

    /// <summary>
    /// Unless it is set, State reads as "None".
    /// </summary>
    public string State { get; set; } = "None";

    public string? Phase { get; set; }

    public string? Error { get; set; }

    public int LegacyDocsRemaining { get; set; }

    public DateTime? StartedAt { get; set; }

    public DateTime? CompletedAt { get; set; }
}

internal class CloudMigrationQueuedData
{
    public bool Queued { get; set; }
}

internal class CloudMigrationStatusData
{
    public string? State { get; set; }

    public string? Phase { get; set; }

    public string? Error { get; set; }

    public int LegacyDocsRemaining { get; set; }

    public DateTime? StartedAt { get; set; }

    public DateTime? CompletedAt { get; set; }
}
