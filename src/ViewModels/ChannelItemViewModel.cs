/*
 * Wraps one live stream record for a channel list, deriving its display name, category, id text
 * and logo address from the stream, and tracks favorite and now-playing flags that raise change
 * notifications.
 */
using IptvWpf.Models;

namespace IptvWpf.ViewModels;

public sealed class ChannelItemViewModel : ObservableObject
{
    private bool _isFavorite;
    private bool _isNowPlaying;

    public ChannelItemViewModel(XtreamLiveStream stream, bool isFavorite, string? groupName)
    {
        Stream = stream;
        _isFavorite = isFavorite;
        GroupName = groupName;
    }

    public XtreamLiveStream Stream { get; }
    public string? GroupName { get; }
    /// <summary>
    /// A null or blank stream name falls back to the label plus the numeric id, e.g. "Kanał 42" for
    /// stream 42.
    /// </summary>
    public string Name => !string.IsNullOrWhiteSpace(Stream.Name) ? Stream.Name : $"Kanał {Stream.StreamId}";
    public string CategoryId => Stream.CategoryId ?? string.Empty;
    public string StreamIdText => Stream.StreamId.ToString();
    public string LogoUrl => Stream.StreamIcon?.Trim() ?? string.Empty;
    public string FavoriteGlyph => IsFavorite ? "\uE838" : "\uE83A";

    public bool IsFavorite
    {
        get => _isFavorite;
        set
        {
            // SetProperty returns true only on a real change, so the notification for the computed
            // glyph follows only then.
            if (SetProperty(ref _isFavorite, value))
            {
                OnPropertyChanged(nameof(FavoriteGlyph));
            }
        }
    }

    public bool IsNowPlaying
    {
        get => _isNowPlaying;
        set => SetProperty(ref _isNowPlaying, value);
    }
}
