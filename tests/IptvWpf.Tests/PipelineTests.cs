/*
 * Drives IptvPipelineHandler over a scripted inner handler to check its caching, retry,
 * host-blocking and authorization rules without a network. ScriptedHandler answers with a fixed
 * sequence of statuses, counts the calls and numbers each body. That makes it visible, from the
 * text and the call count, whether a response came from the cache or from a fresh send.
 */
using System.Net;
using System.Net.Http.Headers;
using IptvWpf.Services;
using IptvWpf.Tests.Support;

namespace IptvWpf.Tests;

public class PipelineTests
{
    /// <summary>Answers each request with the next scripted status (the last one repeats) and counts them.</summary>
    private sealed class ScriptedHandler(params HttpStatusCode[] statuses) : HttpMessageHandler
    {
        public int Calls;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Min clamps the index, so once the script is used up the last status repeats.
            var status = statuses[Math.Min(Calls, statuses.Length - 1)];
            var response = new HttpResponseMessage(status) { Content = new StringContent($"odpowiedź {++Calls}") };
            // A short Retry-After keeps the retry test fast if the pipeline waits for the header's
            // delay.
            response.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromMilliseconds(20));
            return Task.FromResult(response);
        }
    }

    private static (HttpClient Client, IptvPipelineHandler Pipeline) Create(ScriptedHandler inner)
    {
        var pipeline = new IptvPipelineHandler(inner, new RecordingLogger());
        return (new HttpClient(pipeline), pipeline);
    }

    /// <summary>
    /// For player_api.php and get.php the second GET comes from the cache, so it matches the first
    /// body; xmltv.php is sent again and returns the second numbered body.
    /// </summary>
    [Theory]
    [InlineData("player_api.php?username=a&password=b", 1)]
    [InlineData("get.php?username=a&password=b", 1)]
    [InlineData("xmltv.php?username=a&password=b", 2)]
    public async Task RepeatedGet_ServedFromCacheOnlyForApiAndPlaylist(string path, int expectedCalls)
    {
        var inner = new ScriptedHandler(HttpStatusCode.OK);
        var (client, _) = Create(inner);
        var first = await client.GetStringAsync("http://127.0.0.1/" + path);
        var second = await client.GetStringAsync("http://127.0.0.1/" + path);
        Assert.Equal(expectedCalls, inner.Calls);
        Assert.Equal(expectedCalls == 1 ? first : "odpowiedź 2", second);
    }

    [Fact]
    public async Task TooManyRequests_RetriedThenGivenUpAfterFourSends()
    {
        var recovering = new ScriptedHandler(HttpStatusCode.TooManyRequests, HttpStatusCode.OK);
        // One 429 followed by 200: the retry returns the body of the second call.
        Assert.Equal("odpowiedź 2", await Create(recovering).Client.GetStringAsync("http://127.0.0.1/get.php"));

        var limited = new ScriptedHandler(HttpStatusCode.TooManyRequests);
        await Assert.ThrowsAsync<RateLimitedException>(() => Create(limited).Client.GetStringAsync("http://127.0.0.1/get.php"));
        // Four sends in all, the first plus three retries, before RateLimitedException is thrown.
        Assert.Equal(4, limited.Calls);
    }

    [Fact]
    public async Task Forbidden_PausesHostAndRaisesHostBlocked()
    {
        var inner = new ScriptedHandler(HttpStatusCode.Forbidden, HttpStatusCode.OK);
        var (client, pipeline) = Create(inner);
        var blocked = new List<string>();
        // The handler records each host name the pipeline reports as blocked.
        pipeline.HostBlocked += (_, host) => blocked.Add(host);

        await Assert.ThrowsAsync<HostBlockedException>(() => client.GetStringAsync("http://127.0.0.1/player_api.php"));
        Assert.Equal(["127.0.0.1"], blocked);
        // Another address on the same host is refused without reaching the server.
        await Assert.ThrowsAsync<HostBlockedException>(() => client.GetStringAsync("http://127.0.0.1/xmltv.php"));
        // The count stays at 1 because the second request is refused before it reaches the inner
        // handler.
        Assert.Equal(1, inner.Calls);
        // Blocking is keyed by host name, so localhost counts as a different host and gets the
        // next scripted response.
        Assert.Equal("odpowiedź 2", await client.GetStringAsync("http://localhost/xmltv.php"));
    }

    [Fact]
    public async Task Unauthorized_RaisedAsAuthError()
    {
        var inner = new ScriptedHandler(HttpStatusCode.Unauthorized);
        // A 401 has to surface as IptvAuthException exactly, because ThrowsAsync does not accept a
        // derived or other type.
        await Assert.ThrowsAsync<IptvAuthException>(() => Create(inner).Client.GetStringAsync("http://127.0.0.1/player_api.php"));
    }
}
