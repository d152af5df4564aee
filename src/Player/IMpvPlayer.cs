/*
 * Async control surface for an embedded mpv-style player. PlayAsync takes the stream URL, a native
 * window handle to draw into, the app configuration and optional launch options. The other members
 * pause, seek, scale, switch tracks, record and query playback. IsPlaying and IsPaused expose the
 * current state, and ErrorOccurred reports failures as plain strings. It extends IAsyncDisposable,
 * so an owner ends its use with DisposeAsync. Every operation takes an optional cancellation token
 * that defaults to none.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IptvWpf.Models;

namespace IptvWpf.Player;

public interface IMpvPlayer : IAsyncDisposable
{
    event EventHandler<string>? ErrorOccurred;

    bool IsPlaying { get; }

    bool IsPaused { get; }

    /// <summary>
    /// This is a settable property, separate from the config passed to PlayAsync.
    /// </summary>
    string? HttpProxyUrl { get; set; }

    /// <summary>
    /// The window handle is a native-sized integer. launchOptions defaults to null, so callers may
    /// leave it out.
    /// </summary>
    Task PlayAsync(
        string streamUrl,
        nint hostWindowHandle,
        AppConfig config,
        CancellationToken cancellationToken = default,
        PlaybackLaunchOptions? launchOptions = null);

    Task StopAsync(CancellationToken cancellationToken = default);

    Task SetPausedAsync(bool isPaused, CancellationToken cancellationToken = default);

    Task SetVolumeAsync(int volume, CancellationToken cancellationToken = default);

    Task ToggleFullscreenAsync(CancellationToken cancellationToken = default);

    Task SaveScreenshotAsync(string filePath, CancellationToken cancellationToken = default);

    Task SeekToLiveEdgeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Seeking has four entry points: to the live edge, by a relative offset, to an absolute
    /// position in seconds, and a dedicated one for VOD. Callers pick one by content type.
    /// </summary>
    Task SeekRelativeAsync(double seconds, CancellationToken cancellationToken = default);

    Task SeekAbsoluteAsync(double seconds, CancellationToken cancellationToken = default);

    Task SeekVodAsync(double seconds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Both position and duration return a nullable double, so callers must handle a missing value.
    /// </summary>
    Task<double?> GetTimePositionAsync(CancellationToken cancellationToken = default);

    Task<double?> GetDurationAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Width and height are each nullable and are passed on their own.
    /// </summary>
    Task SetVideoScaleAsync(int? width, int? height, CancellationToken cancellationToken = default);

    Task SetDeinterlaceAsync(bool enabled, CancellationToken cancellationToken = default);

    Task SetHardwareDecodingAsync(bool enabled, CancellationToken cancellationToken = default);

    Task StartRecordingAsync(string filePath, CancellationToken cancellationToken = default);

    Task StopRecordingAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PlayerTrackOption>> GetAudioTracksAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PlayerTrackOption>> GetSubtitleTracksAsync(CancellationToken cancellationToken = default);

    Task SetAudioTrackAsync(int trackId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The track id is nullable here but required in SetAudioTrackAsync.
    /// </summary>
    Task SetSubtitleTrackAsync(int? trackId, CancellationToken cancellationToken = default);

    Task AddExternalSubtitleAsync(string filePath, CancellationToken cancellationToken = default);

    Task<string> GetPlaybackStatsAsync(CancellationToken cancellationToken = default);
}
