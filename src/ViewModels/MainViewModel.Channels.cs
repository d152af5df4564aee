using IptvWpf.Models;

namespace IptvWpf.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Null for the "all" region and for a region without a prefix, so callers can tell a country
    /// filter from none.
    /// </summary>
    private static string? GetCountryPrefix(RegionFilter? region)
    {
        if (region is null
            || string.Equals(region.Key, "all", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(region.CountryPrefix))
        {
            return null;
        }

        return region.CountryPrefix.Trim();
    }

    /// <summary>
    /// True when the label starts with the code as a tag of its own, such as "PL | Sport", "PL:
    /// Sport", "[PL] Sport" or "PL-Sport", in any letter case; "Plus" or "PL Sport" do not count.
    /// </summary>
    private static bool MatchesCountryLabel(string label, string code)
    {
        ReadOnlySpan<char> text = label.AsSpan().TrimStart();
        if (!text.IsEmpty && text[0] is '[' or '(' or '|')
        {
            text = text[1..].TrimStart();
        }

        if (!text.StartsWith(code, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        text = text[code.Length..].TrimStart();
        return text.IsEmpty || text[0] is ']' or ')' or '|' or ':' or '-';
    }

    /// <summary>
    /// The "all" entry comes first and the server's categories follow in their order. The region
    /// lookup is worked out here once per list, so filtering never matches category names again.
    /// </summary>
    private void ReplaceCategories(IReadOnlyList<XtreamCategory> categories)
    {
        Categories.Clear();
        // An empty id means "every category" to ApplyFilters, as it does for VOD.
        Categories.Add(new XtreamCategory { CategoryId = string.Empty, CategoryName = "Wszystkie kategorie" });
        _categoryNamesById.Clear();
        foreach (var category in categories)
        {
            Categories.Add(category);
            if (!string.IsNullOrWhiteSpace(category.CategoryId))
            {
                _categoryNamesById[category.CategoryId] = category.CategoryName ?? string.Empty;
            }
        }

        _categoryIdsByRegionKey.Clear();
        foreach (var region in RegionFilters.Where(region => GetCountryPrefix(region) is not null))
        {
            _categoryIdsByRegionKey[region.Key] = _categoryNamesById
                .Where(entry => MatchesRegion(entry.Value, region))
                .Select(entry => entry.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A country region keeps only its own categories, without the "all" entry, so the list may
    /// end up empty; the "all" region keeps every category.
    /// </summary>
    private void RefreshFilteredCategories()
    {
        FilteredCategories.Clear();
        var regionCategoryIds = GetRegionCategoryIds();
        foreach (var category in Categories)
        {
            if (regionCategoryIds is null || regionCategoryIds.Contains(category.CategoryId))
            {
                FilteredCategories.Add(category);
            }
        }
    }

    /// <summary>
    /// Ids of the categories that match the selected region, or null when no country is selected.
    /// </summary>
    private HashSet<string>? GetRegionCategoryIds()
    {
        if (GetCountryPrefix(SelectedRegion) is null)
        {
            return null;
        }

        return _categoryIdsByRegionKey.TryGetValue(SelectedRegion.Key, out var ids)
            ? ids
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A stream whose name is a separator such as "### SPORT ###" is not a channel; it names the
    /// group of the streams after it, until the next separator. An M3U group-title wins over it.
    /// </summary>
    private void ReplaceChannels(IReadOnlyList<XtreamLiveStream> streams, IReadOnlyDictionary<int, M3uChannel> m3uGroups)
    {
        var currentGroup = SelectedChannelGroup;
        string? separatorGroup = null;
        var groupNames = new List<string>();
        var seenGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _allChannels.Clear();
        foreach (var stream in streams)
        {
            if (TryGetSeparatorGroupName(stream.Name, out var separatorName))
            {
                separatorGroup = separatorName;
                continue;
            }

            var groupName = m3uGroups.TryGetValue(stream.StreamId, out var m3uChannel) && !string.IsNullOrWhiteSpace(m3uChannel.GroupTitle)
                ? m3uChannel.GroupTitle.Trim()
                : separatorGroup;
            if (!string.IsNullOrWhiteSpace(groupName) && seenGroups.Add(groupName))
            {
                groupNames.Add(groupName);
            }

            _allChannels.Add(new ChannelItemViewModel(stream, _favoriteIds.Contains(stream.StreamId.ToString()), groupName));
        }

        ChannelGroups.Clear();
        ChannelGroups.Add("Wszystkie sekcje");
        foreach (var name in groupNames)
        {
            ChannelGroups.Add(name);
        }

        // Groups keep the order in which they first appear in the list; a selected group that is
        // gone falls back to the "all sections" entry.
        SelectedChannelGroup = ChannelGroups.FirstOrDefault(name => string.Equals(name, currentGroup, StringComparison.OrdinalIgnoreCase))
            ?? "Wszystkie sekcje";

        // The rebuilt list holds new items, so the playing mark moves to the item of the same
        // stream.
        var playingId = _nowPlayingChannel?.StreamIdText;
        var playing = playingId is null ? null : _allChannels.FirstOrDefault(channel => channel.StreamIdText == playingId);
        if (playing is not null)
        {
            SetNowPlayingChannel(playing);
        }

        RefreshRecentChannels();
    }

    /// <summary>
    /// Runs on the UI thread and often (ScheduleFilter debounces the search), so it only works on
    /// the lists in memory. The stats compare the channels left by category, region, section and
    /// list with those that also pass the favourites and search filters.
    /// </summary>
    private void ApplyFilters()
    {
        var categoryId = SelectedCategory?.CategoryId;
        var region = SelectedRegion;
        var regionCategoryIds = GetRegionCategoryIds();
        var channelGroup = SelectedChannelGroup;
        var allGroups = string.IsNullOrWhiteSpace(channelGroup)
            || string.Equals(channelGroup, "Wszystkie sekcje", StringComparison.OrdinalIgnoreCase);
        HashSet<string>? listIds = null;
        if (!IsAllCustomGroup(SelectedCustomGroupName))
        {
            // A list that cannot be found shows nothing rather than every channel.
            listIds = _customChannelGroups
                .FirstOrDefault(group => string.Equals(group.Name, SelectedCustomGroupName, StringComparison.OrdinalIgnoreCase))?
                .StreamIds.ToHashSet(StringComparer.OrdinalIgnoreCase)
                ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        var search = string.IsNullOrWhiteSpace(SearchText) ? string.Empty : NormalizeFilterText(SearchText).Trim();

        // A channel counts for a region when its category belongs to the region or its own name
        // matches it, so country channels in generic categories are still found.
        var inScope = _allChannels
            .Where(channel => string.IsNullOrWhiteSpace(categoryId)
                || string.Equals(channel.CategoryId, categoryId, StringComparison.OrdinalIgnoreCase))
            .Where(channel => regionCategoryIds is null
                || regionCategoryIds.Contains(channel.CategoryId)
                || MatchesRegion(channel.Name, region))
            .Where(channel => allGroups || string.Equals(channel.GroupName, channelGroup, StringComparison.OrdinalIgnoreCase))
            .Where(channel => listIds is null || listIds.Contains(channel.StreamIdText))
            .ToList();

        _filteredChannels.Clear();
        _filteredChannels.AddRange(inScope
            .Where(channel => !ShowFavoritesOnly || _favoriteIds.Contains(channel.StreamIdText))
            .Where(channel => search.Length == 0 || NormalizeFilterText(channel.Name).Contains(search, StringComparison.Ordinal)));

        // At least one page is always counted, and the index is clamped because a narrower filter
        // can leave fewer pages than before.
        _totalPages = Math.Max(1, (int)Math.Ceiling(_filteredChannels.Count / (double)ChannelPageSize));
        _currentPageIndex = Math.Clamp(_currentPageIndex, 0, _totalPages - 1);
        RefreshChannelPage();
        ChannelStats = BuildChannelStats(inScope.Count, _filteredChannels.Count);
        RefreshFavoriteMarksForSelectedList();
    }

    private void ResetChannelPage()
    {
        _currentPageIndex = 0;
        _totalPages = 1;
    }

    private void MoveChannelPage(int delta)
    {
        // With nothing filtered, paging is a no-op.
        if (_filteredChannels.Count == 0)
        {
            return;
        }

        _currentPageIndex = Math.Clamp(_currentPageIndex + delta, 0, Math.Max(0, _totalPages - 1));
        RefreshChannelPage();
    }

    /// <summary>
    /// Shows the current page. The list control drops its selection when the page is rebuilt, so
    /// the selected channel is selected again when it is still on the page; a given stream id is
    /// selected instead.
    /// </summary>
    private void RefreshChannelPage(string? selectStreamId = null)
    {
        selectStreamId ??= SelectedChannel?.StreamIdText;
        Channels.Clear();
        foreach (var channel in _filteredChannels.Skip(_currentPageIndex * ChannelPageSize).Take(ChannelPageSize))
        {
            Channels.Add(channel);
        }

        PaginationStatus = $"Strona {_currentPageIndex + 1}/{_totalPages}";
        PreviousPageCommand.RaiseCanExecuteChanged();
        NextPageCommand.RaiseCanExecuteChanged();
        PreviousTenPagesCommand.RaiseCanExecuteChanged();
        NextTenPagesCommand.RaiseCanExecuteChanged();

        var selected = selectStreamId is null
            ? null
            : Channels.FirstOrDefault(channel => string.Equals(channel.StreamIdText, selectStreamId, StringComparison.OrdinalIgnoreCase));
        if (selected is not null && !ReferenceEquals(selected, SelectedChannel))
        {
            SelectedChannel = selected;
        }
    }

    /// <summary>
    /// Moves the channel to the front of the saved recent ids, without repeats and trimmed to
    /// RecentChannelLimit; the caller saves the config.
    /// </summary>
    private void AddRecentChannel(ChannelItemViewModel channel)
    {
        var recentIds = _currentConfig.RecentStreamIds;
        recentIds.RemoveAll(id => string.Equals(id, channel.StreamIdText, StringComparison.OrdinalIgnoreCase));
        recentIds.Insert(0, channel.StreamIdText);
        if (recentIds.Count > RecentChannelLimit)
        {
            recentIds.RemoveRange(RecentChannelLimit, recentIds.Count - RecentChannelLimit);
        }

        RefreshRecentChannels();
    }

    /// <summary>
    /// Ids whose channel is not in the loaded list are skipped, so the list fills in once the
    /// channels are loaded.
    /// </summary>
    private void RefreshRecentChannels()
    {
        var channelsById = new Dictionary<string, ChannelItemViewModel>(StringComparer.OrdinalIgnoreCase);
        foreach (var channel in _allChannels)
        {
            channelsById.TryAdd(channel.StreamIdText, channel);
        }

        RecentChannels.Clear();
        foreach (var id in _currentConfig.RecentStreamIds
                     .Where(id => !string.IsNullOrWhiteSpace(id))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .Take(RecentChannelLimit))
        {
            if (channelsById.TryGetValue(id, out var channel))
            {
                RecentChannels.Add(channel);
            }
        }
    }

    private void SetNowPlayingChannel(ChannelItemViewModel? channel)
    {
        // Reassigning the same item exits early, so no CanExecute events are raised.
        if (ReferenceEquals(_nowPlayingChannel, channel))
        {
            return;
        }

        if (_nowPlayingChannel is not null)
        {
            _nowPlayingChannel.IsNowPlaying = false;
        }

        _nowPlayingChannel = channel;
        if (_nowPlayingChannel is not null)
        {
            _nowPlayingChannel.IsNowPlaying = true;
        }

        PlaySelectedChannelCommand.RaiseCanExecuteChanged();
        ToggleRecordingCommand.RaiseCanExecuteChanged();
        PlaySelectedMediaCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Background refresh started at start-up, after the list was shown from the disk cache. The
    /// licence gate was already shown by then, so a refused licence only stops the refresh. The
    /// M3U playlist downloads beside the API calls and its groups are used only when they are ready
    /// with the streams.
    /// </summary>
    private async Task AutoRefreshChannelsAsync(bool retryOnForbidden)
    {
        if (!HasCompleteAccount(_currentConfig))
        {
            return;
        }

        using var m3uCancellation = new CancellationTokenSource();
        try
        {
            var check = await CheckPortalLicenseAsync(_currentConfig);
            if (!check.IsLicensed)
            {
                StatusMessage = check.UserMessage;
                return;
            }

            var m3uGroupsTask = _m3uPlaylistService.GetLiveGroupsAsync(_currentConfig, m3uCancellation.Token);
            var accountInfo = await _xtreamApiService.GetAccountInfoAsync(_currentConfig, retryOnForbidden: retryOnForbidden);
            UpdateAccountSummary(accountInfo);

            var categories = await _xtreamApiService.GetLiveCategoriesAsync(_currentConfig, retryOnForbidden: retryOnForbidden);
            ReplaceCategories(categories);

            var streams = await _xtreamApiService.GetLiveStreamsAsync(_currentConfig, retryOnForbidden: retryOnForbidden);
            var groups = await TryUseReadyM3uGroupsAsync(m3uGroupsTask, m3uCancellation);
            await ApplyLoadedChannelsAsync(accountInfo, categories, streams, groups);
        }
        catch (Exception ex)
        {
            // A failed API call leaves no use for the playlist still downloading.
            m3uCancellation.Cancel();
            _logger.LogError("Background channel refresh failed.", ex);
            StatusMessage = $"Nie udało się odświeżyć listy kanałów w tle. {ex.Message}";
        }
    }
}
