// Stand-in for the outside servers the app talks to: the Xtream Codes IPTV server, TMDB and the
// pairing and licence portal. It answers from catalog.json beside it; tests start it in-process
// on a free 127.0.0.1 port, a person starts it with `dotnet run`.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace IptvStub;

public sealed partial class StubServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StubServer(WebApplication app, JsonObject data)
    {
        _app = app;
        Data = data;
    }

    /// <summary>Address the server listens on, e.g. http://127.0.0.1:5123 (no trailing slash).</summary>
    public string BaseUrl { get; private set; } = string.Empty;

    /// <summary>The parsed catalog.json; each part of the server reads its own section.</summary>
    public JsonObject Data { get; }

    /// <summary>Starts the server on 127.0.0.1; port 0 takes a free one.</summary>
    public static async Task<StubServer> StartAsync(int port = 0, string? dataPath = null)
    {
        dataPath ??= Path.Combine(AppContext.BaseDirectory, "catalog.json");
        var data = JsonNode.Parse(await File.ReadAllTextAsync(dataPath))!.AsObject();

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var server = new StubServer(app, data);
        server.MapRoutes();
        await app.StartAsync();
        server.BaseUrl = app.Urls.First().TrimEnd('/');
        return server;
    }

    /// <summary>Each part of the stand-in maps its own paths in its partial file.</summary>
    private void MapRoutes()
    {
        MapXtream(_app);
        MapTmdb(_app);
        MapPortal(_app);
        MapStreams(_app);
    }

    /// <summary>Waits until the host is told to stop (Ctrl+C or SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
