/*
 * Runs the Xtream API client of a started app and compares each answer with the seed items that
 * app.Items returns. It covers film categories, the films of one category, all films and one
 * film's info, then series categories, one category's series and its episodes season by season.
 * Expectations are derived from the seed data, so the tests need at least one category and one
 * series but no particular values.
 */
using IptvWpf.Tests.Support;

namespace IptvWpf.Tests;

public class VodCatalogTests
{
    [Fact]
    public async Task Films_ReadsCategoriesFilmsOfOneCategoryAndExtension()
    {
        using var app = await XtreamApp.StartAsync();
        var categories = await app.Api.GetVodCategoriesAsync(app.Config);
        // Category names must match the seed list in the same order.
        Assert.Equal(app.Items("vod_categories").Select(c => c["category_name"]!.ToString()), categories.Select(c => c.CategoryName));

        var categoryId = categories[0].CategoryId;
        var films = await app.Api.GetVodStreamsAsync(app.Config, categoryId);
        var expected = app.Items("films").Where(f => f["category_id"]!.ToString() == categoryId).ToList();
        Assert.Equal(expected.Select(f => (int)f["stream_id"]!), films.Select(f => f.StreamId));
        Assert.Equal(expected.Select(f => f["container_extension"]!.ToString()), films.Select(f => f.ContainerExtension));
        // Called without a category id, the request must return as many films as the seed holds.
        Assert.Equal(app.Items("films").Count(), (await app.Api.GetVodStreamsAsync(app.Config)).Count);

        var film = app.Items("films").Last();
        // Info is read for the last seed film and must report the same container extension as the
        // seed.
        var info = await app.Api.GetVodInfoAsync(app.Config, (int)film["stream_id"]!);
        Assert.Equal(film["container_extension"]!.ToString(), info?.MovieData?.ContainerExtension);
    }

    [Fact]
    public async Task Series_ReadsSeriesOfOneCategoryAndEpisodesBySeason()
    {
        using var app = await XtreamApp.StartAsync();
        var categories = await app.Api.GetSeriesCategoriesAsync(app.Config);
        Assert.Equal(app.Items("series_categories").Select(c => c["category_name"]!.ToString()), categories.Select(c => c.CategoryName));

        var data = app.Items("series").Last();
        // Assert.Single requires the category of the last seed series to hold only that series.
        var series = Assert.Single(await app.Api.GetSeriesAsync(app.Config, data["category_id"]!.ToString()));
        Assert.Equal((int)data["series_id"]!, series.SeriesId);

        var info = await app.Api.GetSeriesInfoAsync(app.Config, series.SeriesId);
        var seasons = data["seasons"]!.AsArray();
        // Season numbers come back as the string keys of Episodes, in seed order.
        Assert.Equal(seasons.Select(s => s!["season_number"]!.ToString()), info?.Episodes?.Keys);
        foreach (var season in seasons)
        {
            var number = (int)season!["season_number"]!;
            var episodes = info!.Episodes![number.ToString()];
            // Episode ids arrive as JSON strings.
            Assert.Equal(season["episodes"]!.AsArray().Select(e => (int)e!["id"]!), episodes.Select(e => e.Id));
            Assert.Equal(season["episodes"]!.AsArray().Select(e => e!["container_extension"]!.ToString()), episodes.Select(e => e.ContainerExtension));
            Assert.All(episodes, e => Assert.Equal(number, e.Season));
            // EpisodeNum must run from 1 in list order; for example, three episodes must be
            // numbered 1, 2, 3.
            Assert.Equal(Enumerable.Range(1, episodes.Count), episodes.Select(e => e.EpisodeNum));
        }
    }
}
