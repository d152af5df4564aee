/*
 * Talks to an Xtream-style panel over HTTP. It builds player_api.php URIs from an AppConfig,
 * fetches and deserializes JSON for account, category, stream, series and VOD data, and also
 * builds direct playback, EPG and M3U URLs. Every API fetch passes through GetFromJsonAsync, which
 * lets one request run at a time, and then GetFromJsonUnlockedAsync, which throws on a non-success
 * status and logs with the query hidden. Scheme, host and port come from CreateBaseUriBuilder for
 * every URL, and credentials are percent-encoded wherever they appear.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using IptvWpf.Helpers;
using IptvWpf.Models;

namespace IptvWpf.Services;

public sealed class XtreamApiService
{
    private readonly HttpClient _httpClient;
    private readonly IAppLogger _logger;
    private readonly JsonSerializerOptions _jsonOptions;
    /// <summary>
    /// A single slot means at most one API request per service instance is in flight; other callers
    /// wait, and cancelling while waiting throws before any request is sent.
    /// </summary>
    private readonly SemaphoreSlim _requestLock = new(1, 1);

    public XtreamApiService(HttpClient httpClient, IAppLogger logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        // Case-insensitive matching lets JSON keys bind regardless of casing, and
        // AllowReadingFromString lets numeric properties accept quoted values such as "123".
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString
        };
    }

    public async Task<XtreamAccountInfo> GetAccountInfoAsync(
        AppConfig config,
        CancellationToken cancellationToken = default,
        bool retryOnForbidden = false)
    {
        var uri = BuildPlayerApiUri(config);
        // A body of JSON null becomes an empty XtreamAccountInfo, so callers such as
        // TestConnectionAsync can read UserInfo without checking the account itself for null.
        return await GetFromJsonAsync<XtreamAccountInfo>(uri, cancellationToken, retryOnForbidden) ?? new XtreamAccountInfo();
    }

    public async Task<IReadOnlyList<XtreamCategory>> GetLiveCategoriesAsync(
        AppConfig config,
        CancellationToken cancellationToken = default,
        bool retryOnForbidden = false)
    {
        var uri = BuildPlayerApiUri(config, action: "get_live_categories");
        // The list methods fall back to an empty list when the body deserializes to null; HTTP or
        // JSON failures still throw.
        return await GetFromJsonAsync<List<XtreamCategory>>(uri, cancellationToken, retryOnForbidden) ?? [];
    }

    public async Task<IReadOnlyList<XtreamLiveStream>> GetLiveStreamsAsync(
        AppConfig config,
        CancellationToken cancellationToken = default,
        bool retryOnForbidden = false)
    {
        var uri = BuildPlayerApiUri(config, action: "get_live_streams");
        return await GetFromJsonAsync<List<XtreamLiveStream>>(uri, cancellationToken, retryOnForbidden) ?? [];
    }

    public async Task<IReadOnlyList<XtreamCategory>> GetVodCategoriesAsync(
        AppConfig config,
        CancellationToken cancellationToken = default,
        bool retryOnForbidden = false)
    {
        var uri = BuildPlayerApiUri(config, action: "get_vod_categories");
        return await GetFromJsonAsync<List<XtreamCategory>>(uri, cancellationToken, retryOnForbidden) ?? [];
    }

    public async Task<IReadOnlyList<XtreamVodStream>> GetVodStreamsAsync(
        AppConfig config,
        string? categoryId = null,
        CancellationToken cancellationToken = default,
        bool retryOnForbidden = false)
    {
        // A null or whitespace categoryId leaves category_id out of the query, so the request is
        // not filtered by category.
        var uri = BuildPlayerApiUri(config, action: "get_vod_streams", categoryId: categoryId);
        return await GetFromJsonAsync<List<XtreamVodStream>>(uri, cancellationToken, retryOnForbidden) ?? [];
    }

    public async Task<IReadOnlyList<XtreamCategory>> GetSeriesCategoriesAsync(
        AppConfig config,
        CancellationToken cancellationToken = default,
        bool retryOnForbidden = false)
    {
        var uri = BuildPlayerApiUri(config, action: "get_series_categories");
        return await GetFromJsonAsync<List<XtreamCategory>>(uri, cancellationToken, retryOnForbidden) ?? [];
    }

    public async Task<IReadOnlyList<XtreamSeries>> GetSeriesAsync(
        AppConfig config,
        string? categoryId = null,
        CancellationToken cancellationToken = default,
        bool retryOnForbidden = false)
    {
        var uri = BuildPlayerApiUri(config, action: "get_series", categoryId: categoryId);
        return await GetFromJsonAsync<List<XtreamSeries>>(uri, cancellationToken, retryOnForbidden) ?? [];
    }

    public async Task<XtreamSeriesInfo?> GetSeriesInfoAsync(
        AppConfig config,
        int seriesId,
        CancellationToken cancellationToken = default)
    {
        // Unlike the list methods, this returns null when the body is JSON null. series_id is only
        // sent for positive ids, so 0 or a negative id produces a request without it.
        var uri = BuildPlayerApiUri(config, action: "get_series_info", seriesId: seriesId);
        return await GetFromJsonAsync<XtreamSeriesInfo>(uri, cancellationToken);
    }

    public async Task<XtreamVodInfo?> GetVodInfoAsync(
        AppConfig config,
        int vodId,
        CancellationToken cancellationToken = default)
    {
        // vod_id is sent for any id, including 0 or negative values.
        var uri = BuildPlayerApiUri(config, action: "get_vod_info", vodId: vodId);
        return await GetFromJsonAsync<XtreamVodInfo>(uri, cancellationToken);
    }

    public async Task<bool> TestConnectionAsync(AppConfig config, CancellationToken cancellationToken = default)
    {
        // True only when Auth is 1 and Status equals "Active" ignoring case; request failures
        // surface as exceptions, not as false.
        var account = await GetAccountInfoAsync(config, cancellationToken);
        return account.UserInfo?.Auth == 1 &&
               string.Equals(account.UserInfo.Status, "Active", StringComparison.OrdinalIgnoreCase);
    }

    public string BuildStreamUrl(AppConfig config, int streamId)
    {
        // HLS maps to m3u8, every other format to ts; stream 42 with HLS gives a path ending in
        // 42.m3u8 after the encoded user and password.
        var containerExtension = config.StreamFormat == StreamFormat.Hls ? "m3u8" : "ts";
        var builder = CreateBaseUriBuilder(config);
        var encodedUser = Uri.EscapeDataString(config.Username);
        var encodedPass = Uri.EscapeDataString(config.Password);
        builder.Path = $"live/{encodedUser}/{encodedPass}/{streamId}.{containerExtension}";
        // Clearing the query leaves the credentials only in the path segments.
        builder.Query = string.Empty;
        return builder.Uri.AbsoluteUri;
    }

    public string BuildMovieUrl(AppConfig config, int vodId, string? containerExtension = null)
    {
        // The extension comes from NormalizeContainerExtension, so null gives mp4 and ".mkv" gives
        // mkv.
        var extension = NormalizeContainerExtension(containerExtension);
        var builder = CreateBaseUriBuilder(config);
        var encodedUser = Uri.EscapeDataString(config.Username);
        var encodedPass = Uri.EscapeDataString(config.Password);
        builder.Path = $"movie/{encodedUser}/{encodedPass}/{vodId}.{extension}";
        builder.Query = string.Empty;
        return builder.Uri.AbsoluteUri;
    }

    public string BuildSeriesEpisodeUrl(AppConfig config, int episodeId, string? containerExtension = null)
    {
        var extension = NormalizeContainerExtension(containerExtension);
        var builder = CreateBaseUriBuilder(config);
        var encodedUser = Uri.EscapeDataString(config.Username);
        var encodedPass = Uri.EscapeDataString(config.Password);
        builder.Path = $"series/{encodedUser}/{encodedPass}/{episodeId}.{extension}";
        builder.Query = string.Empty;
        return builder.Uri.AbsoluteUri;
    }

    public Uri BuildEpgUri(AppConfig config)
    {
        // A configured EpgUrl takes priority over the panel's xmltv.php, with the second argument
        // as the helper's fallback.
        if (!string.IsNullOrWhiteSpace(config.EpgUrl))
        {
            return UrlHelper.NormalizeAbsoluteUri(config.EpgUrl, "https://epg.ovh/pl.xml");
        }

        var builder = CreateBaseUriBuilder(config);
        builder.Path = "xmltv.php";
        builder.Query = $"username={Uri.EscapeDataString(config.Username)}&password={Uri.EscapeDataString(config.Password)}";
        return builder.Uri;
    }

    public Uri BuildM3uPlaylistUri(AppConfig config)
    {
        var builder = CreateBaseUriBuilder(config);
        builder.Path = "get.php";
        // Requests the extended M3U format with ts output; both values are fixed here.
        builder.Query = $"username={Uri.EscapeDataString(config.Username)}&password={Uri.EscapeDataString(config.Password)}&type=m3u_plus&output=ts";
        return builder.Uri;
    }

    public Uri BuildPlayerApiProbeUri(AppConfig config)
    {
        // The same URI that GetAccountInfoAsync requests, with credentials but no action.
        return BuildPlayerApiUri(config);
    }

    private async Task<T?> GetFromJsonAsync<T>(Uri uri, CancellationToken cancellationToken, bool retryOnForbidden = false)
    {
        // Waiting happens before the try block, so Release only runs once the slot was actually
        // acquired.
        await _requestLock.WaitAsync(cancellationToken);
        try
        {
            return await GetFromJsonUnlockedAsync<T>(uri, cancellationToken, retryOnForbidden);
        }
        finally
        {
            _requestLock.Release();
        }
    }

    private async Task<T?> GetFromJsonUnlockedAsync<T>(Uri uri, CancellationToken cancellationToken, bool retryOnForbidden = false)
    {
        try
        {
            using var response = await _httpClient.GetAsync(uri, cancellationToken);
            // A non-2xx status throws HttpRequestException here, which the catch below logs and
            // rethrows.
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            return await JsonSerializer.DeserializeAsync<T>(stream, _jsonOptions, cancellationToken);
        }
        catch (Exception ex)
        {
            // The catch covers cancellation and JSON errors too; the bare throw keeps the original
            // stack trace.
            _logger.LogError($"Xtream API request failed: {RedactUri(uri)}", ex);
            throw;
        }
    }

    private static Uri BuildPlayerApiUri(
        AppConfig config,
        string? action = null,
        string? categoryId = null,
        int? seriesId = null,
        int? vodId = null)
    {
        var builder = CreateBaseUriBuilder(config);
        builder.Path = "player_api.php";
        // Each query key is set at most once; optional keys are added only when their condition
        // holds.
        var queryPairs = new Dictionary<string, string>
        {
            ["username"] = config.Username,
            ["password"] = config.Password
        };

        if (!string.IsNullOrWhiteSpace(action))
        {
            queryPairs["action"] = action;
        }

        if (!string.IsNullOrWhiteSpace(categoryId))
        {
            queryPairs["category_id"] = categoryId;
        }

        if (seriesId is > 0)
        {
            queryPairs["series_id"] = seriesId.Value.ToString();
        }

        if (vodId is not null)
        {
            queryPairs["vod_id"] = vodId.Value.ToString();
        }

        // Both keys and values are escaped, so a username "a b" is sent as a%20b.
        builder.Query = string.Join("&", queryPairs.Select(pair => $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}"));
        return builder.Uri;
    }

    private static UriBuilder CreateBaseUriBuilder(AppConfig config)
    {
        // ServerUrl wins when it normalizes to an absolute URI; only its scheme, host and port are
        // kept, so any path it carries is dropped.
        var normalizedServerUrl = UrlHelper.NormalizeAbsoluteUrl(config.ServerUrl);
        if (!string.IsNullOrWhiteSpace(normalizedServerUrl) && Uri.TryCreate(normalizedServerUrl, UriKind.Absolute, out var serverUri))
        {
            return new UriBuilder(serverUri.Scheme, serverUri.Host, serverUri.Port);
        }

        var host = NormalizeHost(config.Host);
        // The fallback always uses http with the configured Host and Port.
        return new UriBuilder("http", host, config.Port);
    }

    private static string NormalizeContainerExtension(string? containerExtension)
    {
        // Surrounding spaces and leading dots are removed: "  .mkv " becomes "mkv".
        var normalized = string.IsNullOrWhiteSpace(containerExtension)
            ? "mp4"
            : containerExtension.Trim().TrimStart('.');

        // A value of only dots, such as ".", trims to empty and falls back to mp4.
        return string.IsNullOrWhiteSpace(normalized) ? "mp4" : normalized;
    }

    private static string NormalizeHost(string host)
    {
        var value = host.Trim();
        // A Host entered with an http or https prefix is reduced to its bare host name.
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            value = UrlHelper.NormalizeAbsoluteUrl(value);
            value = new Uri(value).Host;
        }

        // Trailing slashes are removed so the value works as a UriBuilder host.
        return value.TrimEnd('/');
    }

    private static string RedactUri(Uri uri)
    {
        // Any query, which carries the credentials for player_api URIs, is replaced by
        // redacted=true while scheme, host and path stay for the log.
        var redacted = new UriBuilder(uri)
        {
            Query = string.IsNullOrEmpty(uri.Query) ? string.Empty : "redacted=true"
        };
        return redacted.Uri.ToString();
    }
}
