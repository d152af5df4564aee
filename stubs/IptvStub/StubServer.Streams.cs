// Stands in for the media side of an Xtream Codes server, at the addresses the app builds:
// /live/USER/PASS/ID.ts (a channel as an endless MPEG-TS, sent at a little over real time),
// /live/USER/PASS/ID.m3u8 (an HLS master playlist with two variants over a live window of
// segments), /movie/USER/PASS/ID.EXT and /series/USER/PASS/ID.EXT (a film or an episode as a file
// with range support). All play media/clip.ts: 10 s of 128x72 video with two audio tracks (pol,
// eng), made with Debian's ffmpeg:
//   ffmpeg -f lavfi -i testsrc=size=128x72:rate=5:duration=10
//     -f lavfi -i sine=frequency=440:sample_rate=16000:duration=10
//     -f lavfi -i sine=frequency=880:sample_rate=16000:duration=10
//     -map 0:v -map 1:a -map 2:a -c:v libx264 -preset veryslow -crf 40 -g 5 -bf 0 -pix_fmt yuv420p
//     -c:a aac -b:a 12k -ac 1 -metadata:s:a:0 language=pol -metadata:s:a:1 language=eng
//     -pat_period 1 -sdt_period 5 -f mpegts clip.ts
// The login and the ids are checked against the "xtream" section of catalog.json.
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace IptvStub;

public sealed partial class StubServer
{
    private const int ClipSeconds = 10;
    private static readonly int[] HlsVariantBandwidths = [400000, 1200000];

    private static string ClipPath => Path.Combine(AppContext.BaseDirectory, "media", "clip.ts");

    private void MapStreams(WebApplication app)
    {
        app.MapGet("/live/{user}/{pass}/{id:int}.ts", (HttpContext context, string user, string pass, int id) =>
            StreamRefusal(user, pass, LiveIds().Contains(id)) ?? Results.Stream(stream => SendLiveAsync(stream, context.RequestAborted), "video/mp2t"));

        app.MapGet("/live/{user}/{pass}/{id:int}.m3u8", (string user, string pass, int id) =>
        {
            var playlist = new StringBuilder("#EXTM3U\n");
            foreach (var bandwidth in HlsVariantBandwidths)
            {
                playlist.Append($"#EXT-X-STREAM-INF:BANDWIDTH={bandwidth},RESOLUTION=128x72\n{id}/{bandwidth}.m3u8\n");
            }

            return StreamRefusal(user, pass, LiveIds().Contains(id)) ?? Results.Text(playlist.ToString(), "application/vnd.apple.mpegurl");
        });

        // A live window of three segments that moves on every ClipSeconds; both variants list the
        // same segments, each one the whole clip.
        app.MapGet("/live/{user}/{pass}/{id:int}/{bandwidth:int}.m3u8", (string user, string pass, int id, int bandwidth) =>
        {
            var sequence = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / ClipSeconds;
            var playlist = new StringBuilder($"#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:{ClipSeconds}\n#EXT-X-MEDIA-SEQUENCE:{sequence}\n");
            for (var segment = sequence; segment < sequence + 3; segment++)
            {
                playlist.Append($"{(segment > sequence ? "#EXT-X-DISCONTINUITY\n" : string.Empty)}#EXTINF:{ClipSeconds}.0,\n{segment}.ts\n");
            }

            return StreamRefusal(user, pass, LiveIds().Contains(id) && HlsVariantBandwidths.Contains(bandwidth))
                ?? Results.Text(playlist.ToString(), "application/vnd.apple.mpegurl");
        });

        app.MapGet("/live/{user}/{pass}/{id:int}/{segment:long}.ts", (string user, string pass, int id) =>
            StreamRefusal(user, pass, LiveIds().Contains(id)) ?? ClipFile());

        app.MapGet("/movie/{user}/{pass}/{id:int}.{ext}", (string user, string pass, int id) =>
            StreamRefusal(user, pass, Xtream["films"]!.AsArray().Any(film => (int)film!["stream_id"]! == id)) ?? ClipFile());

        app.MapGet("/series/{user}/{pass}/{id:int}.{ext}", (string user, string pass, int id) =>
            StreamRefusal(user, pass, EpisodeIds().Contains(id)) ?? ClipFile());
    }

    /// <summary>A wrong login gets 401 and an unknown id 404, as from a real server; null lets the stream through.</summary>
    private IResult? StreamRefusal(string user, string pass, bool known) =>
        user != XtreamText("username") || pass != XtreamText("password") ? Results.StatusCode(StatusCodes.Status401Unauthorized)
        : known ? null
        : Results.NotFound();

    private IEnumerable<int> LiveIds() => Xtream["live_streams"]!.AsArray().Select(stream => (int)stream!["stream_id"]!);

    private IEnumerable<int> EpisodeIds() =>
        Xtream["series"]!.AsArray()
            .SelectMany(series => series!["seasons"]?.AsArray() ?? [])
            .SelectMany(season => season!["episodes"]!.AsArray())
            .Select(episode => (int)episode!["id"]!);

    private static IResult ClipFile() => Results.File(ClipPath, "video/mp2t", enableRangeProcessing: true);

    /// <summary>
    /// The first pass of the clip goes at once, then the clip repeats in tenths, one every 0.8 s,
    /// until the player hangs up, so what a player reads later (for instance into a recording)
    /// arrives while it plays.
    /// </summary>
    private static async Task SendLiveAsync(Stream body, CancellationToken cancellationToken)
    {
        var clip = await File.ReadAllBytesAsync(ClipPath, cancellationToken);
        var step = (clip.Length + 9) / 10;
        try
        {
            await body.WriteAsync(clip, cancellationToken);
            while (true)
            {
                for (var offset = 0; offset < clip.Length; offset += step)
                {
                    await Task.Delay(800, cancellationToken);
                    await body.WriteAsync(clip.AsMemory(offset, Math.Min(step, clip.Length - offset)), cancellationToken);
                    await body.FlushAsync(cancellationToken);
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException)
        {
            // The player has gone.
        }
    }
}
