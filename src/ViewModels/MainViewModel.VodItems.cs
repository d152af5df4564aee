/*
 * Turns Xtream movies, series and episodes, portal list entries and saved progress into
 * VodItemViewModel rows, and runs the VOD-side actions around them. Those actions are marking the
 * playing item, a background progress save every 15 seconds, clearing the recent list and toggling
 * items in a portal list. The sync loop reads _nowPlayingVodItem, which SetNowPlayingVodItem sets
 * on the UI side. Each save first rebuilds _currentConfig from the view-model properties, so the
 * stored config follows the current screen state. List entries are keyed by ProgressKey, so
 * favorites, recent keys and progress refer to the same item.
 */
using IptvWpf.Models;

namespace IptvWpf.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Keys are compared ignoring case, so "pl" and "PL" hit the same entry. Values are lowercase
    /// word stems, not whole words.
    /// </summary>
    private static readonly Dictionary<string, string[]> CountryStemKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["PL"] = ["polsk", "poland", "polska"],
        ["UK"] = ["uk", "anglia", "english", "british", "britain"],
        ["DE"] = ["niem", "german", "deutsch", "deutschland"],
        ["FR"] = ["franc", "french"],
        ["ES"] = ["hiszp", "spanish", "espanol"],
        ["IT"] = ["wloch", "ital", "italian"],
        ["PT"] = ["portug", "portugal"],
        ["NL"] = ["holand", "dutch"],
        ["US"] = ["usa", "american"],
        ["UA"] = ["ukrain"],
        ["RU"] = ["rosyjs", "russian"],
        ["CZ"] = ["czech", "czesk"],
        ["SK"] = ["slovak", "slowac"],
        ["RO"] = ["ruman", "romania"],
        ["TR"] = ["turk", "turkey"]
    };

    /// <summary>
    /// Stops any earlier loop first, so its token is cancelled and it leaves at its next delay or
    /// check before the new one starts.
    /// </summary>
    private void StartVodProgressSyncLoop()
    {
        StopVodProgressSyncLoop();
        _vodProgressSyncCancellation = new CancellationTokenSource();
        var token = _vodProgressSyncCancellation.Token;
        // Fire-and-forget on the thread pool. Passing the token to Task.Run means a loop cancelled
        // before it starts never runs.
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // A cancelled token makes Task.Delay throw OperationCanceledException, which
                    // ends the loop below instead of being logged.
                    await Task.Delay(TimeSpan.FromSeconds(15), token);
                    // Nothing is saved while outside VOD mode, with no item, while paused, or
                    // during a seek drag or seek, so a half-finished seek position is never
                    // stored.
                    if (!IsVodMode || _nowPlayingVodItem is null || !_player.IsPlaying || _vodSeekDragging || _vodSeekInProgress)
                    {
                        continue;
                    }

                    await SaveCurrentVodProgressAsync(true, null, null).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure is only logged and the loop carries on, trying again after
                    // the next 15 s wait.
                    _logger.LogError("VOD progress sync loop failed.", ex);
                }
            }
        }, token);
    }

    /// <summary>
    /// Safe to call repeatedly: after the first call the field is null and both calls become
    /// no-ops.
    /// </summary>
    private void StopVodProgressSyncLoop()
    {
        _vodProgressSyncCancellation?.Cancel();
        _vodProgressSyncCancellation?.Dispose();
        _vodProgressSyncCancellation = null;
    }

    /// <summary>
    /// Only StreamId is set, so ProgressKey becomes "movie:{StreamId}". A blank name falls back to
    /// the id, e.g. stream 42 becomes "Film 42".
    /// </summary>
    private static VodItemViewModel CreateMovieItem(XtreamVodStream movie)
    {
        var subtitle = string.IsNullOrWhiteSpace(movie.Rating) ? "Film" : "Film | ocena: " + movie.Rating;
        return new VodItemViewModel(
            VodItemKind.Movie,
            string.IsNullOrWhiteSpace(movie.Name) ? $"Film {movie.StreamId}" : movie.Name,
            movie.StreamIcon,
            subtitle,
            movie.StreamId,
            0,
            0,
            0,
            movie.ContainerExtension,
            movie.CategoryId);
    }

    /// <summary>
    /// StreamId stays 0 and there is no container extension, so ProgressKey is "series:{SeriesId}".
    /// </summary>
    private static VodItemViewModel CreateSeriesItem(XtreamSeries series)
    {
        var subtitle = string.IsNullOrWhiteSpace(series.Rating) ? "Serial" : "Serial | ocena: " + series.Rating;
        return new VodItemViewModel(
            VodItemKind.Series,
            string.IsNullOrWhiteSpace(series.Name) ? $"Serial {series.SeriesId}" : series.Name,
            series.Cover,
            subtitle,
            0,
            series.SeriesId,
            0,
            0,
            null,
            series.CategoryId);
    }

    /// <summary>
    /// The episode id goes into StreamId and the series id and category come from the parent row.
    /// An untitled season 2, episode 5 is named "S02E05". A missing episode image falls back to the
    /// series icon.
    /// </summary>
    private static VodItemViewModel CreateEpisodeItem(VodItemViewModel series, XtreamSeriesEpisode episode)
    {
        var name = string.IsNullOrWhiteSpace(episode.Title) ? $"S{episode.Season:00}E{episode.EpisodeNum:00}" : episode.Title;
        var subtitle = $"Sezon {episode.Season} | odcinek {episode.EpisodeNum}";
        return new VodItemViewModel(
            VodItemKind.Episode,
            name,
            episode.Info?.MovieImage ?? series.IconUrl,
            subtitle,
            episode.Id,
            series.SeriesId,
            episode.Season,
            episode.EpisodeNum,
            episode.ContainerExtension,
            series.CategoryId);
    }

    private void SetNowPlayingVodItem(VodItemViewModel? item)
    {
        // Same instance means nothing changes, so no notifications are raised again.
        if (ReferenceEquals(_nowPlayingVodItem, item))
        {
            return;
        }

        // The old item is unflagged before the new one is flagged, so this method leaves at most
        // one row marked as playing; passing null just clears it.
        if (_nowPlayingVodItem is not null)
        {
            _nowPlayingVodItem.IsNowPlaying = false;
        }

        _nowPlayingVodItem = item;
        if (_nowPlayingVodItem is not null)
        {
            _nowPlayingVodItem.IsNowPlaying = true;
        }

        // The info texts and both play commands depend on the playing item, so the bindings and
        // CanExecute must be told to re-read.
        OnPropertyChanged(nameof(VodInfoTitle));
        OnPropertyChanged(nameof(VodInfoSubtitle));
        PlaySelectedVodCommand.RaiseCanExecuteChanged();
        PlaySelectedMediaCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// "series" and "episode" (ignoring case) keep their kind, any other kind is built as a Movie,
    /// and the category is always empty. An episode takes its season and number from its key,
    /// e.g. "episode:12:1:3", so its progress key stays the saved one.
    /// </summary>
    private static VodItemViewModel CreateVodItemFromListItem(CustomVodListItem item)
    {
        var kind = string.Equals(item.Kind, "series", StringComparison.OrdinalIgnoreCase) ? VodItemKind.Series
            : string.Equals(item.Kind, "episode", StringComparison.OrdinalIgnoreCase) ? VodItemKind.Episode : VodItemKind.Movie;
        var subtitle = kind == VodItemKind.Series ? "Serial" : kind == VodItemKind.Episode ? "Odcinek" : "Film";
        // Missing or non-numeric parts at index 2 or 3 leave season and episode at 0.
        var keyParts = item.ItemKey.Split(':');
        return new VodItemViewModel(
            kind,
            string.IsNullOrWhiteSpace(item.Title) ? item.ItemKey : item.Title,
            item.IconUrl,
            subtitle,
            item.StreamId,
            item.SeriesId,
            kind == VodItemKind.Episode && keyParts.Length > 2 && int.TryParse(keyParts[2], out var season) ? season : 0,
            kind == VodItemKind.Episode && keyParts.Length > 3 && int.TryParse(keyParts[3], out var episodeNum) ? episodeNum : 0,
            null,
            "");
    }

    /// <summary>
    /// Clears both the in-memory keys and the config copy, then saves without awaiting. A failed
    /// save is only logged in PersistVodRecentAsync.
    /// </summary>
    private void ClearVodRecent()
    {
        _vodRecentKeys.Clear();
        _currentConfig.VodRecentKeys.Clear();
        RefreshVodRecentItems();
        ClearVodRecentCommand.RaiseCanExecuteChanged();
        StatusMessage = "Wyczyszczono listę ostatnio oglądanych.";
        _ = PersistVodRecentAsync();
    }

    private async Task PersistVodRecentAsync()
    {
        try
        {
            // The config is rebuilt from the properties first, so the save also carries any other
            // unsaved settings. The default token means the save cannot be cancelled.
            _currentConfig = BuildConfigFromProperties();
            await _configService.SaveAsync(_currentConfig, default);
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot save cleared VOD recent list.", ex);
        }
    }

    /// <summary>
    /// Needs a portal app token. The item comes from the command parameter or the selection, and
    /// the list from the resolved favorite list or the selected portal group. A missing item
    /// returns silently; a missing list shows a message.
    /// </summary>
    private async Task ToggleVodFavoriteAsync(object? parameter)
    {
        if (string.IsNullOrWhiteSpace(_currentConfig.PortalAppToken))
        {
            StatusMessage = "Listy VOD wymagają sparowania z portalem i utworzenia listy na stronie VOD.";
            return;
        }

        var vodItem = parameter as VodItemViewModel ?? SelectedVodItem;
        var group = ResolveVodFavoriteList() ?? GetSelectedVodPortalGroup();
        if (vodItem is null)
        {
            return;
        }

        if (group is null)
        {
            StatusMessage = "Wybierz listę VOD w polu „Listy VOD”, albo utwórz ją w portalu.";
            return;
        }

        var listItem = new CustomVodListItem
        {
            ItemKey = vodItem.ProgressKey,
            Kind = vodItem.Kind switch
            {
                VodItemKind.Series => "series",
                VodItemKind.Episode => "episode",
                _ => "movie"
            },
            StreamId = vodItem.StreamId,
            SeriesId = vodItem.SeriesId,
            Title = vodItem.Name,
            IconUrl = vodItem.IconUrl
        };

        // The portal returns the whole resulting list, which replaces the group's items before the
        // config is rebuilt and saved. Exceptions from the portal or the save reach the caller.
        var items = await _portalService.ToggleVodFavoriteListItemAsync(_currentConfig, group.Id, listItem, default);
        group.Items = items.ToList();
        _currentConfig = BuildConfigFromProperties();
        await _configService.SaveAsync(_currentConfig, default);
        RefreshVodFavoriteMarksForSelectedList();
        ApplyVodFilters();
        StatusMessage = "Zaktualizowano listę VOD \"" + group.Name + "\".";
    }

    /// <summary>
    /// Outcome of a portal license check. TechnicalDetails and Kind are optional and default to
    /// null and None.
    /// </summary>
    private sealed record PortalLicenseCheckResult(
        bool IsLicensed,
        bool AllowPlayback,
        string UserMessage,
        string? TechnicalDetails = null,
        PortalLicenseIssueKind Kind = PortalLicenseIssueKind.None);

    /// <summary>
    /// Explicit values, with None = 0 as the default a fresh field or record gets.
    /// </summary>
    private enum PortalLicenseIssueKind
    {
        None = 0,
        Unpaired = 1,
        Denied = 2,
        Unreachable = 3,
        SessionExpired = 4
    }
}
