/*
 * Plain data shapes for a restore call. NextRestoreResponse wraps an outer success flag around
 * optional NextRestoreResponseData. NextRestoreResult carries the same five fields as that inner
 * data, with no behaviour.
 */
namespace PrisaVan.Services;

internal class NextRestoreResponse
{
    public bool Success { get; set; }

    public NextRestoreResponseData? Data { get; set; }
}

internal class NextRestoreResponseData
{
    public bool Success { get; set; }

    public int DocumentCount { get; set; }

    public int AttachmentCount { get; set; }

    public int ErrorCount { get; set; }

    public string? ErrorMessage { get; set; }
}

internal class NextRestoreResult
{
    public bool Success { get; set; }

    public int DocumentCount { get; set; }

    public int AttachmentCount { get; set; }

    public int ErrorCount { get; set; }

    public string? ErrorMessage { get; set; }
}
