using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using IptvWpf.Models;
using IptvWpf.Player;
using IptvWpf.Tests.Support;

namespace IptvWpf.Tests;

/// <summary>
/// Playback through the controller App.OnStartup creates, with Debian's mpv behind the launcher
/// stand-in stubs/mpv/mpv, and stream addresses built by XtreamApiService against the stand-in.
/// </summary>
public class PlayerTests
{
    [Fact]
    public async Task LiveChannel_PlaysRecordsTakesPicturesAndSwitchesToHlsWithBitrateLimit()
    {
        using var app = await StartAppAsync();
        var folder = Directory.CreateTempSubdirectory("player-").FullName;
        var channel = (int)app.Items("live_streams").First()["stream_id"]!;
        await using var player = new MpvPlayerController(app.Logger);

        await player.PlayAsync(app.Api.BuildStreamUrl(app.Config, channel), nint.Zero, app.Config);
        Assert.True(player.IsPlaying);
        // A position past 0.5 s shows that frames are being decoded, not only that the process
        // started.
        await Until(() => player.GetTimePositionAsync(), position => position > 0.5);

        var stats = await Until(() => player.GetPlaybackStatsAsync(), text => text.Contains("src ") && text.Contains("cache "));
        // The stats text must start with the source bitrate in kb/s.
        Assert.Matches(@"^src \S+ kb/s", stats);

        await player.SetVolumeAsync(150);
        await player.SetDeinterlaceAsync(true);
        await player.SetHardwareDecodingAsync(false);
        // The requested volume of 150 must end up as 100 in mpv.
        await Until(() => ReadMpvAsync("volume"), volume => volume.GetDouble() == 100);
        await Until(() => ReadMpvAsync("deinterlace"), deinterlace => deinterlace.ValueKind == JsonValueKind.True);
        await Until(() => ReadMpvAsync("hwdec"), hwdec => hwdec.GetString() == "no");

        // Screenshots go into a folder that does not exist yet; their size shows the video scale.
        var shots = Path.Combine(folder, "shots");
        // Screenshots follow the size at which mpv renders the video; with no scale set this clip
        // gives 128x72.
        Assert.Equal("128x72", await ScreenshotSizeAsync(player, shots));
        await player.SetVideoScaleAsync(64, 36);
        await Until(() => ScreenshotSizeAsync(player, shots), size => size == "64x36");
        // Null width and height clear the scale and bring back the original size.
        await player.SetVideoScaleAsync(null, null);
        await Until(() => ScreenshotSizeAsync(player, shots), size => size == "128x72");

        var recording = Path.Combine(folder, "recordings", "live.ts");
        await player.StartRecordingAsync(recording);
        // mpv's recorder writes nothing before it holds 16 video frames, over 3 s of this 5 fps clip.
        await Task.Delay(6000);
        await player.StopRecordingAsync();
        // An MPEG-TS file is a run of 188-byte packets, each starting with the sync byte 0x47;
        // waiting for more than 20 packets and checking offsets 0, 188 and 188*20 confirms a
        // packet-aligned transport stream.
        var recorded = await Until(async () => File.Exists(recording) ? await File.ReadAllBytesAsync(recording) : [], bytes => bytes.Length > 188 * 20);
        Assert.All(new[] { 0, 188, 188 * 20 }, offset => Assert.Equal(0x47, recorded[offset]));

        // The second variant of the playlist is the 1200 kb/s one; with an 800 kb/s limit the
        // first is played, whose audio tracks come first (1 and 2, then 3 and 4).
        app.Config.StreamFormat = StreamFormat.Hls;
        app.Config.HlsBitrate = "800k";
        // The same controller gets a new URL, so PlayAsync replaces the running stream, this time
        // with the HLS playlist.
        await player.PlayAsync(app.Api.BuildStreamUrl(app.Config, channel), nint.Zero, app.Config);
        var tracks = await Until(() => player.GetAudioTracksAsync(), list => list.Count == 4 && list.Any(track => track.Label.StartsWith("* ")));
        // The selected track is marked with a leading "* "; track 1 being selected shows that the
        // lower-bitrate variant was chosen.
        Assert.Equal(1, tracks.Single(track => track.Label.StartsWith("* ")).Id);

        await player.StopAsync();
        Assert.False(player.IsPlaying);
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public async Task Film_StartsAtPositionPausesSeeksAndSwitchesTracks()
    {
        using var app = await StartAppAsync();
        var film = app.Items("films").First();
        var url = app.Api.BuildMovieUrl(app.Config, (int)film["stream_id"]!, film["container_extension"]?.ToString());
        await using var player = new MpvPlayerController(app.Logger);

        // The stopwatch bounds how far playback could have run if the start position were ignored.
        var clock = Stopwatch.StartNew();
        await player.PlayAsync(url, nint.Zero, app.Config, launchOptions: new PlaybackLaunchOptions { IsVod = true, StartSeconds = 4 });
        await player.SetPausedAsync(true);
        Assert.True(player.IsPaused);
        // Played from 0 it could not be past the time spent; from 4 s it lands on a keyframe at
        // most a second (one GOP of the clip) later.
        var start = await Until(() => player.GetTimePositionAsync(), position => position >= 3.9);
        // Upper bound: the 4 s start plus one GOP of about 1 s and 0.2 s of slack, plus any time
        // already spent.
        Assert.InRange(start!.Value, 3.9, 5.2 + clock.Elapsed.TotalSeconds);
        Assert.InRange((await player.GetDurationAsync())!.Value, 9.5, 10.5);
        await Task.Delay(1000);
        // While paused, the position must stay within 0.3 s across a one-second wait.
        Assert.InRange((await player.GetTimePositionAsync())!.Value, start.Value - 0.3, start.Value + 0.3);

        await player.SeekAbsoluteAsync(1);
        await Until(() => player.GetTimePositionAsync(), position => position is { } at && Math.Abs(at - 1) < 0.3);
        await player.SeekRelativeAsync(2);
        // A relative seek of +2 from 1 s lands near 3 s.
        await Until(() => player.GetTimePositionAsync(), position => position is { } at && Math.Abs(at - 3) < 0.3);

        await player.SetPausedAsync(false);
        Assert.False(player.IsPaused);
        // A position past 3.4 shows playback moved on from 3 after unpausing.
        await Until(() => player.GetTimePositionAsync(), position => position > 3.4);

        // A VOD seek from a pause plays on.
        await player.SetPausedAsync(true);
        await player.SeekVodAsync(6);
        await Until(() => player.GetTimePositionAsync(), position => position > 6.3);

        // The pause button toggles as the view model sends it, from IsPaused; tracks are then
        // switched while paused, before the clip ends.
        await player.SetPausedAsync(!player.IsPaused);
        // The pause is checked in mpv itself, since IsPaused is the value the toggle was computed
        // from.
        await Until(() => ReadMpvAsync("pause"), paused => paused.ValueKind == JsonValueKind.True);
        var pausedAt = (await player.GetTimePositionAsync())!.Value;
        await Task.Delay(500);
        // The window is tighter than before (0.1 s) because the pause is already confirmed in mpv.
        Assert.InRange((await player.GetTimePositionAsync())!.Value, pausedAt - 0.1, pausedAt + 0.1);
        var audio = await player.GetAudioTracksAsync();
        // Labels carry the language, with "* " on the track mpv has selected; the first track
        // starts out selected.
        Assert.Equal(["* pol", "eng"], audio.Select(track => track.Label));
        await player.SetAudioTrackAsync(audio[1].Id);
        // After the switch the marker moves to the second track and leaves the first.
        await Until(() => player.GetAudioTracksAsync(), list => list[1].Label == "* eng" && list[0].Label == "pol");

        Assert.Empty(await player.GetSubtitleTracksAsync());
        var subtitles = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".srt");
        await File.WriteAllTextAsync(subtitles, "1\n00:00:00,000 --> 00:01:00,000\nNapis\n");
        await player.AddExternalSubtitleAsync(subtitles);
        var subtitle = (await Until(() => player.GetSubtitleTracksAsync(), list => list.Count == 1)).Single();
        Assert.StartsWith("* ", subtitle.Label);
        // The label of an added file ends with the suffix the controller gives to added files.
        Assert.EndsWith("zewn.", subtitle.Label);
        // Null turns subtitles off without removing the track, which stays in the list unmarked.
        await player.SetSubtitleTrackAsync(null);
        await Until(() => player.GetSubtitleTracksAsync(), list => !list.Single().Label.StartsWith("* "));
        await player.SetSubtitleTrackAsync(subtitle.Id);
        await Until(() => player.GetSubtitleTracksAsync(), list => list.Single().Label.StartsWith("* "));
        File.Delete(subtitles);
    }

