using IptvWpf.Tests.Support;

namespace IptvWpf.Tests;

public class GuideTests
{
    [Theory]
    [InlineData(" KANAL.INFO ", "Nieznany kanał", "kanal.info", false)] // EPG id, case and spaces ignored
    [InlineData(null, "Muzyka 24 HD", "muzyka.24", false)]             // name without quality tag
    [InlineData("brak.id", "Kino Klasyka", "kino.klasyka", false)]      // near name "Kino Klasyka Plus"
    [InlineData("kanal.info", null, "kanal.info", true)]                // custom .xml.gz address
    public async Task Guide_FindsChannelProgrammesWithoutFinishedOnes(string? epgId, string? name, string channelId, bool gzipSource)
    {
        using var app = await XtreamApp.StartAsync();
        if (gzipSource)
        {
            app.Config.EpgUrl = app.Server.BaseUrl + "/epg/guide.xml.gz";
        }

        var programmes = await app.Epg.GetProgramsForChannelAsync(app.Config, epgId, name);

        // The expected titles are rebuilt from catalog times given in minutes from now: a
        // programme at start -30 lasting 20 ends at -10 and is left out, while one at -30 lasting
        // 40 ends at +10 and stays.
        var expected = app.Catalog["guide"]!["programmes"]!.AsArray()
            .Where(p => p!["channel"]!.ToString() == channelId && (int)p["start_minutes"]! + (int)p["minutes"]! > 0)
            .OrderBy(p => (int)p!["start_minutes"]!)
            .Select(p => p!["title"]!.ToString());
        Assert.Equal(expected, programmes.Select(p => p.Title));
        // Every programme must carry the resolved channel id, even when it was found by name.
        Assert.All(programmes, p => Assert.Equal(channelId, p.ChannelId));
        Assert.All(programmes, p => Assert.True(p.Stop > DateTimeOffset.Now && p.Start < p.Stop));
    }

    [Fact]
    public async Task Guide_UnknownChannelGivesNothingAndWrongLoginThrows()
    {
        using var app = await XtreamApp.StartAsync();
        Assert.Empty(await app.Epg.GetProgramsForChannelAsync(app.Config, "brak.id", "Zupełnie Inny Kanał"));

        using var wrong = await XtreamApp.StartAsync(password: "zle");
        await Assert.ThrowsAsync<IptvWpf.Services.IptvAuthException>(() => wrong.Epg.GetProgramsForChannelAsync(wrong.Config, "kanal.info", null));
        // The failing request is logged with a redaction marker and must not contain the password
        // itself.
        Assert.Contains(wrong.Logger.Lines, line => line.Contains("redacted=true") && !line.Contains("zle"));
    }
}
