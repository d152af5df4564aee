using System.Net.Http;
using System.Text.Json.Serialization;
using IptvWpf.Models;

namespace IptvWpf.Services;

public sealed class PortalPairingCreated
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;
}

/// <summary>Status der Kopplung.</summary>
public sealed class PortalPairingStatus
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// Null unless the portal sends a configuration with this status.
    /// </summary>
    [JsonPropertyName("config")]
    public AppConfig? Config { get; set; }
}

/// <summary>Lizenzstatus/Portal-Meldungen.</summary>
public sealed class PortalLicenseStatus
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("error")]
    public string Error { get; set; } = string.Empty;

    /// <summary>
    /// Prefers Message and falls back to Error, trimmed; returns empty if both are blank.
    /// </summary>
    public string EffectiveMessage
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Message))
            {
                return Message.Trim();
            }

            return Error?.Trim() ?? string.Empty;
        }
    }

    /// <summary>
    /// Copies a trimmed Error into Message only when Message is blank, so Message alone can be
    /// shown afterwards.
    /// </summary>
    public void NormalizeMessage()
    {
        if (string.IsNullOrWhiteSpace(Message) && !string.IsNullOrWhiteSpace(Error))
        {
            Message = Error.Trim();
        }
    }
}

/// <summary>Nutzerprofile im Portal.</summary>
public sealed class PortalProfilesResponse
{
    [JsonPropertyName("profiles")]
    public List<PortalProfileInfo> Profiles { get; set; } = new();
}

public sealed class PortalConfigResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("config")]
    public AppConfig? Config { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("error")]
    public string Error { get; set; } = string.Empty;

    /// <summary>
    /// Same fallback as PortalLicenseStatus: Message first, then Error, trimmed.
    /// </summary>
    public string EffectiveMessage
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Message))
            {
                return Message.Trim();
            }

            return Error?.Trim() ?? string.Empty;
        }
    }

    /// <summary>
    /// Fills Message from Error only if Message is blank and Error has content.
    /// </summary>
    public void NormalizeMessage()
    {
        if (string.IsNullOrWhiteSpace(Message) && !string.IsNullOrWhiteSpace(Error))
        {
            Message = Error.Trim();
        }
    }
}

public sealed class PortalFavoriteListsResponse
{
    [JsonPropertyName("lists")]
    public List<PortalFavoriteList> Lists { get; set; } = new();
}

/// <summary>
/// Watch progress from the portal. ClearedAt is kept as a raw string and stays empty when the
/// portal omits it.
/// </summary>
public sealed class PortalVodProgressResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("clearedAt")]
    public string ClearedAt { get; set; } = string.Empty;

    [JsonPropertyName("progress")]
    public List<VodWatchProgress> Progress { get; set; } = new();
}

public sealed class PortalFavoritesResponse
{
    [JsonPropertyName("favorites")]
    public List<int> Favorites { get; set; } = new();
}

public sealed class PortalVodFavoriteItemsResponse
{
    [JsonPropertyName("items")]
    public List<CustomVodListItem> Items { get; set; } = new();
}

public sealed class PortalFavoriteList
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
}
