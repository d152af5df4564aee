/*
 * Holds the main view model's bindable state and the startup sequence. Most setters store the
 * value through SetProperty and act only when it really changed: they notify derived read-only
 * properties, refresh command CanExecute state, re-run channel filtering, or start player, EPG and
 * portal work without awaiting it. Flags such as _suppressPlayerTrackSelection,
 * _suppressTimeshiftSeek, _suppressProgramSeek, _suppressPortalProfileSwitch and
 * _isStartupInitializing let other code assign properties without those side effects.
 * InitializeAsync loads and completes the configuration, applies it to the properties, loads
 * stored channels, refreshes portal state, and then starts a channel refresh and a delayed EPG
 * warm-up in the background. The overlay methods share _programOverlayVersion, so that only the
 * most recent delayed hide can close the overlay.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using IptvWpf.Models;

namespace IptvWpf.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The commands are get-only auto-properties, so they can only be assigned during construction.
    /// Setters further down call RaiseCanExecuteChanged on some of them when related state changes.
    /// </summary>
    public AsyncRelayCommand RefreshCommand { get; }

    public AsyncRelayCommand RefreshEpgCommand { get; }

    public AsyncRelayCommand PlaySelectedChannelCommand { get; }

    public AsyncRelayCommand StopCommand { get; }

    public AsyncRelayCommand PauseResumeCommand { get; }

    public AsyncRelayCommand ToggleRecordingCommand { get; }

    public RelayCommand ToggleFullscreenCommand { get; }

    public AsyncRelayCommand CaptureScreenshotCommand { get; }

    public AsyncRelayCommand SeekToTimeshiftStartCommand { get; }

    public RelayCommand BrowseTimeshiftDirectoryCommand { get; }

    public RelayCommand BrowseExternalSubtitleCommand { get; }

    public AsyncRelayCommand AddExternalSubtitleCommand { get; }

    public AsyncRelayCommand GoLiveCommand { get; }

    public RelayCommand TogglePlayerSettingsCommand { get; }

    public RelayCommand ToggleVolumePopupCommand { get; }

    public RelayCommand ToggleMuteCommand { get; }

    public RelayCommand ToggleAudioTrackPopupCommand { get; }

    public RelayCommand ToggleSubtitleTrackPopupCommand { get; }

    public AsyncRelayCommand SeekMediaRelativeCommand { get; }

    public AsyncRelayCommand ToggleFavoriteCommand { get; }

    public RelayCommand ToggleSettingsCommand { get; }

    public RelayCommand ToggleAccountInfoCommand { get; }

    public AsyncRelayCommand SaveFavoritesAsCustomGroupCommand { get; }

    public AsyncRelayCommand PairWithPortalCommand { get; }

    public AsyncRelayCommand SyncPortalListsCommand { get; }

    public AsyncRelayCommand AddSelectedToCustomGroupCommand { get; }

    public RelayCommand PreviousPageCommand { get; }

    public RelayCommand NextPageCommand { get; }

    public RelayCommand PreviousTenPagesCommand { get; }

    public RelayCommand NextTenPagesCommand { get; }

    public RelayCommand DismissPortalAlertCommand { get; }

    public RelayCommand OpenPortalSettingsCommand { get; }

    public AsyncRelayCommand RetryPortalLicenseCommand { get; }

    public RelayCommand TogglePortalAlertDetailsCommand { get; }

    public string ServerUrl
    {
        get => _serverUrl;
        set => SetProperty(ref _serverUrl, value);
    }

    public string Username
    {
        get => _username;
        set => SetProperty(ref _username, value);
    }

    public string Password
    {
        get => _password;
        set
        {
            // PortalPasswordDisplay has no field of its own and is computed from Password, so it
            // is re-notified only when the stored password actually changes.
            if (SetProperty(ref _password, value))
            {
                OnPropertyChanged(nameof(PortalPasswordDisplay));
            }
        }
    }

    public string EpgUrl
    {
        get => _epgUrl;
        set => SetProperty(ref _epgUrl, value);
    }

    public EpgSourcePreset? SelectedEpgPreset
    {
        get => _selectedEpgPreset;
        set
        {
            // Only a non-custom preset overwrites EpgUrl. Choosing a custom preset or clearing the
            // selection to null leaves the current URL as it is.
            if (SetProperty(ref _selectedEpgPreset, value) && value is not null && !value.IsCustom)
            {
                EpgUrl = value.Url;
            }
        }
    }

    public StreamFormat SelectedStreamFormat
    {
        get => _selectedStreamFormat;
        set
        {
            if (SetProperty(ref _selectedStreamFormat, value))
            {
                // Only the status text changes here. The setter does not touch the player, so the
                // running stream keeps its format until it is started again.
                StatusMessage = value == StreamFormat.Hls
                    ? "HLS: limit bitrate może działać, jeśli dostawca daje warianty jakości. Uruchom kanał ponownie."
                    : "TS: dostawca wysyła jeden strumień, więc limit bitrate nie ograniczy transferu.";
            }
        }
    }

    public string MpvPath
    {
        get => _mpvPath;
        set => SetProperty(ref _mpvPath, value);
    }

    public bool UseEmbeddedPlayer
    {
        get => _useEmbeddedPlayer;
        set => SetProperty(ref _useEmbeddedPlayer, value);
    }

    public bool IsSettingsOpen
    {
        get => _isSettingsOpen;
        set => SetProperty(ref _isSettingsOpen, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (SetProperty(ref _isBusy, value))
            {
                // TestConnectionCommand and RefreshCommand are re-queried so that bound buttons
                // update their enabled state whenever the busy flag flips.
                TestConnectionCommand.RaiseCanExecuteChanged();
                RefreshCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsEpgBusy
    {
        get => _isEpgBusy;
        set
        {
            if (SetProperty(ref _isEpgBusy, value))
            {
                RefreshEpgCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsPaused
    {
        get => _isPaused;
        set => SetProperty(ref _isPaused, value);
    }

    public bool IsPlayerFullscreen
    {
        get => _isPlayerFullscreen;
        set => SetProperty(ref _isPlayerFullscreen, value);
    }

    public bool IsPlayerSettingsOpen
    {
        get => _isPlayerSettingsOpen;
        set
        {
            // Track lists are reloaded only when the panel opens, not when it closes. The task is
            // discarded, so any exception it throws is not observed here.
            if (SetProperty(ref _isPlayerSettingsOpen, value) && value)
            {
                _ = RefreshPlayerTracksAsync();
            }
        }
    }

    public PlayerTrackOption SelectedAudioTrack
    {
        get => _selectedAudioTrack;
        set
        {
            // While _suppressPlayerTrackSelection is set, code can repopulate the selection
            // without sending it to the player. A null audio selection is stored but never
            // applied.
            if (SetProperty(ref _selectedAudioTrack, value) && !_suppressPlayerTrackSelection && value is not null)
            {
                _ = ApplySelectedAudioTrackAsync(value);
            }
        }
    }

    public PlayerTrackOption SelectedSubtitleTrack
    {
        get => _selectedSubtitleTrack;
        set
        {
            // Unlike the audio setter, this one has no null check, so a null subtitle selection is
            // still passed to ApplySelectedSubtitleTrackAsync.
            if (SetProperty(ref _selectedSubtitleTrack, value) && !_suppressPlayerTrackSelection)
            {
                _ = ApplySelectedSubtitleTrackAsync(value);
            }
        }
    }

    public string ExternalSubtitlePath
    {
        get => _externalSubtitlePath;
        set
        {
            if (SetProperty(ref _externalSubtitlePath, value))
            {
                AddExternalSubtitleCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsLive
    {
        get => _isLive;
        set
        {
            if (SetProperty(ref _isLive, value))
            {
                // LiveDotBrush and LiveLabel are computed from IsLive and have no fields, so they
                // must be re-notified here or the bound UI keeps showing the old values.
                OnPropertyChanged(nameof(LiveDotBrush));
                OnPropertyChanged(nameof(LiveLabel));
            }
        }
    }

    public string LiveDotBrush => IsLive ? "#EF4444" : "#9CA3AF";

    public string LiveLabel => IsLive ? "LIVE" : "DO LIVE";

    public string SelectedResolution
    {
        get => _selectedResolution;
        set
        {
            if (SetProperty(ref _selectedResolution, value))
            {
                // A resolution change is pushed to the player immediately. The timeshift and HLS
                // bitrate settings, by contrast, only update StatusMessage.
                _ = ApplyResolutionAsync(value);
            }
        }
    }

    public bool ShowFavoritesOnly
    {
        get => _showFavoritesOnly;
        set
        {
            if (SetProperty(ref _showFavoritesOnly, value))
            {
                // The page reset runs before ApplyFilters. SelectedCategory and SelectedRegion use
                // the same order, and SearchText resets the page before ScheduleFilter.
                ResetChannelPage();
                ApplyFilters();
            }
        }
    }

    public bool Deinterlace
    {
        get => _deinterlace;
        set
        {
            if (SetProperty(ref _deinterlace, value))
            {
                // Deinterlacing and hardware decoding are applied straight away through discarded
                // tasks, so rapid toggles can start several apply calls that overlap.
                _ = ApplyDeinterlaceAsync(value);
            }
        }
    }

    public bool HardwareDecoding
    {
        get => _hardwareDecoding;
        set
        {
            if (SetProperty(ref _hardwareDecoding, value))
            {
                _ = ApplyHardwareDecodingAsync(value);
            }
        }
    }

    public bool IsRecording
    {
        get => _isRecording;
        set
        {
            if (SetProperty(ref _isRecording, value))
            {
                // RecordingGlyph and RecordingLabel are computed from IsRecording and depend on
                // these notifications to refresh.
                OnPropertyChanged(nameof(RecordingGlyph));
                OnPropertyChanged(nameof(RecordingLabel));
            }
        }
    }

    public string RecordingGlyph => IsRecording ? "\uE047" : "\uE061";

    public string RecordingLabel => IsRecording ? "Zatrzymaj nagrywanie" : "Rozpocznij nagrywanie";

    public bool TimeshiftEnabled
    {
        get => _timeshiftEnabled;
        set
        {
            if (SetProperty(ref _timeshiftEnabled, value))
            {
                // Changing this setting only updates StatusMessage; nothing in this setter calls
                // the player. The same holds for TimeshiftUseDisk below.
                StatusMessage = value
                    ? "Timeshift zadziała po ponownym uruchomieniu kanału."
                    : "Timeshift wyłączony po ponownym uruchomieniu kanału.";
            }
        }
    }

    public bool TimeshiftUseDisk
    {
        get => _timeshiftUseDisk;
        set
        {
            if (SetProperty(ref _timeshiftUseDisk, value))
            {
                StatusMessage = value
                    ? "Timeshift będzie trzymany na dysku po ponownym uruchomieniu kanału."
                    : "Timeshift będzie trzymany w pamięci RAM po ponownym uruchomieniu kanału.";
            }
        }
    }

    public int TimeshiftMinutes
    {
        get => _timeshiftMinutes;
        set
        {
            // The value is clamped to 5–180 before it is compared, so 2 becomes 5 and 500 becomes
            // 180. Assigning 200 while the value is already 180 therefore raises no notification
            // and leaves the status message unchanged.
            var normalized = Math.Clamp(value, 5, 180);
            if (SetProperty(ref _timeshiftMinutes, normalized))
            {
                OnPropertyChanged(nameof(TimeshiftMinutesText));
                StatusMessage = "Długość timeshift zadziała po ponownym uruchomieniu kanału.";
            }
        }
    }

    public string TimeshiftMinutesText => $"{TimeshiftMinutes} min";

    public string TimeshiftDirectory
    {
        get => _timeshiftDirectory;
        set => SetProperty(ref _timeshiftDirectory, value);
    }

    /// <summary>
    /// This is the negative lower bound for TimeshiftOffsetSeconds. Changing it does not re-clamp
    /// an offset that is already stored.
    /// </summary>
    public double TimeshiftMinimumSeconds
    {
        get => _timeshiftMinimumSeconds;
        set => SetProperty(ref _timeshiftMinimumSeconds, value);
    }

    public double TimeshiftOffsetSeconds
    {
        get => _timeshiftOffsetSeconds;
        set
        {
            // The old offset is read before the assignment and passed to
            // SeekToTimeshiftOffsetAsync together with the new one.
            var previous = TimeshiftOffsetSeconds;
            // Offsets are kept between TimeshiftMinimumSeconds and 0, where 0 is live. With a
            // minimum of -600, an input of -900 becomes -600 and an input of 5 becomes 0. The
            // minimum must not be above 0, because Math.Clamp throws ArgumentException when min is
            // greater than max.
            var normalized = Math.Clamp(value, TimeshiftMinimumSeconds, 0d);
            // When _suppressTimeshiftSeek is set, other code can update the stored offset without
            // triggering a seek.
            if (SetProperty(ref _timeshiftOffsetSeconds, normalized) && !_suppressTimeshiftSeek)
            {
                _ = SeekToTimeshiftOffsetAsync(normalized, previous);
            }
        }
    }

    /// <summary>
    /// An offset within 1 second of live is still shown as "LIVE". For example, -125 is shown as
    /// "-02:05", and an hour or more back also shows the hours, e.g. "-1:02:05".
    /// </summary>
    public string TimeshiftPositionText => IsVodMode ? string.Empty : TimeshiftOffsetSeconds >= -1
        ? "LIVE"
        : "-" + TimeSpan.FromSeconds(Math.Abs(TimeshiftOffsetSeconds)).ToString(TimeshiftOffsetSeconds <= -3600 ? @"h\:mm\:ss" : @"mm\:ss");

    public string SelectedHlsBitrate
    {
        get => _selectedHlsBitrate;
        set
        {
            if (SetProperty(ref _selectedHlsBitrate, value))
            {
                // Any bitrate other than "max", compared case-insensitively so "MAX" also counts,
                // forces HLS. Assigning SelectedStreamFormat sets its own status message, which
                // the next line overwrites, and the return skips the generic message.
                if (!string.Equals(value, "max", StringComparison.OrdinalIgnoreCase) && SelectedStreamFormat != StreamFormat.Hls)
                {
                    SelectedStreamFormat = StreamFormat.Hls;
                    StatusMessage = "Wymuszam HLS, bo limit bitrate nie działa na TS. Uruchom kanał ponownie.";
                    return;
                }

                StatusMessage = "Limit HLS zadziała po ponownym uruchomieniu kanału, jeśli stream ma warianty jakości.";
            }
        }
    }

    public string PortalBaseUrl
    {
        get => _portalBaseUrl;
        set => SetProperty(ref _portalBaseUrl, value);
    }

    public string MachineId
    {
        get => _machineId;
        set => SetProperty(ref _machineId, value);
    }

    public string MachineMacAddress
    {
        // The getter returns "unavailable" for a null or blank field. SetProperty still compares
        // the raw field, so the placeholder is never stored.
        get => string.IsNullOrWhiteSpace(_machineMacAddress) ? "unavailable" : _machineMacAddress;
        private set => SetProperty(ref _machineMacAddress, value);
    }

    public string PortalStatus
    {
        get => _portalStatus;
        set => SetProperty(ref _portalStatus, value);
    }

    public bool IsPortalAlertVisible
    {
        get => _isPortalAlertVisible;
        // The portal alert properties have private setters, so only this class can raise or clear
        // the alert. IsPortalAlertDetailsVisible is the exception and stays publicly settable.
        private set => SetProperty(ref _isPortalAlertVisible, value);
    }

    public bool IsPortalAlertWarning
    {
        get => _isPortalAlertWarning;
        private set => SetProperty(ref _isPortalAlertWarning, value);
    }

    public bool IsPortalAlertDetailsVisible
    {
        get => _isPortalAlertDetailsVisible;
        set => SetProperty(ref _isPortalAlertDetailsVisible, value);
    }

    /// <summary>
    /// This is computed from the field and re-notified by the PortalAlertDetails setter.
    /// </summary>
    public bool HasPortalAlertDetails => !string.IsNullOrWhiteSpace(_portalAlertDetails);

    public string PortalAlertTitle
    {
        get => _portalAlertTitle;
        private set => SetProperty(ref _portalAlertTitle, value);
    }

    public string PortalAlertMessage
    {
        get => _portalAlertMessage;
        private set => SetProperty(ref _portalAlertMessage, value);
    }

    public string PortalAlertDetails
    {
        get => _portalAlertDetails;
        private set
        {
            if (SetProperty(ref _portalAlertDetails, value))
            {
                OnPropertyChanged(nameof(HasPortalAlertDetails));
            }
        }
    }

    public bool IsPortalManaged
    {
        get => _isPortalManaged;
        private set
        {
            if (SetProperty(ref _isPortalManaged, value))
            {
                // ActiveProfileDisplayName depends on IsPortalManaged, so it is re-notified along
                // with CanEditAccountSettings.
                OnPropertyChanged(nameof(CanEditAccountSettings));
                OnPropertyChanged(nameof(ActiveProfileDisplayName));
            }
        }
    }

    public bool CanEditAccountSettings => false;

    public string PortalProfileName
    {
        get => _portalProfileName;
        private set
        {
            if (SetProperty(ref _portalProfileName, value))
            {
                OnPropertyChanged(nameof(ActiveProfileDisplayName));
            }
        }
    }

    /// <summary>
    /// The portal profile name wins only when the profile is portal-managed and that name is not
    /// blank. Otherwise the local SelectedProfileName is used, and "Default" when that is blank
    /// too. For example, managed with a blank portal name and SelectedProfileName "Home" gives
    /// "Home".
    /// </summary>
    public string ActiveProfileDisplayName => IsPortalManaged && !string.IsNullOrWhiteSpace(PortalProfileName)
        ? PortalProfileName
        : string.IsNullOrWhiteSpace(SelectedProfileName)
            ? "Default"
            : SelectedProfileName;

    public PortalProfileInfo? SelectedPortalProfile
    {
        get => _selectedPortalProfile;
        set
        {
            // SetProperty runs first in this condition, so the new value is stored even when the
            // switch is then skipped because the value is null, unchanged or suppressed.
            if (!SetProperty(ref _selectedPortalProfile, value) || value is null || _suppressPortalProfileSwitch)
            {
                return;
            }

            // While InitializeAsync runs, applying the loaded configuration can set this property.
            // The selection is kept, but no profile switch starts.
            if (_isStartupInitializing)
            {
                return;
            }

            // A switch starts only for a portal-managed setup, a positive Id, and a profile other
            // than the one already saved in _currentConfig. Reselecting the current profile does
            // nothing.
            if (IsPortalManaged && value.Id > 0 && value.Id != _currentConfig.PortalProfileId)
            {
                _ = SwitchPortalProfileAsync(value);
            }
        }
    }

    /// <summary>
    /// The mask length is capped at 12. A 5-character password shows "*****", while a 20-character
    /// one shows 12 asterisks, so the real length above 12 is not shown.
    /// </summary>
    public string PortalPasswordDisplay => string.IsNullOrEmpty(Password) ? string.Empty : new string('*', Math.Min(Password.Length, 12));

    public int Volume
    {
        get => _volume;
        set
        {
            // The value is clamped to 0–100, so 150 becomes 100. Every non-zero value is
            // remembered in _lastAudibleVolume for ToggleMute, and the player call is not awaited.
            var normalized = Math.Clamp(value, 0, 100);
            if (SetProperty(ref _volume, normalized))
            {
                if (normalized > 0)
                {
                    _lastAudibleVolume = normalized;
                }

                OnPropertyChanged(nameof(VolumeText));
                OnPropertyChanged(nameof(VolumeIconGlyph));
                _ = _player.SetVolumeAsync(normalized);
            }
        }
    }

    public bool IsVolumePopupOpen
    {
        get => _isVolumePopupOpen;
        set => SetProperty(ref _isVolumePopupOpen, value);
    }

    public bool IsAudioTrackPopupOpen
    {
        get => _isAudioTrackPopupOpen;
        set => SetProperty(ref _isAudioTrackPopupOpen, value);
    }

    public bool IsSubtitleTrackPopupOpen
    {
        get => _isSubtitleTrackPopupOpen;
        set => SetProperty(ref _isSubtitleTrackPopupOpen, value);
    }

    /// <summary>
    /// This switches between VodTimelineText and TimeshiftPositionText on IsVodMode. It raises no
    /// notification of its own.
    /// </summary>
    public string MediaTimelineText => IsVodMode ? VodTimelineText : TimeshiftPositionText;

    public string VolumeText
    {
        get => $"{Volume}%";
    }

    public string VolumeIconGlyph => Volume == 0 ? "\uE04F" : "\uE050";

    public int BufferSeconds
    {
        get => _bufferSeconds;
        // The value is clamped to 0–900 seconds, with no other side effect.
        set => SetProperty(ref _bufferSeconds, Math.Clamp(value, 0, 900));
    }

    public string SelectedProfileName
    {
        get => _selectedProfileName;
        set
        {
            if (SetProperty(ref _selectedProfileName, value))
            {
                // The load and delete commands are re-queried because their enabled state can
                // change with the selected profile name.
                LoadProfileCommand.RaiseCanExecuteChanged();
                DeleteProfileCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(ActiveProfileDisplayName));
            }
        }
    }

    public string SelectedChannelGroup
    {
        get => _selectedChannelGroup;
        set
        {
            if (SetProperty(ref _selectedChannelGroup, value))
            {
                // Unlike a category or region change, a group change re-filters without resetting
                // the page first.
                ApplyFilters();
            }
        }
    }

    public string SelectedCustomGroupName
    {
        get => _selectedCustomGroupName;
        set
        {
            if (SetProperty(ref _selectedCustomGroupName, value))
            {
                // Favorite marks for the newly selected list are refreshed before filtering runs.
                RefreshFavoriteMarksForSelectedList();
                ApplyFilters();
            }
        }
    }

    public string SelectedVodCustomGroupName
    {
        get => _selectedVodCustomGroupName;
        set
        {
            if (SetProperty(ref _selectedVodCustomGroupName, value))
            {
                RefreshVodFavoriteMarksForSelectedList();
                ApplyVodFilters();
                // The VOD list selection is also saved through a discarded task. Channel custom
                // groups above are not saved this way.
                _ = PersistVodListSelectionAsync();
            }
        }
    }

    public string NewProfileName
    {
        get => _newProfileName;
        set => SetProperty(ref _newProfileName, value);
    }

    public string NewCustomGroupName
    {
        get => _newCustomGroupName;
        set => SetProperty(ref _newCustomGroupName, value);
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                ResetChannelPage();
                // Search uses ScheduleFilter rather than calling ApplyFilters directly, as the
                // other filter setters do.
                ScheduleFilter();
            }
        }
    }

    public string ChannelStats
    {
        get => _channelStats;
        set => SetProperty(ref _channelStats, value);
    }

    public string PaginationStatus
    {
        get => _paginationStatus;
        set => SetProperty(ref _paginationStatus, value);
    }

    public string PlaybackStats
    {
        get => _playbackStats;
        set => SetProperty(ref _playbackStats, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public string AppVersion => "v" + AppVersionValue;

    public string AccountExpirationStatus => "Dostęp ważny do: " + AccountExpiration;

    public string AccountSummary
    {
        get => _accountSummary;
        set => SetProperty(ref _accountSummary, value);
    }

    public string AccountStatus
    {
        get => _accountStatus;
        set => SetProperty(ref _accountStatus, value);
    }

    public string AccountAuth
    {
        get => _accountAuth;
        set => SetProperty(ref _accountAuth, value);
    }

    public string AccountExpiration
    {
        get => _accountExpiration;
        set
        {
            if (SetProperty(ref _accountExpiration, value))
            {
                // AccountExpirationStatus is computed from AccountExpiration and would go stale
                // without this notification.
                OnPropertyChanged(nameof(AccountExpirationStatus));
            }
        }
    }

    public string AccountConnections
    {
        get => _accountConnections;
        set => SetProperty(ref _accountConnections, value);
    }

    public bool IsAccountInfoOpen
    {
        get => _isAccountInfoOpen;
        set => SetProperty(ref _isAccountInfoOpen, value);
    }

    public string EpgStatus
    {
        get => _epgStatus;
        set => SetProperty(ref _epgStatus, value);
    }

    public bool IsEpgEmpty
    {
        get => _isEpgEmpty;
        set => SetProperty(ref _isEpgEmpty, value);
    }

    public string CurrentProgramTitle
    {
        get => _currentProgramTitle;
        set => SetProperty(ref _currentProgramTitle, value);
    }

    public string CurrentChannelName
    {
        get => _currentChannelName;
        set => SetProperty(ref _currentChannelName, value);
    }

    public string CurrentProgramTime
    {
        get => _currentProgramTime;
        set => SetProperty(ref _currentProgramTime, value);
    }

    public double CurrentProgramProgress
    {
        get => _currentProgramProgress;
        // The value is clamped to 0–100, so a value such as 130 is stored as 100.
        set => SetProperty(ref _currentProgramProgress, Math.Clamp(value, 0, 100));
    }

    public double ProgramSeekProgress
    {
        get => _programSeekProgress;
        set
        {
            var clamped = Math.Clamp(value, 0, 100);
            // The previous value is captured before the assignment and passed to the seek together
            // with the clamped target.
            var previous = _programSeekProgress;
            // The seek runs only when neither _suppressProgramSeek nor _tvSeekDragging is set.
            // While either flag is set, the value is just stored.
            if (SetProperty(ref _programSeekProgress, clamped) && !_suppressProgramSeek && !_tvSeekDragging)
            {
                _ = SeekToProgramProgressAsync(clamped, previous);
            }
        }
    }

    public bool IsProgramOverlayVisible
    {
        get => _isProgramOverlayVisible;
        set => SetProperty(ref _isProgramOverlayVisible, value);
    }

    public XtreamCategory? SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            if (SetProperty(ref _selectedCategory, value))
            {
                ResetChannelPage();
                ApplyFilters();
            }
        }
    }

    public RegionFilter SelectedRegion
    {
        get => _selectedRegion;
        set
        {
            if (!SetProperty(ref _selectedRegion, value))
            {
                return;
            }

            // The order matters. Reset the page, rebuild FilteredCategories, then pick the first
            // category when GetCountryPrefix returns a value. That assignment goes through the
            // SelectedCategory setter, which resets and filters again if the category changed.
            // FirstOrDefault yields null when no categories match.
            ResetChannelPage();
            RefreshFilteredCategories();
            if (GetCountryPrefix(SelectedRegion) is not null)
            {
                SelectedCategory = FilteredCategories.FirstOrDefault();
            }

            ApplyFilters();
        }
    }

    public ChannelItemViewModel? SelectedChannel
    {
        get => _selectedChannel;
        set
        {
            if (SetProperty(ref _selectedChannel, value))
            {
                // These commands are re-queried because the selected channel can change whether
                // they are enabled.
                PlaySelectedChannelCommand.RaiseCanExecuteChanged();
                PlaySelectedMediaCommand.RaiseCanExecuteChanged();
                RefreshEpgCommand.RaiseCanExecuteChanged();
                AddSelectedToCustomGroupCommand.RaiseCanExecuteChanged();
                // Clearing the selection also clears CurrentChannelName. Otherwise the name is
                // passed through CleanChannelName.
                CurrentChannelName = value is null ? string.Empty : CleanChannelName(value.Name);
                if (!_suppressSelectedChannelEpgLoad)
                {
                    // EPG loading is skipped while _suppressSelectedChannelEpgLoad is set, so code
                    // can change the selection without starting an EPG load.
                    _ = LoadEpgForSelectedChannelAsync(false);
                }
            }
        }
    }

    public async Task InitializeAsync()
    {
        // The flag stops SelectedPortalProfile from starting a profile switch while the loaded
        // configuration is applied. The finally block clears it even when startup throws.
        _isStartupInitializing = true;
        try
        {
            _currentConfig = await _configService.LoadAsync();
            // The "Portal" profile replaces the loaded configuration only when the current one has
            // no app token and that profile has a non-blank token.
            if (string.IsNullOrWhiteSpace(_currentConfig.PortalAppToken))
            {
                var portalConfig = await _configService.LoadProfileAsync("Portal");
                if (portalConfig is not null && !string.IsNullOrWhiteSpace(portalConfig.PortalAppToken))
                {
                    _currentConfig = portalConfig;
                }
            }

            if (string.IsNullOrWhiteSpace(_currentConfig.MachineId))
            {
                // A missing machine id is generated and saved at once, before anything else reads
                // the configuration.
                _currentConfig.MachineId = _machineIdService.EnsureMachineId(null);
                await _configService.SaveAsync(_currentConfig);
            }

            EnsureConfigMachineId(_currentConfig);
            EnsureServerEndpoint(_currentConfig);
            // Profiles are refreshed before the configuration is copied into properties, and the
            // proxy is configured from those properties. Channels are then loaded from disk before
            // any network refresh.
            await RefreshProfilesAsync();
            ApplyConfigToProperties(_currentConfig);
            ApplyProxyConfiguration();
            await HydrateChannelsFromDiskAsync();

            if (!string.IsNullOrWhiteSpace(_currentConfig.PortalAppToken))
            {
                // Device metadata is sent only for a paired configuration, one that has an app
                // token.
                await _portalService.TrySendDeviceMetadataAsync(_currentConfig);
            }

            try
            {
                // A failure here is logged and startup continues. The license check inside it is
                // the part that can throw this far, because the portal sync catches its own
                // errors.
                await RefreshPortalStateAfterStartupAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError("Startup portal state refresh failed; loading channels anyway.", ex);
            }

            var storedCount = _allChannels.Count;
            // N0 formats the count with the current culture's digit grouping, for example 12345
            // shown with a thousands separator.
            StatusMessage = storedCount > 0
                ? $"Załadowano {storedCount:N0} kanałów z zapisu. Odświeżam listę w tle..."
                : "Gotowe.";
            // The channel refresh is not awaited, so InitializeAsync can return before it
            // finishes.
            _ = AutoRefreshChannelsAsync(true);

            if (HasCompleteAccount(_currentConfig))
            {
                // EPG warm-up runs on the thread pool after a 6-second delay, and only for a
                // complete account. It reads _currentConfig only when the delay ends, so it uses
                // whatever configuration is current at that moment. Failures are logged only.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(6));
                        await _epgService.WarmUpAsync(_currentConfig);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Deferred EPG warm-up failed.", ex);
                    }
                });
            }
        }
        finally
        {
            _isStartupInitializing = false;
        }
    }

    private async Task RefreshPortalStateAfterStartupAsync()
    {
        var license = await CheckPortalLicenseAsync(_currentConfig);
        // The status is set when the license is not valid or playback is not allowed. The license
        // gate is shown only when playback is denied.
        if (!license.IsLicensed || !license.AllowPlayback)
        {
            PortalStatus = license.UserMessage;
            if (!license.AllowPlayback)
            {
                _logger.LogError("Startup portal license check denied playback.", null);
                PresentPortalLicenseGate(license);
            }
        }

        if (string.IsNullOrWhiteSpace(_currentConfig.PortalAppToken))
        {
            return;
        }

        // The token and profile id are kept so they can be restored if the sync clears them.
        var savedToken = _currentConfig.PortalAppToken;
        var savedProfileId = _currentConfig.PortalProfileId;
        try
        {
            await SyncPortalListsCoreAsync(_currentConfig);

            // A sync that drops the token must not unpair the device.
            if (string.IsNullOrWhiteSpace(_currentConfig.PortalAppToken) && !string.IsNullOrWhiteSpace(savedToken))
            {
                _currentConfig.PortalAppToken = savedToken;
                // The saved profile id comes back only when the sync left the id at zero or below.
                if (_currentConfig.PortalProfileId <= 0)
                {
                    _currentConfig.PortalProfileId = savedProfileId;
                }
            }

            // After a successful sync, the properties are refreshed from the configuration and it
            // is saved. A failure only sets PortalStatus and is not rethrown.
            ApplyConfigToProperties(_currentConfig);
            await _configService.SaveAsync(_currentConfig);
        }
        catch (Exception ex)
        {
            _logger.LogError("Startup portal refresh failed.", ex);
            PortalStatus = "Portal sparowany, ale nie udalo sie odswiezyc profili przy starcie.";
        }
    }

    public void SetVideoHostHandle(nint handle)
    {
        _videoHostHandle = handle;
    }

    /// <summary>
    /// This does nothing without a selected channel. Incrementing the version makes any hide timer
    /// scheduled earlier skip its hide.
    /// </summary>
    public void ShowProgramOverlayTemporarily()
    {
        if (SelectedChannel is null)
        {
            return;
        }

        UpdateCurrentProgramOverlay();
        _programOverlayVersion++;
        IsProgramOverlayVisible = true;
        HideProgramOverlayAfterDelay();
    }

    public void HideProgramOverlay()
    {
        IsProgramOverlayVisible = false;
        IsVolumePopupOpen = false;
    }

    public void HideProgramOverlayAfterDelay()
    {
        if (!IsProgramOverlayVisible)
        {
            return;
        }

        // The version is captured now and checked 3 seconds later. If the overlay is shown at t=0
        // (version 1) and again at t=2 (version 2), the first timer sees 2≠1 at t=3 and does
        // nothing, and the second hides the overlay at t=5. An open volume popup also blocks the
        // hide.
        var version = _programOverlayVersion;
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(3));
            // The check and the assignment run through the WPF dispatcher instead of the
            // thread-pool thread that waited out the delay.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (version == _programOverlayVersion && !IsVolumePopupOpen)
                {
                    IsProgramOverlayVisible = false;
                }
            });
        });
    }

    /// <summary>
    /// Opening the popup increments the version, so no pending hide can close the overlay. Closing
    /// it schedules a new delayed hide.
    /// </summary>
    public void ToggleVolumePopup()
    {
        IsProgramOverlayVisible = true;
        IsVolumePopupOpen = !IsVolumePopupOpen;
        if (IsVolumePopupOpen)
        {
            _programOverlayVersion++;
            return;
        }

        HideProgramOverlayAfterDelay();
    }

    public void ToggleMute()
    {
        if (Volume == 0)
        {
            // Unmuting restores the last non-zero volume, or 80 if none was recorded, and then
            // clamps it to at least 1. For example, a remembered 35 gives 35 and a remembered 0
            // gives 80.
            var restored = _lastAudibleVolume <= 0 ? 80 : _lastAudibleVolume;
            Volume = Math.Clamp(restored, 1, 100);
        }
        else
        {
            _lastAudibleVolume = Volume;
            Volume = 0;
        }

        // Both mute directions leave the overlay and the volume popup open without scheduling a
        // hide. The popup keeps the overlay visible until it is closed.
        IsProgramOverlayVisible = true;
        IsVolumePopupOpen = true;
    }

    private async Task SaveConfigAsync()
    {
        try
        {
            // _currentConfig is replaced before the save. If SaveAsync throws, the in-memory
            // configuration already holds the new values, even though they are not saved.
            _currentConfig = BuildConfigFromProperties();
            await _configService.SaveAsync(_currentConfig);
            ApplyProxyConfiguration();
            StatusMessage = "Ustawienia zapisane.";
        }
        catch (Exception ex)
        {
            _logger.LogError("Save configuration failed.", ex);
            // The error is logged and passed to ShowError with false. The exception is not
            // rethrown to the caller.
            ShowError("Nie udało się zapisać ustawień.", ex, false);
        }
    }
}
