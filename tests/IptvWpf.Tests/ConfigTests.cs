/*
 * Checks that ConfigService stores settings, named local profiles and the live channel cache as
 * files under FileLogger.AppDataDirectory, and reads them back. Filled builds a config in which
 * every property differs from its default, so a property that is dropped or reset on save shows up
 * in the per-property check. AssertSameJson compares whole objects by their serialized JSON rather
 * than by reference. Each test makes new ConfigService instances to stand in for a restart, so the
 * values have to come from disk and not from memory. RecordingLogger keeps the logged lines so a
 * test can check that an error was reported.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using IptvWpf.Models;
using IptvWpf.Services;
using IptvWpf.Tests.Support;

namespace IptvWpf.Tests;

/// <summary>
/// Settings, local profiles and the channel cache through ConfigService over a FileLogger, as
/// App.OnStartup joins them; the data folder is the temporary one of TestDataFolder.
/// </summary>
public class ConfigTests
{
    /// <summary>
    /// The file ConfigService is expected to write settings to; the tests read and overwrite it
    /// directly to check what is stored on disk.
    /// </summary>
    private static string ConfigFile => Path.Combine(FileLogger.AppDataDirectory, "config.json");

    /// <summary>
    /// Saved as after a channel load: the streams go to the channel cache and are left out of
    /// config.json, which keeps everything else, the categories included.
    /// </summary>
    [Fact]
    public async Task SettingsComeBackOnTheNextStart_StreamsOnlyInTheChannelCache()
    {
        var config = Filled();
        // Filling a portal profile snapshot as well brings the nested dictionary into the
        // round-trip check.
        config.PortalProfileSnapshots["7"] = Filled();
        var service = new ConfigService(new FileLogger());
        // No cache has been saved in this data folder yet, so loading one gives null.
        Assert.Null(await service.LoadChannelCacheAsync());
        var cache = new LiveChannelCache { Categories = config.CachedLiveCategories, Streams = config.CachedLiveStreams };
        await service.SaveChannelCacheAsync(cache);
        await service.SaveAsync(config);

        // Reading the raw file rather than calling LoadAsync makes the assertions about what was
        // actually written.
        var saved = JsonNode.Parse(File.ReadAllText(ConfigFile))!.AsObject();
        Assert.False(saved.ContainsKey("cachedLiveStreams"));
        // The serialized defaults let the loop prove each test value differs from a fresh
        // AppConfig; otherwise a property that is ignored on save would still compare equal.
        var defaults = JsonSerializer.SerializeToNode(new AppConfig())!.AsObject();
        foreach (var property in typeof(AppConfig).GetProperties().Where(property => property.Name != nameof(AppConfig.CachedLiveStreams)))
        {
            // The JSON key comes from the property's JsonPropertyName attribute; because of the
            // null-forgiving access, a property without the attribute fails the test here with an
            // exception.
            var name = property.GetCustomAttribute<JsonPropertyNameAttribute>()!.Name;
            Assert.True(JsonNode.DeepEquals(JsonSerializer.SerializeToNode(property.GetValue(config)), saved[name]), name);
            Assert.False(JsonNode.DeepEquals(defaults[name], saved[name]), "test value is the default: " + name);
        }

        // A second service over the same folder stands in for the next start of the app.
        var restarted = new ConfigService(new FileLogger());
        var loaded = await restarted.LoadAsync();
        Assert.Empty(loaded.CachedLiveStreams);
        AssertSameJson(cache, await restarted.LoadChannelCacheAsync());
        // The streams are copied back so that the whole-object comparison covers only what
        // config.json itself should carry.
        loaded.CachedLiveStreams = config.CachedLiveStreams;
        AssertSameJson(config, loaded);

        // A config.json of the older layout, with the streams in it, still gives them.
        File.WriteAllText(ConfigFile, JsonSerializer.Serialize(config));
        // The same restarted service is reused, so LoadAsync has to read the file again rather
        // than return what it loaded before.
        AssertSameJson(config, await restarted.LoadAsync());
    }

    /// <summary>
    /// The null case is a missing file and the other is a truncated JSON object; both must give the
    /// defaults, but only the damaged file may be logged as an error.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{\"username\": \"a\", ")]
    public async Task FirstStartOrDamagedFileGivesTheDefaults(string? savedText)
    {
        var logger = new RecordingLogger();
        var service = new ConfigService(logger);
        // Deleting first makes the null case a start with no file, whatever an earlier test wrote.
        File.Delete(ConfigFile);
        if (savedText is not null)
        {
            File.WriteAllText(ConfigFile, savedText);
        }

        AssertSameJson(new AppConfig(), await service.LoadAsync());
        // A missing file must not log an ERROR line, and a damaged one must log one.
        Assert.Equal(savedText is not null, logger.Lines.Any(line => line.StartsWith("ERROR")));
    }

    [Fact]
    public async Task LocalProfilesAreSavedListedLoadedAndDeleted()
    {
        // The name holds quotes, slashes, a colon, angle brackets, a pipe, wildcards, a backslash
        // and non-ASCII letters, none of which a Windows file name may hold as they stand; the
        // profile must still come back under exactly this name.
        const string oddName = "Dom: \"góra\" / <1|2> *?\\";
        var service = new ConfigService(new FileLogger());
        var home = new AppConfig { ProfileName = "Portal", Username = "dom" };
        await service.SaveProfileAsync(oddName, home);
        await service.SaveProfileAsync("Praca", new AppConfig { Username = "praca" });
        // SaveProfileAsync overwrites the ProfileName of the config it is given with the name it
        // is saved under.
        Assert.Equal(oddName, home.ProfileName);
        // Subset allows other profiles in the folder to be listed as well.
        Assert.Subset(new HashSet<string> { oddName, "Praca" }, (await service.GetProfileNamesAsync()).ToHashSet());

        // A new service instance, so the profile is read back from disk.
        var loaded = await new ConfigService(new FileLogger()).LoadProfileAsync(oddName);
        Assert.Equal((oddName, "dom"), (loaded!.ProfileName, loaded.Username));
        Assert.Null(await service.LoadProfileAsync("Brak"));

        await service.DeleteProfileAsync(oddName);
        var names = await service.GetProfileNamesAsync();
        Assert.DoesNotContain(oddName, names);
        Assert.Contains("Praca", names);
        Assert.Null(await service.LoadProfileAsync(oddName));
    }

    [Fact]
    public async Task SavesStartedWithoutAwaitLeaveACompleteFile()
    {
        var service = new ConfigService(new FileLogger());
        var config = new AppConfig();
        var saves = new List<Task>();
        // Each save is shorter than the one before, so a write landing out of turn leaves the wrong
        // data or a torn file behind.
        for (var i = 200; i >= 1; i--)
        {
            // The counter runs down from 200, so the lists shrink from 4000 keys to 20; the last
            // assignment, i = 1, leaves 20 keys in the shared config object.
            config.VodRecentKeys = Enumerable.Range(0, i * 20).Select(n => $"movie:{i}:{n}").ToList();
            saves.Add(service.SaveAsync(config));
        }

        await Task.WhenAll(saves);
        var loaded = await new ConfigService(new FileLogger()).LoadAsync();
        // Only the last save's keys, movie:1:0 through movie:1:19, may remain.
        Assert.Equal(Enumerable.Range(0, 20).Select(n => $"movie:1:{n}"), loaded.VodRecentKeys);
    }

    /// <summary>
    /// Every string, number and flag differs from its default, and every list holds an entry.
    /// </summary>
    private static AppConfig Filled()
    {
        // The list and enum properties are set by hand; the loop below sets every string, int and
        // bool by reflection, so a new property of those types is filled automatically.
        var config = new AppConfig
        {
            StreamFormat = StreamFormat.Hls,
            ProxyType = ProxyType.Http,
            RecentStreamIds = ["1", "2"],
            FavoriteStreamIds = ["3"],
            CustomChannelGroups = [new CustomChannelGroup { Id = 1, Name = "Sport", StreamIds = ["3"] }],
            CustomVodGroups = [new CustomVodGroup { Id = 2, Name = "Filmy", Items = [new CustomVodListItem { ItemKey = "movie:5", Kind = "movie", StreamId = 5, Title = "Film" }] }],
            CachedLiveCategories = [new XtreamCategory { CategoryId = "10", CategoryName = "Wiadomości" }],
            CachedLiveStreams = [new XtreamLiveStream { Num = 1, Name = "Kanał 1", StreamId = 3, CategoryId = "10" }],
            CachedPortalProfiles = [new PortalProfileInfo { Id = 7, Name = "Salon", IsDefault = true }],
            VodWatchProgress = [new VodWatchProgress { Key = "movie:5", StreamId = 5, PositionSeconds = 61.5, UpdatedAt = DateTimeOffset.Parse("2024-05-01T10:00:00+02:00") }],
            VodRecentKeys = ["movie:5"],
        };
        foreach (var property in typeof(AppConfig).GetProperties())
        {
            if (property.PropertyType == typeof(string))
            {
                property.SetValue(config, "v-" + property.Name);
            }
            else if (property.PropertyType == typeof(int))
            {
                // Each int gets 1000 plus the length of its name, for example 1007 for a
                // seven-letter name, and the default check at the end of the first test confirms
                // it differs from the default.
                property.SetValue(config, 1000 + property.Name.Length);
            }
            else if (property.PropertyType == typeof(bool))
            {
                // Flipping the current value works whatever the property's default is.
                property.SetValue(config, !(bool)property.GetValue(config)!);
            }
        }

        return config;
    }

    private static void AssertSameJson<T>(T expected, T actual)
    {
        // Two objects count as the same when every serialized property matches, whatever their
        // references.
        Assert.Equal(JsonSerializer.Serialize(expected), JsonSerializer.Serialize(actual));
    }
}

public class LogTests
{
    [Fact]
    public void InfoAndErrorLinesGoToTheAppDataFolder()
    {
        // A fresh GUID marker stops lines from earlier runs or other tests in the same log file
        // from satisfying the assertions.
        var marker = Guid.NewGuid().ToString("N");
        var logger = new FileLogger();
        logger.LogInfo("start " + marker);
        logger.LogError("failed " + marker, new InvalidOperationException("boom " + marker));

        // Confirms that FileLogger writes under the temporary test root and not a real user
        // folder.
        Assert.StartsWith(TestDataFolder.Root, FileLogger.AppDataDirectory);
        var text = File.ReadAllText(Path.Combine(FileLogger.AppDataDirectory, "logs", "app.log"));
        Assert.Contains($"[INFO] start {marker}", text);
        // The exception's type and message follow the error line after a newline.
        Assert.Contains($"[ERROR] failed {marker}{Environment.NewLine}System.InvalidOperationException: boom {marker}", text);
    }
}
