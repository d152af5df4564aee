/*
 * Downloads the M3U playlist whose address XtreamApiService builds from the config. It turns the
 * playlist into a map from numeric stream ID to channel name, group and tvg attributes. Each
 * #EXTINF line is paired with the next non-comment line, and the ID is taken from that line's URL.
 */
using System.Net.Http;
using System.Text.RegularExpressions;
using IptvWpf.Models;

namespace IptvWpf.Services;

public sealed class M3uPlaylistService
{
    private readonly HttpClient _httpClient;
    private readonly XtreamApiService _xtreamApiService;
    private readonly IAppLogger _logger;

    public M3uPlaylistService(HttpClient httpClient, XtreamApiService xtreamApiService, IAppLogger logger)
    {
        _httpClient = httpClient;
        _xtreamApiService = xtreamApiService;
        _logger = logger;
    }

    public async Task<IReadOnlyDictionary<int, M3uChannel>> GetLiveGroupsAsync(AppConfig config, CancellationToken cancellationToken = default)
    {
        try
        {
            var uri = _xtreamApiService.BuildM3uPlaylistUri(config);
            // The whole playlist is read into one string before parsing.
            var playlist = await _httpClient.GetStringAsync(uri, cancellationToken);
            return Parse(playlist);
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot load M3U playlist groups. Xtream API categories will be used as fallback.", ex);
            return new Dictionary<int, M3uChannel>();
        }
    }

    private static IReadOnlyDictionary<int, M3uChannel> Parse(string playlist)
    {
        var channels = new Dictionary<int, M3uChannel>();
        // Splitting on CRLF and LF handles either line ending, and Trim below removes any leftover
        // whitespace.
        var lines = playlist.Split(["\r\n", "\n"], StringSplitOptions.None);
        string? extInf = null;

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            // A newer #EXTINF replaces an unpaired earlier one, so only the last one before a URL
            // applies.
            if (line.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase))
            {
                extInf = line;
                continue;
            }

            // Directives such as #EXTM3U and lines before any #EXTINF are skipped without clearing
            // the pending #EXTINF.
            if (extInf is null || line.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }

            var streamId = ExtractStreamId(line);
            if (streamId is null)
            {
                // A URL without a numeric ID consumes the pending #EXTINF so it is not paired with
                // a later URL.
                extInf = null;
                continue;
            }

            var channel = new M3uChannel
            {
                StreamId = streamId.Value,
                Name = ExtractName(extInf),
                GroupTitle = ExtractAttribute(extInf, "group-title"),
                TvgId = ExtractAttribute(extInf, "tvg-id"),
                TvgName = ExtractAttribute(extInf, "tvg-name"),
                TvgLogo = ExtractAttribute(extInf, "tvg-logo")
            };
            // A repeated stream ID overwrites the earlier entry, so the last occurrence wins.
            channels[channel.StreamId] = channel;
            extInf = null;
        }

        return channels;
    }

    private static int? ExtractStreamId(string url)
    {
        // Example: ".../live/u/p/12345.ts" or "/12345.m3u8?token=x" give 12345. A number too large
        // for int fails TryParse and gives null.
        var match = Regex.Match(url, @"/(?<id>\d+)\.(?:ts|m3u8)(?:\?|$)", RegexOptions.IgnoreCase);
        return match.Success && int.TryParse(match.Groups["id"].Value, out var id) ? id : null;
    }

    private static string ExtractAttribute(string extInf, string attributeName)
    {
        var match = Regex.Match(
            extInf,
            Regex.Escape(attributeName) + "=\"(?<value>[^\"]*)\"",
            RegexOptions.IgnoreCase);
        return match.Success ? match.Groups["value"].Value.Trim() : string.Empty;
    }

    private static string ExtractName(string extInf)
    {
        // Example: #EXTINF:-1 group-title="News",Channel 1 gives "Channel 1"; no comma or a
        // trailing comma gives an empty name.
        var commaIndex = extInf.LastIndexOf(',');
        return commaIndex < 0 || commaIndex == extInf.Length - 1
            ? string.Empty
            : extInf[(commaIndex + 1)..].Trim();
    }
}
