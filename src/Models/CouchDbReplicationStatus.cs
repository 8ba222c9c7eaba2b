/*
 * Maps CouchDB replication status JSON onto two classes, binding the snake_case field names
 * through attributes.
 */
using System.Text.Json.Serialization;

namespace PrisaVan.Models {
  /// <summary>
  /// Every counter here is nullable, so a field missing from the JSON stays null rather than zero,
  /// unlike in the status class below.
  /// </summary>
  public class CouchDbReplicationStats {
    [JsonPropertyName("docs_written")]
    public int? DocsWritten { get; set; }

    [JsonPropertyName("missing_revisions_found")]
    public int? MissingRevisionsFound { get; set; }

    [JsonPropertyName("changes_pending")]
    public int? ChangesPending { get; set; }
  }

  /// <summary>
  /// The counters here are plain ints, so any field absent from the JSON reads as zero, and DocId
  /// and Type default to empty strings.
  /// </summary>
  public class CouchDbReplicationStatus {
    [JsonPropertyName("doc_id")]
    public string DocId { get; set; } = string.Empty;

    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("doc_write_failures")]
    public int DocWriteFailures { get; set; }

    [JsonPropertyName("docs_read")]
    public int DocsRead { get; set; }

    [JsonPropertyName("docs_written")]
    public int DocsWritten { get; set; }

    [JsonPropertyName("changes_pending")]
    public int ChangesPending { get; set; }

    [JsonPropertyName("revisions_checked")]
    public int RevisionsChecked { get; set; }

    [JsonPropertyName("missing_revisions_found")]
    public int MissingRevisionsFound { get; set; }

    /// <summary>
    /// Stays null when the JSON has no design_document field.
    /// </summary>
    [JsonPropertyName("design_document")]
    public string? DesignDocument { get; set; }

    [JsonPropertyName("total_changes")]
    public int TotalChanges { get; set; }

    [JsonPropertyName("changes_done")]
    public int ChangesDone { get; set; }

    [JsonPropertyName("progress")]
    public int Progress { get; set; }
  }
}
