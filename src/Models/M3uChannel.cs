namespace IptvWpf.Models;

/// <summary>
/// Channel entry of the m3u_plus playlist, keyed by the stream id taken from its URL.
/// </summary>
public sealed class M3uChannel
{
    public int StreamId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string GroupTitle { get; set; } = string.Empty;
    public string TvgId { get; set; } = string.Empty;
    public string TvgName { get; set; } = string.Empty;
    public string TvgLogo { get; set; } = string.Empty;
}
