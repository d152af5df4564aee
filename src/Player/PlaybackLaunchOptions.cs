/*
 * Tells playback whether the item is VOD and where it starts.
 */
namespace IptvWpf.Player;

public sealed class PlaybackLaunchOptions
{
    public bool IsVod { get; init; }
    public double StartSeconds { get; init; }
}
