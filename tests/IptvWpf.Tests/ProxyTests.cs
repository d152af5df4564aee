using System.Net;
using System.Text.Json.Nodes;
using IptvStub;
using IptvWpf.Models;
using IptvWpf.Services;
using IptvWpf.Tests.Support;

namespace IptvWpf.Tests;

/// <summary>
/// The network service joined as at startup (one app client, then the view model applying proxy
/// settings for the server address), with real SOCKS5 and HTTP proxies on 127.0.0.1.
/// </summary>
public class ProxyTests
{
    private const string UserAgent = "Tests/1.0";

    private static ProxySettings Proxy(ProxyType type, int port, string user = "", string password = "") =>
        new() { Enabled = true, Type = type, Host = "127.0.0.1", Port = port, Username = user, Password = password };

    /// <summary>
    /// A fresh query each call, so the pipeline's cache never answers in place of the network.
    /// </summary>
    private static async Task<HttpStatusCode> GetAsync(HttpClient client, string baseUrl)
    {
        using var response = await client.GetAsync($"{baseUrl}/player_api.php?n={Guid.NewGuid():N}");
        return response.StatusCode;
    }

    /// <summary>A client that, like the player, sends everything to the given HTTP proxy address.</summary>
    private static HttpClient PlayerClient(string? proxyUrl) =>
        new(new SocketsHttpHandler { Proxy = new WebProxy(proxyUrl), UseProxy = true }) { Timeout = TimeSpan.FromSeconds(30) };

