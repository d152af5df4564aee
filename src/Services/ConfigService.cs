using System.IO;
using System.Text.Json;
using IptvWpf.Models;

namespace IptvWpf.Services;

/// <summary>
/// Settings, local profiles and the channel cache, kept as JSON files in the app's data folder.
/// Saves are started without await from several places, so every file access waits its turn on
/// one lock.
/// </summary>
public sealed class ConfigService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly IAppLogger _logger;
    private readonly SemaphoreSlim _fileLock = new(1, 1);
    private readonly string _configPath;
    private readonly string _channelCachePath;
    private readonly string _profilesDirectory;

    public ConfigService(IAppLogger logger)
    {
        _logger = logger;
        _configPath = Path.Combine(FileLogger.AppDataDirectory, "config.json");
        _channelCachePath = Path.Combine(FileLogger.AppDataDirectory, "channel-cache.json");
        _profilesDirectory = Path.Combine(FileLogger.AppDataDirectory, "profiles");
        Directory.CreateDirectory(_profilesDirectory);
    }

    /// <summary>
    /// A new AppConfig when nothing is saved yet.
    /// </summary>
    public async Task<AppConfig> LoadAsync()
    {
        return await ReadAsync<AppConfig>(_configPath) ?? new AppConfig();
    }

    /// <summary>
    /// The streams are left out: they have their own file (SaveChannelCacheAsync). A config.json
    /// of the older layout that still holds them loads as before.
    /// </summary>
    public Task SaveAsync(AppConfig config, CancellationToken cancellationToken = default)
    {
        var json = JsonSerializer.SerializeToNode(config)!.AsObject();
        json.Remove("cachedLiveStreams");
        return WriteAsync(_configPath, json, cancellationToken);
    }

    /// <summary>
    /// Null when no profile is saved under the name.
    /// </summary>
    public Task<AppConfig?> LoadProfileAsync(string name)
    {
        return ReadAsync<AppConfig>(GetProfilePath(name));
    }

    /// <summary>
    /// The config's ProfileName becomes the name it is saved under.
    /// </summary>
    public Task SaveProfileAsync(string name, AppConfig config)
    {
        config.ProfileName = name;
        return WriteAsync(GetProfilePath(name), config, CancellationToken.None);
    }

    public async Task DeleteProfileAsync(string name)
    {
        var path = GetProfilePath(name);
        await _fileLock.WaitAsync();
        try
        {
            File.Delete(path);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    public async Task<IReadOnlyList<string>> GetProfileNamesAsync()
    {
        await _fileLock.WaitAsync();
        try
        {
            return Directory.EnumerateFiles(_profilesDirectory, "*.json")
                .Select(path => Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(path)))
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>
    /// Null when no channel cache is saved yet.
    /// </summary>
    public Task<LiveChannelCache?> LoadChannelCacheAsync()
    {
        return ReadAsync<LiveChannelCache>(_channelCachePath);
    }

    public Task SaveChannelCacheAsync(LiveChannelCache cache)
    {
        return WriteAsync(_channelCachePath, cache, CancellationToken.None);
    }

    /// <summary>
    /// The name is escaped, so characters a file name cannot hold (such as / : * ?) still give a
    /// valid file, and the listed names read back unchanged.
    /// </summary>
    private string GetProfilePath(string name)
    {
        return Path.Combine(_profilesDirectory, Uri.EscapeDataString(name) + ".json");
    }

    /// <summary>
    /// Null when the file is missing. A file that is not valid JSON is logged and also gives null,
    /// so a damaged file does not stop the start-up.
    /// </summary>
    private async Task<T?> ReadAsync<T>(string path) where T : class
    {
        await _fileLock.WaitAsync();
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions);
        }
        catch (JsonException ex)
        {
            _logger.LogError($"Cannot read saved file {path}.", ex);
            return null;
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>
    /// The value is serialised when the save is called, before it waits for the lock, so the
    /// caller changing the same object later cannot tear the write, and the file ends with the
    /// data of the last call. The token only cancels the wait: a started write always completes.
    /// </summary>
    private async Task WriteAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
        await _fileLock.WaitAsync(cancellationToken);
        try
        {
            await File.WriteAllBytesAsync(path, json);
        }
        finally
        {
            _fileLock.Release();
        }
    }
}
