namespace PrisaVan.Models;

/// <summary>
/// Outcome of a Cloud migration/restore trigger request.
/// </summary>
public class CloudMigrationTriggerResult
{
    /// <summary>
    /// Queued may be true without the transfer having finished; HttpStatusCode holds the response
    /// code of the request.
    /// </summary>
    public bool Success { get; set; }
    public int HttpStatusCode { get; set; }
    public bool Queued { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
}
