/*
 * Checks TmdbService against the shared stub server. CreateAsync builds a service whose HttpClient
 * runs through StandInHandler. That handler records each requested address, then reroutes the
 * request to the stub's scheme, host and port. The facts read one film and one series in full. The
 * theory covers lookups that must end as not found and counts the requests each one sends, which
 * is none when the key is empty.
 */
using IptvWpf.Services;
using IptvWpf.Tests.Support;

namespace IptvWpf.Tests;

public class TmdbTests
{
    /// <summary>
    /// Declared const so the theory's InlineData attributes can use it as well as the facts.
    /// </summary>
    private const string Key = "stub-tmdb-key";

    [Fact]
    public async Task FilmDetailsCarryEveryField()
    {
        var (service, handler) = await CreateAsync(Key);

        // The query differs from the expected title only in letter case, so this test passes only
        // if the lookup ignores case.
        var film = await service.GetMetadataAsync("cichy PORT", isSeries: false);

        Assert.True(film.Found);
        Assert.False(film.IsSeries);
        Assert.Equal(5101, film.TmdbId);
        Assert.Equal("Cichy port", film.Title);
        Assert.Equal("2019", film.Year);
        Assert.Equal(7.4, film.Rating);
        Assert.Equal("Dramat, Tajemnica", film.Genres);
        Assert.Equal("Ewa Sosna, Olga Lipa", film.Director);
        Assert.StartsWith("Latarnik z małej wyspy", film.Overview);
        Assert.Equal("https://image.tmdb.org/t/p/w500/cichy-port-poster.jpg", film.PosterUrl);
        Assert.Equal("https://image.tmdb.org/t/p/w1280/cichy-port-backdrop.jpg", film.BackdropUrl);
        // A cast member without a profile picture must come back with an empty ProfileUrl, not
        // null.
        Assert.Collection(film.Cast,
            first => Assert.Equal(("Anna Wrzos", "Marta", "https://image.tmdb.org/t/p/w185/anna-wrzos.jpg"), (first.Name, first.Character, first.ProfileUrl)),
            second => Assert.Equal(("Piotr Głaz", "Latarnik", ""), (second.Name, second.Character, second.ProfileUrl)));
        // The service keeps TMDB's own address; only the test handler sends it to the stand-in.
        Assert.Equal(2, handler.Requested.Count);
        Assert.All(handler.Requested, uri => Assert.StartsWith("https://api.themoviedb.org/3/", uri.AbsoluteUri));
        Assert.All(handler.Requested, uri => Assert.Contains("language=pl-PL", uri.Query));
    }

    [Fact]
    public async Task SeriesDetailsNameCreatorsAsDirector()
    {
        var (service, _) = await CreateAsync(Key);

        var series = await service.GetMetadataAsync("Miasto nocą", isSeries: true);

        Assert.True(series.Found);
        Assert.True(series.IsSeries);
        Assert.Equal("Miasto nocą", series.Title);
        Assert.Equal("2020", series.Year);
        // For a series the creators fill Director, and Assert.Single below requires exactly one
        // cast entry.
        Assert.Equal("Irena Dąb, Marek Jodła", series.Director);
        Assert.Equal("Komisarz Nowak", Assert.Single(series.Cast).Character);
    }

    [Theory]
    [InlineData(Key, "Tytuł spoza bazy", false, 1)]
    [InlineData(Key, "Cichy port", true, 1)] // a film's title is not searched among series
    [InlineData("", "Cichy port", false, 0)] // no key: disabled, nothing sent
    [InlineData("odrzucony-klucz", "Cichy port", false, 1)] // TMDB answers 401
    public async Task UnresolvedLookupsGiveNotFound(string key, string title, bool isSeries, int expectedRequests)
    {
        var (service, handler) = await CreateAsync(key);

        var result = await service.GetMetadataAsync(title, isSeries);

        Assert.False(result.Found);
        // IsEnabled depends on the key alone: it is true for any non-empty key, including the one
        // TMDB rejects.
        Assert.Equal(key.Length > 0, service.IsEnabled);
        Assert.Equal(expectedRequests, handler.Requested.Count);
    }

    private static async Task<(TmdbService Service, StandInHandler Handler)> CreateAsync(string key)
    {
        var server = await SharedStub.GetAsync();
        // Each call creates a new handler, so Requested holds only this test's requests even
        // though the server is shared.
        var handler = new StandInHandler(new Uri(server.BaseUrl));
        // Joined as App.OnStartup joins it: its own client, the key and language set from the config.
        var service = new TmdbService(new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) }, new RecordingLogger())
        {
            Language = "pl-PL",
            ApiKey = key
        };
        return (service, handler);
    }

    /// <summary>Sends each request to the stand-in, keeping the address the service asked for.</summary>
    private sealed class StandInHandler(Uri standIn) : DelegatingHandler(new HttpClientHandler())
    {
        public List<Uri> Requested { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The address is recorded before the rewrite, so the list holds what the service built
            // rather than the stub's address.
            Requested.Add(request.RequestUri!);
            // UriBuilder keeps the path and query and changes only the scheme, host and port, so
            // the stub sees the same route and parameters.
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = standIn.Scheme, Host = standIn.Host, Port = standIn.Port }.Uri;
            return base.SendAsync(request, cancellationToken);
        }
    }
}
