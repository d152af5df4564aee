/*
 * Handles the VOD side of the main view model: switching between live TV and VOD mode, loading
 * movie or series categories and items from the Xtream service, filtering them by region, and
 * driving the VOD seek bar. Entering VOD mode runs LoadVodCatalogAsync, which fetches categories,
 * rebuilds the region-filtered VodCategories list, picks a default category and then calls
 * LoadVodCategoryItemsAsync to fill _categoryVodItems before ApplyVodFilters. Region and category
 * setters schedule debounced item reloads, and search text only refilters in memory. Generation
 * counters and replaced CancellationTokenSources let a newer load silently discard results from an
 * older one. A seek starts with BeginVodSeekDrag, previews with UpdateVodSeekPreview and ends with
 * CommitVodSeekAsync.
 */
using System.Net.Http;
using IptvWpf.Models;

namespace IptvWpf.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Changing the region rebuilds the category list and picks a default category once, so the
    /// category setter does not trigger its own reload; this setter then decides whether items need
    /// a server request.
    /// </summary>
    public RegionFilter? SelectedVodRegion
    {
        get => _selectedVodRegion;
        set
        {
            if (!SetProperty(ref _selectedVodRegion, value))
            {
                return;
            }

            // Outside VOD mode or while an episode list is shown only the value is stored;
            // SwitchToVodModeAsync relies on this by setting the region before IsVodMode and
            // letting the catalog load rebuild categories.
            if (!IsVodMode || IsVodEpisodeList)
            {
                return;
            }

            RebuildVodCategoriesForSelectedRegion();
            // The flag makes SelectedVodCategory skip its reload; the finally block clears it even
            // if the selection throws, so later user picks still reload.
            _suppressVodCategoryReload = true;
            try
            {
                SelectedVodCategory = SelectDefaultVodCategory(VodCategories) ?? VodCategories.FirstOrDefault();
            }
            finally
            {
                _suppressVodCategoryReload = false;
            }

            if (string.Equals(VodListMode, "Katalog", StringComparison.Ordinal))
            {
                // When all categories of the current kind are already in _categoryVodItems, the
                // new region is applied in memory without a server request.
                if (HasFullVodCatalogLoaded())
                {
                    ResetVodPage();
                    ApplyVodFilters();
                }
                else
                {
                    ScheduleVodCategoryItemsLoad();
                }
            }
        }
    }

    public XtreamCategory? SelectedVodCategory
    {
        get => _selectedVodCategory;
        set
        {
            if (!SetProperty(ref _selectedVodCategory, value))
            {
                return;
            }

            // Set while a region change or catalog load assigns the category itself, because those
            // callers run their own load.
            if (_suppressVodCategoryReload)
            {
                return;
            }

            if (IsVodMode && !IsVodEpisodeList && string.Equals(VodListMode, "Katalog", StringComparison.Ordinal))
            {
                // Debounced, so quickly clicking through several categories ends in a single
                // request for the last one.
                ScheduleVodCategoryItemsLoad();
            }
        }
    }

    public VodItemViewModel? SelectedVodItem
    {
        get => _selectedVodItem;
        set
        {
            if (!SetProperty(ref _selectedVodItem, value))
            {
                return;
            }

            OnPropertyChanged(nameof(VodInfoTitle));
            OnPropertyChanged(nameof(VodInfoSubtitle));
            PlaySelectedVodCommand.RaiseCanExecuteChanged();
            OpenSelectedVodCommand.RaiseCanExecuteChanged();
            PlaySelectedMediaCommand.RaiseCanExecuteChanged();
            // The detail load starts without being awaited, so the setter returns at once.
            _ = LoadVodDetailAsync(value);
        }
    }

    public string? VodSearchText
    {
        get => _vodSearchText;
        set
        {
            // Search resets to the first page and refilters already loaded items; it never calls
            // the server.
            if (SetProperty(ref _vodSearchText, value))
            {
                ResetVodPage();
                ApplyVodFilters();
            }
        }
    }

    public string? VodStats
    {
        get => _vodStats;
        private set => SetProperty(ref _vodStats, value);
    }

    public string? VodPaginationStatus
    {
        get => _vodPaginationStatus;
        private set => SetProperty(ref _vodPaginationStatus, value);
    }

    public string? VodElapsedText
    {
        get => _vodElapsedText;
        private set
        {
            // Both timeline texts and the shared media timeline are built from the elapsed text,
            // so they are notified whenever it changes.
            if (SetProperty(ref _vodElapsedText, value))
            {
                OnPropertyChanged(nameof(VodTimelineText));
                OnPropertyChanged(nameof(VodTotalText));
                OnPropertyChanged(nameof(MediaTimelineText));
            }
        }
    }

    public string? VodRemainingText
    {
        get => _vodRemainingText;
        private set => SetProperty(ref _vodRemainingText, value);
    }

    public string? VodTimelineText
    {
        get
        {
            // A duration of zero or less means it is unknown, so only the elapsed part is shown
            // instead of a total.
            if (_vodDurationSeconds <= 0)
            {
                return VodElapsedText;
            }

            return $"{VodElapsedText} / {FormatVodClock(_vodDurationSeconds)}";
        }
    }

    public string VodTotalText
    {
        get
        {
            if (_vodDurationSeconds <= 0)
            {
                return "--:--";
            }

            return FormatVodClock(_vodDurationSeconds);
        }
    }

    public double VodSeekProgress
    {
        get => _vodSeekProgress;
        set
        {
            // Progress is a percentage; for example 130 becomes 100 and -5 becomes 0.
            var clamped = Math.Clamp(value, 0, 100);
            // In suppressed mode the field is written directly and the change is raised even when
            // the value is equal, bypassing SetProperty.
            if (_suppressVodSeek)
            {
                _vodSeekProgress = clamped;
                OnPropertyChanged(nameof(VodSeekProgress));
                return;
            }

            SetProperty(ref _vodSeekProgress, clamped);
        }
    }

    public double VodDurationSeconds => _vodDurationSeconds;

    public bool IsVodEpisodeList
    {
        get => _isVodEpisodeList;
        private set
        {
            if (SetProperty(ref _isVodEpisodeList, value))
            {
                BackToVodSeriesCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string? VodBreadcrumb
    {
        get => _vodBreadcrumb;
        private set => SetProperty(ref _vodBreadcrumb, value);
    }

    public string VodInfoTitle
    {
        get => _nowPlayingVodItem?.Name ?? SelectedVodItem?.Name ?? string.Empty;
    }

    public string VodInfoSubtitle
    {
        get => _nowPlayingVodItem?.Subtitle ?? SelectedVodItem?.Subtitle ?? string.Empty;
    }

    public bool VodSeekPreviewVisible
    {
        get => _vodSeekPreviewVisible;
        private set => SetProperty(ref _vodSeekPreviewVisible, value);
    }

    public string? VodSeekPreviewText
    {
        get => _vodSeekPreviewText;
        private set => SetProperty(ref _vodSeekPreviewText, value);
    }

    public void BeginVodSeekDrag()
    {
        // While this flag is set UpdateVodSeekPreview keeps the preview visible;
        // CommitVodSeekAsync clears it.
        _vodSeekDragging = true;
        VodSeekPreviewVisible = true;
    }

    /// <summary>
    /// Converts a bar percentage into a time label, e.g. 25 percent of a 7200 second duration gives
    /// 1800 seconds, shown as "00:30:00". With no known duration it shows "00:00" and leaves
    /// visibility unchanged.
    /// </summary>
    public void UpdateVodSeekPreview(double progressPercent)
    {
        if (_vodDurationSeconds <= 0)
        {
            VodSeekPreviewText = "00:00";
            return;
        }

        var clamped = Math.Clamp(progressPercent, 0, 100);
        var seconds = (clamped / 100d) * _vodDurationSeconds;
        VodSeekPreviewText = TimeSpan.FromSeconds(seconds).ToString(@"hh\:mm\:ss");
        VodSeekPreviewVisible = _vodSeekDragging;
    }

    public void HideVodSeekPreview()
    {
        VodSeekPreviewVisible = false;
    }

    /// <summary>
    /// Ends a drag and seeks the player. targetProgress overrides the bar value; null uses the
    /// current _vodSeekProgress. For example 40 percent of a 3000 second duration seeks to 1200
    /// seconds.
    /// </summary>
    public async Task CommitVodSeekAsync(double? targetProgress = null)
    {
        _vodSeekDragging = false;
        HideVodSeekPreview();

        var duration = _vodDurationSeconds;
        // An unknown duration is requested from the player once and cached in the field, so later
        // seeks skip this call; a null answer becomes 0 and stops the seek below.
        if (duration <= 0)
        {
            // The player call runs on the thread pool, and ConfigureAwait(true) brings the
            // continuation back to the captured context before fields and properties are written.
            duration = await Task.Run(async () =>
                await _player.GetDurationAsync(CancellationToken.None).ConfigureAwait(false)).ConfigureAwait(true) ?? 0;
            _vodDurationSeconds = duration;
        }

        // The _vodSeekInProgress check blocks a second commit while one seek is still awaiting the
        // player.
        if (!IsVodMode
            || _nowPlayingVodItem is null
            || duration <= 0
            || _vodSeekInProgress)
        {
            return;
        }

        var clamped = Math.Clamp(targetProgress ?? _vodSeekProgress, 0, 100);
        var targetSeconds = (clamped / 100d) * duration;
        // The bar moves to the target right away, before the player confirms the seek.
        SetVodSeekProgress(clamped);

        _vodSeekInProgress = true;
        try
        {
            await Task.Run(async () =>
                await _player.SeekVodAsync(targetSeconds, CancellationToken.None).ConfigureAwait(false))
                .ConfigureAwait(true);

            // Position and duration are read back after the seek so the overlay shows the player's
            // real values; each falls back to the target or the earlier duration if the player
            // returns null.
            var position = await Task.Run(async () =>
                    await _player.GetTimePositionAsync(CancellationToken.None).ConfigureAwait(false))
                .ConfigureAwait(true);
            var refreshedDuration = await Task.Run(async () =>
                    await _player.GetDurationAsync(CancellationToken.None).ConfigureAwait(false))
                .ConfigureAwait(true);

            ApplyVodOverlayValues(position ?? targetSeconds, refreshedDuration ?? duration, saveProgress: true);
        }
        catch (Exception ex)
        {
            // A failed seek is only logged, and the finally block always clears the in-progress
            // flag so later seeks are not blocked.
            _logger.LogError("Cannot seek VOD.", ex);
        }
        finally
        {
            _vodSeekInProgress = false;
        }
    }

    /// <summary>
    /// Creates the VOD commands; each can-execute predicate is read again whenever the matching
    /// RaiseCanExecuteChanged is called.
    /// </summary>
    private void InitializeVodCommands()
    {
        ToggleVodModeCommand = new AsyncRelayCommand(_ => ToggleVodModeAsync());
        PlaySelectedVodCommand = new AsyncRelayCommand(PlayVodAsync, CanPlaySelectedVod);
        OpenSelectedVodCommand = new AsyncRelayCommand(OpenSelectedVodAsync, CanOpenSelectedVod);
        BackToVodSeriesCommand = new RelayCommand(
            _ => BackToVodSeries(),
            _ => IsVodEpisodeList);
        PlaySelectedMediaCommand = new AsyncRelayCommand(PlaySelectedMediaAsync, CanPlaySelectedMedia);
        PreviousVodPageCommand = new RelayCommand(_ => MoveVodPage(-1), _ => _vodPageIndex > 0);
        NextVodPageCommand = new RelayCommand(_ => MoveVodPage(1), _ => _vodPageIndex < _vodTotalPages - 1);
        // The ten-page jumps use the same conditions as the single steps, so they are enabled
        // whenever the view is not on the first or last page.
        PreviousTenVodPagesCommand = new RelayCommand(_ => MoveVodPage(-10), _ => _vodPageIndex > 0);
        NextTenVodPagesCommand = new RelayCommand(_ => MoveVodPage(10), _ => _vodPageIndex < _vodTotalPages - 1);
        ToggleVodFavoriteCommand = new AsyncRelayCommand(ToggleVodFavoriteAsync);
        ClearVodRecentCommand = new RelayCommand(_ => ClearVodRecent(), _ => _vodRecentKeys.Count > 0);
    }

    private bool CanPlaySelectedVod(object? parameter)
    {
        // A command parameter item takes priority; without one the selected item is used. Series
        // cannot be played directly, only opened.
        var item = parameter as VodItemViewModel ?? SelectedVodItem;
        return item is not null && item.Kind != VodItemKind.Series;
    }

    private bool CanOpenSelectedVod(object? parameter)
    {
        var item = parameter as VodItemViewModel ?? SelectedVodItem;
        return item is not null && item.IsBrowsable;
    }

    private bool CanPlaySelectedMedia(object? parameter)
    {
        // In VOD mode a missing or series parameter falls back to the selected item, while a
        // playable parameter item is enough on its own.
        if (IsVodMode)
        {
            var item = parameter as VodItemViewModel;
            if (item is null || item.Kind == VodItemKind.Series)
            {
                item = SelectedVodItem;
                return item is not null && item.Kind != VodItemKind.Series;
            }

            return true;
        }

        // In TV mode a selected channel, a channel already playing or a channel passed as
        // parameter enables playback.
        return SelectedChannel is not null || _nowPlayingChannel is not null || parameter is ChannelItemViewModel;
    }

    private async Task ToggleVodModeAsync()
    {
        if (IsVodMode)
        {
            try
            {
                await SwitchToTvModeAsync();
            }
            catch (Exception ex)
            {
                // SwitchToTvModeAsync resets state in its own finally block; this catch handles an
                // exception thrown there and still forces TV mode.
                IsVodMode = false;
                _logger.LogError("Cannot switch to TV mode.", ex);
                ShowError("Nie udało się wrócić do trybu TV.", ex);
            }

            return;
        }

        await SwitchToVodModeAsync();
    }

    private async Task SwitchToVodModeAsync()
    {
        try
        {
            // An unlicensed portal shows the gate and returns before any state changes, so the app
            // stays in TV mode.
            var portalCheck = await CheckPortalLicenseAsync();
            if (!portalCheck.IsLicensed)
            {
                PresentPortalLicenseGate(portalCheck);
                StatusMessage = portalCheck.UserMessage;
                return;
            }

            await ClearTvPlaybackStateAsync();
            ClearEpgPanel();

            // The region is set while IsVodMode is still false, so its setter skips the category
            // rebuild that LoadVodCatalogAsync performs just after.
            SelectedVodRegion = SelectedRegion ?? RegionFilters.FirstOrDefault();
            IsVodMode = true;
            IsProgramOverlayVisible = false;
            // Saved progress is loaded before the catalog.
            await LoadVodProgressFromPortalAsync();
            await LoadVodCatalogAsync();
            StatusMessage = "Tryb VOD — filmy i seriale.";
        }
        catch (Exception ex)
        {
            // Any failure during the switch, including the catalog load, puts the view back in TV
            // mode.
            IsVodMode = false;
            _logger.LogError("Cannot switch to VOD mode.", ex);
            ShowError("Nie udało się przełączyć na VOD.", ex);
        }
    }

    private async Task SwitchToTvModeAsync()
    {
        try
        {
            // Progress is saved with a forced portal sync; a save failure is only logged, and the
            // finally block resets VOD state whether or not saving succeeded.
            await SaveCurrentVodProgressAsync(forcePortalSync: true);
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot save VOD progress before leaving VOD mode.", ex);
        }
        finally
        {
            StopVodProgressSyncLoop();
            StopVodOverlayUpdateLoop();
            IsVodMode = false;
            IsVodEpisodeList = false;
            VodBreadcrumb = string.Empty;
            _currentVodSeries = null;
            SetNowPlayingVodItem(null);
            _vodDurationSeconds = 0;
            SetVodSeekProgress(0);
            VodElapsedText = "00:00";
            VodRemainingText = "--:--";
            CurrentChannelName = string.Empty;
            CurrentProgramTitle = string.Empty;
            CurrentProgramTime = string.Empty;
            IsProgramOverlayVisible = false;
            ClearEpgPanel();
            // VodInfoTitle and VodInfoSubtitle read the now-playing item, which was just cleared,
            // so they are notified explicitly.
            OnPropertyChanged(nameof(VodInfoTitle));
            OnPropertyChanged(nameof(VodInfoSubtitle));
            StatusMessage = "Tryb TV — kanały na żywo.";
        }
    }

    /// <summary>
    /// Resets live TV playback fields and loops before VOD mode starts. A failure to stop the
    /// player is logged and the rest of the reset still runs.
    /// </summary>
    private async Task ClearTvPlaybackStateAsync()
    {
        IsProgramOverlayVisible = false;
        CurrentProgramTitle = string.Empty;
        CurrentProgramTime = string.Empty;
        CurrentProgramProgress = 0;
        SetProgramSeekProgress(0);
        SetNowPlayingChannel(null);

        IsLive = false;
        IsPaused = false;
        ResetTimeshiftPosition();

        StopPlaybackStatsLoop();
        StopVodProgressSyncLoop();
        StopVodOverlayUpdateLoop();

        try
        {
            await _player.StopAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot stop TV playback before VOD mode.", ex);
        }

        CurrentChannelName = string.Empty;
        CurrentProgramTitle = string.Empty;
        CurrentProgramTime = string.Empty;
        ClearEpgPanel();
        PlaybackStats = "Player nieaktywny";
    }

    public async Task RefreshVodCatalogAsync()
    {
        // Emptying the cache and its kind forces the next item load to request the full list from
        // the server again.
        _fullVodCatalog.Clear();
        _fullVodCatalogKind = string.Empty;
        await LoadVodCatalogAsync();
    }

    private async Task LoadVodCatalogAsync()
    {
        // Each load takes a new generation number and cancels the previous load's token, so
        // results of an older load are dropped in LoadVodCatalogCoreAsync.
        var generation = Interlocked.Increment(ref _vodCatalogLoadGeneration);
        _vodCatalogLoadCancellation?.Cancel();
        _vodCatalogLoadCancellation?.Dispose();
        _vodCatalogLoadCancellation = new CancellationTokenSource();
        var cancellationToken = _vodCatalogLoadCancellation.Token;

        try
        {
            StatusMessage = "Ładuję katalog VOD...";
            await LoadVodCatalogCoreAsync(generation, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Replaced by a newer catalog load. A client timeout is not, and is reported below.
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot load VOD catalog.", ex);
            StatusMessage = "Nie udało się załadować katalogu VOD.";
        }
    }

    /// <summary>
    /// Incomplete account settings are rebuilt from bound properties before validation. The kind is
    /// read once and passed along, so a kind change during the request cannot mix categories and
    /// items of different kinds.
    /// </summary>
    private async Task LoadVodCatalogCoreAsync(int generation, CancellationToken cancellationToken)
    {
        if (!HasCompleteAccount(_currentConfig))
        {
            _currentConfig = BuildConfigFromProperties();
        }

        ValidateConfig(_currentConfig);

        var requestedKind = SelectedVodKind;
        IReadOnlyList<XtreamCategory> categories;

        // Only the exact value "Filmy" loads movie categories; any other kind loads series
        // categories.
        if (string.Equals(requestedKind, "Filmy", StringComparison.Ordinal))
        {
            categories = await _xtreamApiService.GetVodCategoriesAsync(_currentConfig, cancellationToken);
        }
        else
        {
            categories = await _xtreamApiService.GetSeriesCategoriesAsync(_currentConfig, cancellationToken);
        }

        // After the await, a newer catalog load or cancellation makes this one exit before
        // touching shared lists.
        if (generation != _vodCatalogLoadGeneration || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        _allVodCategoriesRaw.Clear();
        // Categories are sorted by name with case-insensitive current-culture comparison before
        // the id index and the region list are built from them.
        _allVodCategoriesRaw.AddRange(categories.OrderBy(item => item.CategoryName,
            StringComparer.CurrentCultureIgnoreCase));
        RebuildVodCategoryNameIndex();

        RebuildVodCategoriesForSelectedRegion();

        // The category is chosen without triggering the debounced reload, because items are loaded
        // directly at the end of this method.
        _suppressVodCategoryReload = true;
        try
        {
            SelectedVodCategory = SelectDefaultVodCategory(VodCategories) ?? VodCategories.FirstOrDefault();
        }
        finally
        {
            _suppressVodCategoryReload = false;
        }

        if (generation != _vodCatalogLoadGeneration || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        IsVodEpisodeList = false;
        VodBreadcrumb = string.Empty;
        _currentVodSeries = null;
        // Clearing search runs its setter, which refilters whatever items are still loaded until
        // the new ones arrive.
        VodSearchText = string.Empty;
        ResetVodPage();
        // Passing the generation and kind lets the item load discard its result if a newer catalog
        // load started meanwhile.
        await LoadVodCategoryItemsAsync(cancellationToken, generation, requestedKind);
    }

    /// <summary>
    /// The list always starts with a synthetic entry whose empty id means all categories. If a
    /// specific region matches no category name, every category is shown instead, so the user is
    /// not left with only that entry.
    /// </summary>
    private void RebuildVodCategoriesForSelectedRegion()
    {
        VodCategories.Clear();
        VodCategories.Add(new XtreamCategory { CategoryId = string.Empty, CategoryName = "Wszystkie kategorie" });

        var filtered = _allVodCategoriesRaw
            .Where(category => VodCategoryMatchesSelectedRegion(category.CategoryName))
            .ToList();

        if (filtered.Count == 0
            && SelectedVodRegion is not null
            && !string.Equals(SelectedVodRegion.Key, "all", StringComparison.OrdinalIgnoreCase))
        {
            filtered = _allVodCategoriesRaw.ToList();
        }

        foreach (var category in filtered)
        {
            VodCategories.Add(category);
        }
    }

    /// <summary>
    /// Maps category ids to names for item region checks; blank ids are skipped, a repeated id
    /// keeps the last name, and a null name is stored as empty.
    /// </summary>
    private void RebuildVodCategoryNameIndex()
    {
        _vodCategoryNamesById.Clear();
        foreach (var category in _allVodCategoriesRaw)
        {
            if (!string.IsNullOrWhiteSpace(category.CategoryId))
            {
                _vodCategoryNamesById[category.CategoryId] = category.CategoryName ?? string.Empty;
            }
        }
    }

    private string GetVodCategoryName(string? categoryId)
    {
        if (string.IsNullOrWhiteSpace(categoryId))
        {
            return string.Empty;
        }

        return _vodCategoryNamesById.GetValueOrDefault(categoryId, string.Empty);
    }

    private bool VodCategoryMatchesSelectedRegion(string? categoryName)
    {
        return MatchesRegion(categoryName, SelectedVodRegion);
    }

    /// <summary>
    /// Null or "all" regions accept every item; otherwise either the item's category name or its
    /// own name must match the region.
    /// </summary>
    private bool VodItemMatchesSelectedRegion(VodItemViewModel item)
    {
        if (SelectedVodRegion is null || string.Equals(SelectedVodRegion.Key, "all", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var categoryName = GetVodCategoryName(item.CategoryId);
        return MatchesRegion(categoryName, SelectedVodRegion)
               || MatchesRegion(item.Name, SelectedVodRegion);
    }

    /// <summary>
    /// True only when the loaded items are of the current kind, were loaded for all categories
    /// (null or blank id) and are not empty; an empty result therefore counts as not loaded.
    /// </summary>
    private bool HasFullVodCatalogLoaded()
    {
        return string.Equals(_vodLoadedKind, SelectedVodKind, StringComparison.Ordinal)
               && string.IsNullOrWhiteSpace(_vodLoadedCategoryId)
               && _categoryVodItems.Count > 0;
    }

    /// <summary>
    /// Each call cancels the pending one, so with the default 450 ms three changes inside that
    /// window run only the last load. The same token is passed into the load, so a newer schedule
    /// also cancels a load already running.
    /// </summary>
    private void ScheduleVodCategoryItemsLoad(int delayMilliseconds = 450)
    {
        _vodLoadDebounceCancellation?.Cancel();
        _vodLoadDebounceCancellation?.Dispose();
        _vodLoadDebounceCancellation = new CancellationTokenSource();
        var token = _vodLoadDebounceCancellation.Token;
        _ = RunDebouncedVodCategoryItemsLoadAsync(delayMilliseconds, token);
    }

    private async Task RunDebouncedVodCategoryItemsLoadAsync(int delayMilliseconds, CancellationToken token)
    {
        try
        {
            // Cancellation during the delay or the load ends up in the catch below, so nothing is
            // reported for a skipped load.
            await Task.Delay(delayMilliseconds, token);
            await LoadVodCategoryItemsAsync(token);
        }
        catch (OperationCanceledException)
        {
            // User kept changing filters; load skipped.
        }
    }

    /// <summary>
    /// Loads items for the selected category, or for all categories when the id is null or blank.
    /// catalogGeneration and requestedKind are set only by the catalog load; debounced calls leave
    /// them null and use the current kind.
    /// </summary>
    private async Task LoadVodCategoryItemsAsync(
        CancellationToken cancellationToken = default,
        int? catalogGeneration = null,
        string? requestedKind = null)
    {
        if (!HasCompleteAccount(_currentConfig))
        {
            _currentConfig = BuildConfigFromProperties();
        }

        ValidateConfig(_currentConfig);

        var kind = requestedKind ?? SelectedVodKind;
        var categoryId = SelectedVodCategory?.CategoryId;
        var isMovies = string.Equals(kind, "Filmy", StringComparison.Ordinal);
        var loadAllCategories = string.IsNullOrWhiteSpace(categoryId);
        // The new id and the linked token source make any earlier item load stale; linking also
        // lets the caller's token, such as the debounce token, cancel this request.
        var loadId = Interlocked.Increment(ref _vodItemsLoadGeneration);

        _vodLoadCancellation?.Cancel();
        _vodLoadCancellation?.Dispose();
        _vodLoadCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var loadToken = _vodLoadCancellation.Token;

        try
        {
            List<VodItemViewModel> items;
            // The cache is filled only by an all-categories fetch of the same kind, so once it
            // exists, category changes are filtered in memory by exact id without a request.
            var useFullCatalogCache = string.Equals(_fullVodCatalogKind, kind, StringComparison.Ordinal)
                                      && _fullVodCatalog.Count > 0;

            if (useFullCatalogCache)
            {
                var cached = _fullVodCatalog;
                var filterCategory = categoryId;
                items = await Task.Run(() =>
                {
                    var filtered = loadAllCategories
                        ? cached
                        : cached.Where(i => string.Equals(i.CategoryId, filterCategory, StringComparison.Ordinal));
                    return filtered.ToList();
                }, loadToken);
            }
            else if (isMovies)
            {
                var movies = await _xtreamApiService.GetVodStreamsAsync(_currentConfig,
                    loadAllCategories ? null : categoryId, loadToken);
                // Throws into the cancellation catch so no sorting or caching happens for a
                // replaced load.
                loadToken.ThrowIfCancellationRequested();
                items = await Task.Run(() => movies
                    .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(CreateMovieItem)
                    .ToList(), loadToken);

                // Only a complete list is cached; a single-category result would otherwise be
                // mistaken for the whole catalog.
                if (loadAllCategories && !loadToken.IsCancellationRequested)
                {
                    _fullVodCatalog.Clear();
                    _fullVodCatalog.AddRange(items);
                    _fullVodCatalogKind = kind;
                }
            }
            else
            {
                var series = await _xtreamApiService.GetSeriesAsync(_currentConfig,
                    loadAllCategories ? null : categoryId, loadToken);
                loadToken.ThrowIfCancellationRequested();
                items = await Task.Run(() => series
                    .OrderBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(CreateSeriesItem)
                    .ToList(), loadToken);

                if (loadAllCategories && !loadToken.IsCancellationRequested)
                {
                    _fullVodCatalog.Clear();
                    _fullVodCatalog.AddRange(items);
                    _fullVodCatalogKind = kind;
                }
            }

            // Results are published only for the newest, uncancelled item load.
            if (loadToken.IsCancellationRequested || loadId != _vodItemsLoadGeneration)
            {
                return;
            }

            // A load started by the catalog is dropped if a newer catalog load has begun.
            if (catalogGeneration.HasValue && catalogGeneration.Value != _vodCatalogLoadGeneration)
            {
                return;
            }

            // A debounced load is dropped if the user switched kind while it ran.
            if (!catalogGeneration.HasValue && !string.Equals(kind, SelectedVodKind, StringComparison.Ordinal))
            {
                return;
            }

            _categoryVodItems.Clear();
            _categoryVodItems.AddRange(items);
            ResetVodPage();
            _vodLoadedKind = kind;
            // Null marks an all-categories load, which HasFullVodCatalogLoaded uses to allow
            // in-memory region filtering.
            _vodLoadedCategoryId = loadAllCategories ? null : categoryId;
            ApplyVodFilters();

            // The count is taken after ApplyVodFilters, so it reflects the filtered list rather
            // than everything loaded.
            StatusMessage = isMovies
                ? $"Załadowano {_filteredVodItems.Count} filmów."
                : $"Załadowano {_filteredVodItems.Count} seriali.";
        }
        catch (OperationCanceledException) when (loadToken.IsCancellationRequested)
        {
            // Replaced by another category load. A client timeout is not, and is reported below.
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Reached for HTTP errors and for task cancellations not caused by loadToken, such as
            // a client timeout, which get a "server not responding" message instead of an error
            // dialog.
            _logger.LogError("Cannot load VOD category items.", ex);
            StatusMessage = "Serwer IPTV nie odpowiada. Odczekaj chwilę i spróbuj ponownie — zbyt wiele zapytań mogło chwilowo zablokować dostęp.";
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot load VOD category items.", ex);
            ShowError("Nie udało się załadować pozycji VOD.", ex);
        }
    }
}