    [Fact]
    public async Task Socks5_RoutesOnlyTheServerThroughProxy_AndGivesPlayerTheBridge()
    {
        var server = await SharedStub.GetAsync();
        using var socks = await ProxyProcess.StartSocksAsync();
        var network = new IptvNetworkService(new RecordingLogger());
        using var client = network.CreateAppClient(UserAgent, TimeSpan.FromSeconds(60));
        network.ApplyProxySettings(Proxy(ProxyType.Socks5, socks.Port), server.BaseUrl);
        using var player = PlayerClient(network.MpvHttpProxyUrl);

        Assert.StartsWith("http://127.0.0.1:", network.MpvHttpProxyUrl);
        Assert.NotEqual($"http://127.0.0.1:{socks.Port}", network.MpvHttpProxyUrl);
        Assert.Equal(HttpStatusCode.OK, await GetAsync(client, server.BaseUrl));
        Assert.Equal(HttpStatusCode.OK, await GetAsync(player, server.BaseUrl));

        // On the player's kept-alive connection, a request with a body for another server reaches
        // that server whole.
        await using var other = await StubServer.StartAsync();
        using var created = await player.PostAsync($"{other.BaseUrl}/api/pairing/windows/sessions", new StringContent("{\"machineId\":\"bridge\"}"));
        var code = JsonNode.Parse(await created.Content.ReadAsStringAsync())!["code"]!.ToString();
        using var direct = new HttpClient();
        Assert.Equal(HttpStatusCode.OK, (await direct.GetAsync($"{other.BaseUrl}/api/pairing/sessions/{code}/config")).StatusCode);

        socks.Stop();
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => GetAsync(client, server.BaseUrl));
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => GetAsync(player, server.BaseUrl));
        // Another host name for the same stand-in is not the server's host, so it goes direct.
        Assert.Equal(HttpStatusCode.OK, await GetAsync(client, server.BaseUrl.Replace("127.0.0.1", "localhost")));
    }

    [Fact]
    public async Task Socks5_WithLogin_PassesOnlyTheRightCredentials()
    {
        var server = await SharedStub.GetAsync();
        using var socks = await ProxyProcess.StartSocksAsync("tv", "s3cret");
        var network = new IptvNetworkService(new RecordingLogger());
        using var client = network.CreateAppClient(UserAgent, TimeSpan.FromSeconds(60));

        network.ApplyProxySettings(Proxy(ProxyType.Socks5, socks.Port, "tv", "wrong"), server.BaseUrl);
        using (var player = PlayerClient(network.MpvHttpProxyUrl))
        {
            await Assert.ThrowsAnyAsync<HttpRequestException>(() => GetAsync(client, server.BaseUrl));
            await Assert.ThrowsAnyAsync<HttpRequestException>(() => GetAsync(player, server.BaseUrl));
        }

        network.ApplyProxySettings(Proxy(ProxyType.Socks5, socks.Port, "tv", "s3cret"), server.BaseUrl);
        using (var player = PlayerClient(network.MpvHttpProxyUrl))
        {
            Assert.Equal(HttpStatusCode.OK, await GetAsync(client, server.BaseUrl));
            Assert.Equal(HttpStatusCode.OK, await GetAsync(player, server.BaseUrl));
        }
    }

    [Fact]
    public async Task Http_GivesPlayerEscapedLogin_AndRoutesTheServerThroughProxy()
    {
        var server = await SharedStub.GetAsync();
        using var proxy = await ProxyProcess.StartHttpAsync("tv.user", "s3cret-1");
        var network = new IptvNetworkService(new RecordingLogger());
        using var client = network.CreateAppClient(UserAgent, TimeSpan.FromSeconds(60));

        network.ApplyProxySettings(Proxy(ProxyType.Http, proxy.Port, "a@b", "p:ss w/%"), server.BaseUrl);
        Assert.Equal($"http://a%40b:p%3Ass%20w%2F%25@127.0.0.1:{proxy.Port}", network.MpvHttpProxyUrl);

        // The proxy asks for its login, so a 200 shows the request went through it with the credentials.
        network.ApplyProxySettings(Proxy(ProxyType.Http, proxy.Port, "tv.user", "s3cret-1"), server.BaseUrl);
        Assert.Equal(HttpStatusCode.OK, await GetAsync(client, server.BaseUrl));
        proxy.Stop();
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => GetAsync(client, server.BaseUrl));
    }

    [Fact]
    public async Task ProxyOff_StopsBridge_AndGoesDirect()
    {
        var server = await SharedStub.GetAsync();
        using var socks = await ProxyProcess.StartSocksAsync();
        var network = new IptvNetworkService(new RecordingLogger());
        using var client = network.CreateAppClient(UserAgent, TimeSpan.FromSeconds(60));
        var settings = Proxy(ProxyType.Socks5, socks.Port);
        network.ApplyProxySettings(settings, server.BaseUrl);
        using var player = PlayerClient(network.MpvHttpProxyUrl);

        settings.Enabled = false;
        network.ApplyProxySettings(settings, server.BaseUrl);

        Assert.Null(network.MpvHttpProxyUrl);
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => GetAsync(player, server.BaseUrl));
        socks.Stop();
        Assert.Equal(HttpStatusCode.OK, await GetAsync(client, server.BaseUrl));
    }

    [Theory]
    [InlineData("off", false, "Bez proxy: 200 OK.")]
    [InlineData("up", true, "Bez proxy: 200 OK. Przez proxy: 200 OK.")]
    [InlineData("down", false, "Bez proxy: 200 OK. Przez proxy: błąd połączenia.")]
    public async Task TestProxy_ComparesDirectAndProxiedProbe(string state, bool success, string message)
    {
        var server = await SharedStub.GetAsync();
        var logger = new RecordingLogger();
        using var proxy = state == "up" ? await ProxyProcess.StartHttpAsync("tv.user", "s3cret-1") : null;
        var settings = Proxy(ProxyType.Http, proxy?.Port ?? ProxyProcess.FreePort(), "tv.user", "s3cret-1");
        settings.Enabled = state != "off";
        var probeUri = new XtreamApiService(new HttpClient(), logger)
            .BuildPlayerApiProbeUri(new AppConfig { ServerUrl = server.BaseUrl, Username = "u", Password = "p" });

        var result = await new IptvNetworkService(logger).TestAsync(settings, probeUri);

        Assert.Equal((success, message), (result.Success, result.Message));
    }
}