    [Fact]
    public async Task LiveChannel_TimeshiftOnDiskSeeksBackAndReturnsToLive()
    {
        using var app = await StartAppAsync();
        var cache = Directory.CreateTempSubdirectory("timeshift-").FullName;
        app.Config.TimeshiftEnabled = true;
        app.Config.TimeshiftDirectory = cache;
        await using var player = new MpvPlayerController(app.Logger);

        await player.PlayAsync(app.Api.BuildStreamUrl(app.Config, (int)app.Items("live_streams").First()["stream_id"]!), nint.Zero, app.Config);
        // Timeshift writes exactly one cache file into the configured folder once playback starts.
        await Until(() => Task.FromResult(Directory.GetFiles(cache).Length), count => count == 1);
        // Waiting until more than 8 s have played leaves room for the 5 s step back.
        var live = (await Until(() => player.GetTimePositionAsync(), position => position > 8))!.Value;

        // Paused, the position moves only by the seeks.
        await player.SetPausedAsync(true);
        await player.SeekRelativeAsync(-5);
        // A 2 s tolerance is left around the 5 s step back.
        await Until(() => player.GetTimePositionAsync(), position => position < live - 3);
        await player.SeekToLiveEdgeAsync();
        // Returning to the live edge must reach at least the position held before stepping back.
        await Until(() => player.GetTimePositionAsync(), position => position >= live);

        await player.StopAsync();
        // Stopping must remove the timeshift cache file.
        Assert.Empty(Directory.GetFiles(cache));
        Directory.Delete(cache);
    }

