/*
 * Runs the playback side of the main view model: it fills the channel list from cached config,
 * loads EPG for the chosen channel, drives the player (play, stop, pause, seek, screenshot,
 * tracks) and keeps the timeshift and programme sliders in step. EPG loads share one cancellation
 * source and a version counter, so each new request cancels the previous one and only the latest
 * may write results or clear the busy flag. Both paths that call PlayAsync hold _playbackLock
 * around it. Timeshift offsets are non-positive seconds between TimeshiftMinimumSeconds and 0,
 * where 0 means live. Writes to the bound slider and track properties are wrapped in suppress
 * flags, which other members of the class can check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IptvWpf.Models;
using WinForms = System.Windows.Forms;

namespace IptvWpf.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Returns true when channels are already loaded or can be built from the cached live streams,
    /// and false only when there is no list and no cache. The steps run in a fixed order:
    /// categories, then channels, then filtered categories, then the restored category, then
    /// filters, then the restored channel. Each step reads what the step before it produced, so the
    /// saved category is looked up in FilteredCategories only after they are rebuilt.
    /// </summary>
    private bool TryPopulateChannelsFromCache()
    {
        // An existing list wins, and the cache is not applied again over it.
        if (_allChannels.Count > 0)
        {
            return true;
        }

        var cachedStreams = _currentConfig.CachedLiveStreams;
        if (cachedStreams == null || cachedStreams.Count == 0)
        {
            return false;
        }

        // With no cached categories the current ones are kept rather than cleared.
        if (_currentConfig.CachedLiveCategories.Count > 0)
        {
            ReplaceCategories(_currentConfig.CachedLiveCategories);
        }

        // The empty map means no M3U group data is merged into these channels.
        ReplaceChannels(cachedStreams, new Dictionary<int, M3uChannel>());
        RefreshFilteredCategories();
        RestoreSelectedCategory();
        ApplyFilters();
        RestoreLastSelectedChannel();
        return true;
    }

    /// <summary>
    /// The saved category id is compared case-insensitively. An unknown or blank id falls back to
    /// the first filtered category, and to null when FilteredCategories is empty.
    /// </summary>
    private void RestoreSelectedCategory()
    {
        if (string.IsNullOrWhiteSpace(_currentConfig.SelectedCategoryId))
        {
            SelectedCategory = FilteredCategories.FirstOrDefault();
            return;
        }

        SelectedCategory = FilteredCategories.FirstOrDefault(category =>
            string.Equals(category.CategoryId, _currentConfig.SelectedCategoryId, StringComparison.OrdinalIgnoreCase))
            ?? FilteredCategories.FirstOrDefault();
    }

    /// <summary>
    /// Uses the M3U grouping only if its task has already finished. Awaiting a completed task
    /// returns its map or rethrows its fault. Otherwise it cancels the caller's source and returns
    /// an empty map at once, so the channel list does not wait for the grouping.
    /// </summary>
    private async Task<IReadOnlyDictionary<int, M3uChannel>> TryUseReadyM3uGroupsAsync(
        Task<IReadOnlyDictionary<int, M3uChannel>> m3uGroupsTask,
        CancellationTokenSource cancellation)
    {
        if (m3uGroupsTask.IsCompleted)
        {
            return await m3uGroupsTask;
        }

        cancellation.Cancel();
        // The abandoned task is still awaited in the background, so a later failure is logged
        // instead of going unobserved.
        _ = ObserveOptionalM3uTaskAsync(m3uGroupsTask);
        StatusMessage = "Kanały pobrane z Xtream API. Grupowanie M3U było za wolne, więc używam kategorii z API.";
        return new Dictionary<int, M3uChannel>();
    }

    private async Task ObserveOptionalM3uTaskAsync(Task<IReadOnlyDictionary<int, M3uChannel>> m3uGroupsTask)
    {
        try
        {
            await m3uGroupsTask;
        }
        catch (Exception ex)
        {
            _logger.LogError("Optional M3U grouping task failed after channel list was loaded.", ex);
        }
    }

    /// <summary>
    /// Each call cancels and disposes the previous token source and takes a new version number. For
    /// example, if call A gets version 5 and call B then gets 6, A's results are dropped when it
    /// resumes (5 != 6) and A's finally leaves IsEpgBusy for B to clear.
    /// </summary>
    private async Task LoadEpgForSelectedChannelAsync(bool forceRefresh = false)
    {
        _epgCancellation?.Cancel();
        _epgCancellation?.Dispose();
        _epgCancellation = new CancellationTokenSource();
        var token = _epgCancellation.Token;
        var requestVersion = Interlocked.Increment(ref _epgRequestVersion);

        // The old programmes are cleared before the await, so the panel never shows one channel's
        // EPG under another.
        EpgPrograms.Clear();
        IsEpgEmpty = false;

        var channel = SelectedChannel;
        if (channel == null)
        {
            // A load still running from before no longer clears the busy flag, so this one does.
            IsEpgBusy = false;
            EpgStatus = "Wybierz kanał, aby zobaczyć program.";
            return;
        }

        try
        {
            IsEpgBusy = true;
            EpgStatus = "Pobieram EPG...";

            var config = BuildConfigFromProperties();
            var programs = await _epgService.GetProgramsForChannelAsync(
                config,
                channel.Stream.EpgChannelId,
                channel.Name,
                forceRefresh,
                token);

            // Results are written only if this request was not cancelled, is still the newest, and
            // the selected channel still has the same stream id. That id is compared
            // case-insensitively, because the selection can change while the fetch is running.
            if (token.IsCancellationRequested || requestVersion != _epgRequestVersion || !string.Equals(channel.StreamIdText, SelectedChannel?.StreamIdText, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Placeholder entries (see IsNoEpgProgram) are dropped, so a feed with only
            // placeholders ends up as an empty EPG.
            foreach (var program in programs.Where(program => !IsNoEpgProgram(program)).ToList())
            {
                EpgPrograms.Add(new EpgProgramViewModel(program));
            }

            IsEpgEmpty = EpgPrograms.Count == 0;
            EpgStatus = EpgPrograms.Count == 0 ? "Brak EPG dla tego programu." : $"Program: {EpgPrograms.Count} pozycji.";
            // The overlay is rebuilt from the list just filled.
            UpdateCurrentProgramOverlay();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // A failure from a superseded request is dropped without logging, so it cannot
            // overwrite the status of a newer load.
            if (requestVersion != _epgRequestVersion)
            {
                return;
            }

            _logger.LogError("Cannot load EPG.", ex);
            IsEpgEmpty = true;
            EpgStatus = "Nie udało się pobrać EPG. Sprawdź adres EPG w ustawieniach.";
        }
        finally
        {
            if (requestVersion == _epgRequestVersion)
            {
                IsEpgBusy = false;
            }
        }
    }

    /// <summary>
    /// Works like LoadEpgForSelectedChannelAsync, but for a channel passed in, so channel must not
    /// be null. The stream id is captured before the await. The results are still discarded unless
    /// that channel is the selected one when the fetch returns.
    /// </summary>
    private async Task LoadEpgForSpecificChannelAsync(ChannelItemViewModel channel, bool forceRefresh = false)
    {
        _epgCancellation?.Cancel();
        _epgCancellation?.Dispose();
        _epgCancellation = new CancellationTokenSource();
        var token = _epgCancellation.Token;
        var requestVersion = Interlocked.Increment(ref _epgRequestVersion);
        var channelId = channel.StreamIdText;

        EpgPrograms.Clear();
        IsEpgEmpty = false;

        try
        {
            IsEpgBusy = true;
            EpgStatus = "Pobieram EPG...";

            var config = BuildConfigFromProperties();
            var programs = await _epgService.GetProgramsForChannelAsync(
                config,
                channel.Stream.EpgChannelId,
                channel.Name,
                forceRefresh,
                token);

            if (token.IsCancellationRequested || requestVersion != _epgRequestVersion || !string.Equals(channelId, SelectedChannel?.StreamIdText, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            foreach (var program in programs.Where(program => !IsNoEpgProgram(program)).ToList())
            {
                EpgPrograms.Add(new EpgProgramViewModel(program));
            }

            IsEpgEmpty = EpgPrograms.Count == 0;
            EpgStatus = EpgPrograms.Count == 0 ? "Brak EPG dla tego programu." : $"Program: {EpgPrograms.Count} pozycji.";
            UpdateCurrentProgramOverlay();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            if (requestVersion != _epgRequestVersion)
            {
                return;
            }

            _logger.LogError("Cannot load EPG.", ex);
            IsEpgEmpty = true;
            EpgStatus = "Nie udało się pobrać EPG. Sprawdź adres EPG w ustawieniach.";
        }
        finally
        {
            if (requestVersion == _epgRequestVersion)
            {
                IsEpgBusy = false;
            }
        }
    }

    /// <summary>
    /// The flag is raised only while SelectedChannel is assigned and is cleared in finally, even if
    /// the setter throws. After that the EPG load runs explicitly for the given channel.
    /// </summary>
    private async Task SelectChannelAndLoadEpgAsync(ChannelItemViewModel channel, bool forceRefresh = false)
    {
        _suppressSelectedChannelEpgLoad = true;
        try
        {
            SelectedChannel = channel;
        }
        finally
        {
            _suppressSelectedChannelEpgLoad = false;
        }

        await LoadEpgForSpecificChannelAsync(channel, forceRefresh);
    }

    /// <summary>
    /// Starts the selection and EPG load without awaiting them, so the caller goes on at once.
    /// </summary>
    private void SelectChannelAndStartEpgLoad(ChannelItemViewModel channel, bool forceRefresh = false)
    {
        _ = SelectChannelAndLoadEpgAsync(channel, forceRefresh);
    }

    /// <summary>
    /// The channel comes from the command parameter, then the selection, then the channel now
    /// playing. Config is rebuilt and checked, the licence is checked, the last stream and bitrate
    /// are saved, and EPG loading starts unawaited. Only then is the stream played under the lock.
    /// Any exception along the way is logged and shown, and the now-playing state is left as it
    /// was.
    /// </summary>
    private async Task PlayChannelAsync(object? parameter)
    {
        var channel = parameter as ChannelItemViewModel ?? SelectedChannel ?? _nowPlayingChannel;
        if (channel == null)
        {
            StatusMessage = "Wybierz kanał z listy albo ostatnio odtwarzany kanał.";
            return;
        }

        try
        {
            // _currentConfig is replaced with a fresh copy built from the UI properties before it
            // is validated.
            _currentConfig = BuildConfigFromProperties();
            ValidateConfig(_currentConfig);

            var licenseCheck = await CheckPortalLicenseAsync(_currentConfig);
            // An unlicensed portal stops the player and resets every playback flag, so the UI
            // never shows playback that is not running.
            if (!licenseCheck.IsLicensed)
            {
                PresentPortalLicenseGate(licenseCheck);
                StatusMessage = licenseCheck.UserMessage;
                await _player.StopAsync();
                SetNowPlayingChannel(null);
                IsPaused = false;
                IsLive = false;
                StopPlaybackStatsLoop();
                PlaybackStats = "Player nieaktywny";
                return;
            }

            // The last stream, bitrate and recent list are saved before PlayAsync. A stream that
            // then fails to start is still recorded as the last one.
            _currentConfig.LastStreamId = channel.StreamIdText;
            _currentConfig.HlsBitrate = SelectedHlsBitrate;
            AddRecentChannel(channel);
            await _configService.SaveAsync(_currentConfig);
            SelectChannelAndStartEpgLoad(channel);

            var streamUrl = _xtreamApiService.BuildStreamUrl(_currentConfig, channel.Stream.StreamId);
            StatusMessage = "Uruchamiam: " + channel.Name;

            // The lock is released in finally, so a throwing PlayAsync does not block later play
            // requests.
            await _playbackLock.WaitAsync();
            try
            {
                await _player.PlayAsync(streamUrl, _videoHostHandle, _currentConfig);
            }
            finally
            {
                _playbackLock.Release();
            }

            await ApplyResolutionAsync(SelectedResolution);
            // Now-playing state changes only after PlayAsync and the resolution change both
            // succeed.
            SetNowPlayingChannel(channel);
            IsRecording = false;
            _recordingFilePath = null;
            IsPaused = false;
            IsLive = true;
            ResetTimeshiftPosition();
            StatusMessage = "Odtwarzanie: " + channel.Name;
            StartPlaybackStatsLoop();
            // Tracks are read without awaiting, so playback setup is not held up while the player
            // reports them.
            _ = RefreshPlayerTracksAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot play stream.", ex);
            // When the error message mentions mpv, the settings panel opens as well as the error.
            if (ex.Message.Contains("mpv", StringComparison.OrdinalIgnoreCase))
            {
                IsSettingsOpen = true;
            }

            ShowError("Nie udało się uruchomić streamu.", ex);
        }
    }

    /// <summary>
    /// Unlike the start of an EPG load, which sets IsEpgEmpty to false, this marks the panel as
    /// empty.
    /// </summary>
    private void ClearEpgPanel()
    {
        EpgPrograms.Clear();
        EpgStatus = string.Empty;
        IsEpgEmpty = true;
    }

    /// <summary>
    /// Picks the first programme in list order that is airing now, otherwise the first that starts
    /// at or after now. Progress is the share of the airing programme already elapsed. For example,
    /// 20:00–21:00 at 20:15 gives 3600 s duration, 900 s elapsed and 25.
    /// </summary>
    private void UpdateCurrentProgramOverlay()
    {
        if (SelectedChannel == null)
        {
            CurrentProgramTitle = "Brak kanału";
            CurrentProgramTime = string.Empty;
            CurrentProgramProgress = 0;
            _currentProgramDurationSeconds = 0;
            SetProgramSeekProgress(0);
            return;
        }

        var now = DateTimeOffset.Now;
        var current = EpgPrograms
            .Select(item => item.Program)
            .FirstOrDefault(item => item.Start.HasValue && item.Stop.HasValue && item.Start.Value <= now && item.Stop.Value >= now)
            ?? EpgPrograms
                .Select(item => item.Program)
                .FirstOrDefault(item => item.Start.HasValue && item.Start.Value >= now);

        if (current == null)
        {
            CurrentProgramTitle = CurrentChannelName;
            CurrentProgramTime = "Brak aktualnego programu w EPG";
            CurrentProgramProgress = 0;
            _currentProgramDurationSeconds = 0;
            SetProgramSeekProgress(0);
            return;
        }

        CurrentProgramTitle = string.IsNullOrWhiteSpace(current.Title) ? CurrentChannelName : current.Title;
        // A missing start or stop is shown as a placeholder instead of a time.
        CurrentProgramTime = $"{current.Start?.ToString("HH:mm") ?? "--:--"} - {current.Stop?.ToString("HH:mm") ?? "--:--"}";
        // An upcoming programme with only a start, or a range whose stop is not after its start,
        // gets zero progress and zero duration.
        if (current.Start == null || current.Stop == null || current.Stop <= current.Start)
        {
            CurrentProgramProgress = 0;
            _currentProgramDurationSeconds = 0;
            SetProgramSeekProgress(0);
            return;
        }

        var duration = (current.Stop.Value - current.Start.Value).TotalSeconds;
        // The clamp keeps progress within 0..100. An upcoming programme has a negative elapsed
        // time, which becomes 0.
        var elapsed = Math.Clamp((now - current.Start.Value).TotalSeconds, 0, duration);
        _currentProgramDurationSeconds = duration;
        CurrentProgramProgress = duration <= 0 ? 0 : elapsed / duration * 100;
        // The seek slider follows the timeshift buffer, not the programme clock, so it is updated
        // separately from CurrentProgramProgress.
        UpdateProgramSeekProgress();
    }

    /// <summary>
    /// Title and description are joined and trimmed. Empty text, or text holding any of the
    /// placeholder phrases (Polish with or without diacritics, or English), counts as no EPG. The
    /// check is case-insensitive, so a real programme whose text contains one of these phrases is
    /// also dropped.
    /// </summary>
    private static bool IsNoEpgProgram(EpgProgram program)
    {
        var text = (program.Title + " " + program.Description).Trim();
        return text.Length == 0
            || text.Contains("brak źródła", StringComparison.OrdinalIgnoreCase)
            || text.Contains("brak zrodla", StringComparison.OrdinalIgnoreCase)
            || text.Contains("no epg", StringComparison.OrdinalIgnoreCase)
            || text.Contains("no information", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The playback generation counter is incremented first, before the stop is awaited. State is
    /// reset only after StopAsync succeeds. On failure the flags stay as they were and the error is
    /// shown.
    /// </summary>
    private async Task StopAsync()
    {
        try
        {
            Interlocked.Increment(ref _playbackGeneration);
            await _player.StopAsync();
            SetNowPlayingChannel(null);
            IsRecording = false;
            _recordingFilePath = null;
            IsPaused = false;
            IsLive = false;
            ResetTimeshiftPosition();
            StopPlaybackStatsLoop();
            PlaybackStats = "Player nieaktywny";
            StatusMessage = "Zatrzymano odtwarzanie.";
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot stop playback.", ex);
            ShowError("Nie udało się zatrzymać odtwarzania.", ex);
        }
    }

    /// <summary>
    /// The new state is taken from the player's own IsPaused, not from the view model's, so the two
    /// come back into step after any mismatch. IsLive becomes false in both directions, because
    /// resuming plays from the buffer behind the live edge.
    /// </summary>
    private async Task PauseResumeAsync()
    {
        try
        {
            var nextPausedState = !_player.IsPaused;
            await _player.SetPausedAsync(nextPausedState);
            IsPaused = nextPausedState;
            IsLive = false;
            StatusMessage = IsVodMode
                ? (nextPausedState ? "Pauza VOD." : "Wznowiono odtwarzanie VOD.")
                : (nextPausedState ? "Pauza. Stream buforuje się za live." : "Wznowiono odtwarzanie z bufora.");
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot pause/resume playback.", ex);
            ShowError("Nie udało się zmienić pauzy.", ex);
        }
    }

    private async Task CaptureScreenshotAsync()
    {
        try
        {
            // When no Pictures folder is available, the app's base directory is used instead.
            var pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            var folder = Path.Combine(string.IsNullOrWhiteSpace(pictures) ? AppContext.BaseDirectory : pictures, "CR@ZY IPTV");
            // The file name has one-second resolution, so two shots taken within the same second
            // get the same path.
            var filePath = Path.Combine(folder, $"iptv-{DateTime.Now:yyyyMMdd-HHmmss}.png");
            await _player.SaveScreenshotAsync(filePath);
            StatusMessage = "Zapisano obraz: " + filePath;
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot save screenshot.", ex);
            ShowError("Nie udało się zapisać obrazu.", ex);
        }
    }

    /// <summary>
    /// Has two paths. If playback is not live and a channel is selected, it restarts that channel's
    /// stream from scratch, which also resets the timeshift window. Unlike PlayChannelAsync, this
    /// path does not check the licence or change the now-playing channel or the recent list.
    /// Otherwise it unpauses if needed and seeks the running stream to the live edge.
    /// </summary>
    private async Task GoLiveAsync()
    {
        try
        {
            if (!IsLive && SelectedChannel != null)
            {
                _currentConfig = BuildConfigFromProperties();
                ValidateConfig(_currentConfig);
                _currentConfig.LastStreamId = SelectedChannel.StreamIdText;
                _currentConfig.HlsBitrate = SelectedHlsBitrate;
                await _configService.SaveAsync(_currentConfig);

                var streamUrl = _xtreamApiService.BuildStreamUrl(_currentConfig, SelectedChannel.Stream.StreamId);
                StatusMessage = "Przeskakuję do bieżącego live...";
                // Serialised with the other play requests, as in PlayChannelAsync.
                await _playbackLock.WaitAsync();
                try
                {
                    await _player.PlayAsync(streamUrl, _videoHostHandle, _currentConfig);
                }
                finally
                {
                    _playbackLock.Release();
                }

                await ApplyResolutionAsync(SelectedResolution);
                IsRecording = false;
                _recordingFilePath = null;
                IsPaused = false;
                IsLive = true;
                ResetTimeshiftPosition();
                StartPlaybackStatsLoop();
                StatusMessage = "Przeskoczono do aktualnego live.";
                return;
            }

            // Unpauses before seeking, so the player is not left paused at the live edge.
            if (_player.IsPaused)
            {
                await _player.SetPausedAsync(false);
                IsPaused = false;
            }

            await _player.SeekToLiveEdgeAsync();
            IsLive = true;
            // An offset of 0 also sets IsLive to true inside SetTimeshiftOffset.
            SetTimeshiftOffset(0);
            StatusMessage = "Przeskoczono do aktualnego live.";
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot seek to live edge.", ex);
            ShowError("Nie udało się przeskoczyć do live.", ex);
        }
    }

    /// <summary>
    /// Returns false instead of throwing, so callers can tell whether the seek happened. Only
    /// backward seeks clear IsLive. A forward seek leaves IsLive unchanged, even when it reaches
    /// the live edge.
    /// </summary>
    private async Task<bool> SeekRelativeAsync(double seconds)
    {
        try
        {
            await _player.SeekRelativeAsync(seconds);
            if (seconds < 0)
            {
                IsLive = false;
            }
            StatusMessage = seconds < 0
                ? $"Cofnięto o {Math.Abs(seconds):N0}s."
                : $"Przewinięto o {seconds:N0}s.";
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot seek in timeshift buffer.", ex);
            ShowError("Nie udało się przewinąć timeshift.", ex);
            return false;
        }
    }

    /// <summary>
    /// The delta is measured from the given previous offset, or from the current one. For example,
    /// going from -120 to -30 seeks forward 90 s. Changes smaller than half a second are skipped.
    /// </summary>
    private async Task SeekToTimeshiftOffsetAsync(double targetOffsetSeconds, double? previousOffsetSeconds = null)
    {
        var offsetBeforeSeek = previousOffsetSeconds ?? TimeshiftOffsetSeconds;
        var delta = targetOffsetSeconds - offsetBeforeSeek;
        if (Math.Abs(delta) < 0.5d)
        {
            return;
        }

        // The offset is recorded only after the relative seek is issued. SeekRelativeAsync catches
        // its own errors, so a failed seek puts the offset back where it was.
        SetTimeshiftOffset(await SeekRelativeAsync(delta) ? targetOffsetSeconds : offsetBeforeSeek);
    }

    /// <summary>
    /// Maps slider progress 0..100 onto offsets from TimeshiftMinimumSeconds up to 0. For example,
    /// a minimum of -600 and progress 25 give -600 × 0.75 = -450. With a window of one second or
    /// less there is nothing to seek, and the slider snaps back to 100.
    /// </summary>
    private async Task SeekToProgramProgressAsync(double targetProgress, double previousProgress)
    {
        UpdateTimeshiftWindow();
        if (TimeshiftMinimumSeconds >= -1)
        {
            SetProgramSeekProgress(100);
            return;
        }

        var minimumMagnitude = -TimeshiftMinimumSeconds;
        var targetOffset = -minimumMagnitude * (1 - targetProgress / 100);
        targetOffset = Math.Clamp(targetOffset, TimeshiftMinimumSeconds, 0);
        // The current offset is passed in explicitly as the starting point of the relative seek.
        await SeekToTimeshiftOffsetAsync(targetOffset, TimeshiftOffsetSeconds);
        UpdateProgramSeekProgress();
    }

    /// <summary>
    /// While the flag is set, UpdateProgramSeekProgress leaves the slider alone, so the thumb is
    /// not moved under the user during a drag.
    /// </summary>
    public void BeginTvSeekDrag()
    {
        _tvSeekDragging = true;
    }

    /// <summary>
    /// The flag is cleared before the seek, so the update after the seek can move the slider again.
    /// </summary>
    public async Task CommitTvSeekAsync(double targetProgress)
    {
        _tvSeekDragging = false;
        await SeekToProgramProgressAsync(targetProgress, ProgramSeekProgress);
    }

    private async Task SeekToTimeshiftStartAsync()
    {
        // The window is refreshed first, so the limit counts all the time elapsed up to now. For
        // example, offset -30 with minimum -600 goes to -90, and offset -20 with minimum -50 goes
        // to -50.
        UpdateTimeshiftWindow();
        // Steps back by 60 s from the current offset, but never past the oldest buffered point.
        var targetOffset = Math.Max(TimeshiftMinimumSeconds, TimeshiftOffsetSeconds - 60);
        await SeekToTimeshiftOffsetAsync(targetOffset);
    }

    /// <summary>
    /// A new playback start opens an empty window that grows as time passes (see
    /// UpdateTimeshiftWindow).
    /// </summary>
    private void ResetTimeshiftPosition()
    {
        _playbackStartedAt = DateTimeOffset.Now;
        TimeshiftMinimumSeconds = 0;
        SetTimeshiftOffset(0);
    }

    /// <summary>
    /// Clamps the value into [TimeshiftMinimumSeconds, 0]. Anything within 1 s of the edge counts
    /// as live. The flag is raised around the write and the derived text notifications and is
    /// cleared in finally.
    /// </summary>
    private void SetTimeshiftOffset(double value)
    {
        _suppressTimeshiftSeek = true;
        try
        {
            TimeshiftOffsetSeconds = Math.Clamp(value, TimeshiftMinimumSeconds, 0);
            IsLive = TimeshiftOffsetSeconds >= -1;
            OnPropertyChanged(nameof(TimeshiftPositionText));
            OnPropertyChanged(nameof(MediaTimelineText));
            UpdateProgramSeekProgress();
        }
        finally
        {
            _suppressTimeshiftSeek = false;
        }
    }

    private void SetProgramSeekProgress(double value)
    {
        _suppressProgramSeek = true;
        try
        {
            // Values outside 0..100 are clamped before they reach the slider.
            ProgramSeekProgress = Math.Clamp(value, 0, 100);
        }
        finally
        {
            _suppressProgramSeek = false;
        }
    }

    /// <summary>
    /// With the window at half a second or less the slider shows 100. Otherwise progress is the
    /// position between the oldest point and live. For example, offset -150 with minimum -600 gives
    /// 100 × (1 - 0.25) = 75, an offset of 0 gives 100, and the minimum gives 0.
    /// </summary>
    private void UpdateProgramSeekProgress()
    {
        if (_tvSeekDragging)
        {
            return;
        }

        if (TimeshiftMinimumSeconds >= -0.5)
        {
            SetProgramSeekProgress(100);
            return;
        }

        var progress = 100.0 * (1.0 - TimeshiftOffsetSeconds / TimeshiftMinimumSeconds);
        SetProgramSeekProgress(progress);
    }

    private double GetLiveSeekBackLimitSeconds()
    {
        // Minutes are clamped to 5..180 and turned into seconds. With timeshift off the window is
        // a fixed 180 s.
        return TimeshiftEnabled ? Math.Clamp(TimeshiftMinutes, 5, 180) * 60 : 180;
    }

    /// <summary>
    /// The window is the shorter of the seek-back limit and the time since playback started. For
    /// example, with a 1800 s limit and 200 s since start, the minimum is -200. With no start time
    /// recorded the window is 0.
    /// </summary>
    private void UpdateTimeshiftWindow()
    {
        if (_playbackStartedAt == null)
        {
            TimeshiftMinimumSeconds = 0;
            return;
        }

        // Elapsed time is floored at 0, so a start time in the future cannot produce a positive
        // minimum.
        var elapsedAfterStartSeconds = Math.Max(0, (DateTimeOffset.Now - _playbackStartedAt.Value).TotalSeconds);
        TimeshiftMinimumSeconds = -Math.Min(GetLiveSeekBackLimitSeconds(), elapsedAfterStartSeconds);
    }

    /// <summary>
    /// The dialog opens on the configured folder, or on the default one when none is set. The
    /// property and status change only when the user confirms with OK.
    /// </summary>
    private void BrowseTimeshiftDirectory()
    {
        using var dialog = new WinForms.FolderBrowserDialog
        {
            Description = "Wybierz folder tymczasowy dla timeshift",
            UseDescriptionForTitle = true,
            SelectedPath = string.IsNullOrWhiteSpace(TimeshiftDirectory)
                ? GetDefaultTimeshiftDirectory()
                : TimeshiftDirectory
        };

        if (dialog.ShowDialog() == WinForms.DialogResult.OK)
        {
            TimeshiftDirectory = dialog.SelectedPath;
            StatusMessage = "Folder timeshift zadziała po ponownym uruchomieniu kanału.";
        }
    }

    /// <summary>
    /// CheckFileExists stops the dialog from returning a path to a file that does not exist.
    /// </summary>
    private void BrowseExternalSubtitle()
    {
        using var dialog = new WinForms.OpenFileDialog
        {
            Title = "Wybierz plik napisów",
            Filter = "Napisy|*.srt;*.txt;*.ass;*.ssa;*.sub|Wszystkie pliki|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog() == WinForms.DialogResult.OK)
        {
            ExternalSubtitlePath = dialog.FileName;
        }
    }

    /// <summary>
    /// A "* " prefix marks the track the player reports as active. It is removed only when the
    /// label starts with exactly that ordinal prefix.
    /// </summary>
    private static string StripSelectedTrackPrefix(string label)
    {
        return label.StartsWith("* ", StringComparison.Ordinal) ? label[2..] : label;
    }

    /// <summary>
    /// The two track popups exclude each other. Tracks are reloaded only when a popup opens, not
    /// when it closes.
    /// </summary>
    private void ToggleAudioTrackPopup()
    {
        IsSubtitleTrackPopupOpen = false;
        IsAudioTrackPopupOpen = !IsAudioTrackPopupOpen;
        if (IsAudioTrackPopupOpen)
        {
            _ = RefreshPlayerTracksAsync();
        }
    }

    private void ToggleSubtitleTrackPopup()
    {
        IsAudioTrackPopupOpen = false;
        IsSubtitleTrackPopupOpen = !IsSubtitleTrackPopupOpen;
        if (IsSubtitleTrackPopupOpen)
        {
            _ = RefreshPlayerTracksAsync();
        }
    }

    /// <summary>
    /// In VOD mode the seek is absolute and clamped to the media length. For example, at position
    /// 50 with seconds -60 the target is 0. An unknown or zero duration skips the seek. Live mode
    /// does a relative seek like SeekRelativeAsync, but leaves the timeshift offset unchanged.
    /// </summary>
    private async Task SeekMediaRelativeAsync(double seconds)
    {
        try
        {
            if (IsVodMode && _nowPlayingVodItem != null)
            {
                var position = await _player.GetTimePositionAsync() ?? 0;
                var duration = await _player.GetDurationAsync() ?? 0;
                if (duration > 0)
                {
                    var target = Math.Clamp(position + seconds, 0, duration);
                    await _player.SeekVodAsync(target);
                    await UpdateVodPlaybackOverlayAsync(false);
                }

                return;
            }

            await _player.SeekRelativeAsync(seconds);
            if (seconds < 0)
            {
                IsLive = false;
            }

            StatusMessage = seconds < 0
                ? $"Cofnięto o {Math.Abs(seconds):N0} s."
                : $"Przewinięto o {seconds:N0} s.";
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot seek media.", ex);
            ShowError("Nie udało się przewinąć.", ex);
        }
    }

    /// <summary>
    /// When nothing is playing, both lists and selections are cleared with the suppress flag
    /// raised. Otherwise it reloads both lists and preselects the track labelled with "* ". If no
    /// subtitle track is marked, the selection falls back to the first subtitle entry, which is the
    /// off entry. The flag is also cleared in catch, so a failed read cannot leave it set.
    /// </summary>
    private async Task RefreshPlayerTracksAsync()
    {
        if (!_player.IsPlaying)
        {
            AudioTracks.Clear();
            SubtitleTracks.Clear();
            _suppressPlayerTrackSelection = true;
            SelectedAudioTrack = null;
            SelectedSubtitleTrack = null;
            _suppressPlayerTrackSelection = false;
            return;
        }

        try
        {
            var audio = await _player.GetAudioTracksAsync(CancellationToken.None);
            var subtitles = await _player.GetSubtitleTracksAsync(CancellationToken.None);
            _suppressPlayerTrackSelection = true;
            AudioTracks.Clear();
            foreach (var track in audio)
            {
                AudioTracks.Add(track);
            }

            SubtitleTracks.Clear();
            // The off entry uses id -1, which ApplySelectedSubtitleTrackAsync turns into a null
            // track id.
            SubtitleTracks.Add(new PlayerTrackOption { Id = -1, Label = "Wyłączone", Type = "sub" });
            foreach (var track in subtitles)
            {
                SubtitleTracks.Add(track);
            }

            SelectedAudioTrack = audio.FirstOrDefault(track => track.Label.StartsWith("* ", StringComparison.Ordinal))
                ?? audio.FirstOrDefault();
            SelectedSubtitleTrack = subtitles.FirstOrDefault(track => track.Label.StartsWith("* ", StringComparison.Ordinal))
                ?? SubtitleTracks.FirstOrDefault();
            _suppressPlayerTrackSelection = false;
        }
        catch (Exception ex)
        {
            _suppressPlayerTrackSelection = false;
            _logger.LogError("Cannot refresh player tracks.", ex);
        }
    }

    /// <summary>
    /// The track is used without a null check, so the caller must pass a track.
    /// </summary>
    private async Task ApplySelectedAudioTrackAsync(PlayerTrackOption track)
    {
        try
        {
            await _player.SetAudioTrackAsync(track.Id, CancellationToken.None);
            StatusMessage = "Wybrano lektor: " + StripSelectedTrackPrefix(track.Label);
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot switch audio track.", ex);
            ShowError("Nie udało się przełączyć ścieżki audio.", ex);
        }
    }

    private async Task ApplySelectedSubtitleTrackAsync(PlayerTrackOption track)
    {
        try
        {
            // A null track or any negative id, such as the -1 off entry, is sent as null, which
            // switches subtitles off.
            var trackId = track != null && track.Id >= 0 ? track.Id : (int?)null;
            await _player.SetSubtitleTrackAsync(trackId, CancellationToken.None);
            StatusMessage = trackId == null
                ? "Napisy wyłączone."
                : "Wybrano napisy: " + StripSelectedTrackPrefix(track!.Label);
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot switch subtitle track.", ex);
            ShowError("Nie udało się przełączyć napisów.", ex);
        }
    }
}
