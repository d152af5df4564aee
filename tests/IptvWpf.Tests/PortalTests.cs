using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using IptvStub;
using IptvWpf.Models;
using IptvWpf.Services;
using IptvWpf.Tests.Support;

namespace IptvWpf.Tests;

/// <summary>
/// Pairing, licence check and list sync through PortalService and MachineIdService against the
/// portal stand-in. Each test pairs a code of its own, so it works on a fresh device state.
/// </summary>
public class PortalTests
{
    private readonly RecordingLogger _logger = new();

    [Fact]
    public async Task PairingApprovedThroughPairPageGivesConfigWithToken()
    {
        var (server, _, config) = await PairAsync();

        Assert.NotEmpty(config.PortalAppToken);
        Assert.Equal(new MachineIdService().GetMachineId(), config.MachineId);
        Assert.Equal(server.BaseUrl, config.ServerUrl);
        Assert.Equal(server.Data["xtream"]!["username"]!.ToString(), config.Username);
        Assert.Equal(server.Data["xtream"]!["password"]!.ToString(), config.Password);
        Assert.True(config.PortalProfileId > 0);
        Assert.False(config.PortalLicenseActive);
    }

    [Fact]
    public async Task LicenceCheckIsRefusedAndSkippedWithoutToken()
    {
        var handler = new PlayingHandler();
        var (server, portal, config) = await PairAsync(handler);

        var status = await portal.CheckLicenseAsync(config, string.Empty);
        Assert.False(status!.Ok);
        Assert.Equal(server.Data["portal"]!["licenseMessage"]!.ToString(), status.Message);

        var calls = handler.Calls;
        config.PortalAppToken = string.Empty;
        Assert.True((await portal.CheckLicenseAsync(config, string.Empty))!.Ok);
        Assert.Equal(calls, handler.Calls);
    }

    [Fact]
    public async Task ProfilesListAndRequestedProfileConfig()
    {
        var handler = new PlayingHandler();
        var (_, portal, config) = await PairAsync(handler);

        var profiles = await portal.GetProfilesAsync(config, string.Empty);
        Assert.Contains(profiles, profile => profile.IsDefault && profile.Id == config.PortalProfileId);
        var other = profiles.First(profile => !profile.IsDefault);

        config.PortalProfileId = other.Id;
        var profileConfig = await portal.GetPortalConfigAsync(config, string.Empty);

        Assert.Equal(other.Id, profileConfig!.PortalProfileId);
        Assert.Equal(other.Name, profileConfig.ProfileName);
        Assert.Equal(other.StreamFormat, profileConfig.StreamFormat.ToString());

        // A refusal with a blank message and a null error gives the app's own text.
        handler.Json = "{\"ok\":false,\"message\":\"\",\"error\":null}";
        var ex = await Assert.ThrowsAsync<PortalApiException>(() => portal.GetPortalConfigAsync(config, string.Empty));
        Assert.Equal("Synchronizacja konfiguracji portalu: Portal nie zwrocil konfiguracji.", ex.Message);
    }

    [Fact]
    public async Task ChannelIsToggledIntoAndOutOfFavouriteList()
    {
        var (_, portal, config) = await PairAsync();
        var list = (await portal.GetFavoriteListsAsync(config)).First();
        var before = await portal.GetFavoriteListItemsAsync(config, list.Id);
        var streamId = (before.Select(int.Parse).DefaultIfEmpty(100).Max() + 1).ToString();

        Assert.Contains(streamId, await portal.ToggleFavoriteListItemAsync(config, list.Id, streamId, "Kanał"));
        Assert.Contains(streamId, await portal.GetFavoritesAsync(config));
        Assert.Equal(before, await portal.ToggleFavoriteListItemAsync(config, list.Id, streamId, "Kanał"));
        Assert.Equal(before, await portal.GetFavoriteListItemsAsync(config, list.Id));
    }

    [Fact]
    public async Task FilmIsToggledIntoAndOutOfVodList()
    {
        var (_, portal, config) = await PairAsync();
        var list = (await portal.GetVodFavoriteListsAsync(config)).First();
        var before = (await portal.GetVodFavoriteListItemsAsync(config, list.Id)).Select(item => item.ItemKey).ToList();
        var film = new CustomVodListItem { ItemKey = "movie:1001", Kind = "movie", StreamId = 1001, Title = "Letnie wakacje" };
        Assert.DoesNotContain(film.ItemKey, before);

        var added = await portal.ToggleVodFavoriteListItemAsync(config, list.Id, film);
        var stored = Assert.Single(added, item => item.ItemKey == film.ItemKey);
        Assert.Equal((film.Kind, film.StreamId, film.Title), (stored.Kind, stored.StreamId, stored.Title));
        Assert.Equal(before, (await portal.ToggleVodFavoriteListItemAsync(config, list.Id, film)).Select(item => item.ItemKey));
    }

    [Fact]
    public async Task VodProgressIsSavedAndReadBack()
    {
        var (_, portal, config) = await PairAsync();
        var entry = new VodWatchProgress
        {
            Key = "movie:1003",
            Kind = "Movie",
            StreamId = 1003,
            Title = "Cisza nad rzeką",
            PositionSeconds = 754.5,
            DurationSeconds = 5400,
            UpdatedAt = DateTimeOffset.UtcNow
        };

        await portal.SaveVodProgressAsync(config, new[] { entry });
        var remote = await portal.GetVodProgressAsync(config);

        var saved = Assert.Single(remote.Progress, item => item.Key == entry.Key);
        Assert.Equal(entry.PositionSeconds, saved.PositionSeconds);
        Assert.NotEmpty(remote.ClearedAt);
        Assert.Equal(config.VodProgressClearedAt, remote.ClearedAt);
    }

