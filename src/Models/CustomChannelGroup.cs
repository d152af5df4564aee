using System.Text.Json.Serialization;

namespace IptvWpf.Models;

/// <summary>
/// User's channel list, saved in the config and sent by the portal.
/// </summary>
public sealed class CustomChannelGroup
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("streamIds")]
    public List<string> StreamIds { get; set; } = new();
}

/// <summary>
/// User's list of films and series.
/// </summary>
public sealed class CustomVodGroup
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("items")]
    public List<CustomVodListItem> Items { get; set; } = new();
}

/// <summary>
/// Entry of a VOD list. Kind is "movie", "series" or "episode".
/// </summary>
public sealed class CustomVodListItem
{
    [JsonPropertyName("itemKey")]
    public string ItemKey { get; set; } = string.Empty;

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = string.Empty;

    [JsonPropertyName("streamId")]
    public int StreamId { get; set; }

    [JsonPropertyName("seriesId")]
    public int SeriesId { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("iconUrl")]
    public string? IconUrl { get; set; }
}
