/*
 * JSON shapes for VOD items: list entries with an id, a name, an icon, a rating, a category and a
 * container extension, plus a details wrapper whose movie_data may carry its own container
 * extension.
 */
using System.Text.Json.Serialization;
using IptvWpf.Models.Converters;

namespace IptvWpf.Models;

public sealed class XtreamVodStream
{
    /// <summary>
    /// This is a plain int with no flexible converter. If the key is absent, the value stays 0.
    /// </summary>
    [JsonPropertyName("stream_id")]
    public int StreamId { get; set; }

    [JsonPropertyName("name")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("stream_icon")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string StreamIcon { get; set; }

    [JsonPropertyName("container_extension")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string ContainerExtension { get; set; }

    [JsonPropertyName("rating")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Rating { get; set; }

    /// <summary>
    /// This defaults to an empty string, so a missing key gives "" and not null. Name works the
    /// same way.
    /// </summary>
    [JsonPropertyName("category_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string CategoryId { get; set; } = string.Empty;
}

/// <summary>
/// MovieData is nullable, so a reply with no movie_data object gives null. Callers must check it
/// before they read the extension.
/// </summary>
public sealed class XtreamVodInfo
{
    [JsonPropertyName("movie_data")]
    public XtreamVodMovieData? MovieData { get; set; }
}

public sealed class XtreamVodMovieData
{
    [JsonPropertyName("container_extension")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? ContainerExtension { get; set; }
}
