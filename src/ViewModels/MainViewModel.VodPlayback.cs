/*
 * Runs the VOD side of the main view model: it filters and pages the catalog list, opens a series
 * into its episode list, starts movie and episode playback with resume, and keeps watch progress.
 * Filter results are stored in _filteredVodItems and sliced one page at a time into VodItems.
 * _vodPageIndex and _vodTotalPages are shared by ApplyVodFilters, MoveVodPage and RefreshVodPage.
 * A play request goes through PlayVodAsync to PlayVodInternalAsync, where a generation counter
 * drops any start that a newer one has replaced. Progress is kept in _vodWatchProgressByKey and
 * _vodRecentKeys, loaded from config and the portal, updated from player readings and written back
 * through PersistVodProgressLocally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using IptvWpf.Models;
using IptvWpf.Player;
using IptvWpf.Services;

namespace IptvWpf.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Builds the catalog list in stages: pick the source (the whole category, or the selected
    /// custom group's items), filter by region, filter by search text, apply the fallback, then
    /// recompute the pages and show the current one.
    /// </summary>
    private void ApplyVodFilters()
    {
        // The episode list and the other list modes fill VodItems themselves, so filtering here
        // would overwrite them.
        if (IsVodEpisodeList || !string.Equals(VodListMode, "Katalog", StringComparison.Ordinal))
        {
            return;
        }

        var source = _categoryVodItems.AsEnumerable();
        if (!IsAllCustomGroup(SelectedVodCustomGroupName))
        {
            var selectedGroup = GetSelectedVodPortalGroup();
            // Group items are turned into new VodItemViewModel instances on every call. A missing
            // or empty group gives an empty list, and the fallback further down does not apply to
            // it.
            source = selectedGroup?.Items is { Count: > 0 }
                ? selectedGroup.Items.Select(CreateVodItemFromListItem).Where(VodItemMatchesSelectedRegion)
                : Enumerable.Empty<VodItemViewModel>();
        }
        else
        {
            source = source.Where(VodItemMatchesSelectedRegion);
        }

        if (!string.IsNullOrWhiteSpace(VodSearchText))
        {
            // A title matches on its name or its subtitle, ignoring case under the current
            // culture. A null subtitle counts as no match.
            source = source.Where(item =>
                item.Name.Contains(VodSearchText, StringComparison.CurrentCultureIgnoreCase) ||
                (item.Subtitle?.Contains(VodSearchText, StringComparison.CurrentCultureIgnoreCase) ?? false));
        }

        var filtered = source.ToList();
        // When the "all" group is selected and filtering leaves nothing, the whole unfiltered
        // category is shown instead. This means a search with no hits still lists every item in
        // the category.
        if (filtered.Count == 0 && _categoryVodItems.Count > 0 && IsAllCustomGroup(SelectedVodCustomGroupName))
        {
            filtered = _categoryVodItems.ToList();
        }

        _filteredVodItems.Clear();
        _filteredVodItems.AddRange(filtered);

        // Example: 45 items with a VodPageSize of 20 give Ceiling(2.25) = 3 pages. An empty list
        // counts as 1 page, so the status never shows 0 pages. The clamp keeps the page index
        // valid when the list shrinks: index 4 with 3 pages becomes 2.
        _vodTotalPages = _filteredVodItems.Count == 0
            ? 1
            : (int)Math.Ceiling(_filteredVodItems.Count / (double)VodPageSize);
        _vodPageIndex = Math.Clamp(_vodPageIndex, 0, Math.Max(0, _vodTotalPages - 1));
        RefreshVodPage();

        var suffix = string.IsNullOrWhiteSpace(VodSearchText) ? string.Empty : $" | szukasz: \"{VodSearchText}\"";
        VodStats = $"{_filteredVodItems.Count} pozycji{suffix}";
        RefreshVodFavoriteMarksForSelectedList();
        // The filter may have removed the selected item, so the play and open commands re-check
        // whether they can run.
        PlaySelectedVodCommand.RaiseCanExecuteChanged();
        OpenSelectedVodCommand.RaiseCanExecuteChanged();
        PlaySelectedMediaCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Only resets the page counters. Nothing on screen changes until ApplyVodFilters or
    /// RefreshVodPage runs.
    /// </summary>
    private void ResetVodPage()
    {
        _vodPageIndex = 0;
        _vodTotalPages = 1;
    }

    /// <summary>
    /// Delta may reach past either end. Clamping stops at the first or last page: index 1 with
    /// delta -10 gives 0.
    /// </summary>
    private void MoveVodPage(int delta)
    {
        if (_filteredVodItems.Count == 0)
        {
            return;
        }

        _vodPageIndex = Math.Clamp(_vodPageIndex + delta, 0, Math.Max(0, _vodTotalPages - 1));
        RefreshVodPage();
    }

    /// <summary>
    /// Copies the current page slice into the bound VodItems. For example, page index 2 with size
    /// 20 skips 40 items and takes the next 20.
    /// </summary>
    private void RefreshVodPage()
    {
        VodItems.Clear();
        foreach (var item in _filteredVodItems.Skip(_vodPageIndex * VodPageSize).Take(VodPageSize))
        {
            VodItems.Add(item);
        }

        // Poster loading is started without being awaited and gets a copy of the page, so later
        // changes to VodItems do not alter the list it walks.
        EnrichVisibleVodPostersAsync(VodItems.ToList());

        if (_filteredVodItems.Count == 0)
        {
            VodPaginationStatus = "Brak pozycji";
        }
        else
        {
            // Example: 45 items, size 20, page index 2 gives first = 41 and last = Min(60, 45) =
            // 45, shown as "Strona 3/3".
            var first = (_vodPageIndex * VodPageSize) + 1;
            var last = Math.Min((_vodPageIndex + 1) * VodPageSize, _filteredVodItems.Count);
            VodPaginationStatus = $"Strona {_vodPageIndex + 1}/{_vodTotalPages} | pozycje {first}-{last} z {_filteredVodItems.Count}";
        }

        RaiseVodPaginationCommands();
    }

    private void RaiseVodPaginationCommands()
    {
        PreviousVodPageCommand.RaiseCanExecuteChanged();
        NextVodPageCommand.RaiseCanExecuteChanged();
        PreviousTenVodPagesCommand.RaiseCanExecuteChanged();
        NextTenVodPagesCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Splits the region name into words and returns true if any normalized word appears in the
    /// normalized title. A blank title never matches.
    /// </summary>
    private bool MatchesRegionByName(string name, RegionFilter region)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        var normalized = NormalizeFilterText(name);
        var tokens = region.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return tokens.Any(token => normalized.Contains(NormalizeFilterText(token), StringComparison.Ordinal));
    }

    /// <summary>
    /// The prefix only decides whether to try region matching. When neither the VOD region nor the
    /// portal country gives one, the first category is returned. Otherwise the first category
    /// matching SelectedVodRegion is chosen, falling back to the first category. An empty sequence
    /// gives null.
    /// </summary>
    private XtreamCategory? SelectDefaultVodCategory(IEnumerable<XtreamCategory> categories)
    {
        var prefix = GetCountryPrefix(SelectedVodRegion);
        if (string.IsNullOrWhiteSpace(prefix))
        {
            prefix = ResolvePortalCountryCode();
        }

        if (string.IsNullOrWhiteSpace(prefix))
        {
            return categories.FirstOrDefault();
        }

        return categories.FirstOrDefault(category => MatchesRegion(category.CategoryName, SelectedVodRegion))
            ?? categories.FirstOrDefault();
    }

    /// <summary>
    /// Looks for a country code in this order: the live SelectedRegion prefix, then the profile's
    /// StartupFilter, then the saved SelectedRegionKey. A blank value or "all" gives null. Any
    /// other value is trimmed and upper-cased.
    /// </summary>
    private string? ResolvePortalCountryCode()
    {
        var prefix = GetCountryPrefix(SelectedRegion);
        if (!string.IsNullOrWhiteSpace(prefix))
        {
            return prefix.ToUpperInvariant();
        }

        var startupFilter = SelectedPortalProfile?.StartupFilter;
        if (string.IsNullOrWhiteSpace(startupFilter))
        {
            startupFilter = _currentConfig.SelectedRegionKey;
        }

        if (string.IsNullOrWhiteSpace(startupFilter) || string.Equals(startupFilter, "all", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return startupFilter.Trim().ToUpperInvariant();
    }

    private async Task LoadSeriesEpisodesAsync(VodItemViewModel series)
    {
        _currentConfig = BuildConfigFromProperties();
        ValidateConfig(_currentConfig);

        // The config is rebuilt and validated first, so the request uses the current form values.
        var info = await _xtreamApiService.GetSeriesInfoAsync(_currentConfig, series.SeriesId, CancellationToken.None);
        // When the series has no episodes, only a status message is set and the catalog list stays
        // as it was.
        if (info?.Episodes == null || info.Episodes.Count == 0)
        {
            StatusMessage = $"Brak odcinków dla serialu \"{series.Name}\".";
            return;
        }

        // Episode mode is switched on only after a non-empty answer. From here on, ApplyVodFilters
        // returns early until BackToVodSeries turns the mode off.
        _currentVodSeries = series;
        IsVodEpisodeList = true;
        VodBreadcrumb = series.Name;
        VodItems.Clear();
        // The episode list is not paged, so the pagination text is cleared.
        VodPaginationStatus = string.Empty;

        // Season keys are strings and are sorted as numbers, so "10" comes after "2". A key that
        // is not a number sorts as 0, and OrderBy keeps the original order among equal keys.
        foreach (var seasonEntry in info.Episodes.OrderBy(entry => int.TryParse(entry.Key, out var number) ? number : 0))
        {
            foreach (var episode in seasonEntry.Value.OrderBy(entry => entry.EpisodeNum))
            {
                VodItems.Add(CreateEpisodeItem(series, episode));
            }
        }

        VodStats = $"{VodItems.Count} odcinków | {series.Name}";
        SelectedVodItem = VodItems.FirstOrDefault();
        PlaySelectedVodCommand.RaiseCanExecuteChanged();
        OpenSelectedVodCommand.RaiseCanExecuteChanged();
        PlaySelectedMediaCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Uses the item passed by the command if there is one, otherwise the selected item. Only
    /// browsable items open an episode list.
    /// </summary>
    private async Task OpenSelectedVodAsync(object? parameter)
    {
        if (parameter is not VodItemViewModel item)
        {
            item = SelectedVodItem;
        }

        if (item is not { IsBrowsable: true })
        {
            return;
        }

        await LoadSeriesEpisodesAsync(item);
    }

    /// <summary>
    /// Leaves episode mode first and then starts reloading the category without waiting for it. The
    /// selection is cleared right away.
    /// </summary>
    private void BackToVodSeries()
    {
        IsVodEpisodeList = false;
        VodBreadcrumb = string.Empty;
        _currentVodSeries = null;
        LoadVodCategoryItemsAsync(CancellationToken.None);
        SelectedVodItem = null;
    }

    private async Task PlaySelectedMediaAsync(object? parameter)
    {
        if (IsVodMode)
        {
            // Play on the paused title (or with nothing chosen) resumes it instead of restarting;
            // play on the title already playing does nothing.
            var vodItem = parameter as VodItemViewModel ?? SelectedVodItem;
            if (_player.IsPaused && _nowPlayingVodItem != null &&
                (vodItem == null || string.Equals(vodItem.ProgressKey, _nowPlayingVodItem.ProgressKey, StringComparison.OrdinalIgnoreCase)))
            {
                await PauseResumeAsync();
                return;
            }

            if (vodItem != null && _nowPlayingVodItem != null &&
                string.Equals(vodItem.ProgressKey, _nowPlayingVodItem.ProgressKey, StringComparison.OrdinalIgnoreCase) &&
                _player.IsPlaying)
            {
                return;
            }

            // Any other case starts playback from scratch: a different title, nothing playing, or
            // nothing remembered as playing.
            await PlayVodAsync(parameter);
            return;
        }

        // Outside VOD mode the same command plays a live channel.
        await PlayChannelAsync(parameter);
    }

    private async Task PlayVodAsync(object? parameter)
    {
        var item = parameter as VodItemViewModel ?? SelectedVodItem;
        // A series entry has no stream of its own; it has to be opened into episodes first.
        if (item == null || item.Kind == VodItemKind.Series)
        {
            StatusMessage = "Wybierz film lub odcinek z listy VOD.";
            return;
        }

        // Makes two attempts with a 2 second pause between them. The first failure is logged as
        // attempt 1 and shows a retry status. The second is logged as attempt 2 and shows the
        // error. If that error message mentions mpv, the settings panel is opened as well.
        const int retryPlayAttempts = 2;
        for (var attempt = 0; attempt < retryPlayAttempts; attempt++)
        {
            try
            {
                await PlayVodInternalAsync(item);
                return;
            }
            catch (Exception ex)
            {
                _logger.LogError($"Cannot play VOD item (attempt {attempt + 1}).", ex);

                if (attempt < retryPlayAttempts - 1)
                {
                    StatusMessage = "Ponawiam uruchamianie VOD...";
                    await Task.Delay(TimeSpan.FromSeconds(2));
                    continue;
                }

                if (ex.Message.Contains("mpv", StringComparison.OrdinalIgnoreCase))
                {
                    IsSettingsOpen = true;
                }

                ShowError("Nie udało się uruchomić VOD.", ex, false);
            }
        }
    }

    private async Task PlayVodInternalAsync(VodItemViewModel item)
    {
        // Each start takes a new generation number. After every await it compares that number with
        // the field, so a start that a newer request has replaced returns quietly, and only the
        // latest request reaches the player.
        var playId = Interlocked.Increment(ref _playbackGeneration);
        VodDetailVisible = false;
        _currentConfig = BuildConfigFromProperties();
        ValidateConfig(_currentConfig);

        var licenseCheck = await CheckPortalLicenseAsync(_currentConfig);
        if (playId != _playbackGeneration)
        {
            return;
        }

        // An unlicensed portal stops the current playback and clears all playback state and loops,
        // so the player is not left running.
        if (!licenseCheck.IsLicensed)
        {
            PresentPortalLicenseGate(licenseCheck);
            StatusMessage = licenseCheck.UserMessage;
            await _player.StopAsync();
            SetNowPlayingVodItem(null);
            IsPaused = false;
            IsLive = false;
            StopPlaybackStatsLoop();
            StopVodOverlayUpdateLoop();
            PlaybackStats = "Player nieaktywny";
            return;
        }

        // A movie with no container extension gets it from the VOD info call. The value is stored
        // on the item, so later plays skip the call. A lookup failure is only logged, and the URL
        // is then built with the extension still empty.
        if (item.Kind == VodItemKind.Movie && string.IsNullOrWhiteSpace(item.ContainerExtension))
        {
            try
            {
                var info = await _xtreamApiService.GetVodInfoAsync(_currentConfig, item.StreamId);
                var extension = info?.MovieData?.ContainerExtension;
                if (!string.IsNullOrWhiteSpace(extension))
                {
                    item.ContainerExtension = extension;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Cannot resolve VOD container extension.", ex);
            }

            if (playId != _playbackGeneration)
            {
                return;
            }
        }

        // Series items were rejected earlier, so the empty string only covers kinds with no URL
        // builder. The check below turns that case into a status message.
        var streamUrl = item.Kind switch
        {
            VodItemKind.Movie => _xtreamApiService.BuildMovieUrl(_currentConfig, item.StreamId, item.ContainerExtension),
            VodItemKind.Episode => _xtreamApiService.BuildSeriesEpisodeUrl(_currentConfig, item.StreamId, item.ContainerExtension),
            _ => string.Empty
        };

        if (string.IsNullOrWhiteSpace(streamUrl))
        {
            StatusMessage = "Nie udało się zbudować adresu VOD.";
            return;
        }

        // Clears the live-channel and timeshift state so the overlay shows only VOD values.
        SetNowPlayingChannel(null);
        CurrentProgramTitle = string.Empty;
        CurrentProgramTime = string.Empty;
        CurrentProgramProgress = 0;
        SetProgramSeekProgress(0);
        IsProgramOverlayVisible = false;
        IsLive = false;
        ResetTimeshiftPosition();

        // While this flag is set, progress saving is skipped. Early player readings of 0 therefore
        // cannot overwrite the saved resume point. The flag is cleared after the metadata wait.
        _vodResumePending = true;
        VodWatchProgress? savedProgress = null;
        // A saved duration replaces _vodDurationSeconds. Without one, the field keeps whatever
        // value it already had.
        if (_vodWatchProgressByKey.TryGetValue(item.ProgressKey, out var existingProgress))
        {
            savedProgress = existingProgress;
            if (existingProgress.DurationSeconds > 0)
            {
                _vodDurationSeconds = existingProgress.DurationSeconds;
            }
        }

        // Example: a saved position of 1800 s in a 3600 s title gives 50% on the seek bar, "30:00"
        // elapsed and "-30:00" remaining.
        if (_vodDurationSeconds > 0 && savedProgress?.PositionSeconds > 0)
        {
            SetVodSeekProgress((savedProgress.PositionSeconds / _vodDurationSeconds) * 100);
            VodElapsedText = FormatVodClock(savedProgress.PositionSeconds);
            VodRemainingText = "-" + FormatVodClock(Math.Max(0, _vodDurationSeconds - savedProgress.PositionSeconds));
        }
        else
        {
            SetVodSeekProgress(0);
            VodElapsedText = "00:00";
            VodRemainingText = "--:--";
        }

        StatusMessage = $"Uruchamiam: {item.Name}";
        CurrentChannelName = item.Name;
        SetNowPlayingVodItem(item);

        var startSeconds = ResolveVodStartSeconds(savedProgress);
        if (playId != _playbackGeneration)
        {
            return;
        }

        // The lock keeps player launches from overlapping. The generation is checked again after
        // the wait, because a newer request may have started while this one was waiting.
        await _playbackLock.WaitAsync();
        try
        {
            if (playId != _playbackGeneration)
            {
                return;
            }

            await _player.PlayAsync(streamUrl, _videoHostHandle, _currentConfig, CancellationToken.None, new PlaybackLaunchOptions
            {
                IsVod = true,
                StartSeconds = startSeconds
            });
        }
        finally
        {
            _playbackLock.Release();
        }

        if (playId != _playbackGeneration)
        {
            return;
        }

        await ApplyResolutionAsync(SelectedResolution);

        IsRecording = false;
        _recordingFilePath = null;
        IsPaused = false;
        IsLive = false;
        RecordRecentVod(item);

        // The start position is waited for before the resume flag is cleared. The forced overlay
        // update then saves a real position, and only after that do the periodic loops start.
        await WaitForVodMetadataAsync(startSeconds);
        _vodResumePending = false;
        await UpdateVodPlaybackOverlayAsync(true);
        IsProgramOverlayVisible = true;
        HideProgramOverlayAfterDelay();
        StatusMessage = $"Odtwarzanie: {item.Name}";
        StartPlaybackStatsLoop();
        StartVodOverlayUpdateLoop();
        StartVodProgressSyncLoop();
    }

    /// <summary>
    /// Returns 0 when there is no saved progress, when the position is under
    /// VodResumeMinimumSeconds, or when it is within VodCompletedThresholdSeconds of a known end,
    /// so a finished title starts again from the beginning. An unknown duration (0) skips the
    /// near-end check.
    /// </summary>
    private static double ResolveVodStartSeconds(VodWatchProgress? progress)
    {
        if (progress == null || progress.PositionSeconds < VodResumeMinimumSeconds)
        {
            return 0;
        }

        if (progress.DurationSeconds > 0 && progress.PositionSeconds >= progress.DurationSeconds - VodCompletedThresholdSeconds)
        {
            return 0;
        }

        return progress.PositionSeconds;
    }

    /// <summary>
    /// Polls up to 40 times, 250 ms apart, which is roughly 10 seconds at most. It stops early when
    /// the player stops or once a positive duration arrives. If no position is reported,
    /// startSeconds stands in for it. A failed poll is logged and polling goes on. A timeout just
    /// returns and leaves the earlier values in place.
    /// </summary>
    private async Task WaitForVodMetadataAsync(double startSeconds)
    {
        const int maxAttempts = 40;
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            if (!_player.IsPlaying)
            {
                return;
            }

            await Task.Delay(TimeSpan.FromMilliseconds(250));
            try
            {
                var duration = await _player.GetDurationAsync(CancellationToken.None);
                var position = await _player.GetTimePositionAsync(CancellationToken.None);

                if (duration is > 0)
                {
                    _vodDurationSeconds = duration.Value;
                    var current = position ?? startSeconds;
                    SetVodSeekProgress((current / duration.Value) * 100);
                    VodElapsedText = FormatVodClock(current);
                    VodRemainingText = "-" + FormatVodClock(Math.Max(0, duration.Value - current));
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("VOD metadata poll failed.", ex);
            }
        }
    }

    /// <summary>
    /// A synchronous wrapper that resets the title fields and starts a non-saving refresh without
    /// waiting for it.
    /// </summary>
    private void UpdateVodPlaybackOverlay()
    {
        if (!IsVodMode || _nowPlayingVodItem == null)
        {
            return;
        }

        CurrentChannelName = _nowPlayingVodItem.Name;
        CurrentProgramTitle = string.Empty;
        CurrentProgramTime = string.Empty;
        _ = UpdateVodPlaybackOverlayAsync(false);
    }

    private async Task UpdateVodPlaybackOverlayAsync(bool saveProgress)
    {
        if (!IsVodMode || _nowPlayingVodItem == null || !_player.IsPlaying)
        {
            return;
        }

        try
        {
            // The player reads run through Task.Run. ConfigureAwait(true) resumes on the calling
            // context, where the view-model properties are then set.
            var position = await Task.Run(async () => await _player.GetTimePositionAsync(CancellationToken.None).ConfigureAwait(false)).ConfigureAwait(true);
            var duration = await Task.Run(async () => await _player.GetDurationAsync(CancellationToken.None).ConfigureAwait(false)).ConfigureAwait(true);
            // A missing position counts as 0, and a missing duration falls back to the last known
            // one.
            ApplyVodOverlayValues(position ?? 0, duration ?? _vodDurationSeconds, saveProgress);
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot update VOD playback overlay.", ex);
        }
    }

    /// <summary>
    /// Shared by the one-second loop (called through the dispatcher) and the async refresh. The
    /// text always updates, but the seek bar stays still while the user drags or a seek is running,
    /// so it does not jump back.
    /// </summary>
    private void ApplyVodOverlayValues(double position, double duration, bool saveProgress)
    {
        if (!IsVodMode || _nowPlayingVodItem == null)
        {
            return;
        }

        if (duration > 0)
        {
            _vodDurationSeconds = duration;
        }

        VodElapsedText = FormatVodClock(position);
        VodRemainingText = duration > 0 ? "-" + FormatVodClock(Math.Max(0, duration - position)) : "--:--";
        if (duration > 0 && !_vodSeekDragging && !_vodSeekInProgress)
        {
            SetVodSeekProgress((position / duration) * 100);
        }

        // Saving is not awaited, and it is skipped while a resume is still pending.
        if (saveProgress && !_vodResumePending)
        {
            _ = SaveCurrentVodProgressAsync(false, position, duration);
        }
    }

    /// <summary>
    /// The value is clamped to 0–100, so a position slightly past the duration shows 100.
    /// _suppressVodSeek is true only during the change notification and is reset in finally even if
    /// a handler throws.
    /// </summary>
    private void SetVodSeekProgress(double value)
    {
        _suppressVodSeek = true;
        try
        {
            _vodSeekProgress = Math.Clamp(value, 0, 100);
            OnPropertyChanged(nameof(VodSeekProgress));
        }
        finally
        {
            _suppressVodSeek = false;
        }
    }

    /// <summary>
    /// Fractions are dropped and negative values count as 0. Examples: 3725.9 gives "1:02:05", 125
    /// gives "02:05", and -3 gives "00:00".
    /// </summary>
    private static string FormatVodClock(double totalSeconds)
    {
        var seconds = Math.Max(0, (int)Math.Floor(totalSeconds));
        var hours = seconds / 3600;
        var minutes = (seconds % 3600) / 60;
        var secs = seconds % 60;
        return hours > 0 ? $"{hours:D1}:{minutes:D2}:{secs:D2}" : $"{minutes:D2}:{secs:D2}";
    }

    /// <summary>
    /// Rebuilds both stores from config. For duplicate progress keys the later entry wins. Recent
    /// keys are de-duplicated ignoring case, and the first occurrence keeps its place.
    /// </summary>
    private void LoadVodProgressFromConfig(AppConfig config)
    {
        _vodWatchProgressByKey.Clear();
        foreach (var entry in config.VodWatchProgress.Where(entry => !string.IsNullOrWhiteSpace(entry.Key)))
        {
            _vodWatchProgressByKey[entry.Key] = entry;
        }

        _vodRecentKeys.Clear();
        foreach (var key in config.VodRecentKeys.Where(key => !string.IsNullOrWhiteSpace(key)))
        {
            if (!_vodRecentKeys.Contains(key, StringComparer.OrdinalIgnoreCase))
            {
                _vodRecentKeys.Add(key);
            }
        }

        RefreshVodRecentItems();
    }

    /// <summary>
    /// Needs a portal app token. A failure is logged and the local progress is kept unchanged.
    /// </summary>
    private async Task LoadVodProgressFromPortalAsync()
    {
        if (string.IsNullOrWhiteSpace(_currentConfig.PortalAppToken))
        {
            return;
        }

        try
        {
            var remote = await _portalService.GetVodProgressAsync(_currentConfig);
            ApplyPortalVodProgress(remote);
            RefreshVodRecentItems();
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot load VOD progress from portal.", ex);
        }
    }

    /// <summary>
    /// ClearedAt stamps are compared as ordinal strings, so this relies on them sorting correctly
    /// as text. A newer remote clear wipes all local progress and recent keys, takes the remote
    /// entries and saves at once. Otherwise the entries are only merged in memory.
    /// </summary>
    private void ApplyPortalVodProgress(PortalVodProgressResponse remote)
    {
        var clearedAt = remote.ClearedAt ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(clearedAt) &&
            string.CompareOrdinal(clearedAt, _currentConfig.VodProgressClearedAt ?? string.Empty) > 0)
        {
            _vodWatchProgressByKey.Clear();
            _vodRecentKeys.Clear();
            _currentConfig.VodProgressClearedAt = clearedAt;
            _currentConfig.VodWatchProgress.Clear();
            _currentConfig.VodRecentKeys.Clear();
            MergeVodProgress(remote.Progress);
            PersistVodProgressLocally();
            ClearVodRecentCommand.RaiseCanExecuteChanged();
            return;
        }

        MergeVodProgress(remote.Progress);
    }

    /// <summary>
    /// Entries with blank keys are skipped. A remote entry replaces a local one when its UpdatedAt
    /// is equal or newer.
    /// </summary>
    private void MergeVodProgress(IReadOnlyList<VodWatchProgress> remoteEntries)
    {
        foreach (var entry in remoteEntries)
        {
            if (string.IsNullOrWhiteSpace(entry.Key))
            {
                continue;
            }

            if (!_vodWatchProgressByKey.TryGetValue(entry.Key, out var existing) || entry.UpdatedAt >= existing.UpdatedAt)
            {
                _vodWatchProgressByKey[entry.Key] = entry;
            }
        }
    }

    /// <summary>
    /// Moves the key to the front, ignoring case, and trims the list to VodRecentLimit. Example:
    /// [A, B, C] after playing B becomes [B, A, C]. Config only gets the list at the next
    /// PersistVodProgressLocally.
    /// </summary>
    private void RecordRecentVod(VodItemViewModel item)
    {
        var key = item.ProgressKey;
        _vodRecentKeys.RemoveAll(existing => string.Equals(existing, key, StringComparison.OrdinalIgnoreCase));
        _vodRecentKeys.Insert(0, key);
        while (_vodRecentKeys.Count > VodRecentLimit)
        {
            _vodRecentKeys.RemoveAt(_vodRecentKeys.Count - 1);
        }

        RefreshVodRecentItems();
        ClearVodRecentCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Keys with no progress entry, or whose entry FromProgress cannot turn into an item, are
    /// skipped. The visible list can therefore be shorter than _vodRecentKeys.
    /// </summary>
    private void RefreshVodRecentItems()
    {
        VodRecentItems.Clear();
        foreach (var key in _vodRecentKeys)
        {
            if (!_vodWatchProgressByKey.TryGetValue(key, out var progress))
            {
                continue;
            }

            var item = VodItemViewModel.FromProgress(progress);
            if (item != null)
            {
                VodRecentItems.Add(item);
            }
        }

        // The stats line belongs to the list currently shown, so it is changed only in the
        // recently-watched mode.
        if (string.Equals(VodListMode, "Ostatnio oglądane", StringComparison.Ordinal))
        {
            VodStats = $"{VodRecentItems.Count} ostatnio oglądanych";
        }

        ClearVodRecentCommand.RaiseCanExecuteChanged();
        RefreshVodFavoriteMarksForSelectedList();
    }

    private async Task SaveCurrentVodProgressAsync(
        bool forcePortalSync,
        double? positionOverride = null,
        double? durationOverride = null)
    {
        if (!IsVodMode || _nowPlayingVodItem == null || _vodResumePending)
        {
            return;
        }

        double position;
        double duration;
        try
        {
            // An override skips that player query. A missing position counts as 0, and a missing
            // duration falls back to the last known one.
            position = positionOverride ?? await _player.GetTimePositionAsync(CancellationToken.None) ?? 0;
            duration = durationOverride ?? await _player.GetDurationAsync(CancellationToken.None) ?? _vodDurationSeconds;
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot read VOD playback position for save.", ex);
            return;
        }

        if (duration > 0)
        {
            _vodDurationSeconds = duration;
        }

        // When neither a real position nor a duration is known, there is nothing worth saving.
        if (position < 1 && duration <= 0)
        {
            return;
        }

        var entry = CreateProgressEntry(_nowPlayingVodItem, position, duration);
        _vodWatchProgressByKey[entry.Key] = entry;
        PersistVodProgressLocally();

        if (forcePortalSync)
        {
            // The portal is synced only when the caller asks for it. Routine saves stay local.
            await SyncVodProgressToPortalAsync(new[] { entry });
        }
    }

    /// <summary>
    /// Negative values are clamped to 0. UpdatedAt is the current UTC time, which MergeVodProgress
    /// and PersistVodProgressLocally use for ordering.
    /// </summary>
    private VodWatchProgress CreateProgressEntry(VodItemViewModel item, double positionSeconds, double durationSeconds)
    {
        return new VodWatchProgress
        {
            Key = item.ProgressKey,
            Kind = item.Kind.ToString(),
            StreamId = item.StreamId,
            SeriesId = item.SeriesId,
            Season = item.Season,
            EpisodeNum = item.EpisodeNum,
            Title = item.Name,
            IconUrl = item.IconUrl,
            ContainerExtension = item.ContainerExtension,
            CategoryId = item.CategoryId,
            PositionSeconds = Math.Max(0, positionSeconds),
            DurationSeconds = Math.Max(0, durationSeconds),
            UpdatedAt = DateTimeOffset.UtcNow
        };
    }

    private void PersistVodProgressLocally()
    {
        // Config keeps only the VodPageSize most recently updated entries, while the in-memory
        // dictionary keeps all of them. The save is not awaited.
        _currentConfig.VodWatchProgress = _vodWatchProgressByKey.Values
            .OrderByDescending(entry => entry.UpdatedAt)
            .Take(VodPageSize)
            .ToList();
        _currentConfig.VodRecentKeys = _vodRecentKeys.ToList();
        _ = _configService.SaveAsync(_currentConfig);
    }

    private async Task SyncVodProgressToPortalAsync(IReadOnlyList<VodWatchProgress> entries)
    {
        // Needs an app token and at least one entry. A failure is only logged.
        if (string.IsNullOrWhiteSpace(_currentConfig.PortalAppToken) || entries.Count == 0)
        {
            return;
        }

        try
        {
            await _portalService.SaveVodProgressAsync(_currentConfig, entries);
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot sync VOD progress to portal.", ex);
        }
    }

    /// <summary>
    /// Any earlier loop is stopped first, so starting again does not add a second one. Each second,
    /// the background task reads the player unless playback is stopped, paused or being sought. The
    /// results are passed to the UI thread through the dispatcher. Cancellation ends the loop; any
    /// other error is logged and the loop keeps going.
    /// </summary>
    private void StartVodOverlayUpdateLoop()
    {
        StopVodOverlayUpdateLoop();
        _vodOverlayCancellation = new CancellationTokenSource();
        var token = _vodOverlayCancellation.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), token);
                    if (!IsVodMode || _nowPlayingVodItem == null || !_player.IsPlaying || _vodSeekDragging || _vodSeekInProgress)
                    {
                        continue;
                    }

                    var position = await _player.GetTimePositionAsync(token).ConfigureAwait(false);
                    var duration = await _player.GetDurationAsync(token).ConfigureAwait(false);
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                        ApplyVodOverlayValues(position ?? 0, duration ?? _vodDurationSeconds, false));
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError("VOD overlay update loop failed.", ex);
                }
            }
        }, token);
    }

    /// <summary>
    /// Cancels before disposing, so a running loop sees the cancelled token. Setting the field to
    /// null makes repeated calls harmless.
    /// </summary>
    private void StopVodOverlayUpdateLoop()
    {
        _vodOverlayCancellation?.Cancel();
        _vodOverlayCancellation?.Dispose();
        _vodOverlayCancellation = null;
    }
}
