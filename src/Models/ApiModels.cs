/*
 * Data shapes for the JSON replies of an Xtream server: account info, categories, live streams,
 * series with their seasons and episodes, plus a live-channel cache written to disk.
 * JsonPropertyName attributes bind each property to its JSON key. Renaming a C# property is
 * harmless, but changing an attribute string stops that field from being read. Most string fields
 * are read through FlexibleStringJsonConverter, while integer fields carry no converter attribute.
 * The types nest: XtreamSeriesInfo holds seasons, detail info and episodes, and each episode holds
 * its own info block.
 */
using IptvWpf.Models.Converters;
using System.Text.Json.Serialization;

namespace IptvWpf.Models;

/// <summary>
/// Top-level reply carrying the user and server blocks; either one is null when its key is missing
/// from the JSON.
/// </summary>
public sealed class XtreamAccountInfo
{
    [JsonPropertyName("user_info")]
    public XtreamUserInfo? UserInfo { get; set; }

    [JsonPropertyName("server_info")]
    public XtreamServerInfo? ServerInfo { get; set; }
}

/// <summary>
/// Non-nullable id and name fall back to an empty string when their keys are absent, while ParentId
/// stays null.
/// </summary>
public sealed class XtreamCategory
{
    [JsonPropertyName("category_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string CategoryId { get; set; } = string.Empty;

    [JsonPropertyName("category_name")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string CategoryName { get; set; } = string.Empty;

    [JsonPropertyName("parent_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? ParentId { get; set; }

    /// <summary>
    /// Returning the name means any code that turns the object into text, such as a WPF list
    /// without an item template, shows the category name.
    /// </summary>
    public override string ToString() => CategoryName;
}

/// <summary>
/// Uses the same category_id key as XtreamCategory, so a stream is matched to its category by
/// comparing the two strings.
/// </summary>
public sealed class XtreamLiveStream
{
    /// <summary>
    /// Num, TvArchive and TvArchiveDuration are nullable ints, so a missing key gives null rather
    /// than 0.
    /// </summary>
    [JsonPropertyName("num")]
    public int? Num { get; set; }

    [JsonPropertyName("name")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Name { get; set; } = string.Empty;

    /// <summary>Xtream <c>stream_type</c> (often "live").</summary>
    [JsonPropertyName("stream_type")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? StreamType { get; set; }

    /// <summary>
    /// A plain int with no converter, so a missing key leaves it at 0.
    /// </summary>
    [JsonPropertyName("stream_id")]
    public int StreamId { get; set; }

    [JsonPropertyName("stream_icon")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? StreamIcon { get; set; }

    [JsonPropertyName("epg_channel_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? EpgChannelId { get; set; }

    [JsonPropertyName("added")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? Added { get; set; }

    [JsonPropertyName("category_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string CategoryId { get; set; } = string.Empty;

    [JsonPropertyName("custom_sid")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? CustomSid { get; set; }

    [JsonPropertyName("tv_archive")]
    public int? TvArchive { get; set; }

    [JsonPropertyName("direct_source")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? DirectSource { get; set; }

    [JsonPropertyName("tv_archive_duration")]
    public int? TvArchiveDuration { get; set; }
}

/// <summary>
/// SeriesId is a plain int and is 0 when absent; rating and the date fields are kept as text rather
/// than parsed.
/// </summary>
public sealed class XtreamSeries
{
    [JsonPropertyName("series_id")]
    public int SeriesId { get; set; }

    [JsonPropertyName("name")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("cover")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? Cover { get; set; }

    [JsonPropertyName("plot")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? Plot { get; set; }

    [JsonPropertyName("cast")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? Cast { get; set; }

    [JsonPropertyName("director")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? Director { get; set; }

    [JsonPropertyName("genre")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? Genre { get; set; }

    /// <summary>
    /// This key is camelCase, unlike the snake_case keys around it, and only this exact attribute
    /// string is matched.
    /// </summary>
    [JsonPropertyName("releaseDate")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? ReleaseDate { get; set; }

    [JsonPropertyName("last_modified")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? LastModified { get; set; }

    [JsonPropertyName("rating")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? Rating { get; set; }

    [JsonPropertyName("category_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string CategoryId { get; set; } = string.Empty;
}

public sealed class XtreamSeriesInfo
{
    [JsonPropertyName("seasons")]
    public List<XtreamSeriesSeason>? Seasons { get; set; }

    [JsonPropertyName("info")]
    public XtreamSeriesDetailInfo? Info { get; set; }

    /// <summary>
    /// The JSON object's property names become the dictionary keys, each mapped to a list of
    /// episodes; the whole dictionary is null when the key is missing.
    /// </summary>
    [JsonPropertyName("episodes")]
    public Dictionary<string, List<XtreamSeriesEpisode>>? Episodes { get; set; }
}

public sealed class XtreamSeriesSeason
{
    [JsonPropertyName("season_number")]
    public int SeasonNumber { get; set; }

    [JsonPropertyName("name")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? Name { get; set; }

    [JsonPropertyName("episode_count")]
    public int? EpisodeCount { get; set; }

    [JsonPropertyName("overview")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? Overview { get; set; }

    [JsonPropertyName("cover")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? Cover { get; set; }
}

public sealed class XtreamSeriesDetailInfo
{
    [JsonPropertyName("name")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? Name { get; set; }

    [JsonPropertyName("cover")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? Cover { get; set; }

    [JsonPropertyName("plot")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? Plot { get; set; }

    [JsonPropertyName("rating")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? Rating { get; set; }
}

/// <summary>
/// Id, EpisodeNum and Season are plain ints that are 0 when missing; ContainerExtension is kept as
/// text.
/// </summary>
public sealed class XtreamSeriesEpisode
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("episode_num")]
    public int EpisodeNum { get; set; }

    [JsonPropertyName("title")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("container_extension")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? ContainerExtension { get; set; }

    [JsonPropertyName("season")]
    public int Season { get; set; }

    [JsonPropertyName("info")]
    public XtreamEpisodeInfo? Info { get; set; }

    [JsonPropertyName("added")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? Added { get; set; }
}

public sealed class XtreamEpisodeInfo
{
    [JsonPropertyName("movie_image")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? MovieImage { get; set; }

    [JsonPropertyName("plot")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? Plot { get; set; }

    /// <summary>
    /// Duration stays a string, so any numeric use needs parsing by the caller.
    /// </summary>
    [JsonPropertyName("duration")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string? Duration { get; set; }
}

/// <summary>
/// On-disk cache of Live TV categories + streams.
/// </summary>
public sealed class LiveChannelCache
{
    /// <summary>
    /// The initializer stamps the moment the object is created, so a file without savedAt reports
    /// when it was loaded, not when it was written.
    /// </summary>
    [JsonPropertyName("savedAt")]
    public DateTimeOffset SavedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>
    /// Both lists start empty, so a cache read without these keys has empty lists rather than null
    /// ones.
    /// </summary>
    [JsonPropertyName("categories")]
    public List<XtreamCategory> Categories { get; set; } = new();

    [JsonPropertyName("streams")]
    public List<XtreamLiveStream> Streams { get; set; } = new();
}
