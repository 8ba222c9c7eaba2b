/*
 * Holds server configuration that is read from and written as JSON, with each property bound to a
 * JSON name equal to its own.
 */
using System.Text.Json.Serialization;

namespace PrisaVan.Models {
  public class ZenronoServerConfig {
    [JsonPropertyName("AltDatabase")]
    public string AltDatabase { get; set; } = string.Empty;

    /// <summary>
    /// AltServer is the only connection field that may be null; AltDatabase, User and Password
    /// default to empty strings.
    /// </summary>
    [JsonPropertyName("AltServer")]
    public string? AltServer { get; set; }

    [JsonPropertyName("User")]
    public string User { get; set; } = string.Empty;

    [JsonPropertyName("Password")]
    public string Password { get; set; } = string.Empty;

    [JsonPropertyName("IsInit")]
    public bool IsInit { get; set; }

    [JsonPropertyName("Version")]
    public int Version { get; set; }

    [JsonPropertyName("IsArch")]
    public bool IsArch { get; set; }

    [JsonPropertyName("InitKey")]
    public string? InitKey { get; set; }

    [JsonPropertyName("JwtSecretKey")]
    public string? JwtSecretKey { get; set; }

    [JsonPropertyName("CouchLocalKey")]
    public string? CouchLocalKey { get; set; }
  }
}
