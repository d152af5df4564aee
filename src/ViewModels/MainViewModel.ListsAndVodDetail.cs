/*
 * Holds part of the main view model: deciding whether a channel label belongs to a region filter,
 * managing the custom channel and VOD list pickers and their favorite marks, and debouncing
 * channel filtering. It also polls playback statistics, formats account details, and fills the VOD
 * detail card and missing posters from TMDB metadata. The custom list collections, the selected
 * list names and _filteredChannels are shared by several methods. RefreshVodCustomGroupNames and
 * ResolveVodFavoriteList determine which list RefreshVodFavoriteMarksForSelectedList reads from.
 * Each background job (filter, stats, detail, posters) replaces its own cancellation source, so a
 * new call supersedes the one before it.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using IptvWpf.Models;
using IptvWpf.Services;

namespace IptvWpf.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Tries several tests in order and returns true on the first match. A null region or the "all"
    /// key accepts every label, while a blank label fails. Next come the country-prefix checks and
    /// the region's category keywords. The last resort is MatchesRegionByName.
    /// </summary>
    private bool MatchesRegion(string? label, RegionFilter? region)
    {
        if (region is null || string.Equals(region.Key, "all", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(label))
        {
            return false;
        }

        // The country label, stem and whole-word checks run only when GetCountryPrefix yields a
        // code. Otherwise control goes straight to the keyword and name checks.
        string? code = GetCountryPrefix(region);
        if (!string.IsNullOrWhiteSpace(code))
        {
            if (MatchesCountryLabel(label, code))
            {
                return true;
            }

            // NormalizeFilterText pads the text with spaces, so stems and the key word below can
            // also match at the very start or end of the label.
            string normalized = NormalizeFilterText(label);
            if (CountryStemKeywords.TryGetValue(code, out string[]? stems))
            {
                foreach (string stem in stems)
                {
                    if (normalized.Contains(stem, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }

            // Fallback: the region key as a whole word anywhere in the label.
            string codeWord = " " + region.Key.ToLowerInvariant() + " ";
            // Keys shorter than two characters are skipped. As an example, label "Sport-DE HD"
            // normalizes to " sport de hd ", which contains " de " for key "DE".
            if (region.Key.Length >= 2 && normalized.Contains(codeWord, StringComparison.Ordinal))
            {
                return true;
            }
        }

        // Wraps the label in a throwaway category so the label can reuse the same keyword matching
        // that categories use.
        if (CategoryMatchesRegion(new XtreamCategory { CategoryName = label }, region))
        {
            return true;
        }

        return MatchesRegionByName(label, region);
    }

    private static bool CategoryMatchesRegion(XtreamCategory category, RegionFilter region)
    {
        string normalizedCategory = NormalizeFilterText(category.CategoryName);
        // Both sides are normalized, and each keyword gets its own padding spaces. Keyword "News"
        // therefore becomes " news " and matches category "UK|NEWS" (normalized " uk news ") only
        // as a whole word.
        return region.CategoryKeywords.Any(keyword => normalizedCategory.Contains(NormalizeFilterText(keyword), StringComparison.Ordinal));
    }

    /// <summary>
    /// A typed new list name takes priority, and it is cleared once used so the next add does not
    /// reuse it. Otherwise the selected list is used, unless the selection means "all lists", in
    /// which case fallback is used.
    /// </summary>
    private string ResolveTargetCustomGroupName(string fallback)
    {
        if (!string.IsNullOrWhiteSpace(NewCustomGroupName))
        {
            string name = NewCustomGroupName.Trim();
            NewCustomGroupName = string.Empty;
            return name;
        }

        return IsAllCustomGroup(SelectedCustomGroupName) ? fallback : SelectedCustomGroupName;
    }

    /// <summary>
    /// Looks the group up by name, ignoring case. An unknown name is appended to
    /// _customChannelGroups as a new group, so callers must pass a non-null name.
    /// </summary>
    private CustomChannelGroup GetOrCreateCustomGroup(string? groupName)
    {
        CustomChannelGroup? group = _customChannelGroups.FirstOrDefault(item => string.Equals(item.Name, groupName, StringComparison.OrdinalIgnoreCase));
        if (group is not null)
        {
            return group;
        }

        group = new CustomChannelGroup { Name = groupName! };
        _customChannelGroups.Add(group);
        return group;
    }

    /// <summary>
    /// Rebuilds the picker with the all-lists entry first, followed by the groups sorted by
    /// current-culture name, ignoring case. The previous selection is kept if it still exists;
    /// otherwise the picker falls back to the all-lists entry.
    /// </summary>
    private void RefreshCustomGroupNames(string? selectedName = null)
    {
        string? current = selectedName ?? SelectedCustomGroupName;
        CustomGroupNames.Clear();
        CustomGroupNames.Add("Wszystkie listy");
        foreach (CustomChannelGroup group in _customChannelGroups.OrderBy(group => group.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            CustomGroupNames.Add(group.Name);
        }

        SelectedCustomGroupName = CustomGroupNames.FirstOrDefault(name => string.Equals(name, current, StringComparison.OrdinalIgnoreCase))
            ?? "Wszystkie listy";
    }

    /// <summary>
    /// Returns null while "all lists" is selected. A group whose Id is not positive is never
    /// returned, even if its name matches.
    /// </summary>
    private CustomChannelGroup? GetSelectedPortalGroup()
    {
        if (IsAllCustomGroup(SelectedCustomGroupName))
        {
            return null;
        }

        return _customChannelGroups.FirstOrDefault(group => group.Id > 0
            && string.Equals(group.Name, SelectedCustomGroupName, StringComparison.OrdinalIgnoreCase));
    }

    private CustomVodGroup? GetSelectedVodPortalGroup()
    {
        if (IsAllCustomGroup(SelectedVodCustomGroupName))
        {
            return null;
        }

        return _customVodGroups.FirstOrDefault(group => group.Id > 0
            && string.Equals(group.Name, SelectedVodCustomGroupName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The list that VOD star/heart should write to. With "Wszystkie listy" a lone portal list is used;
    /// with several lists the user must pick a specific list first.
    /// </summary>
    private CustomVodGroup? ResolveVodFavoriteList()
    {
        // An explicitly selected list always wins over the single-list shortcut below.
        CustomVodGroup? selected = GetSelectedVodPortalGroup();
        if (selected is not null)
        {
            return selected;
        }

        List<CustomVodGroup> portalGroups = _customVodGroups
            .Where(group => group.Id > 0 && !string.IsNullOrWhiteSpace(group.Name))
            .OrderBy(group => group.Id)
            .ToList();

        // With zero lists, or with two or more, the result is null. For example, two portal lists
        // with "all lists" selected leaves no target until the user picks a list.
        return portalGroups.Count == 1 ? portalGroups[0] : null;
    }

    /// <summary>
    /// Unlike the channel picker, entries here are ordered by Id rather than by name. Groups
    /// without a positive Id or without a name are left out.
    /// </summary>
    private void RefreshVodCustomGroupNames(string? selectedName = null)
    {
        string? current = selectedName ?? SelectedVodCustomGroupName;
        List<CustomVodGroup> portalGroups = _customVodGroups
            .Where(group => group.Id > 0 && !string.IsNullOrWhiteSpace(group.Name))
            .OrderBy(group => group.Id)
            .ToList();

        VodCustomGroupNames.Clear();
        VodCustomGroupNames.Add("Wszystkie listy");
        foreach (CustomVodGroup group in portalGroups)
        {
            VodCustomGroupNames.Add(group.Name);
        }

        // A current name still present in the picker is kept, and this includes the all-lists
        // entry itself. Otherwise the list with the lowest Id is chosen whenever at least one list
        // exists. For example, with no current name and lists A (Id 3) and B (Id 1), B is
        // selected.
        string? resolved;
        if (!string.IsNullOrWhiteSpace(current)
            && VodCustomGroupNames.Any(name => string.Equals(name, current, StringComparison.OrdinalIgnoreCase)))
        {
            resolved = current;
        }
        else if (portalGroups.Count == 1)
        {
            resolved = portalGroups[0].Name;
        }
        else if (portalGroups.Count > 1)
        {
            // Multiple named lists and nothing selected -> default to the first.
            resolved = portalGroups[0].Name;
        }
        else
        {
            resolved = "Wszystkie listy";
        }

        SelectedVodCustomGroupName = VodCustomGroupNames.FirstOrDefault(name => string.Equals(name, resolved, StringComparison.OrdinalIgnoreCase))
            ?? "Wszystkie listy";
    }

    /// <summary>
    /// Saves only when a config is loaded and persistence is not suppressed. A save failure is
    /// logged and swallowed, so the in-memory selection still stands.
    /// </summary>
    private async Task PersistVodListSelectionAsync()
    {
        if (_currentConfig is null || _suppressConfigPersistence)
        {
            return;
        }

        _currentConfig.SelectedCustomVodGroupName = SelectedVodCustomGroupName;
        try
        {
            await _configService.SaveAsync(_currentConfig);
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot save VOD list selection.", ex);
        }
    }

    /// <summary>
    /// Marks VOD items whose ProgressKey appears among the resolved list's ItemKeys, ignoring case.
    /// When no list resolves, the set is empty and every item is unmarked. All three collections
    /// are updated so the category cache, the current page and the recent items agree.
    /// </summary>
    private void RefreshVodFavoriteMarksForSelectedList()
    {
        CustomVodGroup? favoriteList = ResolveVodFavoriteList() ?? GetSelectedVodPortalGroup();
        HashSet<string> selectedIds = favoriteList is null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : favoriteList.Items.Select(item => item.ItemKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (VodItemViewModel item in _categoryVodItems)
        {
            item.IsFavorite = selectedIds.Contains(item.ProgressKey);
        }

        foreach (VodItemViewModel item in VodItems)
        {
            item.IsFavorite = selectedIds.Contains(item.ProgressKey);
        }

        foreach (VodItemViewModel item in VodRecentItems)
        {
            item.IsFavorite = selectedIds.Contains(item.ProgressKey);
        }
    }

    /// <summary>
    /// When no specific list is selected, the marks come from the shared _favoriteIds set.
    /// Otherwise they come from the list's StreamIds, matched against StreamIdText.
    /// </summary>
    private void RefreshFavoriteMarksForSelectedList()
    {
        CustomChannelGroup? selected = GetSelectedPortalGroup();
        HashSet<string> selectedIds = selected is null
            ? _favoriteIds
            : selected.StreamIds.ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (ChannelItemViewModel channel in _allChannels)
        {
            channel.IsFavorite = selectedIds.Contains(channel.StreamIdText);
        }
    }

    /// <summary>
    /// A blank value and either all-lists label all mean no specific list is selected.
    /// </summary>
    private static bool IsAllCustomGroup(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            || string.Equals(value, "Wszystkie listy", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "Wszystkie moje listy", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counts use the N0 format, which adds culture-specific thousand separators. The search part
    /// is appended only when SearchText is not blank.
    /// </summary>
    private string BuildChannelStats(int groupCount, int filteredCount)
    {
        string search = string.IsNullOrWhiteSpace(SearchText) ? string.Empty : $" | szukasz: \"{SearchText}\"";
        return $"Pobrano {_allChannels.Count:N0} | w filtrze {groupCount:N0} | pasuje {filteredCount:N0}{search}";
    }

    /// <summary>
    /// A separator name must begin and end with runs of at least three characters from #, =, -, *
    /// or whitespace, so it is at least six characters long. For example, "#### SPORT ####" yields
    /// "SPORT", while "==== A ====" is rejected because "A" is shorter than two characters.
    /// </summary>
    private static bool TryGetSeparatorGroupName(string? name, out string groupName)
    {
        groupName = string.Empty;
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        var match = Regex.Match(name.Trim(), @"^[#=\-\*\s]{3,}(?<name>.*?)[#=\-\*\s]{3,}$");
        if (!match.Success)
        {
            return false;
        }

        // Collapses inner whitespace and trims spaces, dashes, pipes and colons from both ends of
        // the captured name.
        groupName = Regex.Replace(match.Groups["name"].Value, @"\s+", " ")
            .Trim(' ', '-', '|', ':');
        return groupName.Length >= 2;
    }

    /// <summary>
    /// Debounces filtering. Each call cancels the pending run, so ApplyFilters runs on the UI
    /// dispatcher only 250 ms after the last call. For example, three keystrokes 100 ms apart cause
    /// a single filter pass.
    /// </summary>
    private void ScheduleFilter()
    {
        // The old source is cancelled before it is disposed. The lambda captures its own token, so
        // replacing _filterCancellation later does not affect a run already scheduled.
        _filterCancellation?.Cancel();
        _filterCancellation?.Dispose();
        _filterCancellation = new CancellationTokenSource();
        CancellationToken token = _filterCancellation.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(250, token);
                await Application.Current.Dispatcher.InvokeAsync(ApplyFilters);
            }
            catch (OperationCanceledException)
            {
            }
        }, token);
    }

    /// <summary>
    /// "Default" is always listed first and exactly once, even if the stored names contain it in a
    /// different case.
    /// </summary>
    private async Task RefreshProfilesAsync()
    {
        IReadOnlyList<string> names = await _configService.GetProfileNamesAsync();
        ProfileNames.Clear();
        ProfileNames.Add("Default");
        foreach (string name in names.Where(name => !string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase)))
        {
            ProfileNames.Add(name);
        }
    }

    /// <summary>
    /// Restarts the polling loop. Every 2 seconds it reads stats and, on the UI thread, updates
    /// PlaybackStats and the timeshift window. Other errors are logged, and the loop waits 5
    /// seconds before retrying.
    /// </summary>
    private void StartPlaybackStatsLoop()
    {
        StopPlaybackStatsLoop();
        _statsCancellation = new CancellationTokenSource();
        CancellationToken token = _statsCancellation.Token;

        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    string stats = await _player.GetPlaybackStatsAsync(token);
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        PlaybackStats = stats;
                        UpdateTimeshiftWindow();
                    });
                    await Task.Delay(TimeSpan.FromSeconds(2), token);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the loop instead of being logged as an error.
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError("Cannot read mpv stats.", ex);
                    await Task.Delay(TimeSpan.FromSeconds(5), token);
                }
            }
        }, token);
    }

    /// <summary>
    /// Setting the field to null makes repeated stop calls harmless and lets StartPlaybackStatsLoop
    /// create a fresh source.
    /// </summary>
    private void StopPlaybackStatsLoop()
    {
        _statsCancellation?.Cancel();
        _statsCancellation?.Dispose();
        _statsCancellation = null;
    }

    /// <summary>
    /// Lowercases the text, turns runs of _ - . # / \ | : into single spaces, collapses whitespace
    /// and pads each side with one space. For example, "PL|Sport_HD" becomes " pl sport hd ".
    /// </summary>
    private static string NormalizeFilterText(string value)
    {
        string text = value.ToLowerInvariant();
        text = Regex.Replace(text, @"[_\-.#/\\|:]+", " ");
        text = Regex.Replace(text, @"\s+", " ");
        return $" {text.Trim()} ";
    }

    /// <summary>
    /// Keeps only the last non-empty segment between pipes, then strips a leading PL, [PL], (PL) or
    /// "PL:" tag, ignoring case. For example, "VIP | PL: News 24" becomes "News 24". The tag is
    /// removed only when whitespace follows it, so "PL:News" stays unchanged.
    /// </summary>
    private static string CleanChannelName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string cleaned = value.Trim();
        if (cleaned.Contains('|'))
        {
            string[] parts = cleaned.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            cleaned = parts.LastOrDefault() ?? cleaned;
        }

        cleaned = Regex.Replace(cleaned, @"^\s*(?:\[?PL\]?|\(?PL\)?|PL\s*:)\s+", string.Empty, RegexOptions.IgnoreCase);
        cleaned = Regex.Replace(cleaned, @"\s+", " ").Trim(' ', '-', '|', ':');
        return cleaned;
    }

    private static string GetDefaultTimeshiftDirectory()
    {
        // The directory lies under the user's local application data folder.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CRAZY IPTV", "Timeshift");
    }

    /// <summary>
    /// Expects _currentConfig to be loaded. A visible channel is paged into view, and a hidden one
    /// clears the selection. In both cases the stored channel is then selected and its EPG load is
    /// started.
    /// </summary>
    private void RestoreLastSelectedChannel()
    {
        if (string.IsNullOrWhiteSpace(_currentConfig.LastStreamId))
        {
            return;
        }

        ChannelItemViewModel? channel = _allChannels.FirstOrDefault(item => item.StreamIdText == _currentConfig.LastStreamId);
        if (channel is not null)
        {
            if (IsChannelVisibleInCurrentFilters(channel))
            {
                EnsureChannelVisible(channel);
            }
            else
            {
                SelectedChannel = null;
            }

            SelectChannelAndStartEpgLoad(channel);
        }
    }

    private bool IsChannelVisibleInCurrentFilters(ChannelItemViewModel channel)
    {
        // Compares StreamIdText against the filtered channels, ignoring case.
        return _filteredChannels.Any(item => string.Equals(item.StreamIdText, channel.StreamIdText, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// If the channel is filtered out, the region is reset to "all" (or the first region), the
    /// category to the first entry and the search to empty, and the filters are reapplied before
    /// searching again. When the channel is found, the page becomes index / ChannelPageSize; for
    /// example, index 130 with a page size of 50 gives page 2. Otherwise only SelectedChannel is
    /// set.
    /// </summary>
    private void EnsureChannelVisible(ChannelItemViewModel channel)
    {
        int index = _filteredChannels.FindIndex(item => string.Equals(item.StreamIdText, channel.StreamIdText, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            SelectedRegion = RegionFilters.FirstOrDefault(region => region.Key == "all") ?? RegionFilters.FirstOrDefault();
            SelectedCategory = FilteredCategories.FirstOrDefault();
            SearchText = string.Empty;
            ApplyFilters();
            index = _filteredChannels.FindIndex(item => string.Equals(item.StreamIdText, channel.StreamIdText, StringComparison.OrdinalIgnoreCase));
        }

        if (index >= 0)
        {
            _currentPageIndex = index / ChannelPageSize;
            RefreshChannelPage(channel.StreamIdText);
            return;
        }

        SelectedChannel = channel;
    }

    private void UpdateAccountSummary(XtreamAccountInfo accountInfo)
    {
        XtreamUserInfo? info = accountInfo.UserInfo;
        // A missing status shows "Unknown", and authorization reads OK only when Auth equals 1.
        // Missing connection counts show "?", so "1/?" means the maximum is unknown.
        string status = string.IsNullOrWhiteSpace(info?.Status) ? "Unknown" : info.Status;
        string auth = info?.Auth == 1 ? "OK" : "Brak autoryzacji";
        string connections = $"{info?.ActiveConnections ?? "?"}/{info?.MaxConnections ?? "?"}";
        string expires = FormatAccountExpiration(info?.ExpDate);

        AccountStatus = status;
        AccountAuth = auth;
        AccountExpiration = expires;
        AccountConnections = connections;
        AccountSummary = $"Konto: {status}, ważne: {expires}";
    }

    /// <summary>
    /// A blank value, "0"/"null", numeric Unix seconds and any other text each get their own
    /// output. Numeric values are shown as a local yyyy-MM-dd date. A number outside the range
    /// DateTimeOffset accepts, such as 999999999999, is returned as the raw text, and so is any
    /// non-numeric text.
    /// </summary>
    private static string FormatAccountExpiration(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "brak danych";
        }

        string text = value.Trim();
        if (text is "0" or "null")
        {
            return "bez daty";
        }

        if (long.TryParse(text, out long timestamp))
        {
            try
            {
                return DateTimeOffset.FromUnixTimeSeconds(timestamp)
                    .ToLocalTime()
                    .ToString("yyyy-MM-dd");
            }
            catch (ArgumentOutOfRangeException)
            {
                return text;
            }
        }

        return text;
    }

    private void OnPlayerError(object? sender, string message)
    {
        // The player event can arrive on a background thread, so the UI state is updated
        // synchronously through the dispatcher. The stats loop is stopped along with it.
        Application.Current.Dispatcher.Invoke(() =>
        {
            StatusMessage = $"Blad odtwarzania: {message}";
            IsLive = false;
            IsPaused = false;
            StopPlaybackStatsLoop();
            PlaybackStats = "Player nieaktywny";
        });
    }

    private void ShowError(string title, Exception ex, bool usePortalAlert = false)
    {
        StatusMessage = $"{title} {ex.Message}";
        // StatusMessage is set in both branches. Portal or license-related exceptions, or an
        // explicit request, go to the portal alert with full exception details; everything else
        // gets a warning message box.
        if (usePortalAlert || IsPortalLicenseRelatedException(ex))
        {
            ShowPortalAlert(title, FriendlyPortalApiMessage(ex, ex.Message), ex.ToString(), false);
            return;
        }

        MessageBox.Show($"{title}{Environment.NewLine}{ex.Message}", "CR@ZY IPTV", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>TMDB API key; passed on to the TMDB service whenever it changes.</summary>
    public string TmdbApiKey
    {
        get => _tmdbApiKey;
        set
        {
            // A null or whitespace-only key becomes empty. The service and the IsTmdbEnabled
            // notification are updated only when the stored value actually changes.
            string trimmed = value?.Trim() ?? string.Empty;
            if (SetProperty(ref _tmdbApiKey, trimmed))
            {
                _tmdbService.ApiKey = trimmed;
                OnPropertyChanged(nameof(IsTmdbEnabled));
            }
        }
    }

    /// <summary>
    /// Reads the service live, so bindings see a change only through the notification raised by
    /// TmdbApiKey.
    /// </summary>
    public bool IsTmdbEnabled => _tmdbService.IsEnabled;

    /// <summary>
    /// Created on first access and then reused.
    /// </summary>
    public RelayCommand CloseVodDetailCommand => _closeVodDetailCommand ??= new RelayCommand(_ => VodDetailVisible = false);

    public bool VodDetailVisible
    {
        get => _vodDetailVisible;
        set => SetProperty(ref _vodDetailVisible, value);
    }

    public bool VodDetailLoading
    {
        get => _vodDetailLoading;
        private set => SetProperty(ref _vodDetailLoading, value);
    }

    public string VodDetailPosterUrl
    {
        get => _vodDetailPosterUrl;
        private set => SetProperty(ref _vodDetailPosterUrl, value);
    }

    public string VodDetailBackdropUrl
    {
        get => _vodDetailBackdropUrl;
        private set => SetProperty(ref _vodDetailBackdropUrl, value);
    }

    public string VodDetailTitle
    {
        get => _vodDetailTitle;
        private set => SetProperty(ref _vodDetailTitle, value);
    }

    public string VodDetailMeta
    {
        get => _vodDetailMeta;
        private set => SetProperty(ref _vodDetailMeta, value);
    }

    public string VodDetailDirector
    {
        get => _vodDetailDirector;
        private set => SetProperty(ref _vodDetailDirector, value);
    }

    public string VodDetailOverview
    {
        get => _vodDetailOverview;
        private set => SetProperty(ref _vodDetailOverview, value);
    }

    /// <summary>Resolves TMDB metadata (cover, director, cast) for the clicked VOD title and shows the detail card.
    /// The card stays hidden for episodes and when TMDB is not enabled.</summary>
    private async Task LoadVodDetailAsync(VodItemViewModel item)
    {
        // The previous request is cancelled before any checks, so even the hide path stops an
        // older load from filling the card.
        _vodDetailCts?.Cancel();

        if (item is null || item.Kind == VodItemKind.Episode || !_tmdbService.IsEnabled)
        {
            VodDetailVisible = false;
            return;
        }

        var cts = new CancellationTokenSource();
        _vodDetailCts = cts;
        CancellationToken token = cts.Token;

        // The card is reset to the item's own name and cover before the fetch, so details from the
        // previously clicked title never show.
        VodDetailVisible = true;
        VodDetailLoading = true;
        VodDetailTitle = item.Name;
        VodDetailPosterUrl = item.DisplayCover;
        VodDetailBackdropUrl = null;
        VodDetailMeta = string.Empty;
        VodDetailDirector = string.Empty;
        VodDetailOverview = string.Empty;
        VodDetailCast.Clear();

        try
        {
            TmdbMetadata metadata = await _tmdbService.GetMetadataAsync(item.Name, item.Kind == VodItemKind.Series, token);
            // A newer request has taken over, so this result is dropped.
            if (token.IsCancellationRequested)
            {
                return;
            }

            // Marked resolved even when nothing is found, so background poster enrichment skips
            // this title.
            item.TmdbResolved = true;
            if (!metadata.Found)
            {
                VodDetailOverview = "Brak danych TMDB dla tego tytułu.";
                return;
            }

            if (!string.IsNullOrWhiteSpace(metadata.PosterUrl))
            {
                item.PosterUrl = metadata.PosterUrl;
            }

            VodDetailTitle = string.IsNullOrWhiteSpace(metadata.Title) ? item.Name : metadata.Title;
            VodDetailPosterUrl = metadata.PosterUrl ?? item.DisplayCover;
            VodDetailBackdropUrl = metadata.BackdropUrl;

            // The parts are joined with a bullet separator. For example, year "1999", rating 8.24
            // and genres "Drama" give "1999   •   ★ 8.2   •   Drama". A rating of 0 or below is
            // left out.
            var meta = new List<string>();
            if (!string.IsNullOrWhiteSpace(metadata.Year))
            {
                meta.Add(metadata.Year!);
            }
            if (metadata.Rating > 0)
            {
                meta.Add($"★ {metadata.Rating:0.0}");
            }
            if (!string.IsNullOrWhiteSpace(metadata.Genres))
            {
                meta.Add(metadata.Genres!);
            }

            VodDetailMeta = string.Join("   •   ", meta);
            // Series use the creator label and films the director label; a missing director leaves
            // the line empty.
            VodDetailDirector = string.IsNullOrWhiteSpace(metadata.Director) ? string.Empty : (metadata.IsSeries ? "Twórca: " : "Reżyser: ") + metadata.Director;
            VodDetailOverview = metadata.Overview ?? string.Empty;

            VodDetailCast.Clear();
            foreach (TmdbCastMember member in metadata.Cast)
            {
                VodDetailCast.Add(member);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError("VOD detail TMDB load failed.", ex);
        }
        finally
        {
            // Only the request that is still current clears the loading flag; a superseded one
            // leaves it to the newer request.
            if (!token.IsCancellationRequested)
            {
                VodDetailLoading = false;
            }
        }
    }

    /// <summary>After a VOD view renders, enriches visible poster-less titles with TMDB covers in the background.
    /// Bounded concurrency and cancellable, so big libraries stay responsive. Without a TMDB key it is a no-op.</summary>
    private async Task EnrichVisibleVodPostersAsync(IReadOnlyList<VodItemViewModel> items)
    {
        if (!_tmdbService.IsEnabled || items.Count == 0)
        {
            return;
        }

        // Starting a new run cancels any enrichment still running for the previous view.
        _vodPosterCts?.Cancel();
        var cts = new CancellationTokenSource();
        _vodPosterCts = cts;
        CancellationToken token = cts.Token;
        // Captured on the calling thread, because the continuations below use
        // ConfigureAwait(false) and resume on pool threads.
        Dispatcher? dispatcher = Application.Current?.Dispatcher;

        // Skips null entries, titles already resolved and episodes.
        List<VodItemViewModel> work = items.Where(item => item is not null && !item.TmdbResolved && item.Kind != VodItemKind.Episode).ToList();
        if (work.Count == 0)
        {
            return;
        }

        // Allows at most six TMDB lookups to run at once.
        var gate = new SemaphoreSlim(6);
        try
        {
            // Select is lazy, so each lookup starts when Task.WhenAll enumerates the sequence.
            IEnumerable<Task> tasks = work.Select(async item =>
            {
                try
                {
                    await gate.WaitAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Returns before the try/finally, so the gate is released only by tasks that
                    // actually entered it.
                    return;
                }

                try
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    TmdbMetadata meta = await _tmdbService.GetMetadataAsync(item.Name, item.Kind == VodItemKind.Series, token).ConfigureAwait(false);
                    // Marked resolved even without a poster, so the title is not looked up again.
                    item.TmdbResolved = true;
                    if (token.IsCancellationRequested || !meta.Found || string.IsNullOrWhiteSpace(meta.PosterUrl))
                    {
                        return;
                    }

                    // PosterUrl is set on the UI thread when a dispatcher exists, because the code
                    // is running on a pool thread here.
                    if (dispatcher is not null)
                    {
                        await dispatcher.InvokeAsync(() => item.PosterUrl = meta.PosterUrl);
                    }
                    else
                    {
                        item.PosterUrl = meta.PosterUrl;
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch
                {
                }
                finally
                {
                    gate.Release();
                }
            });

            try
            {
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            catch
            {
            }
        }
        finally
        {
            // Disposed only after every task has finished and released the gate.
            gate.Dispose();
        }
    }

    /// <summary>
    /// The setters are private, so only this class assigns these commands; null! suppresses the
    /// nullable warning until then.
    /// </summary>
    public AsyncRelayCommand ToggleVodModeCommand { get; private set; } = null!;
    public AsyncRelayCommand PlaySelectedVodCommand { get; private set; } = null!;
    public AsyncRelayCommand OpenSelectedVodCommand { get; private set; } = null!;
    public RelayCommand BackToVodSeriesCommand { get; private set; } = null!;
    public AsyncRelayCommand PlaySelectedMediaCommand { get; private set; } = null!;
    public AsyncRelayCommand ToggleVodFavoriteCommand { get; private set; } = null!;
    public RelayCommand ClearVodRecentCommand { get; private set; } = null!;
    public RelayCommand PreviousVodPageCommand { get; private set; } = null!;
    public RelayCommand NextVodPageCommand { get; private set; } = null!;
    public RelayCommand PreviousTenVodPagesCommand { get; private set; } = null!;
    public RelayCommand NextTenVodPagesCommand { get; private set; } = null!;

    public bool IsVodMode
    {
        get => _isVodMode;
        private set
        {
            // Raises change notifications for the properties that depend on the mode and refreshes
            // whether recording is allowed.
            if (SetProperty(ref _isVodMode, value))
            {
                OnPropertyChanged(nameof(IsTvMode));
                OnPropertyChanged(nameof(ModeToggleLabel));
                OnPropertyChanged(nameof(TimeshiftPositionText));
                OnPropertyChanged(nameof(MediaTimelineText));
                ToggleRecordingCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsTvMode => !IsVodMode;
    public string ModeToggleLabel => IsVodMode ? "TV" : "VOD";

    public string VodListMode
    {
        get => _vodListMode;
        set
        {
            // A different list mode rebuilds the recent-items view.
            if (SetProperty(ref _vodListMode, value))
            {
                RefreshVodRecentItems();
            }
        }
    }

    public string SelectedVodKind
    {
        get => _selectedVodKind;
        set
        {
            if (!SetProperty(ref _selectedVodKind, value))
            {
                return;
            }

            // Reloads the catalog only in VOD mode and outside an episode list. Any pending
            // debounced load is cancelled first, and the new load runs without being awaited.
            if (IsVodMode && !IsVodEpisodeList)
            {
                _vodLoadDebounceCancellation?.Cancel();
                _ = LoadVodCatalogAsync();
            }
        }
    }
}
