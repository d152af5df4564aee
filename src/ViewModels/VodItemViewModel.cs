/*
 * One list row for a movie, series or episode. Its identity fields are fixed at construction,
 * while playing state, favorite state, poster and container extension can change. ProgressKey
 * derives a stable key from the kind and ids, and FromProgress rebuilds a row from saved progress.
 * Changing IsFavorite or PosterUrl also notifies FavoriteGlyph or DisplayCover, because those are
 * computed from them.
 */
using IptvWpf.Models;

namespace IptvWpf.ViewModels;

public sealed class VodItemViewModel(
    VodItemKind kind,
    string name,
    string? iconUrl,
    string subtitle,
    int streamId = 0,
    int seriesId = 0,
    int season = 0,
    int episodeNum = 0,
    string? containerExtension = null,
    string categoryId = "") : ObservableObject
{
    private bool _isNowPlaying;
    private bool _isFavorite;
    private string? _posterUrl;

    public VodItemKind Kind { get; } = kind;
    public string Name { get; } = name;
    public string? IconUrl { get; } = iconUrl;
    public string Subtitle { get; } = subtitle;
    public int StreamId { get; } = streamId;
    public int SeriesId { get; } = seriesId;
    public int Season { get; } = season;
    public int EpisodeNum { get; } = episodeNum;
    public string? ContainerExtension { get; set; } = containerExtension;
    public string CategoryId { get; } = categoryId;

    /// <summary>
    /// For example stream 42 gives "movie:42", and series 12, season 1, episode 3 gives
    /// "episode:12:1:3" with no padding. Any kind not matched falls to the series form.
    /// </summary>
    public string ProgressKey => Kind switch
    {
        VodItemKind.Movie => $"movie:{StreamId}",
        VodItemKind.Episode => $"episode:{SeriesId}:{Season}:{EpisodeNum}",
        _ => $"series:{SeriesId}"
    };

    /// <summary>Odtwarza pozycję zapamiętaną w postępie.</summary>
    public static VodItemViewModel? FromProgress(VodWatchProgress progress)
    {
        if (string.IsNullOrWhiteSpace(progress.Key))
        {
            return null;
        }

        // Exact enum names are matched first; other text goes through case-sensitive
        // Enum.TryParse, and null or unparsable text becomes Movie.
        var kind = progress.Kind switch
        {
            nameof(VodItemKind.Movie) => VodItemKind.Movie,
            nameof(VodItemKind.Episode) => VodItemKind.Episode,
            nameof(VodItemKind.Series) => VodItemKind.Series,
            _ => Enum.TryParse<VodItemKind>(progress.Kind, out var parsedKind) ? parsedKind : VodItemKind.Movie
        };

        var subtitle = kind switch
        {
            VodItemKind.Movie => "Film",
            VodItemKind.Series => "Serial",
            VodItemKind.Episode => progress.Season > 0 ? $"Sezon {progress.Season} | odcinek {progress.EpisodeNum}" : "Odcinek",
            _ => string.Empty
        };

        return new VodItemViewModel(
            kind,
            string.IsNullOrWhiteSpace(progress.Title) ? progress.Key : progress.Title,
            progress.IconUrl,
            subtitle,
            progress.StreamId,
            progress.SeriesId,
            progress.Season,
            progress.EpisodeNum,
            progress.ContainerExtension,
            progress.CategoryId ?? string.Empty);
    }

    /// <summary>
    /// Only series rows open into a list of episodes.
    /// </summary>
    public bool IsBrowsable => Kind == VodItemKind.Series;

    public string KindGlyph => Kind switch
    {
        VodItemKind.Movie => "\uE039",
        VodItemKind.Series => "\uE333",
        VodItemKind.Episode => "\uE037",
        _ => "\uE039"
    };

    public string FavoriteGlyph => IsFavorite ? "\uE838" : "\uE83A";

    public bool IsFavorite
    {
        get => _isFavorite;
        set
        {
            if (SetProperty(ref _isFavorite, value))
            {
                OnPropertyChanged(nameof(FavoriteGlyph));
            }
        }
    }

    /// <summary>
    /// Shows the stream id when positive, otherwise the series id. A row with both at 0 shows "0".
    /// </summary>
    public string StreamIdText => StreamId > 0 ? StreamId.ToString() : SeriesId.ToString();

    public bool IsNowPlaying
    {
        get => _isNowPlaying;
        // Set by MainViewModel.SetNowPlayingVodItem, which flags one row at a time.
        set => SetProperty(ref _isNowPlaying, value);
    }

    /// <summary>
    /// Adres plakatu; <see cref="DisplayCover"/> spada do <see cref="IconUrl"/>, gdy jest pusty.
    /// </summary>
    public string? PosterUrl
    {
        get => _posterUrl;
        set
        {
            if (SetProperty(ref _posterUrl, value))
            {
                OnPropertyChanged(nameof(DisplayCover));
            }
        }
    }

    /// <summary>
    /// A whitespace-only poster counts as missing.
    /// </summary>
    public string? DisplayCover => string.IsNullOrWhiteSpace(_posterUrl) ? IconUrl : _posterUrl;

    /// <summary>
    /// Plain auto-property that raises no change notification.
    /// </summary>
    public bool TmdbResolved { get; set; }
}
