/*
 * Starts the mpv player as a child process for a stream URL and controls it through mpv's JSON IPC
 * over a Windows named pipe. PlayAsync picks a compatible mpv.exe, builds the command line from
 * AppConfig, launches the process, connects the pipe and waits for mpv to answer. Commands are
 * newline-terminated JSON written under a write lock. A background reader loop matches each reply
 * to its pending request by request_id. StopAsync, PlayAsync and DisposeAsync share one lifecycle
 * lock. Failures seen on stderr or in the exit code are raised once per launch through
 * ErrorOccurred.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using IptvWpf.Models;
using IptvWpf.Services;

namespace IptvWpf.Player;

/// <summary>
/// Owns at most one mpv process and one IPC connection at a time; every launch first tears down the
/// previous one.
/// </summary>
public sealed class MpvPlayerController : IMpvPlayer, IAsyncDisposable
{
    private readonly IAppLogger _logger;
    /// <summary>
    /// Set by PlayAsync and cleared only in StopCoreAsync's finally (or after a failed launch), so
    /// a non-null value means there is something to stop.
    /// </summary>
    private Process? _process;
    private string? _pipeName;
    /// <summary>
    /// Holds the reason the last incompatible mpv.exe was rejected during a search, so the "not
    /// found" message can say why a file that exists was not used.
    /// </summary>
    private string? _lastMpvProbeError;
    /// <summary>
    /// Serializes PlayAsync and StopAsync. SemaphoreSlim is not reentrant, so code that already
    /// holds it must call StopCoreAsync, never StopAsync.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleLock = new(1, 1);
    /// <summary>
    /// Keeps whole JSON lines from concurrent callers from interleaving on the pipe.
    /// </summary>
    private readonly SemaphoreSlim _ipcWriteLock = new(1, 1);
    /// <summary>
    /// True while an intentional shutdown is running, so the exit and stderr handlers do not report
    /// it as a playback failure.
    /// </summary>
    private bool _isStopping;
    /// <summary>
    /// Limits ErrorOccurred to one report per launch; reset at the start of each PlayAsync.
    /// </summary>
    private bool _reportedPlaybackFailure;
    private NamedPipeClientStream? _ipcPipe;
    private StreamReader? _ipcReader;
    private CancellationTokenSource? _ipcReaderCts;
    private Task? _ipcReaderTask;
    /// <summary>
    /// Incremented with Interlocked, so request ids start at 1 and stay unique while several
    /// requests are in flight.
    /// </summary>
    private int _ipcRequestId;
    /// <summary>
    /// Maps request_id to the waiter for that reply. Entries are added before writing and removed
    /// by the reader, by the sender's finally, or by FailPendingRequests.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonDocument>> _pendingRequests =
        new();

    public MpvPlayerController(IAppLogger logger) => _logger = logger;

    public event EventHandler<string>? ErrorOccurred;

    /// <summary>
    /// Checks HasExited as well as null, so it turns false as soon as mpv dies, even before
    /// StopAsync runs.
    /// </summary>
    public bool IsPlaying => _process is not null && !_process.HasExited;
    public bool IsPaused { get; private set; }
    public string? HttpProxyUrl { get; set; }

    public async Task PlayAsync(
        string streamUrl,
        nint hostWindowHandle,
        AppConfig config,
        CancellationToken cancellationToken = default,
        PlaybackLaunchOptions? launchOptions = null)
    {
        // The caller's token only bounds the wait for the lock here; it is also passed on to stop,
        // connect and readiness steps.
        await _lifecycleLock.WaitAsync(cancellationToken);
        try
        {
            // Calls the lock-free core because this method already holds the lifecycle lock.
            await StopCoreAsync(cancellationToken);
            _reportedPlaybackFailure = false;

            // Process id plus a fresh GUID gives every launch its own pipe, so two app instances
            // or a quick relaunch never attach to a stale server.
            _pipeName = $"iptvwpf-mpv-{Environment.ProcessId}-{Guid.NewGuid():N}";
            // mpv needs the full Windows pipe path, while NamedPipeClientStream later takes only
            // the bare name with server ".".
            var pipePath = $"\\\\.\\pipe\\{_pipeName}";
            var isVod = launchOptions?.IsVod == true;
            // Negative or missing start offsets become 0, and the --start option is added only for
            // offsets of one second or more.
            var startSeconds = Math.Max(0, launchOptions?.StartSeconds ?? 0);

            var mpvPath = ResolveMpvPath(config.MpvPath);
            if (mpvPath == null)
            {
                // User-facing text lists where the search looks; it is appended after the probe
                // error or the generic not-found message.
                var installHint = "Zainstaluj mpv x64 albo w ustawieniach zaawansowanych wpisz pełną ścieżkę do mpv.exe. Aplikacja sprawdza PATH, folder aplikacji oraz Tools\\mpv\\mpv.exe.";
                throw new InvalidOperationException((_lastMpvProbeError ?? "Nie znaleziono zgodnego mpv.exe.") + " " + installHint);
            }

            // Stderr is redirected so each mpv log line reaches OnErrorDataReceived; no console
            // window is created.
            var startInfo = new ProcessStartInfo
            {
                FileName = mpvPath,
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            // Each option goes in as its own ArgumentList entry, so values with spaces, such as a
            // cache directory, need no manual quoting.
            startInfo.ArgumentList.Add("--no-terminal");
            startInfo.ArgumentList.Add("--force-window=yes");
            startInfo.ArgumentList.Add("--keep-open=no");
            startInfo.ArgumentList.Add("--osc=no");
            startInfo.ArgumentList.Add("--osd-bar=no");
            startInfo.ArgumentList.Add("--osd-level=0");
            startInfo.ArgumentList.Add("--cache=yes");
            // A proxy brings a 60 s network timeout. For VOD a second --network-timeout follows,
            // and mpv applies the later one, so VOD ends up with 120.
            if (!string.IsNullOrWhiteSpace(HttpProxyUrl))
            {
                startInfo.ArgumentList.Add($"--http-proxy={HttpProxyUrl}");
                startInfo.ArgumentList.Add("--network-timeout=60");
            }
            // VOD gets a fixed read-ahead and cache window. Live streams get a seekable
            // back-buffer sized from the timeshift settings instead.
            if (isVod)
            {
                startInfo.ArgumentList.Add("--demuxer-readahead-secs=20");
                startInfo.ArgumentList.Add("--cache-secs=90");
                startInfo.ArgumentList.Add("--network-timeout=120");
                if (startSeconds >= 1)
                {
                    // Invariant culture keeps the number free of culture-specific separators that
                    // mpv would not parse.
                    startInfo.ArgumentList.Add($"--start={startSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                }
            }
            else
            {
                // Example: BufferSeconds 1200 is clamped to 900 and BufferSeconds -5 to 0.
                startInfo.ArgumentList.Add($"--demuxer-readahead-secs={Math.Clamp(config.BufferSeconds, 0, 900)}");
                var seekCacheSeconds = GetLiveSeekCacheSeconds(config);
                // Example: timeshift on with 30 minutes gives 1800 s and 30 minutes. Timeshift off
                // gives 180 s, which is 3 minutes, the floor.
                var seekCacheMinutes = Math.Max(3, (int)Math.Ceiling(seekCacheSeconds / 60.0));
                // Forcing a seekable demuxer cache lets the user seek back inside a live stream,
                // which is what the timeshift controls use.
                startInfo.ArgumentList.Add("--demuxer-seekable-cache=yes");
                startInfo.ArgumentList.Add("--force-seekable=yes");
                startInfo.ArgumentList.Add($"--cache-secs={seekCacheSeconds}");
                // Forward and back byte limits use the same estimate, e.g. 30 minutes gives 4GiB
                // each.
                startInfo.ArgumentList.Add($"--demuxer-max-bytes={EstimateTimeshiftCacheLimit(seekCacheMinutes)}");
                startInfo.ArgumentList.Add($"--demuxer-max-back-bytes={EstimateTimeshiftCacheLimit(seekCacheMinutes)}");
                if (config.TimeshiftEnabled && config.TimeshiftUseDisk)
                {
                    // The directory is created before launch so mpv has somewhere to write the
                    // on-disk cache; whendone removes the cache files afterwards.
                    var cacheDir = ResolveTimeshiftDirectory(config.TimeshiftDirectory);
                    Directory.CreateDirectory(cacheDir);
                    startInfo.ArgumentList.Add("--cache-on-disk=yes");
                    startInfo.ArgumentList.Add("--demuxer-cache-unlink-files=whendone");
                    startInfo.ArgumentList.Add($"--demuxer-cache-dir={cacheDir}");
                }
                // Maps the setting to mpv's value, e.g. "1500K" becomes "1500000" and unknown text
                // becomes "max".
                var hlsBitrate = NormalizeHlsBitrate(config.HlsBitrate);
                if (!string.IsNullOrWhiteSpace(hlsBitrate))
                {
                    startInfo.ArgumentList.Add($"--hls-bitrate={hlsBitrate}");
                }
            }
            startInfo.ArgumentList.Add($"--input-ipc-server={pipePath}");
            startInfo.ArgumentList.Add($"--volume={Math.Clamp(config.Volume, 0, 100)}");
            startInfo.ArgumentList.Add($"--deinterlace={(config.Deinterlace ? "yes" : "no")}");
            startInfo.ArgumentList.Add($"--hwdec={(config.HardwareDecoding ? "auto-safe" : "no")}");

            // Embeds the video into the host window only in embedded mode with a real handle;
            // otherwise --force-window makes mpv open its own window.
            if (config.UseEmbeddedPlayer && hostWindowHandle != nint.Zero)
            {
                startInfo.ArgumentList.Add($"--wid={hostWindowHandle.ToInt64()}");
            }

            // "--" ends option parsing, so a URL that starts with a dash is still treated as the
            // file to play.
            startInfo.ArgumentList.Add("--");
            startInfo.ArgumentList.Add(streamUrl);

            try
            {
                // EnableRaisingEvents is required for Exited to fire; the handlers are removed
                // again in StopCoreAsync before disposal.
                _process = new Process
                {
                    StartInfo = startInfo,
                    EnableRaisingEvents = true
                };
                _process.ErrorDataReceived += OnErrorDataReceived;
                _process.Exited += OnExited;

                if (!_process.Start())
                {
                    throw new InvalidOperationException("mpv process did not start.");
                }

                // Starts async line reading of stderr; without it the redirected pipe would never
                // be drained and the handler would never run.
                _process.BeginErrorReadLine();
                // Cleared only after a successful start, so the exit handler can report a crash
                // that happens during connection.
                _isStopping = false;
                IsPaused = false;

                // Connect and readiness both give up quietly after their retry budgets, so
                // PlayAsync can return while IPC is unavailable; later commands then do nothing.
                await ConnectIpcAsync(cancellationToken);
                await WaitForIpcReadyAsync(cancellationToken);

                _logger.LogInfo(isVod ? "mpv started for VOD." : "mpv started for selected stream.");
            }
            catch (Win32Exception ex)
            {
                _process = null;
                _logger.LogError("Cannot start mpv. Check mpvPath or PATH environment variable.", ex);
                throw new InvalidOperationException(
                    "Nie można uruchomić mpv. Sprawdź ścieżkę w ustawieniach zaawansowanych.", ex);
            }
            catch (Exception ex)
            {
                _logger.LogError("Cannot start mpv.", ex);
                // Other failures, including cancellation during connection, are rethrown with
                // _process still set, so the next stop cleans up the launched process.
                throw;
            }
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycleLock.WaitAsync(cancellationToken);
        try
        {
            await StopCoreAsync(cancellationToken);
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    /// <summary>
    /// Tries a graceful quit with a 2 s limit, kills the whole process tree if that fails, and then
    /// always tears down IPC and the process object.
    /// </summary>
    private async Task StopCoreAsync(CancellationToken cancellationToken = default)
    {
        if (_process is null)
        {
            return;
        }

        try
        {
            // Set before quitting so OnExited and ReportPlaybackFailure ignore the exit this
            // method causes.
            _isStopping = true;

            if (!_process.HasExited)
            {
                // If the pipe is already gone, this write silently does nothing and the wait below
                // runs into the 2 s timeout.
                await SendCommandAsync(["quit"], cancellationToken);
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
                // Timeout or caller cancellation throws OperationCanceledException into the
                // catch-all below. The process is then killed, and the method still completes
                // without throwing.
                await _process.WaitForExitAsync(linkedCts.Token);
            }
        }
        catch
        {
            try
            {
                if (_process is { HasExited: false })
                {
                    // entireProcessTree also ends any helper processes mpv started.
                    _process.Kill(entireProcessTree: true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Cannot kill mpv process.", ex);
            }
        }
        finally
        {
            // IPC is torn down first so pending requests are cancelled before the process object
            // is released.
            DisconnectIpc();

            // Handlers are unhooked before Dispose so a late Exited or stderr callback cannot
            // touch a disposed or replaced process.
            _process.ErrorDataReceived -= OnErrorDataReceived;
            _process.Exited -= OnExited;
            _process.Dispose();
            _process = null;
            _isStopping = false;
            IsPaused = false;
        }
    }

    /// <summary>
    /// Fire-and-forget command: IsPaused is updated even if the write was silently dropped, so it
    /// reflects the request and not mpv's confirmed state.
    /// </summary>
    public async Task SetPausedAsync(bool isPaused, CancellationToken cancellationToken = default)
    {
        if (!IsPlaying)
        {
            return;
        }

        await SendCommandAsync(["set_property", "pause", isPaused], cancellationToken);
        IsPaused = isPaused;
    }

    public async Task SetVolumeAsync(int volume, CancellationToken cancellationToken = default)
    {
        if (!IsPlaying)
        {
            return;
        }

        // The value is clamped to 0–100, the same range as the startup --volume option.
        await SendCommandAsync(["set_property", "volume", Math.Clamp(volume, 0, 100)], cancellationToken);
    }

    public async Task ToggleFullscreenAsync(CancellationToken cancellationToken = default)
    {
        if (!IsPlaying)
        {
            return;
        }

        await SendCommandAsync(["cycle", "fullscreen"], cancellationToken);
    }

    /// <summary>
    /// Throws rather than returning silently so the UI can tell the user no screenshot was taken.
    /// The "video" flag captures the video frame without OSD or subtitles.
    /// </summary>
    public async Task SaveScreenshotAsync(string filePath, CancellationToken cancellationToken = default)
    {
        if (!IsPlaying)
        {
            throw new InvalidOperationException("Najpierw uruchom kanał, potem zapisz obraz.");
        }

        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await SendCommandAsync(["screenshot-to-file", filePath, "video"], cancellationToken);
        _logger.LogInfo($"Screenshot saved: {filePath}");
    }

    /// <summary>
    /// The absolute-percent seek to 100 moves to the newest buffered position of a live stream.
    /// </summary>
    public async Task SeekToLiveEdgeAsync(CancellationToken cancellationToken = default)
    {
        if (!IsPlaying)
        {
            return;
        }

        // Seek to highest known position (jump to live edge)
        await SendCommandAsync(["seek", 100, "absolute-percent"], cancellationToken);
    }

    public async Task SeekRelativeAsync(double seconds, CancellationToken cancellationToken = default)
    {
        if (!IsPlaying)
        {
            return;
        }
        // The "exact" flag asks mpv for a precise seek instead of snapping to a keyframe.
        await SendCommandAsync(["seek", seconds, "relative", "exact"], cancellationToken);
    }

    public async Task SeekAbsoluteAsync(double seconds, CancellationToken cancellationToken = default)
    {
        if (!IsPlaying)
        {
            return;
        }
        await SendCommandAsync(["seek", seconds, "absolute", "exact"], cancellationToken);
    }

    public async Task SeekVodAsync(double seconds, CancellationToken cancellationToken = default)
    {
        if (!IsPlaying)
        {
            return;
        }

        // Negative targets are clamped to the start. The seek uses mpv's default precision, unlike
        // the exact seeks above.
        var targetSeconds = Math.Max(0, seconds);
        await SendCommandAsync(["seek", targetSeconds, "absolute"], cancellationToken);
        // A seek here should also resume playback if the player was paused. IsPaused tracks only
        // pauses set through this class, so it is cleared with the resume.
        if (IsPaused)
        {
            await SendCommandAsync(["set_property", "pause", false], cancellationToken);
            IsPaused = false;
        }
    }

    /// <summary>
    /// Returns null when mpv is not reachable, does not answer within 2.5 s, or reports the
    /// property as null (e.g. nothing loaded yet).
    /// </summary>
    public Task<double?> GetTimePositionAsync(CancellationToken cancellationToken = default)
    {
        return GetPropertyAsync<double?>("time-pos", cancellationToken);
    }

    public Task<double?> GetDurationAsync(CancellationToken cancellationToken = default)
    {
        return GetPropertyAsync<double?>("duration", cancellationToken);
    }

    /// <summary>
    /// Both dimensions are needed. If either is null, the video filter chain is cleared. Otherwise
    /// it is replaced by a single scale filter, e.g. 1280 and 720 give "scale=1280:720".
    /// </summary>
    public async Task SetVideoScaleAsync(int? width, int? height, CancellationToken cancellationToken = default)
    {
        if (!IsPlaying)
        {
            return;
        }
        if (!width.HasValue || !height.HasValue)
        {
            await SendCommandAsync(["vf", "clr", ""], cancellationToken);
            return;
        }

        await SendCommandAsync(["vf", "set", $"scale={width.Value}:{height.Value}"], cancellationToken);
    }

    public async Task SetDeinterlaceAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        if (!IsPlaying)
        {
            return;
        }

        await SendCommandAsync(["set_property", "deinterlace", enabled], cancellationToken);
    }

    public async Task SetHardwareDecodingAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        if (!IsPlaying)
        {
            return;
        }

        await SendCommandAsync(["set_property", "hwdec", enabled ? "auto-safe" : "no"], cancellationToken);
    }

    /// <summary>
    /// mpv's stream-record property dumps the incoming stream to the path; StopRecordingAsync ends
    /// it by setting an empty string.
    /// </summary>
    public async Task StartRecordingAsync(string filePath, CancellationToken cancellationToken = default)
    {
        if (!IsPlaying)
        {
            throw new InvalidOperationException("Najpierw uruchom kanał, potem włącz nagrywanie.");
        }

        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await SendCommandAsync(["set_property", "stream-record", filePath], cancellationToken);
        _logger.LogInfo($"Recording started: {filePath}");
    }

    public async Task StopRecordingAsync(CancellationToken cancellationToken = default)
    {
        if (!IsPlaying)
        {
            return;
        }

        await SendCommandAsync(["set_property", "stream-record", string.Empty], cancellationToken);
        _logger.LogInfo("Recording stopped.");
    }

    /// <summary>
    /// Makes five sequential IPC round trips, each bounded by the 2.5 s request timeout, and joins
    /// whatever values came back.
    /// </summary>
    public async Task<string> GetPlaybackStatsAsync(CancellationToken cancellationToken = default)
    {
        if (!IsPlaying)
        {
            return "Player nieaktywny";
        }

        var fps = await GetPropertyAsync<double?>("estimated-vf-fps", cancellationToken);
        var videoBitrate = await GetPropertyAsync<double?>("video-bitrate", cancellationToken);
        var audioBitrate = await GetPropertyAsync<double?>("audio-bitrate", cancellationToken);
        var cacheDuration = await GetPropertyAsync<double?>("demuxer-cache-duration", cancellationToken);
        var selectedHlsBitrate = await GetSelectedHlsBitrateAsync(cancellationToken);
        // Missing bitrates count as zero, e.g. 3,000,000 video plus 128,000 audio bits/s gives
        // 3128 kb/s.
        var sourceKbps = ((videoBitrate ?? 0) + (audioBitrate ?? 0)) / 1000.0;

        var parts = new List<string>();
        if (selectedHlsBitrate is > 0)
        {
            parts.Add($"HLS {selectedHlsBitrate.Value / 1000.0:N0} kb/s");
        }

        if (sourceKbps > 0)
        {
            parts.Add($"src {sourceKbps:N0} kb/s");
        }

        if (fps is > 0)
        {
            parts.Add($"{fps.Value:N1} fps");
        }

        // Zero is shown, because an empty cache is still meaningful information.
        if (cacheDuration is >= 0)
        {
            parts.Add($"cache {cacheDuration.Value:N1}s");
        }

        return parts.Count == 0
            ? "Brak danych mpv"
            : string.Join("  |  ", parts);
    }

    /// <summary>
    /// Both lists come from mpv's track-list property, filtered by its "type" field.
    /// </summary>
    public Task<IReadOnlyList<PlayerTrackOption>> GetAudioTracksAsync(CancellationToken cancellationToken = default)
        => GetTracksByTypeAsync("audio", cancellationToken);

    public Task<IReadOnlyList<PlayerTrackOption>> GetSubtitleTracksAsync(CancellationToken cancellationToken = default)
        => GetTracksByTypeAsync("sub", cancellationToken);

    public async Task SetAudioTrackAsync(int trackId, CancellationToken cancellationToken = default)
    {
        if (!IsPlaying)
        {
            return;
        }

        await SendCommandAsync(["set_property", "aid", trackId], cancellationToken);
    }

    public async Task SetSubtitleTrackAsync(int? trackId, CancellationToken cancellationToken = default)
    {
        if (!IsPlaying)
        {
            return;
        }

        // A null or negative id turns subtitles off with "no" instead of selecting a track.
        if (trackId is null or < 0)
        {
            await SendCommandAsync(["set_property", "sid", "no"], cancellationToken);
            return;
        }

        await SendCommandAsync(["set_property", "sid", trackId.Value], cancellationToken);
    }

    public async Task AddExternalSubtitleAsync(string filePath, CancellationToken cancellationToken = default)
    {
        if (!IsPlaying)
        {
            throw new InvalidOperationException("Najpierw uruchom film, potem dodaj napisy.");
        }

        // Checked here because a missing file would otherwise only fail inside mpv, with no error
        // returned to the caller.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            throw new FileNotFoundException("Nie znaleziono pliku napisów.", filePath);
        }

        await SendCommandAsync(["sub-add", filePath], cancellationToken);
    }

    /// <summary>
    /// Turns mpv's track-list reply into labelled options of one type. Any missing, failed or
    /// malformed reply gives an empty list.
    /// </summary>
    private async Task<IReadOnlyList<PlayerTrackOption>> GetTracksByTypeAsync(string trackType, CancellationToken cancellationToken)
    {
        if (!IsPlaying)
        {
            return Array.Empty<PlayerTrackOption>();
        }

        var response = await SendCommandWithResponseAsync(["get_property", "track-list"], cancellationToken);
        if (response is null || !response.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<PlayerTrackOption>();
        }

        var tracks = new List<PlayerTrackOption>();
        foreach (var element in data.EnumerateArray())
        {
            // Tracks of another type, or without an integer id, are skipped because they could not
            // be selected by id later.
            if (!element.TryGetProperty("type", out var typeElement) ||
                !string.Equals(typeElement.GetString(), trackType, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!element.TryGetProperty("id", out var idElement) || !idElement.TryGetInt32(out var id))
            {
                continue;
            }

            var title = element.TryGetProperty("title", out var titleElement) ? titleElement.GetString() : null;
            var language = element.TryGetProperty("lang", out var langElement) ? langElement.GetString() : null;
            var selected = element.TryGetProperty("selected", out var selectedElement) && selectedElement.ValueKind == JsonValueKind.True;
            var external = element.TryGetProperty("external", out var externalElement) && externalElement.ValueKind == JsonValueKind.True;
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(title))
            {
                parts.Add(title.Trim());
            }

            if (!string.IsNullOrWhiteSpace(language))
            {
                parts.Add(language.Trim());
            }

            if (external)
            {
                parts.Add("zewn.");
            }

            // Example: title "English", lang "eng", external gives "English | eng | zewn."; a
            // selected track gets a "* " prefix; with no title or language it falls back to e.g.
            // "audio #2".
            var label = parts.Count == 0 ? $"{trackType} #{id}" : string.Join(" | ", parts);
            if (selected)
            {
                label = $"* {label}";
            }

            tracks.Add(new PlayerTrackOption
            {
                Id = id,
                Label = label,
                Type = trackType
            });
        }

        return tracks;
    }

    /// <summary>
    /// Returns the hls-bitrate of the first selected video track that has a numeric value, or null
    /// when there is none or the request failed.
    /// </summary>
    private async Task<double?> GetSelectedHlsBitrateAsync(CancellationToken cancellationToken)
    {
        var response = await SendCommandWithResponseAsync(["get_property", "track-list"], cancellationToken);
        if (response is null || !response.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (var element in data.EnumerateArray())
        {
            if (!element.TryGetProperty("type", out var typeElement) ||
                !string.Equals(typeElement.GetString(), "video", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!element.TryGetProperty("selected", out var selectedElement) || selectedElement.ValueKind != JsonValueKind.True)
            {
                continue;
            }

            if (!element.TryGetProperty("hls-bitrate", out var bitrateElement) ||
                bitrateElement.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            {
                continue;
            }

            if (bitrateElement.TryGetDouble(out var bitrate))
            {
                return bitrate;
            }
        }

        return null;
    }

    /// <summary>
    /// Goes through StopAsync, so disposal waits for any running PlayAsync or StopAsync to release
    /// the lifecycle lock.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }

    /// <summary>
    /// Sends without a request_id, so mpv's reply has no matching waiter and the reader loop
    /// discards it.
    /// </summary>
    private Task SendCommandAsync(object?[] command, CancellationToken cancellationToken)
    {
        return WriteIpcAsync(new { command }, cancellationToken);
    }

    /// <summary>
    /// Writes one JSON line to mpv. Pipe errors and cancellation are swallowed, so a command to a
    /// dead or missing pipe is a silent no-op.
    /// </summary>
    private async Task WriteIpcAsync(object message, CancellationToken cancellationToken)
    {
        // Reads the field once into a local, so a concurrent DisconnectIpc that nulls it cannot
        // cause a null reference halfway through.
        var pipe = _ipcPipe;
        if (pipe is null || !pipe.IsConnected)
        {
            return;
        }

        // mpv's IPC is line-based, so the trailing newline marks the end of the message, e.g.
        // {"command":["cycle","fullscreen"]} plus "\n".
        var payload = JsonSerializer.Serialize(message) + "\n";
        var bytes = Encoding.UTF8.GetBytes(payload);

        await _ipcWriteLock.WaitAsync(cancellationToken);
        try
        {
            await pipe.WriteAsync(bytes, cancellationToken);
            await pipe.FlushAsync(cancellationToken);
        }
        catch (Exception ex)
            when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
            return;
        }
        finally
        {
            _ipcWriteLock.Release();
        }
    }

    /// <summary>
    /// The reply is disposed here once "data" is deserialized. Null, missing data or an
    /// undeserializable timeout give default(T), which is null for the nullable types used.
    /// </summary>
    private async Task<T?> GetPropertyAsync<T>(string propertyName, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await SendCommandWithResponseAsync(["get_property", propertyName], cancellationToken);
            if (response is null ||
                !response.RootElement.TryGetProperty("data", out var data) ||
                data.ValueKind == JsonValueKind.Null)
            {
                return default;
            }

            return data.Deserialize<T>();
        }
        catch (TimeoutException)
        {
            return default;
        }
    }

    /// <summary>
    /// Polls up to 20 times, each poll bounded by the 2.5 s request timeout plus 100 ms. Any reply
    /// to the idle-active query counts as ready, and the method returns normally even if none came.
    /// </summary>
    private async Task WaitForIpcReadyAsync(CancellationToken cancellationToken)
    {
        for (var attempt = 0; attempt < 20; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_ipcPipe?.IsConnected == true &&
                await SendCommandWithResponseAsync(["get_property", "idle-active"], cancellationToken) is not null)
            {
                return;
            }

            await Task.Delay(100, cancellationToken);
        }
    }

    /// <summary>
    /// Retries the connection because mpv creates its pipe server some time after the process
    /// starts. The budget is 30 attempts of up to 200 ms plus a 100 ms pause each.
    /// </summary>
    private async Task ConnectIpcAsync(CancellationToken cancellationToken)
    {
        if (_pipeName is null)
        {
            return;
        }

        var pipeClient = new NamedPipeClientStream(
            ".",
            _pipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous);

        for (var attempt = 0; attempt < 30; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                await pipeClient.ConnectAsync(200, cancellationToken);
                break;
            }
            catch (TimeoutException)
            {
                // A timeout or IOException (pipe not created yet or busy) just waits and retries;
                // cancellation propagates to PlayAsync.
                await Task.Delay(100, cancellationToken);
            }
            catch (IOException)
            {
                await Task.Delay(100, cancellationToken);
            }
        }

        // On failure only an error is logged, and _ipcPipe stays null, so later commands and
        // queries become no-ops or return null.
        if (!pipeClient.IsConnected)
        {
            await pipeClient.DisposeAsync();
            _logger.LogError("mpv IPC pipe did not become available.");
            return;
        }

        _ipcPipe = pipeClient;
        // leaveOpen keeps the pipe alive when the reader is disposed, because DisconnectIpc
        // disposes the pipe separately. bufferSize -1 selects the default buffer.
        _ipcReader = new StreamReader(pipeClient, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: -1, leaveOpen: true);
        _ipcReaderCts = new CancellationTokenSource();
        var readerToken = _ipcReaderCts.Token;
        // The reader runs on the thread pool with its own token source, which DisconnectIpc
        // cancels independently of any caller token.
        _ipcReaderTask = Task.Run(() => IpcReaderLoopAsync(readerToken), readerToken);
    }

    /// <summary>
    /// Reads mpv's replies and events line by line until cancellation or end of stream, handing
    /// replies with a known request_id to their waiters.
    /// </summary>
    private async Task IpcReaderLoopAsync(CancellationToken cancellationToken)
    {
        var reader = _ipcReader;
        if (reader is null)
        {
            return;
        }

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var line = await reader.ReadLineAsync(cancellationToken);
                // Null means mpv closed its end of the pipe, usually because it exited.
                if (line is null)
                {
                    break;
                }

                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                JsonDocument document;
                try
                {
                    document = JsonDocument.Parse(line);
                }
                catch (JsonException)
                {
                    // A malformed line is skipped so one bad message does not end the loop.
                    continue;
                }

                if (document.RootElement.TryGetProperty("request_id", out var reqIdElement) &&
                    reqIdElement.TryGetInt32(out var requestId) &&
                    _pendingRequests.TryRemove(requestId, out var tcs))
                {
                    // Ownership of the JsonDocument moves to the waiting requester, which must
                    // dispose it. If the waiter already timed out, TrySetResult fails and the
                    // document is not disposed here.
                    tcs.TrySetResult(document);
                }
                else
                {
                    // Events and replies without a waiter, including those to fire-and-forget
                    // commands, are disposed right away.
                    document.Dispose();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Expected during shutdown.
        }
        catch (Exception ex)
        {
            _logger.LogError("mpv IPC reader loop ended.", ex);
        }
        finally
        {
            // Runs however the loop ends, so no requester waits for the full timeout on a pipe
            // that can no longer answer.
            FailPendingRequests();
        }
    }

    /// <summary>
    /// Tears down IPC in a fixed order: stop the reader, release waiters, then dispose the reader,
    /// pipe and token source. Each step is guarded so one failure does not skip the rest. The
    /// reader task is not awaited.
    /// </summary>
    private void DisconnectIpc()
    {
        try
        {
            _ipcReaderCts?.Cancel();
        }
        catch
        {
            // Ignored.
        }

        FailPendingRequests();

        try
        {
            _ipcReader?.Dispose();
        }
        catch
        {
            // Ignored.
        }

        try
        {
            _ipcPipe?.Dispose();
        }
        catch
        {
            // Ignored.
        }

        try
        {
            _ipcReaderCts?.Dispose();
        }
        catch
        {
            // Ignored.
        }

        _ipcReader = null;
        _ipcPipe = null;
        _ipcReaderCts = null;
        _ipcReaderTask = null;
    }

    /// <summary>
    /// Copies the keys first so entries can be removed while iterating. Cancelled waiters make
    /// SendCommandWithResponseAsync return null.
    /// </summary>
    private void FailPendingRequests()
    {
        foreach (var key in _pendingRequests.Keys.ToList())
        {
            if (_pendingRequests.TryRemove(key, out var tcs))
            {
                tcs.TrySetCanceled();
            }
        }
    }

    /// <summary>
    /// Empty, "auto", "max" and every unrecognized value map to "max", so the result is never
    /// empty; e.g. " 800K" becomes "800000".
    /// </summary>
    private static string NormalizeHlsBitrate(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "min" => "min",
            "800k" => "800000",
            "1500k" => "1500000",
            "2000k" => "2000000",
            "3000k" => "3000000",
            "4000k" => "4000000",
            "max" or "auto" or "" => "max",
            _ => "max"
        };
    }

    /// <summary>
    /// A configured path is trimmed and stripped of surrounding quotes; otherwise a folder under
    /// the user's local application data is used.
    /// </summary>
    private static string ResolveTimeshiftDirectory(string? configuredPath)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            return configuredPath.Trim().Trim('"');
        }

        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(appData, "CRAZY IPTV", "Timeshift");
    }

    /// <summary>
    /// Timeshift minutes are clamped to 5–180, e.g. 2 gives 300 s and 240 gives 10800 s. With
    /// timeshift off, a fixed 180 s back-buffer is kept.
    /// </summary>
    private static int GetLiveSeekCacheSeconds(AppConfig config)
    {
        return config.TimeshiftEnabled
            ? Math.Clamp(config.TimeshiftMinutes, 5, 180) * 60
            : 180;
    }

    /// <summary>
    /// Assumes about 8 GiB per hour, rounded up and kept within 1–24 GiB, e.g. 3 min gives 1GiB, 30
    /// min gives 4GiB and 180 min gives 24GiB.
    /// </summary>
    private static string EstimateTimeshiftCacheLimit(int minutes)
    {
        var estimatedGiB = Math.Clamp((int)Math.Ceiling(Math.Clamp(minutes, 3, 180) / 60.0 * 8.0), 1, 24);
        return $"{estimatedGiB}GiB";
    }

    /// <summary>
    /// Sends a command with a fresh request_id and waits up to 2.5 s for the matching reply.
    /// Returns null on no pipe, timeout, cancellation or error.
    /// </summary>
    private async Task<JsonDocument?> SendCommandWithResponseAsync(
        object?[] command,
        CancellationToken cancellationToken)
    {
        var pipe = _ipcPipe;
        if (pipe is null || !pipe.IsConnected)
        {
            return null;
        }

        var requestId = Interlocked.Increment(ref _ipcRequestId);
        var tcs = new TaskCompletionSource<JsonDocument>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before writing, so a fast reply from mpv always finds its waiter.
        _pendingRequests[requestId] = tcs;

        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(2500));
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

        try
        {
            await WriteIpcAsync(new { command, request_id = requestId }, linkedCts.Token);
            // Registered after the write; if the token is already cancelled, the callback runs at
            // once and the await below ends immediately.
            await using var registration = linkedCts.Token.Register(static state =>
            {
                ((TaskCompletionSource<JsonDocument>)state!).TrySetCanceled();
            }, tcs).ConfigureAwait(false);

            return await tcs.Task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError("mpv IPC request failed.", ex);
            return null;
        }
        finally
        {
            // Removes the entry on every exit path, so timed-out requests do not stay in the
            // dictionary.
            _pendingRequests.TryRemove(requestId, out _);
        }
    }

    /// <summary>
    /// Builds an ordered candidate list (configured path, app folder and nearby folders, bundled
    /// copy, common install folders) and then scans PATH. The first file that exists and has a
    /// matching architecture wins.
    /// </summary>
    private string? ResolveMpvPath(string? configuredPath)
    {
        var candidates = new List<string?>();
        _lastMpvProbeError = null;

        // The bare name "mpv" means "search for it", so it is not treated as a path.
        if (!string.IsNullOrWhiteSpace(configuredPath) &&
            !string.Equals(configuredPath.Trim(), "mpv", StringComparison.OrdinalIgnoreCase))
        {
            candidates.Add(configuredPath.Trim().Trim('"'));
        }

        candidates.Add(Path.Combine(AppContext.BaseDirectory, "mpv.exe"));
        candidates.Add(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "mpv.exe")));
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "Tools", "mpv", "mpv.exe"));

        // Runs on every resolve. When a bundled copy exists, it is written out before any
        // candidate is probed.
        var extractedMpv = ExtractBundledMpv();
        if (!string.IsNullOrWhiteSpace(extractedMpv))
        {
            candidates.Add(extractedMpv);
        }

        candidates.Add(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft",
            "WinGet",
            "Packages",
            "mpv.net_mpv.net_Microsoft.Winget.Source_8wekyb3d8bbwe",
            "mpv.exe"));
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "mpv", "mpv.exe"));
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "mpv", "mpv.exe"));

        foreach (var candidate in candidates.Where(candidate => !string.IsNullOrWhiteSpace(candidate)))
        {
            if (File.Exists(candidate!))
            {
                if (IsCompatibleExecutable(candidate!, out var incompatibleReason))
                {
                    return candidate;
                }

                // Keeps searching after an architecture mismatch; only the last rejection reason
                // is kept for the error message.
                _lastMpvProbeError = incompatibleReason;
            }
        }

        var pathEnv = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (var segment in pathEnv.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var fullPath = Path.Combine(segment.Trim(), "mpv.exe");
            if (File.Exists(fullPath))
            {
                if (IsCompatibleExecutable(fullPath, out var incompatibleReason))
                {
                    return fullPath;
                }

                _lastMpvProbeError = incompatibleReason;
            }
        }

        // When nothing matched, a configured value other than "mpv" is returned as-is, so the
        // launch attempt surfaces the problem instead of the not-found message.
        return string.Equals(configuredPath?.Trim(), "mpv", StringComparison.OrdinalIgnoreCase)
            ? null
            : configuredPath;
    }

    /// <summary>
    /// Copies an embedded mpv.exe resource to the user's local application data, if the assembly
    /// contains one. An existing file of the same byte length is reused instead of rewritten.
    /// </summary>
    private string? ExtractBundledMpv()
    {
        try
        {
            using var resource = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("mpv.exe");
            if (resource is null)
            {
                return null;
            }

            var toolsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CRAZY IPTV",
                "Tools",
                "mpv");
            Directory.CreateDirectory(toolsDir);

            var targetPath = Path.Combine(toolsDir, "mpv.exe");
            if (File.Exists(targetPath) && new FileInfo(targetPath).Length == resource.Length)
            {
                return targetPath;
            }

            using var targetStream = File.Create(targetPath);
            resource.CopyTo(targetStream);
            return targetPath;
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot extract bundled mpv.exe.", ex);
            return null;
        }
    }

    /// <summary>
    /// Unreadable headers and unknown machine types count as compatible, so only a recognized
    /// mismatch rejects a file. Example: an x86 binary (0x14C) in an X64 process is rejected with a
    /// message naming both.
    /// </summary>
    private static bool IsCompatibleExecutable(string filePath, out string? reason)
    {
        reason = null;
        var machine = ReadPeMachine(filePath);
        if (machine is null)
        {
            return true;
        }

        var runtime = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture;

        var compatible = machine switch
        {
            0x8664 => runtime == System.Runtime.InteropServices.Architecture.X64,
            0x14C => runtime == System.Runtime.InteropServices.Architecture.X86,
            0xAA64 => runtime == System.Runtime.InteropServices.Architecture.Arm64,
            _ => true
        };

        if (!compatible)
        {
            reason = $"Znaleziono mpv.exe, ale ma architekturę {MachineName(machine.Value)}, a aplikacja działa jako {runtime}.";
        }

        return compatible;
    }

    /// <summary>
    /// Follows the PE/COFF layout: offset 60 of the DOS header holds the PE header offset, and the
    /// machine field follows the 4-byte PE signature. Any read error gives null.
    /// </summary>
    private static ushort? ReadPeMachine(string filePath)
    {
        try
        {
            using var stream = File.OpenRead(filePath);
            using var reader = new BinaryReader(stream);

            stream.Seek(60, SeekOrigin.Begin);
            var peHeaderOffset = reader.ReadInt32();
            stream.Seek(peHeaderOffset + 4, SeekOrigin.Begin);
            return reader.ReadUInt16();
        }
        catch
        {
            return null;
        }
    }

    private static string MachineName(ushort machine)
    {
        return machine switch
        {
            0x14C => "x86",
            0x8664 => "x64",
            0xAA64 => "ARM64",
            0x1C0 => "ARM",
            _ => $"0x{machine:X4}"
        };
    }

    /// <summary>
    /// Runs on a background thread for each stderr line. Every line is logged after redaction, and
    /// lines containing failure keywords also trigger a one-time failure report.
    /// </summary>
    private void OnErrorDataReceived(object sender, DataReceivedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(e.Data))
        {
            return;
        }

        var safeMessage = RedactSensitiveText(e.Data);
        _logger.LogError($"mpv: {safeMessage}");

        var lowerMessage = e.Data.ToLowerInvariant();
        if (lowerMessage.Contains("failed", StringComparison.OrdinalIgnoreCase) ||
            lowerMessage.Contains("error", StringComparison.OrdinalIgnoreCase) ||
            lowerMessage.Contains("no such file", StringComparison.OrdinalIgnoreCase))
        {
            ReportPlaybackFailure($"mpv: {safeMessage}");
        }
    }

    /// <summary>
    /// Exits during an intentional stop and exits with code 0 are not reported; any other exit code
    /// produces a user-facing failure message.
    /// </summary>
    private void OnExited(object? sender, EventArgs e)
    {
        if (_isStopping)
        {
            return;
        }

        if (sender is Process process && process.ExitCode != 0)
        {
            var message = $"mpv zakonczyl prace z kodem {process.ExitCode}.";
            _logger.LogError(message);
            ReportPlaybackFailure($"Kanal nie dal sie odtworzyc. Stream moze byc niedostepny albo chwilowo uszkodzony. ({message})");
        }
    }

    /// <summary>
    /// ErrorOccurred is raised from process event threads, so subscribers may be called off the UI
    /// thread.
    /// </summary>
    private void ReportPlaybackFailure(string message)
    {
        if (_isStopping || _reportedPlaybackFailure)
        {
            return;
        }

        _reportedPlaybackFailure = true;
        ErrorOccurred?.Invoke(this, message);
    }

    private static string RedactSensitiveText(string value)
    {
        var redacted = System.Text.RegularExpressions.Regex.Replace(
            value,
            @"(username=)[^&\s]+",
            "$1***",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        redacted = System.Text.RegularExpressions.Regex.Replace(
            redacted,
            @"(password=)[^&\s]+",
            "$1***",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        redacted = System.Text.RegularExpressions.Regex.Replace(
            redacted,
            @"(/live/)[^/\s]+/[^/\s]+/",
            "$1***/***/",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        redacted = System.Text.RegularExpressions.Regex.Replace(
            redacted,
            @"(/movie/)[^/\s]+/[^/\s]+/",
            "$1***/***/",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        return System.Text.RegularExpressions.Regex.Replace(
            redacted,
            @"(/series/)[^/\s]+/[^/\s]+/",
            "$1***/***/",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }
}