    [Fact]
    public async Task DeviceMetadataIsSentWithTrimmedMachineId()
    {
        var (server, portal, config) = await PairAsync();
        var machineId = config.MachineId;
        config.MachineId = " " + machineId + " ";

        await portal.TrySendDeviceMetadataAsync(config);

        // The stand-in refuses the licence, so the app logs the payload it sent.
        Assert.Equal(machineId, config.MachineId);
        var line = Assert.Single(_logger.Lines, item => item.Contains("Wysylka metadanych"));
        Assert.Contains(server.Data["portal"]!["licenseMessage"]!.ToString(), line);
        Assert.Contains($"\"machineId\":\"{machineId}\"", line);
        Assert.Contains("\"deviceName\":", line);
    }

    [Theory]
    [InlineData("wrong-token", null, "invalid_token")]
    [InlineData(null, "other-device", "device_mismatch")]
    public async Task ForeignTokenOrDeviceGives403WithErrorAsDetail(string? token, string? machineId, string error)
    {
        var (_, portal, config) = await PairAsync();
        config.PortalAppToken = token ?? config.PortalAppToken;
        config.MachineId = machineId ?? config.MachineId;

        var ex = await Assert.ThrowsAsync<PortalApiException>(() => portal.GetProfilesAsync(config, string.Empty));

        Assert.Equal(403, ex.StatusCode);
        Assert.Contains(error, ex.ResponseBody);
        Assert.Equal("Pobieranie profili portalu: " + error, ex.Message);
    }

    [Fact]
    public async Task UnknownPairingCodeGivesPortalMessageAsDetail()
    {
        var server = await SharedStub.GetAsync();
        var portal = new PortalService(CreatePortalClient(), _logger);

        var ex = await Assert.ThrowsAsync<PortalApiException>(() => portal.PollPairingConfigAsync(server.BaseUrl, "BRAKKODU"));

        Assert.Equal(404, ex.StatusCode);
        Assert.Equal("Odczyt statusu parowania: " + JsonNode.Parse(ex.ResponseBody)!["message"], ex.Message);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public async Task HtmlErrorPageIsRetriedOnce(int htmlPages)
    {
        var handler = new PlayingHandler();
        var (_, portal, config) = await PairAsync(handler);
        var calls = handler.Calls;
        handler.HtmlPages = htmlPages;

        var fetch = portal.GetFavoriteListsAsync(config);
        if (htmlPages == 1)
        {
            Assert.NotEmpty(await fetch);
        }
        else
        {
            var ex = await Assert.ThrowsAsync<PortalApiException>(() => fetch);
            Assert.Equal(502, ex.StatusCode);
            Assert.Contains("<html>", ex.ResponseBody);
            Assert.Contains("Odpowiedz: <html>", ex.Message);
        }

        Assert.Equal(calls + 2, handler.Calls);
    }

    [Fact]
    public void MachineIdIsTheSameOnEveryCall()
    {
        var service = new MachineIdService();
        var id = service.CreatePairingMachineId();

        Assert.NotEmpty(id);
        Assert.Equal(id, service.GetMachineId());
        Assert.Equal(id, new MachineIdService().EnsureMachineId(null));
        Assert.Equal("zapisany", service.EnsureMachineId(" zapisany "));
    }

    /// <summary>
    /// Pairs as PairWithPortalAsync does: creates a code, polls while pending, approves it through
    /// the /pair page and polls again.
    /// </summary>
    private async Task<(StubServer Server, PortalService Portal, AppConfig Config)> PairAsync(HttpMessageHandler? handler = null)
    {
        var server = await SharedStub.GetAsync();
        var portal = new PortalService(CreatePortalClient(handler), _logger);
        var machineId = new MachineIdService().CreatePairingMachineId();

        var created = await portal.CreatePairingAsync(server.BaseUrl, machineId, string.Empty);
        Assert.Null(await portal.PollPairingConfigAsync(server.BaseUrl, created.Code));
        using var browser = new HttpClient();
        (await browser.GetAsync($"{server.BaseUrl}/pair?code={Uri.EscapeDataString(created.Code)}")).EnsureSuccessStatusCode();
        var config = await portal.PollPairingConfigAsync(server.BaseUrl, created.Code);

        Assert.NotNull(config);
        config.PortalBaseUrl = server.BaseUrl;
        return (server, portal, config);
    }

    /// <summary>The portal client as App.OnStartup makes it: 30-second timeout, JSON Accept header.</summary>
    private static HttpClient CreatePortalClient(HttpMessageHandler? handler = null)
    {
        var client = new HttpClient(handler ?? new HttpClientHandler()) { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return client;
    }

    /// <summary>
    /// Counts requests and answers the next HtmlPages of them with a proxy's HTML error page, or the
    /// next one with Json when it is set.
    /// </summary>
    private sealed class PlayingHandler() : DelegatingHandler(new HttpClientHandler())
    {
        public int Calls;
        public int HtmlPages;
        public string? Json;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            if (HtmlPages > 0)
            {
                HtmlPages--;
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.BadGateway)
                {
                    Content = new StringContent("<html><body><h1>502 Bad Gateway</h1></body></html>", Encoding.UTF8, "text/html")
                });
            }

            if (Json is not null)
            {
                var json = Json;
                Json = null;
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
            }

            return base.SendAsync(request, cancellationToken);
        }
    }
}
