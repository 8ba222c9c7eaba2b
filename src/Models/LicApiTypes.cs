namespace PrisaVan.Models;

/// <summary>
/// Standard-Antwort-Huelle fuer Lizenzserver-Endpunkte:
/// { "success": true, "data": {...} } bzw.
/// { "success": false, "errorCode": "...", "errorMessage": "..." }.
/// </summary>
public class LicApiEnvelope<T>
{
    /// <summary>
    /// Defaults to true, so a body that omits "success" deserializes as a success.
    /// </summary>
    public bool Success { get; set; } = true;
    /// <summary>
    /// Only set when Success is true; failures carry ErrorCode and ErrorMessage instead.
    /// </summary>
    public T? Data { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Vom Lizenzserver ausgelieferte DB-Felder.
/// </summary>
public class FreshLicenseDbConfig
{
    /// <summary>
    /// Field names mirror the licence server's payload, so renaming them breaks binding unless
    /// serializer names are set.
    /// </summary>
    public string? DatenbankPrefix { get; set; }
    public string? DBServer { get; set; }
    public string? DBUser { get; set; }
    /// <summary>
    /// May be null if the server omits it; callers check before building a connection string.
    /// </summary>
    public string? DBPassword { get; set; }
    public string? OnlineName { get; set; }
}

public class DbConfigData
{
    public string? DbServer { get; set; }
    public string? DatabasePrefix { get; set; }
    public string? OnlineName { get; set; }
}

/// <summary>
/// Allgemeines Lizenzserver-Antwort-Resultat: HTTP-Status, Daten oder Fehler.
/// </summary>
public class LicClientResult<T>
{
    /// <summary>
    /// Success and HttpStatusCode are separate: a body can report failure under any status.
    /// </summary>
    public bool Success { get; set; }
    public int HttpStatusCode { get; set; }
    public T? Data { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Null when the server sent no retry hint.
    /// </summary>
    public TimeSpan? RetryAfter { get; set; }

    /// <summary>
    /// Der angesprochene Endpunkt hat die Anfrage gedrosselt (HTTP 429 / errorCode
    /// <c>TOO_MANY_REQUESTS</c>).
    /// </summary>
    public bool IstGedrosselt => HttpStatusCode == 429 || ErrorCode == "TOO_MANY_REQUESTS";
}

public class SwitchToNextData
{
    public bool MigratedToNext { get; set; }
    public DateTime? MigratedToNextAt { get; set; }
    public bool AlreadyMigrated { get; set; }
}

public class RevertToWebData
{
    public bool MigratedToNext { get; set; }
    public bool AlreadyReverted { get; set; }
}

public class PreMigrationBackupData
{
    /// <summary>
    /// Both lists start empty, never null, so a missing array in the reply reads as nothing
    /// triggered or failed.
    /// </summary>
    public List<string> Triggered { get; set; } = new();
    public List<string> Failed { get; set; } = new();
}
