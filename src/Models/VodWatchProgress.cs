/*
 * Holds one saved playback position for a film or an episode, read and written under the JSON
 * names in its attributes. A string that the JSON leaves out stays empty, and the nullable ones
 * stay null.
 */
using System.Text.Json.Serialization;

namespace IptvWpf.Models;

/// <summary>
/// Saved position of a film or an episode. Kind holds the VodItemKind name.
/// </summary>
public sealed class VodWatchProgress
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = string.Empty;

    [JsonPropertyName("streamId")]
    public int StreamId { get; set; }

    [JsonPropertyName("seriesId")]
    public int SeriesId { get; set; }

    /// <summary>
    /// Both numbers stay 0 when the JSON leaves them out.
    /// </summary>
    [JsonPropertyName("season")]
    public int Season { get; set; }

    [JsonPropertyName("episodeNum")]
    public int EpisodeNum { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("iconUrl")]
    public string? IconUrl { get; set; }

    [JsonPropertyName("containerExtension")]
    public string? ContainerExtension { get; set; }

    [JsonPropertyName("categoryId")]
    public string? CategoryId { get; set; }

    /// <summary>
    /// Both values are seconds held as double, so a fractional position such as 12.5 is kept.
    /// </summary>
    [JsonPropertyName("positionSeconds")]
    public double PositionSeconds { get; set; }

    [JsonPropertyName("durationSeconds")]
    public double DurationSeconds { get; set; }

    /// <summary>
    /// Stays default(DateTimeOffset), which is DateTimeOffset.MinValue, when the JSON leaves it
    /// out.
    /// </summary>
    [JsonPropertyName("updatedAt")]
    public DateTimeOffset UpdatedAt { get; set; }
}
