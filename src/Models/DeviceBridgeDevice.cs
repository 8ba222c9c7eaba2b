/*
 * Pairs a device with its alias, each serialized under its own property name.
 */
using System.Text.Json.Serialization;

namespace PrisaVan.Models;

public class DeviceBridgeDevice {
  [JsonPropertyName("Alias")]
  public string Alias { get; set; } = string.Empty;

  [JsonPropertyName("Device")]
  public string Device { get; set; } = string.Empty;
}
