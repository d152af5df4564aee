/*
 * Holds one profile as the portal describes it; each property reads and writes the JSON name in
 * its attribute, and a string that the JSON leaves out stays empty rather than null.
 */
using System.Text.Json.Serialization;

namespace IptvWpf.Models;

/// <summary>
/// Profile kept by the portal; shown in a list through ToString.
/// </summary>
public sealed class PortalProfileInfo
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("serverUrl")]
    public string ServerUrl { get; set; } = string.Empty;

    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("startupFilter")]
    public string StartupFilter { get; set; } = string.Empty;

    [JsonPropertyName("streamFormat")]
    public string StreamFormat { get; set; } = string.Empty;

    /// <summary>
    /// False when the JSON leaves the field out.
    /// </summary>
    [JsonPropertyName("isDefault")]
    public bool IsDefault { get; set; }

    public override string ToString() => Name;
}
