/*
 * Holds every setting the app persists as one JSON object: server login, EPG source, player and
 * timeshift options, channel and VOD selections, favourites and groups, cached live data, portal
 * licence and profile data, TMDB and proxy settings. Property initializers act as defaults, so a
 * key missing from a saved file keeps its default value. Collections start empty, and the profile
 * snapshot dictionary nests whole AppConfig objects.
 */
using System.Text.Json.Serialization;

namespace IptvWpf.Models;

public sealed class AppConfig
{
    [JsonPropertyName("profileName")]
    public string ProfileName { get; set; } = "Default";

    [JsonPropertyName("serverUrl")]
    public string ServerUrl { get; set; } = string.Empty;

    [JsonPropertyName("host")]
    public string Host { get; set; } = string.Empty;

    [JsonPropertyName("port")]
    public int Port { get; set; } = 80;

    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("password")]
    public string Password { get; set; } = string.Empty;

    [JsonPropertyName("epgUrl")]
    public string EpgUrl { get; set; } = string.Empty;

    [JsonPropertyName("epgPresetKey")]
    public string EpgPresetKey { get; set; } = "xtream";

    [JsonPropertyName("mpvPath")]
    public string MpvPath { get; set; } = "mpv";

    [JsonPropertyName("useEmbeddedPlayer")]
    public bool UseEmbeddedPlayer { get; set; } = true;

    [JsonPropertyName("volume")]
    public int Volume { get; set; } = 80;

    /// <summary>
    /// StreamFormat has no initializer, so it defaults to the enum member with value zero.
    /// </summary>
    [JsonPropertyName("streamFormat")]
    public StreamFormat StreamFormat { get; set; }

    [JsonPropertyName("deinterlace")]
    public bool Deinterlace { get; set; } = false;

    /// <summary>
    /// The buffer defaults to 8 seconds; timeshift defaults to 60 minutes kept on disk, but stays
    /// off until TimeshiftEnabled is set.
    /// </summary>
    [JsonPropertyName("bufferSeconds")]
    public int BufferSeconds { get; set; } = 8;

    [JsonPropertyName("hardwareDecoding")]
    public bool HardwareDecoding { get; set; } = true;

    [JsonPropertyName("hlsBitrate")]
    public string HlsBitrate { get; set; } = "max";

    [JsonPropertyName("selectedResolution")]
    public string SelectedResolution { get; set; } = "Auto";

    [JsonPropertyName("timeshiftEnabled")]
    public bool TimeshiftEnabled { get; set; }

    [JsonPropertyName("timeshiftUseDisk")]
    public bool TimeshiftUseDisk { get; set; } = true;

    [JsonPropertyName("timeshiftMinutes")]
    public int TimeshiftMinutes { get; set; } = 60;

    [JsonPropertyName("timeshiftDirectory")]
    public string TimeshiftDirectory { get; set; } = string.Empty;

    /// <summary>
    /// Stream ids are stored as strings here, whereas XtreamLiveStream.StreamId is an int, so
    /// matching the two needs a conversion.
    /// </summary>
    [JsonPropertyName("recentStreamIds")]
    public List<string> RecentStreamIds { get; set; } = new();

    [JsonPropertyName("lastStreamId")]
    public string? LastStreamId { get; set; }

    [JsonPropertyName("selectedRegionKey")]
    public string SelectedRegionKey { get; set; } = "all";

    [JsonPropertyName("selectedCategoryId")]
    public string SelectedCategoryId { get; set; } = string.Empty;

    /// <summary>
    /// The channel and VOD group selections both default to the same literal group name.
    /// </summary>
    [JsonPropertyName("selectedCustomGroupName")]
    public string SelectedCustomGroupName { get; set; } = "Wszystkie listy";

    [JsonPropertyName("favoriteStreamIds")]
    public List<string> FavoriteStreamIds { get; set; } = new();

    [JsonPropertyName("customChannelGroups")]
    public List<CustomChannelGroup> CustomChannelGroups { get; set; } = new();

    [JsonPropertyName("customVodGroups")]
    public List<CustomVodGroup> CustomVodGroups { get; set; } = new();

    [JsonPropertyName("selectedCustomVodGroupName")]
    public string SelectedCustomVodGroupName { get; set; } = "Wszystkie listy";

    /// <summary>
    /// These use the same model types as LiveChannelCache, so a list of live categories and streams
    /// can also be kept inside the config itself.
    /// </summary>
    [JsonPropertyName("cachedLiveCategories")]
    public List<XtreamCategory> CachedLiveCategories { get; set; } = new();

    [JsonPropertyName("cachedLiveStreams")]
    public List<XtreamLiveStream> CachedLiveStreams { get; set; } = new();

    [JsonPropertyName("portalBaseUrl")]
    public string PortalBaseUrl { get; set; } = "https://tv-portal.example";

    /// <summary>
    /// The JSON key appToken differs from the property name, as does profileId below; renaming
    /// either property is harmless, but changing the key stops existing files from being read.
    /// </summary>
    [JsonPropertyName("appToken")]
    public string PortalAppToken { get; set; } = string.Empty;

    [JsonPropertyName("machineId")]
    public string MachineId { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to true, so a new config counts the licence as active until something sets it to
    /// false.
    /// </summary>
    [JsonPropertyName("portalLicenseActive")]
    public bool PortalLicenseActive { get; set; } = true;

    [JsonPropertyName("portalLicenseMessage")]
    public string PortalLicenseMessage { get; set; } = string.Empty;

    [JsonPropertyName("cachedPortalProfiles")]
    public List<PortalProfileInfo> CachedPortalProfiles { get; set; } = new();

    [JsonPropertyName("profileId")]
    public int PortalProfileId { get; set; }

    /// <summary>
    /// Per-profile config snapshots keyed by profile.
    /// </summary>
    [JsonPropertyName("portalProfileSnapshots")]
    public Dictionary<string, AppConfig> PortalProfileSnapshots { get; set; } =
        new(StringComparer.Ordinal);

    [JsonPropertyName("vodWatchProgress")]
    public List<VodWatchProgress> VodWatchProgress { get; set; } = new();

    [JsonPropertyName("vodRecentKeys")]
    public List<string> VodRecentKeys { get; set; } = new();

    /// <summary>
    /// Kept as a string that is empty by default, so no clear time is recorded until one is
    /// written.
    /// </summary>
    [JsonPropertyName("vodProgressClearedAt")]
    public string VodProgressClearedAt { get; set; } = string.Empty;

    [JsonPropertyName("tmdbApiKey")]
    public string TmdbApiKey { get; set; } = string.Empty;

    [JsonPropertyName("tmdbLanguage")]
    public string TmdbLanguage { get; set; } = "pl-PL";

    [JsonPropertyName("proxyEnabled")]
    public bool ProxyEnabled { get; set; }

    /// <summary>
    /// The proxy defaults to Socks5 on port 1080 but stays off because ProxyEnabled defaults to
    /// false; ProxySettings.FromConfig copies all six proxy values.
    /// </summary>
    [JsonPropertyName("proxyType")]
    public ProxyType ProxyType { get; set; } = ProxyType.Socks5;

    [JsonPropertyName("proxyHost")]
    public string ProxyHost { get; set; } = string.Empty;

    [JsonPropertyName("proxyPort")]
    public int ProxyPort { get; set; } = 1080;

    [JsonPropertyName("proxyUsername")]
    public string ProxyUsername { get; set; } = string.Empty;

    [JsonPropertyName("proxyPassword")]
    public string ProxyPassword { get; set; } = string.Empty;
}
