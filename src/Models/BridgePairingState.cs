/*
 * Holds the state of one bridge pairing as JSON, with each property name fixed by an attribute so
 * renaming a C# property leaves the JSON name unchanged.
 */
using System.Text.Json.Serialization;

namespace PrisaVan.Models {
  public class BridgePairingState {
    [JsonPropertyName("PairingId")]
    public string PairingId { get; set; } = string.Empty;

    [JsonPropertyName("ServerAddress")]
    public string ServerAddress { get; set; } = string.Empty;

    [JsonPropertyName("Status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("Seit")]
    public DateTime? Seit { get; set; }

    [JsonPropertyName("Fehler")]
    public string? Fehler { get; set; }
  }
}
