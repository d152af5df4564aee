/*
 * Manages player options (external subtitles, deinterlacing, GPU decoding, recording), favourites
 * and custom channel lists, proxy settings, and the two-way mapping between AppConfig and the
 * bindable properties. ApplyConfigToProperties copies a loaded config into the properties.
 * BuildConfigFromProperties goes the other way, building a fresh AppConfig that the favourite and
 * list methods assign to _currentConfig and save through _configService. Proxy values stay as UI
 * strings until BuildProxySettings or BuildConfigFromProperties parses them, and
 * ApplyProxyConfiguration pushes them into the network service and the player. RunBusyAsync wraps
 * long operations, setting IsBusy and deciding how each failure is reported.
 */
using Microsoft.Win32;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using IptvWpf.Models;

namespace IptvWpf.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The proxy properties below only hold what the UI entered. Nothing here acts on them until
    /// ApplyProxyConfiguration, TestProxyAsync or BuildConfigFromProperties reads them.
    /// </summary>
    public bool ProxyEnabled
    {
        get => _proxyEnabled;
        set => SetProperty(ref _proxyEnabled, value);
    }

    public string SelectedProxyType
    {
        get => _selectedProxyType;
        set => SetProperty(ref _selectedProxyType, value);
    }

    public string ProxyHost
    {
        get => _proxyHost;
        set => SetProperty(ref _proxyHost, value);
    }

    /// <summary>
    /// Kept as text so the box can hold any input. BuildProxySettings and BuildConfigFromProperties
    /// parse it with int.TryParse, where non-numeric text becomes port 0 (e.g. "abc" gives 0).
    /// </summary>
    public string ProxyPort
    {
        get => _proxyPort;
        set => SetProperty(ref _proxyPort, value);
    }

    public string ProxyUsername
    {
        get => _proxyUsername;
        set => SetProperty(ref _proxyUsername, value);
    }

    /// <summary>
    /// Unlike host and username, the password is never trimmed when read, so leading or trailing
    /// spaces are kept.
    /// </summary>
    public string ProxyPassword
    {
        get => _proxyPassword;
        set => SetProperty(ref _proxyPassword, value);
    }

    /// <summary>
    /// Written by TestProxyAsync with the probe result and by OnHostBlocked when the IPTV server
    /// starts answering 403.
    /// </summary>
    public string ProxyStatusText
    {
        get => _proxyStatusText;
        set => SetProperty(ref _proxyStatusText, value);
    }

    /// <summary>
    /// A blank path returns without any message. After the player accepts the file, the track list
    /// is refreshed so the new subtitle shows up. Failures are logged and shown in an error dialog.
    /// </summary>
    private async Task AddExternalSubtitleAsync()
    {
        if (string.IsNullOrWhiteSpace(ExternalSubtitlePath))
        {
            return;
        }

        try
        {
            // CancellationToken.None is used, so this and the other player calls here cannot be
            // cancelled once started.
            await _player.AddExternalSubtitleAsync(ExternalSubtitlePath, CancellationToken.None);
            StatusMessage = "Dodano zewnętrzne napisy.";
            await RefreshPlayerTracksAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot add external subtitle.", ex);
            ShowError("Nie udało się dodać pliku napisów.", ex, false);
        }
    }

    /// <summary>
    /// Failures here only change the status line, with no dialog, unlike subtitle and recording
    /// errors.
    /// </summary>
    private async Task ApplyDeinterlaceAsync(bool enabled)
    {
        try
        {
            await _player.SetDeinterlaceAsync(enabled, CancellationToken.None);
            StatusMessage = enabled ? "Usuwanie przeplotu: włączone." : "Usuwanie przeplotu: wyłączone.";
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot apply deinterlace.", ex);
            StatusMessage = "Nie udało się zmienić usuwania przeplotu.";
        }
    }

    /// <summary>
    /// Mirrors ApplyDeinterlaceAsync. The message is chosen by the requested value, not by a state
    /// read back from the player.
    /// </summary>
    private async Task ApplyHardwareDecodingAsync(bool enabled)
    {
        try
        {
            await _player.SetHardwareDecodingAsync(enabled, CancellationToken.None);
            StatusMessage = enabled ? "Dekodowanie GPU: włączone." : "Dekodowanie GPU: wyłączone.";
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot apply hardware decoding.", ex);
            StatusMessage = "Nie udało się zmienić dekodowania GPU.";
        }
    }

    /// <summary>
    /// IsRecording decides the branch. When recording, it stops and reports the saved file.
    /// Otherwise it needs a selected channel, builds a file name from it, asks where to save, and
    /// only then starts the player's recording.
    /// </summary>
    private async Task ToggleRecordingAsync()
    {
        try
        {
            if (IsRecording)
            {
                await _player.StopRecordingAsync(CancellationToken.None);
                IsRecording = false;
                StatusMessage = string.IsNullOrWhiteSpace(_recordingFilePath)
                    ? "Nagrywanie zatrzymane."
                    : "Nagrywanie zapisane: " + _recordingFilePath;
                // Cleared after the stop message is built, so a later stop cannot report an
                // earlier file.
                _recordingFilePath = null;
                return;
            }

            if (SelectedChannel is null)
            {
                StatusMessage = "Najpierw uruchom kanał, potem nagrywanie.";
                return;
            }

            // Each run of characters that are not word characters, hyphens, dots or spaces becomes
            // one underscore, then outer spaces are trimmed. For example "News: HD/24" becomes
            // "News_ HD_24". In .NET, \w also matches non-ASCII letters, so Polish letters
            // survive.
            var safeName = Regex.Replace(CleanChannelName(SelectedChannel.Name), "[^\\w\\-. ]+", "_").Trim();
            // The fallback applies only when the cleaned name is empty or just spaces. A name made
            // only of symbols still yields "_".
            if (string.IsNullOrWhiteSpace(safeName))
            {
                safeName = "channel";
            }

            var recordingsDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                "CRAZY IPTV Recordings");
            // CreateDirectory does nothing if the folder already exists. It makes sure the
            // dialog's InitialDirectory points at a real folder.
            Directory.CreateDirectory(recordingsDirectory);

            var dialog = new SaveFileDialog
            {
                Title = "Zapisz nagranie",
                InitialDirectory = recordingsDirectory,
                FileName = $"{DateTime.Now:yyyyMMdd_HHmmss}_{safeName}.ts",
                DefaultExt = ".ts",
                AddExtension = true,
                OverwritePrompt = true,
                Filter = "Transport Stream (*.ts)|*.ts|Wszystkie pliki (*.*)|*.*"
            };

            // ShowDialog returns bool?, so both false and null count as a cancel.
            if (dialog.ShowDialog() != true)
            {
                StatusMessage = "Nagrywanie anulowane.";
                return;
            }

            _recordingFilePath = dialog.FileName;
            await _player.StartRecordingAsync(_recordingFilePath, CancellationToken.None);
            // IsRecording turns true only after StartRecordingAsync returns without throwing.
            IsRecording = true;
            StatusMessage = "Nagrywanie: " + _recordingFilePath;
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot toggle recording.", ex);
            ShowError("Nie udało się przełączyć nagrywania.", ex, false);
        }
    }

    /// <summary>
    /// Has two modes. In portal-managed mode it toggles the channel in the currently selected
    /// portal list through the portal service and takes the returned IDs as the list's new content.
    /// Otherwise it flips the channel in the local _favoriteIds set. Either way the config is
    /// rebuilt, saved and filters re-applied.
    /// </summary>
    private async Task ToggleFavoriteAsync(object? parameter)
    {
        if (IsPortalManaged)
        {
            var portalChannel = parameter as ChannelItemViewModel ?? SelectedChannel;
            var group = GetSelectedPortalGroup();
            // Either the channel or the selected portal list may be missing; both must exist
            // before anything is sent to the portal.
            if (portalChannel is null || group is null)
            {
                StatusMessage = "Wybierz konkretna liste ulubionych, a potem dodawaj kanaly gwiazdka.";
                return;
            }

            var streamIds = await _portalService.ToggleFavoriteListItemAsync(
                _currentConfig,
                group.Id,
                portalChannel.StreamIdText,
                portalChannel.Name,
                CancellationToken.None);
            // The server's answer replaces the group's IDs after blanks and case-insensitive
            // duplicates are dropped. For example ["12", "12", ""] becomes ["12"].
            group.StreamIds = streamIds
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            _currentConfig = BuildConfigFromProperties();
            await _configService.SaveAsync(_currentConfig, CancellationToken.None);
            RefreshFavoriteMarksForSelectedList();
            ApplyFilters();
            StatusMessage = "Zaktualizowano liste \"" + group.Name + "\".";
            return;
        }

        var channel = parameter as ChannelItemViewModel ?? SelectedChannel;
        if (channel is null)
        {
            return;
        }

        var streamId = channel.StreamIdText;
        // The new flag is the opposite of set membership, not of the item's current flag, so
        // _favoriteIds decides. An ID not yet in the set gets marked and added; one already in it
        // gets unmarked and removed.
        channel.IsFavorite = !_favoriteIds.Contains(streamId);
        if (channel.IsFavorite)
        {
            _favoriteIds.Add(streamId);
        }
        else
        {
            _favoriteIds.Remove(streamId);
        }

        _currentConfig = BuildConfigFromProperties();
        await _configService.SaveAsync(_currentConfig, CancellationToken.None);
        ApplyFilters();
    }

    /// <summary>
    /// An empty favourites set only sets a hint and saves nothing. Otherwise the favourites are
    /// written into the target custom group, the group names are refreshed and selected, and the
    /// config is saved.
    /// </summary>
    private async Task SaveFavoritesAsCustomGroupAsync()
    {
        if (_favoriteIds.Count == 0)
        {
            StatusMessage = "Najpierw oznacz kanały gwiazdką, potem zapisz je jako własną listę.";
            return;
        }

        var groupName = ResolveTargetCustomGroupName("Moje ulubione");
        // Assigning StreamIds replaces the group's whole list with the sorted favourites rather
        // than merging into it.
        GetOrCreateCustomGroup(groupName).StreamIds = _favoriteIds.OrderBy(id => id).ToList();
        RefreshCustomGroupNames(groupName);
        _currentConfig = BuildConfigFromProperties();
        await _configService.SaveAsync(_currentConfig, CancellationToken.None);
        ApplyFilters();
        StatusMessage = $"Zapisano listę \"{groupName}\" z {_favoriteIds.Count:N0} ulubionymi kanałami.";
    }

    private async Task AddSelectedToCustomGroupAsync()
    {
        if (SelectedChannel is null)
        {
            return;
        }

        var groupName = ResolveTargetCustomGroupName("Moja lista");
        var group = GetOrCreateCustomGroup(groupName);
        // The case-insensitive check keeps repeated clicks from adding the same ID twice. The
        // config is still saved and filters re-applied even when nothing was added.
        if (!group.StreamIds.Contains(SelectedChannel.StreamIdText, StringComparer.OrdinalIgnoreCase))
        {
            group.StreamIds.Add(SelectedChannel.StreamIdText);
        }

        RefreshCustomGroupNames(groupName);
        _currentConfig = BuildConfigFromProperties();
        await _configService.SaveAsync(_currentConfig, CancellationToken.None);
        ApplyFilters();
        StatusMessage = $"Dodano \"{SelectedChannel.Name}\" do listy \"{groupName}\".";
    }

    /// <summary>
    /// Sets IsBusy and the message, then awaits the action. The finally block always resets IsBusy.
    /// Exceptions never reach the caller; they are logged and sorted in order: portal licence
    /// errors first, then HTTP 403, then a generic error dialog.
    /// </summary>
    private async Task RunBusyAsync(string busyMessage, Func<Task> action)
    {
        try
        {
            IsBusy = true;
            StatusMessage = busyMessage;
            await action();
        }
        catch (Exception ex)
        {
            _logger.LogError(busyMessage, ex);

            if (IsPortalLicenseRelatedException(ex))
            {
                // With a verified pairing, a reachability failure only updates the portal and
                // status text, without the alert dialog.
                if (HasVerifiedPortalPairing(BuildConfigFromProperties()) && IsPortalReachabilityException(ex))
                {
                    PortalStatus = FriendlyPortalApiMessage(ex, ex.Message);
                    StatusMessage = PortalStatus;
                    return;
                }

                // The alert's details prefer the inner exception's message and fall back to the
                // outer one.
                var details = ex.InnerException?.Message ?? ex.Message;
                ShowPortalAlert("Problem z portalem", FriendlyPortalApiMessage(ex, ex.Message), details, false);
                StatusMessage = ex.Message;
                return;
            }

            // The property pattern matches only an HttpRequestException whose StatusCode is 403.
            // That case gets a status-line hint instead of a dialog.
            if (ex is HttpRequestException { StatusCode: HttpStatusCode.Forbidden })
            {
                StatusMessage = "Serwer IPTV odrzucił zapytanie (403). Odczekaj chwilę i spróbuj ponownie.";
                return;
            }

            ShowError("Operacja nie powiodła się.", ex, false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// _suppressConfigPersistence stays true for every assignment below and is reset in the finally
    /// block even if one assignment throws. Missing or blank config values are replaced with
    /// defaults on the way in.
    /// </summary>
    private void ApplyConfigToProperties(AppConfig config)
    {
        _suppressConfigPersistence = true;
        try
        {
            ServerUrl = BuildDisplayServerUrl(config);
            Username = config.Username;
            Password = config.Password;
            // The TMDB language is set directly on the service, defaulting to "pl-PL".
            // BuildConfigFromProperties later reads it back from the service.
            _tmdbService.Language = string.IsNullOrWhiteSpace(config.TmdbLanguage) ? "pl-PL" : config.TmdbLanguage;
            TmdbApiKey = config.TmdbApiKey ?? string.Empty;
            ProxyEnabled = config.ProxyEnabled;
            SelectedProxyType = config.ProxyType == ProxyType.Http ? "HTTP" : "SOCKS5";
            ProxyHost = config.ProxyHost ?? string.Empty;
            // A stored port of 0 or less is shown as "1080".
            ProxyPort = config.ProxyPort > 0 ? config.ProxyPort.ToString() : "1080";
            ProxyUsername = config.ProxyUsername ?? string.Empty;
            ProxyPassword = config.ProxyPassword ?? string.Empty;
            EpgUrl = config.EpgUrl;
            SelectedEpgPreset = ResolveEpgPreset(config);
            SelectedStreamFormat = config.StreamFormat;
            MpvPath = string.IsNullOrWhiteSpace(config.MpvPath) ? "mpv" : config.MpvPath;
            UseEmbeddedPlayer = config.UseEmbeddedPlayer;
            // Values are clamped into range: a stored volume of 150 becomes 100, and a timeshift
            // of 2 minutes becomes 5 (range 5 to 180, set a few lines below).
            Volume = Math.Clamp(config.Volume, 0, 100);
            BufferSeconds = config.BufferSeconds;
            Deinterlace = config.Deinterlace;
            HardwareDecoding = config.HardwareDecoding;
            SelectedHlsBitrate = string.IsNullOrWhiteSpace(config.HlsBitrate) ? "max" : config.HlsBitrate;
            SelectedResolution = string.IsNullOrWhiteSpace(config.SelectedResolution) ? "Auto" : config.SelectedResolution;
            TimeshiftEnabled = config.TimeshiftEnabled;
            TimeshiftUseDisk = config.TimeshiftUseDisk;
            TimeshiftMinutes = Math.Clamp(config.TimeshiftMinutes, 5, 180);
            TimeshiftDirectory = string.IsNullOrWhiteSpace(config.TimeshiftDirectory)
                ? GetDefaultTimeshiftDirectory()
                : config.TimeshiftDirectory;
            PortalBaseUrl = string.IsNullOrWhiteSpace(config.PortalBaseUrl) ? "https://portal.example" : config.PortalBaseUrl;
            // A machine ID is generated only when the config has none. The MAC address is always
            // read fresh rather than loaded.
            MachineId = string.IsNullOrWhiteSpace(config.MachineId) ? _machineIdService.EnsureMachineId(null) : config.MachineId;
            MachineMacAddress = _machineIdService.GetMacAddress();
            // Portal-managed mode is defined solely by a non-blank app token. The profile name and
            // portal status below depend on it.
            IsPortalManaged = !string.IsNullOrWhiteSpace(config.PortalAppToken);
            PortalProfileName = IsPortalManaged
                ? (string.IsNullOrWhiteSpace(config.ProfileName) ? "Portal" : config.ProfileName)
                : string.Empty;
            SelectPortalProfile(config.PortalProfileId);
            PortalStatus = string.IsNullOrWhiteSpace(config.PortalAppToken)
                ? "Nie sparowano z portalem."
                : $"Sparowano z portalem. Profile ID: {config.PortalProfileId}.";
            // An unknown region key falls back to the first filter. First() throws if
            // RegionFilters is empty.
            SelectedRegion = RegionFilters.FirstOrDefault(region => region.Key == config.SelectedRegionKey) ?? RegionFilters.First();
            SelectedProfileName = string.IsNullOrWhiteSpace(config.ProfileName) ? "Default" : config.ProfileName;

            // The favourites set is rebuilt from the config, skipping blank IDs, so nothing from a
            // previous config remains.
            _favoriteIds.Clear();
            foreach (var id in config.FavoriteStreamIds.Where(id => !string.IsNullOrWhiteSpace(id)))
            {
                _favoriteIds.Add(id);
            }

            _customChannelGroups.Clear();
            // Groups with blank names are dropped, names are trimmed, and IDs lose blanks and
            // case-insensitive duplicates. Distinct keeps the first occurrence, so the saved order
            // is preserved here.
            foreach (var group in config.CustomChannelGroups.Where(group => !string.IsNullOrWhiteSpace(group.Name)))
            {
                _customChannelGroups.Add(new CustomChannelGroup
                {
                    Id = group.Id,
                    Name = group.Name.Trim(),
                    StreamIds = group.StreamIds
                        .Where(id => !string.IsNullOrWhiteSpace(id))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList()
                });
            }

            RefreshCustomGroupNames(config.SelectedCustomGroupName);
            LoadPortalVodListsFromConfig(config);
            RefreshVodCustomGroupNames(config.SelectedCustomVodGroupName);
            RefreshRecentChannels();
            LoadVodProgressFromConfig(config);

            // Cached categories are used only when the category list holds at most one entry, so
            // categories already loaded are not replaced.
            if (config.CachedLiveCategories.Count > 0 && Categories.Count <= 1)
            {
                ReplaceCategories(config.CachedLiveCategories);
            }
        }
        finally
        {
            _suppressConfigPersistence = false;
        }
    }

    /// <summary>
    /// Any proxy type text other than "HTTP" (compared case-insensitively) means SOCKS5. A
    /// non-numeric port becomes 0.
    /// </summary>
    private ProxySettings BuildProxySettings()
    {
        return new ProxySettings
        {
            Enabled = ProxyEnabled,
            Type = string.Equals(SelectedProxyType, "HTTP", StringComparison.OrdinalIgnoreCase) ? ProxyType.Http : ProxyType.Socks5,
            Host = ProxyHost.Trim(),
            Port = int.TryParse(ProxyPort, out var port) ? port : 0,
            Username = ProxyUsername.Trim(),
            Password = ProxyPassword
        };
    }

    /// <summary>
    /// When the server field is blank, the saved config's server URL is passed instead. The
    /// player's HTTP proxy URL is read from the network service after it applies the settings.
    /// Errors are only logged.
    /// </summary>
    public void ApplyProxyConfiguration()
    {
        try
        {
            var settings = BuildProxySettings();
            var serverUrl = string.IsNullOrWhiteSpace(ServerUrl) ? _currentConfig.ServerUrl : ServerUrl;
            _networkService.ApplyProxySettings(settings, serverUrl);
            _player.HttpProxyUrl = _networkService.MpvHttpProxyUrl;
        }
        catch (Exception ex)
        {
            _logger.LogError("Apply proxy configuration failed.", ex);
        }
    }

    /// <summary>
    /// Runs inside RunBusyAsync, so failures get its error routing. The probe URI comes from the
    /// current, unsaved properties.
    /// </summary>
    private async Task TestProxyAsync()
    {
        await RunBusyAsync("Testuję proxy...", async () =>
        {
            var settings = BuildProxySettings();
            var probeUri = _xtreamApiService.BuildPlayerApiProbeUri(BuildConfigFromProperties());
            var result = await _networkService.TestAsync(settings, probeUri, CancellationToken.None);
            // The outbound IP is appended only when the settings report themselves usable.
            var outboundIp = settings.IsUsable ? " IP wyjściowe: " + result.OutboundIp + "." : string.Empty;
            ProxyStatusText = result.Message + outboundIp;
            StatusMessage = "Test proxy zakończony.";
        });
    }

    /// <summary>
    /// Dispatcher.Invoke runs the updates on the UI thread and waits for them. With no
    /// Application.Current nothing happens, and any exception is swallowed.
    /// </summary>
    private void OnHostBlocked(object? sender, string host)
    {
        try
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                StatusMessage = "Serwer IPTV zablokował zapytania (403). Wstrzymano odpytywanie. Włącz proxy lub zmień adres IP.";
                ProxyStatusText = "Wykryto blokadę 403 serwera IPTV. Rozważ włączenie proxy.";
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds a new AppConfig from the current properties. Fields the UI does not edit, such as the
    /// portal token, licence state, cached categories, profiles and snapshots, are carried over
    /// from _currentConfig into new collections.
    /// </summary>
    private AppConfig BuildConfigFromProperties()
    {
        var (serverUrl, host, port) = ParseServerUrl(ServerUrl);
        var epgUrl = EpgUrl.Trim();
        // A non-custom preset whose URL no longer matches the EPG field (case-insensitive) is
        // saved as "custom". For example, a preset URL A with the field changed to B is stored as
        // custom.
        var epgPresetKey = SelectedEpgPreset?.Key ?? "custom";
        if (SelectedEpgPreset is not null
            && !SelectedEpgPreset.IsCustom
            && !string.Equals(epgUrl, SelectedEpgPreset.Url, StringComparison.OrdinalIgnoreCase))
        {
            epgPresetKey = "custom";
        }

        var proxyPort = int.TryParse(ProxyPort, out var parsedPort) ? parsedPort : 0;
        var proxyType = string.Equals(SelectedProxyType, "HTTP", StringComparison.OrdinalIgnoreCase) ? ProxyType.Http : ProxyType.Socks5;

        // Recent IDs are deduplicated and cut to RecentChannelLimit. Favourites and custom group
        // IDs are sorted. VOD progress keeps only the VodPageSize most recently updated entries.
        // The portal URL loses trailing slashes. The profile ID falls back to the saved one unless
        // the selected profile's ID is above 0. The machine ID is generated only when the saved
        // one is blank.
        return new AppConfig
        {
            ServerUrl = serverUrl,
            Host = host,
            Port = port,
            Username = Username.Trim(),
            Password = Password,
            EpgUrl = epgUrl,
            EpgPresetKey = epgPresetKey,
            StreamFormat = SelectedStreamFormat,
            MpvPath = string.IsNullOrWhiteSpace(MpvPath) ? "mpv" : MpvPath.Trim(),
            UseEmbeddedPlayer = UseEmbeddedPlayer,
            Volume = Volume,
            BufferSeconds = BufferSeconds,
            Deinterlace = Deinterlace,
            HardwareDecoding = HardwareDecoding,
            HlsBitrate = SelectedHlsBitrate,
            SelectedResolution = SelectedResolution,
            TimeshiftEnabled = TimeshiftEnabled,
            TimeshiftUseDisk = TimeshiftUseDisk,
            TimeshiftMinutes = TimeshiftMinutes,
            TimeshiftDirectory = string.IsNullOrWhiteSpace(TimeshiftDirectory) ? GetDefaultTimeshiftDirectory() : TimeshiftDirectory.Trim(),
            ProfileName = IsPortalManaged && !string.IsNullOrWhiteSpace(PortalProfileName)
                ? PortalProfileName
                : (string.IsNullOrWhiteSpace(SelectedProfileName) ? "Default" : SelectedProfileName),
            LastStreamId = SelectedChannel?.StreamIdText ?? _currentConfig.LastStreamId,
            RecentStreamIds = _currentConfig.RecentStreamIds
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(RecentChannelLimit)
                .ToList(),
            SelectedRegionKey = SelectedRegion?.Key ?? "all",
            SelectedCategoryId = SelectedCategory?.CategoryId ?? string.Empty,
            SelectedCustomGroupName = SelectedCustomGroupName,
            SelectedCustomVodGroupName = SelectedVodCustomGroupName,
            FavoriteStreamIds = _favoriteIds.OrderBy(id => id).ToList(),
            CachedLiveCategories = _currentConfig.CachedLiveCategories
                .Select(category => new XtreamCategory
                {
                    CategoryId = category.CategoryId,
                    CategoryName = category.CategoryName,
                    ParentId = category.ParentId
                })
                .ToList(),
            PortalBaseUrl = string.IsNullOrWhiteSpace(PortalBaseUrl) ? "https://portal.example" : PortalBaseUrl.Trim().TrimEnd('/'),
            PortalAppToken = _currentConfig.PortalAppToken,
            PortalProfileId = SelectedPortalProfile?.Id > 0 ? SelectedPortalProfile.Id : _currentConfig.PortalProfileId,
            MachineId = string.IsNullOrWhiteSpace(_currentConfig.MachineId)
                ? _machineIdService.EnsureMachineId(MachineId)
                : _currentConfig.MachineId,
            PortalLicenseActive = _currentConfig.PortalLicenseActive,
            PortalLicenseMessage = _currentConfig.PortalLicenseMessage,
            CustomChannelGroups = _customChannelGroups
                .Where(group => !string.IsNullOrWhiteSpace(group.Name))
                .Select(group => new CustomChannelGroup
                {
                    Id = group.Id,
                    Name = group.Name.Trim(),
                    StreamIds = group.StreamIds
                        .Where(id => !string.IsNullOrWhiteSpace(id))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(id => id)
                        .ToList()
                })
                .ToList(),
            CustomVodGroups = _customVodGroups
                .Where(group => !string.IsNullOrWhiteSpace(group.Name))
                .Select(group => new CustomVodGroup
                {
                    Id = group.Id,
                    Name = group.Name.Trim(),
                    Items = group.Items.ToList()
                })
                .ToList(),
            CachedPortalProfiles = _currentConfig.CachedPortalProfiles
                .Select(item => new PortalProfileInfo
                {
                    Id = item.Id,
                    Name = item.Name,
                    ServerUrl = item.ServerUrl,
                    Username = item.Username,
                    StartupFilter = item.StartupFilter,
                    StreamFormat = item.StreamFormat,
                    IsDefault = item.IsDefault
                })
                .ToList(),
            VodWatchProgress = _vodWatchProgressByKey.Values
                .OrderByDescending(entry => entry.UpdatedAt)
                .Take(VodPageSize)
                .ToList(),
            VodRecentKeys = _vodRecentKeys.ToList(),
            VodProgressClearedAt = _currentConfig.VodProgressClearedAt,
            TmdbApiKey = _tmdbService.ApiKey,
            TmdbLanguage = _tmdbService.Language,
            ProxyEnabled = ProxyEnabled,
            ProxyType = proxyType,
            ProxyHost = ProxyHost.Trim(),
            ProxyPort = proxyPort,
            ProxyUsername = ProxyUsername.Trim(),
            ProxyPassword = ProxyPassword,
            PortalProfileSnapshots = _currentConfig.PortalProfileSnapshots
                .ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.Ordinal)
        };
    }
}
