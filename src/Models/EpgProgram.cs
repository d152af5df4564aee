namespace IptvWpf.Models;

/// <summary>
/// One guide entry. Start and Stop are null when the guide's time cannot be read.
/// </summary>
public sealed class EpgProgram
{
    public string ChannelId { get; set; } = string.Empty;
    public DateTimeOffset? Start { get; set; }
    public DateTimeOffset? Stop { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
}