    /// <summary>
    /// The bare name and the missing absolute path lead to different messages; both must throw
    /// InvalidOperationException and leave nothing playing.
    /// </summary>
    [Theory]
    [InlineData("mpv", "Zainstaluj mpv")]
    [InlineData("/nonexistent/mpv", "Nie można uruchomić mpv.")]
    public async Task Play_WithoutMpvExplainsWhatToDo(string mpvPath, string message)
    {
        await using var player = new MpvPlayerController(new RecordingLogger());
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            player.PlayAsync("http://127.0.0.1:1/live/a/b/1.ts", nint.Zero, new AppConfig { MpvPath = mpvPath }));
        Assert.Contains(message, error.Message);
        Assert.False(player.IsPlaying);
    }

    [Fact]
    public async Task NothingPlaying_ScreenshotAndRecordingRefuse()
    {
        await using var player = new MpvPlayerController(new RecordingLogger());
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Assert.Equal("Najpierw uruchom kanał, potem zapisz obraz.",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => player.SaveScreenshotAsync(file + ".png"))).Message);
        Assert.Equal("Najpierw uruchom kanał, potem włącz nagrywanie.",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => player.StartRecordingAsync(file + ".ts"))).Message);
        // With nothing playing, the stats call returns a fixed text instead of throwing.
        Assert.Equal("Player nieaktywny", await player.GetPlaybackStatsAsync());
        // A refused screenshot must not leave a file behind.
        Assert.False(File.Exists(file + ".png"));
    }

    [Fact]
    public async Task UnplayableStream_RaisesErrorOnce()
    {
        using var app = await StartAppAsync(password: "zle");
        await using var player = new MpvPlayerController(app.Logger);
        var errors = new List<string>();
        // The event may be raised off the test thread, so the list is locked.
        player.ErrorOccurred += (_, message) => { lock (errors) errors.Add(message); };

        await player.PlayAsync(app.Api.BuildStreamUrl(app.Config, (int)app.Items("live_streams").First()["stream_id"]!), nint.Zero, app.Config);
        // Wrong credentials make the stream fail, after which IsPlaying turns false.
        await Until(() => Task.FromResult(player.IsPlaying), playing => !playing);
        await Until(() => Task.FromResult(errors.Count), count => count > 0);
        // The extra wait gives a duplicate error time to arrive before Single checks that there is
        // exactly one.
        await Task.Delay(500);
        Assert.StartsWith("Kanal nie dal sie odtworzyc.", Assert.Single(errors));
    }

    private static async Task<XtreamApp> StartAppAsync(string? password = null)
    {
        var app = await XtreamApp.StartAsync(password);
        // Every test here plays through the launcher script rather than an mpv found on the path.
        app.Config.MpvPath = MpvStandIn();
        return app;
    }

    /// <summary>
    /// CallerFilePath is this source file's path at compile time, so the launcher is found relative
    /// to the source tree and not the build output: three levels up from the file to the repository
    /// root, then stubs/mpv/mpv.
    /// </summary>
    private static string MpvStandIn([CallerFilePath] string source = "") =>
        Path.GetFullPath(Path.Combine(source, "..", "..", "..", "stubs", "mpv", "mpv"));

    /// <summary>Polls until the value is as expected, for at most 30 s.</summary>
    private static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        // The deadline is checked only after a read that is not done yet, so a value that is
        // already right returns without waiting, and a failure message shows the last value read.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        var value = await read();
        while (!done(value))
        {
            Assert.True(DateTime.UtcNow < deadline, $"Still {value} after 30 s.");
            await Task.Delay(200);
            value = await read();
        }

        return value;
    }

    /// <summary>Saves a screenshot under a new name and reads its width and height from the PNG header.</summary>
    private static async Task<string> ScreenshotSizeAsync(MpvPlayerController player, string folder)
    {
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".png");
        await player.SaveScreenshotAsync(path);
        var header = await Until(async () => File.Exists(path) ? await File.ReadAllBytesAsync(path) : [], bytes => bytes.Length >= 24);
        // A PNG starts with an 8-byte signature and then the IHDR chunk's length and type, so
        // width and height are big-endian 32-bit values at bytes 16 and 20; waiting for 24 bytes
        // makes sure both have been written.
        return $"{BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16))}x{BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20))}";
    }

    /// <summary>
    /// Reads a property from the mpv this test process started, over a second IPC connection to
    /// the socket named on its command line, to see what the controller's commands did.
    /// </summary>
    private static async Task<JsonElement> ReadMpvAsync(string property)
    {
        // The mpv to read is the one whose parent is this test process: after the ") " that closes
        // the command name in /proc stat, the second field is the parent id; its NUL-separated
        // cmdline then gives the IPC socket path, and Single requires exactly one such argument.
        var socketPath = Process.GetProcessesByName("mpv")
            .Where(mpv => File.ReadAllText($"/proc/{mpv.Id}/stat").Split(") ")[1].Split(' ')[1] == Environment.ProcessId.ToString())
            .SelectMany(mpv => File.ReadAllText($"/proc/{mpv.Id}/cmdline").Split('\0'))
            .Single(argument => argument.StartsWith("--input-ipc-server="))["--input-ipc-server=".Length..];
        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        await socket.ConnectAsync(new UnixDomainSocketEndPoint(socketPath));
        await using var stream = new NetworkStream(socket);
        // mpv's JSON IPC takes one command per line, and request_id ties the reply to this
        // request.
        await stream.WriteAsync(Encoding.UTF8.GetBytes($"{{\"command\":[\"get_property\",\"{property}\"],\"request_id\":1}}\n"));
        using var reader = new StreamReader(stream);
        // Event lines and replies with other ids are skipped until the matching reply arrives.
        while (await reader.ReadLineAsync() is { } line)
        {
            using var reply = JsonDocument.Parse(line);
            if (reply.RootElement.TryGetProperty("request_id", out var id) && id.GetInt32() == 1)
            {
                // Clone keeps the value usable after the JsonDocument is disposed.
                return reply.RootElement.GetProperty("data").Clone();
            }
        }

        // Reaching the end of the stream without a reply means mpv closed the socket.
        throw new IOException("mpv closed the connection.");
    }
}
