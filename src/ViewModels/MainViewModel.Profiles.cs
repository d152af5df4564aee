/*
 * Manages the main view model's saved account profiles and its portal pairing and list sync. Local
 * profiles are saved, loaded and deleted through _configService, and each save or load also writes
 * the active config. Pairing gets a code from the portal and shows it in a window. It then polls
 * every two seconds for up to five minutes, merges the returned config with local player settings,
 * and saves it as the "Portal" profile before syncing lists and channels. Sync takes one of two
 * paths: a portal-managed path that fetches profile config through the API, or a path that fetches
 * favorites and custom lists one request at a time. Per-profile snapshots keyed by the profile id
 * string let a profile switch fall back to a local copy when the API call fails.
 */
using System.Windows;
using IptvWpf.Models;

namespace IptvWpf.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Asks for a profile name, prefilled with the selected profile or a default label, and hands
    /// it to SaveProfileAsync through NewProfileName. If the dialog is cancelled or the name is
    /// blank, only a status message is set and nothing is saved.
    /// </summary>
    private async Task SaveAccountProfileAsync()
    {
        var dialog = new Views.ProfileNameDialog(string.IsNullOrWhiteSpace(SelectedProfileName) ? "Moje IPTV" : SelectedProfileName) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.ProfileName))
        {
            StatusMessage = "Zapis konta anulowany.";
            return;
        }

        // SaveProfileAsync reads the name only from NewProfileName, so it has to be set before the
        // call. That method clears it again after a successful save.
        NewProfileName = dialog.ProfileName;
        await SaveProfileAsync();
    }

    /// <summary>
    /// The name is chosen in this order: trimmed NewProfileName, then SelectedProfileName as it
    /// stands, then "Default". For example, "  Home " saves as "Home", and both values blank saves
    /// as "Default". Any failure is logged and shown, and NewProfileName keeps its value.
    /// </summary>
    private async Task SaveProfileAsync()
    {
        try
        {
            var name = string.IsNullOrWhiteSpace(NewProfileName) ? SelectedProfileName : NewProfileName.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                name = "Default";
            }

            // The config is rebuilt from the bound properties so unsaved edits are included. The
            // same object is written both as the named profile and as the active config.
            _currentConfig = BuildConfigFromProperties();
            await _configService.SaveProfileAsync(name, _currentConfig);
            await _configService.SaveAsync(_currentConfig);
            // These run after both writes, so any change they make to _currentConfig reaches disk
            // only at a later save.
            EnsureConfigMachineId(_currentConfig);
            EnsureServerEndpoint(_currentConfig);
            // The profile list is refreshed before the name is selected, so a newly created name
            // is already in the list when SelectedProfileName is set.
            await RefreshProfilesAsync();
            SelectedProfileName = name;
            NewProfileName = string.Empty;
            StatusMessage = $"Zapisano profil: {name}.";
        }
        catch (Exception ex)
        {
            _logger.LogError("Save profile failed.", ex);
            ShowError("Nie udało się zapisać profilu.", ex);
        }
    }

    /// <summary>
    /// Deletes the selected profile after a Yes/No confirmation. A blank selection, or any answer
    /// other than Yes, returns with no change.
    /// </summary>
    private async Task DeleteProfileAsync()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(SelectedProfileName))
            {
                return;
            }

            if (MessageBox.Show($"Usunąć profil \"{SelectedProfileName}\"?", "Usuń profil", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            await _configService.DeleteProfileAsync(SelectedProfileName);
            // Selection moves to "Default", but this method does not load that profile's settings.
            // _currentConfig still holds the values that were in memory before the delete.
            SelectedProfileName = "Default";
            EnsureConfigMachineId(_currentConfig);
            EnsureServerEndpoint(_currentConfig);
            await RefreshProfilesAsync();
            StatusMessage = "Profil usunięty.";
        }
        catch (Exception ex)
        {
            _logger.LogError("Delete profile failed.", ex);
            ShowError("Nie udało się usunąć profilu.", ex);
        }
    }

    /// <summary>
    /// Loads the profile named by SelectedProfileName. A null result means it was not found, and
    /// then the status is set and the current config is left untouched.
    /// </summary>
    private async Task LoadProfileAsync()
    {
        try
        {
            var config = await _configService.LoadProfileAsync(SelectedProfileName);
            if (config is null)
            {
                StatusMessage = "Nie znaleziono profilu.";
                return;
            }

            _currentConfig = config;
            ApplyConfigToProperties(config);
            // A loaded profile is also written as the active config, not only applied to the bound
            // properties.
            await _configService.SaveAsync(config);
            StatusMessage = $"Wczytano profil: {SelectedProfileName}.";
        }
        catch (Exception ex)
        {
            _logger.LogError("Load profile failed.", ex);
            ShowError("Nie udało się wczytać profilu.", ex);
        }
    }

    /// <summary>
    /// Runs inside RunBusyAsync. A fresh pairing machine id replaces the config and MachineId
    /// values at once, before the portal answers, and it stays set even if pairing later times out.
    /// </summary>
    private async Task PairWithPortalAsync()
    {
        await RunBusyAsync("Parowanie z portalem...", async () =>
        {
            var config = BuildConfigFromProperties();
            config.MachineId = _machineIdService.CreatePairingMachineId();
            // Surrounding spaces and every trailing slash are removed, so " base// " becomes
            // "base". A blank value falls back to the built-in portal address.
            config.PortalBaseUrl = string.IsNullOrWhiteSpace(PortalBaseUrl)
                ? "https://tv-portal.example"
                : PortalBaseUrl.Trim().TrimEnd('/');
            MachineId = config.MachineId;
            var created = await _portalService.CreatePairingAsync(config.PortalBaseUrl, config.MachineId, AppVersionValue);
            // A blank code throws before any window is opened, so no window is left to close.
            if (string.IsNullOrWhiteSpace(created.Code))
            {
                throw new InvalidOperationException("Portal nie zwrócił kodu parowania.");
            }

            Views.PairingCodeWindow? pairingWindow = null;
            // The window is created on the UI thread through the dispatcher because this lambda
            // continues after awaits. Show, not ShowDialog, is used so the polling loop keeps
            // running while the code is on screen.
            Application.Current.Dispatcher.Invoke(() =>
            {
                pairingWindow = new Views.PairingCodeWindow(config.PortalBaseUrl, created.Code)
                {
                    Owner = Application.Current.MainWindow
                };
                pairingWindow.Show();
            });

            AppConfig? portalConfig = null;
            // A five-minute deadline with a two-second pause allows at most about 150 polls, and
            // fewer when each poll itself takes time. A null poll result means the code is not yet
            // approved, so the loop goes on.
            var expiresAt = DateTimeOffset.Now.AddMinutes(5);
            while (DateTimeOffset.Now < expiresAt)
            {
                try
                {
                    portalConfig = await _portalService.PollPairingConfigAsync(config.PortalBaseUrl, created.Code);
                }
                catch
                {
                    // A failed poll ends pairing, so its window closes too.
                    Application.Current.Dispatcher.Invoke(() => pairingWindow?.Close());
                    throw;
                }

                if (portalConfig is not null)
                {
                    break;
                }

                await Task.Delay(TimeSpan.FromSeconds(2));
            }

            // On timeout the window closes and nothing is saved. The new MachineId still stays in
            // the bound property.
            if (portalConfig is null)
            {
                PortalStatus = "Kod parowania wygasł albo nie został zatwierdzony.";
                Application.Current.Dispatcher.Invoke(() => pairingWindow?.Close());
                return;
            }

            Application.Current.Dispatcher.Invoke(() => pairingWindow?.Close());

            // The portal config is the base. The base URL always comes from the local value.
            // Machine id and profile name are filled in only when the portal left them blank, with
            // "Portal" as the fallback name, and MpvPath keeps a non-blank local value.
            portalConfig.PortalBaseUrl = config.PortalBaseUrl;
            portalConfig.MachineId = string.IsNullOrWhiteSpace(portalConfig.MachineId) ? config.MachineId : portalConfig.MachineId;
            portalConfig.ProfileName = string.IsNullOrWhiteSpace(portalConfig.ProfileName) ? "Portal" : portalConfig.ProfileName;
            portalConfig.MpvPath = string.IsNullOrWhiteSpace(_currentConfig.MpvPath) ? portalConfig.MpvPath : _currentConfig.MpvPath;
            portalConfig.UseEmbeddedPlayer = _currentConfig.UseEmbeddedPlayer;
            // Volume, buffer, decoding and timeshift settings come from the current bound
            // properties, so pairing does not reset them to the portal's values.
            portalConfig.Volume = Volume;
            portalConfig.BufferSeconds = BufferSeconds;
            portalConfig.HardwareDecoding = HardwareDecoding;
            portalConfig.Deinterlace = Deinterlace;
            portalConfig.TimeshiftEnabled = TimeshiftEnabled;
            portalConfig.TimeshiftUseDisk = TimeshiftUseDisk;
            portalConfig.TimeshiftMinutes = TimeshiftMinutes;
            portalConfig.TimeshiftDirectory = TimeshiftDirectory;
            // The local cached profile list and snapshots are carried over only when the portal
            // returned none. The list is assigned by reference. The dictionary is a new
            // ordinal-keyed copy whose AppConfig values are the same objects.
            if (portalConfig.CachedPortalProfiles.Count == 0 && _currentConfig.CachedPortalProfiles.Count > 0)
            {
                portalConfig.CachedPortalProfiles = _currentConfig.CachedPortalProfiles;
            }

            if (portalConfig.PortalProfileSnapshots.Count == 0 && _currentConfig.PortalProfileSnapshots.Count > 0)
            {
                portalConfig.PortalProfileSnapshots = new Dictionary<string, AppConfig>(_currentConfig.PortalProfileSnapshots, StringComparer.Ordinal);
            }

            _currentConfig = portalConfig;
            ApplyConfigToProperties(_currentConfig);
            await _configService.SaveAsync(_currentConfig);
            await _portalService.TrySendDeviceMetadataAsync(_currentConfig);
            // ProfileName is captured before saving under the fixed file name "Portal" and written
            // back afterwards. This keeps the config and PortalProfileName on the portal's own
            // profile name.
            var portalProfileName = _currentConfig.ProfileName;
            await _configService.SaveProfileAsync("Portal", _currentConfig);
            _currentConfig.ProfileName = portalProfileName;
            PortalProfileName = portalProfileName;
            EnsureConfigMachineId(_currentConfig);
            EnsureServerEndpoint(_currentConfig);
            await RefreshProfilesAsync();
            SelectedProfileName = "Portal";
            // Pairing has already been saved at this point, so a failed list or channel load is
            // only logged and reported and does not undo it.
            try
            {
                await SyncPortalListsCoreAsync(_currentConfig);
                await LoadChannelsCoreAsync(retryOnForbidden: true);
                PortalStatus = "Sparowano z portalem, pobrano listy i kanaly.";
            }
            catch (Exception syncEx)
            {
                _logger.LogError("Portal pairing finished, but list sync failed.", syncEx);
                PortalStatus = "Sparowano z portalem. Nie udalo sie automatycznie pobrac list/kanalow.";
            }
        });
    }

    /// <summary>
    /// Runs a manual sync. The license check runs only when the app is not portal-managed, and it
    /// runs before the core sync reads the config.
    /// </summary>
    private async Task SyncPortalListsAsync()
    {
        await RunBusyAsync("Synchronizuję listy z portalem...", async () =>
        {
            var config = BuildConfigFromProperties();
            if (!IsPortalManaged)
            {
                await EnsurePortalLicenseAsync(config);
            }

            await SyncPortalListsCoreAsync(config);
            _currentConfig = config;
            ApplyConfigToProperties(_currentConfig);
            await _configService.SaveAsync(_currentConfig);
            // Without a token the core asked to pair first, and that message stays.
            if (!string.IsNullOrWhiteSpace(config.PortalAppToken))
            {
                PortalStatus = "Listy z portalu zsynchronizowane.";
            }
        });
    }

    /// <summary>
    /// Does nothing but set a status when there is no portal token. The managed path refreshes
    /// profiles, then fetches and merges the API config and stores a snapshot. Any failure there is
    /// logged and the config's existing data is kept. Lists are loaded from the config whether or
    /// not the fetch succeeded.
    /// </summary>
    private async Task SyncPortalListsCoreAsync(AppConfig config)
    {
        if (string.IsNullOrWhiteSpace(config.PortalAppToken))
        {
            PortalStatus = "Najpierw sparuj desktop z portalem.";
            return;
        }

        if (IsPortalManaged)
        {
            try
            {
                await RefreshPortalProfilesAsync(config);
                var apiConfig = await _portalService.GetPortalConfigAsync(config, AppVersionValue);
                MergePortalConfig(config, apiConfig);
                StorePortalProfileSnapshot(config);
                PortalStatus = "Listy i profil z portalu zsynchronizowane.";
            }
            catch (Exception ex)
            {
                _logger.LogError("Portal config sync failed. Falling back to paired snapshot.", ex);
                PortalStatus = DescribePortalApiFailure(ex, "Portal nie zwrócił konfiguracji JSON. Używam danych zapisanych przy parowaniu.");
            }

            LoadPortalListsFromConfig(config);
            return;
        }

        // This is the non-managed path, which replaces favorites and custom channel and VOD groups
        // with the portal's data.
        var favorites = await _portalService.GetFavoritesAsync(config);
        // The set is cleared only after the favorites request returns, so a failed request leaves
        // the previous favorites in place.
        _favoriteIds.Clear();
        foreach (var id in favorites)
        {
            _favoriteIds.Add(id);
        }

        var lists = await _portalService.GetFavoriteListsAsync(config);
        _customChannelGroups.Clear();
        // Lists with Id <= 0 or a blank name are skipped, and each remaining list costs one
        // sequential request. Blank stream ids are dropped and duplicates are removed
        // case-insensitively, keeping the first. For example, ["a","A"," ","b"] becomes ["a","b"].
        foreach (var list in lists.Where(list => list.Id > 0 && !string.IsNullOrWhiteSpace(list.Name)))
        {
            var streamIds = await _portalService.GetFavoriteListItemsAsync(config, list.Id);
            _customChannelGroups.Add(new CustomChannelGroup
            {
                Id = list.Id,
                Name = list.Name.Trim(),
                StreamIds = streamIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            });
        }

        // Favorites are sorted with the default string ordering. Groups are copied into new lists
        // so the config does not share list objects with the live fields.
        config.FavoriteStreamIds = _favoriteIds.OrderBy(id => id).ToList();
        config.CustomChannelGroups = _customChannelGroups.Select(group => new CustomChannelGroup
        {
            Id = group.Id,
            Name = group.Name,
            StreamIds = group.StreamIds.ToList()
        }).ToList();

        var vodLists = await _portalService.GetVodFavoriteListsAsync(config);
        _customVodGroups.Clear();
        // VOD lists use the same id and name filter, but their items are copied as returned, with
        // no blank or duplicate removal.
        foreach (var list in vodLists.Where(list => list.Id > 0 && !string.IsNullOrWhiteSpace(list.Name)))
        {
            var vodItems = await _portalService.GetVodFavoriteListItemsAsync(config, list.Id);
            _customVodGroups.Add(new CustomVodGroup
            {
                Id = list.Id,
                Name = list.Name.Trim(),
                Items = vodItems.ToList()
            });
        }

        config.CustomVodGroups = _customVodGroups.Select(group => new CustomVodGroup
        {
            Id = group.Id,
            Name = group.Name,
            Items = group.Items.ToList()
        }).ToList();

        RefreshCustomGroupNames();
        RefreshVodCustomGroupNames();
    }

    /// <summary>
    /// Fetches portal profiles. On failure it uses an empty list, sets a flag, and reports the
    /// error in the status. Only entries with Id &gt; 0 are counted and shown, default profiles
    /// first and then by name.
    /// </summary>
    private async Task RefreshPortalProfilesAsync(AppConfig config)
    {
        IReadOnlyList<PortalProfileInfo> portalProfiles;

        var profilesFetchFailed = false;
        try
        {
            portalProfiles = await _portalService.GetProfilesAsync(config, AppVersionValue);
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot refresh portal profiles.", ex);
            portalProfiles = Array.Empty<PortalProfileInfo>();
            profilesFetchFailed = true;
            PortalStatus = DescribePortalApiFailure(ex, "Nie udalo sie pobrac profili z portalu.");
        }

        var fetchedProfileCount = portalProfiles.Count(profile => profile.Id > 0);
        // The flag is held true for the whole time the list and selection change. It is reset in
        // finally, even when an exception is thrown.
        _suppressPortalProfileSwitch = true;
        try
        {
            PortalProfiles.Clear();
            foreach (var profile in portalProfiles
                         .Where(profile => profile.Id > 0)
                         .OrderByDescending(profile => profile.IsDefault)
                         .ThenBy(profile => profile.Name))
            {
                PortalProfiles.Add(profile);
            }

            // The cache is overwritten with copies only after a successful, non-empty fetch. A
            // successful fetch that returns nothing leaves both the cache and the list as they
            // were.
            if (!profilesFetchFailed && fetchedProfileCount > 0)
            {
                config.CachedPortalProfiles = PortalProfiles
                    .Select(profile => new PortalProfileInfo
                    {
                        Id = profile.Id,
                        Name = profile.Name,
                        ServerUrl = profile.ServerUrl,
                        Username = profile.Username,
                        StartupFilter = profile.StartupFilter,
                        StreamFormat = profile.StreamFormat,
                        IsDefault = profile.IsDefault
                    })
                    .ToList();
                PortalStatus = $"Pobrano {fetchedProfileCount} profile z portalu.";
            }
            else if (profilesFetchFailed && config.CachedPortalProfiles.Count > 0)
            {
                foreach (var profile in config.CachedPortalProfiles
                             .Where(profile => profile.Id > 0)
                             .OrderByDescending(profile => profile.IsDefault)
                             .ThenBy(profile => profile.Name))
                {
                    PortalProfiles.Add(profile);
                }

                PortalStatus = $"Wczytano {PortalProfiles.Count} profile z pamieci lokalnej.";
            }

            // When no profile is listed but the config names one, a single default entry is built
            // from the config. For example, id 7 with a blank name becomes "Profil 7". The
            // local-copy suffix is added only after a failed fetch.
            if (PortalProfiles.Count == 0 && config.PortalProfileId > 0)
            {
                var fallbackName = string.IsNullOrWhiteSpace(config.ProfileName)
                    ? $"Profil {config.PortalProfileId}"
                    : config.ProfileName;
                if (profilesFetchFailed)
                {
                    fallbackName += " (zapis lokalny)";
                }

                PortalProfiles.Add(new PortalProfileInfo
                {
                    Id = config.PortalProfileId,
                    Name = fallbackName,
                    ServerUrl = config.ServerUrl,
                    Username = config.Username,
                    StartupFilter = config.SelectedRegionKey,
                    StreamFormat = config.StreamFormat.ToString(),
                    IsDefault = true
                });
            }

            SelectPortalProfile(config.PortalProfileId);
        }
        finally
        {
            _suppressPortalProfileSwitch = false;
        }

        if (!profilesFetchFailed && fetchedProfileCount > 0)
        {
            // This is not awaited, so it keeps adding entries to config.PortalProfileSnapshots
            // after this method returns. It logs its own per-profile errors.
            _ = CachePortalProfileSnapshotsAsync(config);
        }
    }

    /// <summary>
    /// Picks the profile with the given id, then the first default, then the first entry, or null
    /// if the list is empty. It writes the backing field directly and raises a change only when the
    /// selected id changes or becomes null. For the same id, the field silently takes the new
    /// instance from the refreshed list.
    /// </summary>
    private void SelectPortalProfile(int profileId)
    {
        var selected = PortalProfiles.FirstOrDefault(item => item.Id == profileId)
                       ?? PortalProfiles.FirstOrDefault(item => item.IsDefault)
                       ?? PortalProfiles.FirstOrDefault();

        if (selected is null)
        {
            if (_selectedPortalProfile is not null)
            {
                _selectedPortalProfile = null;
                OnPropertyChanged(nameof(SelectedPortalProfile));
            }

            return;
        }

        if (_selectedPortalProfile?.Id == selected.Id)
        {
            _selectedPortalProfile = selected;
            return;
        }

        _selectedPortalProfile = selected;
        OnPropertyChanged(nameof(SelectedPortalProfile));
    }

    /// <summary>
    /// Builds a config for the requested profile and fills it from the API, falling back to a
    /// stored snapshot. When both fail, it reverts the selection and returns without saving.
    /// Otherwise it saves the config as active, clears channel and EPG state, and reloads channels.
    /// </summary>
    private async Task SwitchPortalProfileAsync(PortalProfileInfo profile)
    {
        await RunBusyAsync($"Przełączam profil: {profile.Name}...", async () =>
        {
            // The previous id is read from _currentConfig before anything changes, and it is used
            // to restore the selection on failure.
            var previousProfileId = _currentConfig.PortalProfileId;
            var config = BuildConfigFromProperties();
            config.PortalProfileId = profile.Id;
            config.ProfileName = profile.Name;

            try
            {
                var apiConfig = await _portalService.GetPortalConfigAsync(config, AppVersionValue);
                MergePortalConfig(config, apiConfig);
                // A non-blank profile.Name takes priority over whatever name the merge produced.
                config.ProfileName = string.IsNullOrWhiteSpace(profile.Name) ? config.ProfileName : profile.Name;
                StorePortalProfileSnapshot(config);
                PortalProfileName = config.ProfileName;
                PortalStatus = $"Aktywny profil portalu: {profile.Name}.";
            }
            catch (Exception ex)
            {
                _logger.LogError("Portal profile switch via API failed. Trying local snapshot.", ex);
                if (!TryApplyPortalProfileSnapshot(config, profile.Id))
                {
                    config.PortalProfileId = previousProfileId;
                    // Reverting the selection leaves _currentConfig untouched, because the new
                    // config is dropped by the return below.
                    SelectPortalProfile(previousProfileId);
                    PortalStatus = $"Nie można przełączyć na profil {profile.Name}: portal zwraca błąd 403 i brak kopii lokalnej. Gdy portal odpowiada, przełącz profil ponownie.";
                    StatusMessage = PortalStatus;
                    return;
                }

                PortalStatus = $"Profil {profile.Name} wczytany z pamieci lokalnej (portal niedostepny).";
            }

            LoadPortalListsFromConfig(config);
            _currentConfig = config;
            ApplyConfigToProperties(_currentConfig);
            await _configService.SaveAsync(_currentConfig);
            // Channel and EPG state is cleared before the reload, so nothing from the old profile
            // remains if the load fails.
            _allChannels.Clear();
            Channels.Clear();
            _filteredChannels.Clear();
            EpgPrograms.Clear();
            CurrentProgramTitle = "Brak aktualnego programu";
            try
            {
                await LoadChannelsCoreAsync(retryOnForbidden: true);
                // On success this message replaces any earlier one, including the message about
                // loading from local memory.
                PortalStatus = $"Aktywny profil portalu: {profile.Name}.";
            }
            catch (Exception channelEx)
            {
                _logger.LogError("Channel load after portal profile switch failed.", channelEx);
                StatusMessage = $"Profil {profile.Name} ustawiony, ale nie udało się pobrać kanałów. Użyj „Pobierz kanały”.";
                PortalStatus = StatusMessage;
            }
        });
    }

    /// <summary>
    /// Builds a config for fetching another profile's data without touching the live one. It
    /// carries portal identity, player settings and the cached profile list. The profile list is
    /// deep-copied, the snapshot dictionary is new but shares its values, and all other fields keep
    /// AppConfig defaults.
    /// </summary>
    private static AppConfig ClonePortalConfig(AppConfig source, int profileId)
    {
        return new AppConfig
        {
            PortalBaseUrl = source.PortalBaseUrl,
            PortalAppToken = source.PortalAppToken,
            MachineId = source.MachineId,
            PortalProfileId = profileId,
            ProfileName = source.ProfileName,
            MpvPath = source.MpvPath,
            UseEmbeddedPlayer = source.UseEmbeddedPlayer,
            Volume = source.Volume,
            BufferSeconds = source.BufferSeconds,
            HardwareDecoding = source.HardwareDecoding,
            Deinterlace = source.Deinterlace,
            CachedPortalProfiles = source.CachedPortalProfiles.Select(item => new PortalProfileInfo
            {
                Id = item.Id,
                Name = item.Name,
                ServerUrl = item.ServerUrl,
                Username = item.Username,
                StartupFilter = item.StartupFilter,
                StreamFormat = item.StreamFormat,
                IsDefault = item.IsDefault
            }).ToList(),
            PortalProfileSnapshots = source.PortalProfileSnapshots.ToDictionary(
                entry => entry.Key,
                entry => entry.Value,
                StringComparer.Ordinal)
        };
    }

    /// <summary>
    /// Fetches one snapshot per cached profile with Id &gt; 0 that has none yet, sequentially.
    /// Existing snapshots are never refreshed here. A failure for one profile is logged and the
    /// loop moves on to the next.
    /// </summary>
    private async Task CachePortalProfileSnapshotsAsync(AppConfig config)
    {
        if (string.IsNullOrWhiteSpace(config.PortalAppToken) || config.CachedPortalProfiles.Count == 0)
        {
            return;
        }

        foreach (var profile in config.CachedPortalProfiles.Where(profile => profile.Id > 0))
        {
            var snapshotKey = profile.Id.ToString();
            if (config.PortalProfileSnapshots.ContainsKey(snapshotKey))
            {
                continue;
            }

            try
            {
                var tempConfig = ClonePortalConfig(config, profile.Id);
                tempConfig.ProfileName = profile.Name;
                var apiConfig = await _portalService.GetPortalConfigAsync(tempConfig, AppVersionValue);
                MergePortalConfig(tempConfig, apiConfig);
                // Id and name are set again after the merge so the snapshot is keyed under the
                // requested profile. For example, profile 12 is stored under "12".
                tempConfig.PortalProfileId = profile.Id;
                tempConfig.ProfileName = string.IsNullOrWhiteSpace(profile.Name) ? tempConfig.ProfileName : profile.Name;
                StorePortalProfileSnapshot(tempConfig);
                // StorePortalProfileSnapshot writes into the clone's dictionary, so the entry is
                // copied from there into the live config.
                if (tempConfig.PortalProfileSnapshots.TryGetValue(snapshotKey, out var snapshot))
                {
                    config.PortalProfileSnapshots[snapshotKey] = snapshot;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Cannot cache portal profile snapshot for profile {profile.Id}.", ex);
            }
        }
    }

    /// <summary>
    /// Stores a snapshot of the config under its profile id string, replacing any earlier entry for
    /// that id. Ids &lt;= 0 are skipped. Favorites, channel groups and cached profiles are
    /// deep-copied. VOD groups, player and timeshift settings, and nested snapshots are not
    /// included.
    /// </summary>
    private void StorePortalProfileSnapshot(AppConfig config)
    {
        if (config.PortalProfileId <= 0)
        {
            return;
        }

        var snapshot = new AppConfig
        {
            ProfileName = config.ProfileName,
            ServerUrl = config.ServerUrl,
            Host = config.Host,
            Port = config.Port,
            Username = config.Username,
            Password = config.Password,
            EpgUrl = config.EpgUrl,
            EpgPresetKey = config.EpgPresetKey,
            StreamFormat = config.StreamFormat,
            SelectedRegionKey = config.SelectedRegionKey,
            PortalAppToken = config.PortalAppToken,
            PortalProfileId = config.PortalProfileId,
            PortalBaseUrl = config.PortalBaseUrl,
            MachineId = config.MachineId,
            PortalLicenseActive = config.PortalLicenseActive,
            PortalLicenseMessage = config.PortalLicenseMessage,
            FavoriteStreamIds = config.FavoriteStreamIds.ToList(),
            CustomChannelGroups = config.CustomChannelGroups.Select(group => new CustomChannelGroup
            {
                Id = group.Id,
                Name = group.Name,
                StreamIds = group.StreamIds.ToList()
            }).ToList(),
            CachedPortalProfiles = config.CachedPortalProfiles.Select(item => new PortalProfileInfo
            {
                Id = item.Id,
                Name = item.Name,
                ServerUrl = item.ServerUrl,
                Username = item.Username,
                StartupFilter = item.StartupFilter,
                StreamFormat = item.StreamFormat,
                IsDefault = item.IsDefault
            }).ToList()
        };

        config.PortalProfileSnapshots[config.PortalProfileId.ToString()] = snapshot;
    }
}
