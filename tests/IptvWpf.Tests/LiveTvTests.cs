using IptvWpf.Models;
using IptvWpf.Services;
using IptvWpf.Tests.Support;

namespace IptvWpf.Tests;

public class LiveTvTests
{
    [Fact]
    public async Task TestConnection_ReadsAccountAndRejectsWrongPassword()
    {
        using var app = await XtreamApp.StartAsync();
        var account = await app.Api.GetAccountInfoAsync(app.Config);
        Assert.Equal(1, account.UserInfo?.Auth);
        Assert.Equal(app.Config.Username, account.UserInfo!.Username);
        Assert.Equal(app.Catalog["max_connections"]!.ToString(), account.UserInfo.MaxConnections);
        Assert.Equal(new Uri(app.Server.BaseUrl).Port.ToString(), account.ServerInfo?.Port);
        Assert.True(await app.Api.TestConnectionAsync(app.Config));

        using var wrong = await XtreamApp.StartAsync(password: app.Config.Password + "x");
        Assert.False(await wrong.Api.TestConnectionAsync(wrong.Config));
    }

    [Fact]
    public async Task LoadChannels_ReadsCategoriesStreamsAndM3uGroups()
    {
        using var app = await XtreamApp.StartAsync();
        var categories = await app.Api.GetLiveCategoriesAsync(app.Config);
        var streams = await app.Api.GetLiveStreamsAsync(app.Config);
        var groups = await app.Playlist.GetLiveGroupsAsync(app.Config);

        var expectedCategories = app.Items("live_categories").ToList();
        Assert.Equal(expectedCategories.Select(c => c["category_id"]!.ToString()), categories.Select(c => c.CategoryId));
        Assert.Equal(expectedCategories.Select(c => c["category_name"]!.ToString()), categories.Select(c => c.CategoryName));
        var categoryNames = categories.ToDictionary(c => c.CategoryId, c => c.CategoryName);

        var expected = app.Items("live_streams").ToList();
        Assert.Equal(expected.Select(s => (int)s["stream_id"]!), streams.Select(s => s.StreamId));
        // An entry named like a separator must be kept as an ordinary stream, not filtered out.
        Assert.Contains(streams, s => s.Name == "### SPORT ###");
        foreach (var (data, stream) in expected.Zip(streams))
        {
            // tv_archive_duration arrives as a JSON string.
            Assert.Equal((int?)data["tv_archive_duration"] ?? 0, stream.TvArchiveDuration);
            Assert.Equal(data["epg_channel_id"]?.ToString(), stream.EpgChannelId);

            var m3u = groups[stream.StreamId];
            // Each API stream must have an M3U entry under its id, and its group title is the name
            // of its API category.
            Assert.Equal(categoryNames[stream.CategoryId], m3u.GroupTitle);
            Assert.Equal(stream.Name, m3u.Name);
            // An absent EPG id must appear as an empty tvg-id.
            Assert.Equal(stream.EpgChannelId ?? string.Empty, m3u.TvgId);
        }
    }

    [Fact]
    public async Task LoadChannels_WrongLoginGivesNoM3uGroups()
    {
        using var app = await XtreamApp.StartAsync(password: "zle");
        Assert.Empty(await app.Playlist.GetLiveGroupsAsync(app.Config));
        // A failed playlist download is logged and gives an empty result rather than an exception.
        Assert.Contains(app.Logger.Lines, line => line.StartsWith("ERROR Cannot load M3U"));
    }

    [Theory]
    [InlineData(StreamFormat.Ts, "live", null, "101.ts")]
    [InlineData(StreamFormat.Hls, "live", null, "101.m3u8")]
    [InlineData(StreamFormat.Ts, "movie", " .mkv ", "101.mkv")]
    [InlineData(StreamFormat.Ts, "series", null, "101.mp4")]
    public void StreamAddresses_EscapeLoginInPath(StreamFormat format, string kind, string? extension, string file)
    {
        // The path of the server URL is dropped and only scheme, host and port are kept; login
        // parts are percent-encoded as UTF-8, so a slash becomes %2F and ł becomes %C5%82, and
        // each part stays a single path segment.
        var config = new AppConfig
        {
            ServerUrl = "http://127.0.0.1:8080/ignored/path",
            Username = "widz 1",
            Password = "a/b&c?d ł",
            StreamFormat = format
        };
        var api = new XtreamApiService(new HttpClient(), new RecordingLogger());
        // Live streams use ts or m3u8 according to StreamFormat; a VOD extension is trimmed of
        // spaces and its dot; a series episode without an extension gets mp4.
        var url = kind switch
        {
            "live" => api.BuildStreamUrl(config, 101),
            "movie" => api.BuildMovieUrl(config, 101, extension),
            _ => api.BuildSeriesEpisodeUrl(config, 101, extension)
        };
        Assert.Equal($"http://127.0.0.1:8080/{kind}/widz%201/a%2Fb%26c%3Fd%20%C5%82/{file}", url);
    }
}
