/*
 * Carries a print job name and its PDF as a base64 string.
 */
namespace PrisaVan.Models;

public record PrintPdfRequest
{
    public string Name { get; init; } = string.Empty;

    public string PdfBase64 { get; init; } = string.Empty;
}
