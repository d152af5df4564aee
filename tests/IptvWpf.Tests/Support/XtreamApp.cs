using System.Text.Json.Nodes;
using IptvStub;
using IptvWpf.Models;
using IptvWpf.Services;

namespace IptvWpf.Tests.Support;

/// <summary>
/// The app's Xtream services joined as App.OnStartup joins them, pointed at the shared stand-in
/// with the catalogue's login.
/// </summary>
public sealed class XtreamApp : IDisposable
{
    private XtreamApp(StubServer server, string? password)
    {
        Server = server;
        // Server must be set first, because Catalog reads it.
        Config = new AppConfig
        {
            ServerUrl = server.BaseUrl,
            Username = Catalog["username"]!.ToString(),
            Password = password ?? Catalog["password"]!.ToString()
        };
        // One client is shared by all three services, the way startup shares it; Dispose releases
        // it.
        Http = new IptvNetworkService(Logger).CreateAppClient("IptvWpf.Tests", TimeSpan.FromSeconds(60));
        Api = new XtreamApiService(Http, Logger);
        Epg = new EpgService(Http, Api, Logger);
        Playlist = new M3uPlaylistService(Http, Api, Logger);
    }

    public StubServer Server { get; }
    public JsonObject Catalog => Server.Data["xtream"]!.AsObject();
    public AppConfig Config { get; }
    public RecordingLogger Logger { get; } = new();
    public HttpClient Http { get; }
    public XtreamApiService Api { get; }
    public EpgService Epg { get; }
    public M3uPlaylistService Playlist { get; }

    /// <summary>
    /// Every instance points at the same shared server.
    /// </summary>
    public static async Task<XtreamApp> StartAsync(string? password = null) => new(await SharedStub.GetAsync(), password);

    /// <summary>
    /// Throws if the section is missing from the catalogue.
    /// </summary>
    public IEnumerable<JsonNode> Items(string section) => Catalog[section]!.AsArray().Select(item => item!);

    public void Dispose() => Http.Dispose();
}
