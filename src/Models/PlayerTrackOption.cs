namespace IptvWpf.Models;

/// <summary>
/// Audio or subtitle track offered by the player. Type is mpv's track type ("audio", "sub").
/// </summary>
public sealed class PlayerTrackOption
{
    public int Id { get; set; }
    public string Label { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
}
