/*
 * Mutable progress record for a migration: the current step and phase, start, update and
 * completion times, an error text, cloud-side state strings with a remaining document count, and
 * flags about PKI preparation and import.
 */
namespace PrisaVan.Models;

public class MigrationState
{
    public MigrationStep Step { get; set; }
    public MigrationPhase Status { get; set; }
    public string? OnlineName { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string? Error { get; set; }
    public string? CloudDbServerUrl { get; set; }
    public string? CloudMigrationState { get; set; }
    public string? CloudMigrationPhase { get; set; }
    public int CloudLegacyDocsRemaining { get; set; }
    public bool ClassicPkiPrepared { get; set; }
    public bool LocalPkiImported { get; set; }
    public bool LocalPkiCaChanged { get; set; }
}
