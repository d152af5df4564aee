/*
 * Handles portal licensing and live-channel loading for the main view model. Stored per-profile
 * snapshots are merged into the config, and the in-memory favorite and custom group lists are
 * rebuilt from that config. The device license is checked with the portal, and each outcome
 * becomes a result that decides whether playback may continue and whether an alert appears.
 * Failures become user messages by walking an exception's inner chain to the first
 * PortalApiException. Channel loading checks the license first, fetches account, categories,
 * streams and optional M3U groups, and writes them to the config and the channel cache; at
 * start-up that cache can fill the list before the server answers.
 */
using IptvWpf.Helpers;
using IptvWpf.Models;
using IptvWpf.Services;

namespace IptvWpf.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Snapshots are keyed by the profile id as a decimal string, so profile 7 looks up "7". A
    /// missing key leaves the config untouched and returns false.
    /// </summary>
    private static bool TryApplyPortalProfileSnapshot(AppConfig config, int profileId)
    {
        if (!config.PortalProfileSnapshots.TryGetValue(profileId.ToString(), out var snapshot))
        {
            return false;
        }

        MergePortalConfig(config, snapshot);
        // Set after the merge because the merge copies the snapshot's own PortalProfileId only
        // when it is above zero; this pins the id that was asked for.
        config.PortalProfileId = profileId;
        return true;
    }

    /// <summary>
    /// Replaces the in-memory favorites and channel groups with copies from the config. Blank
    /// stream ids and groups with blank names are dropped, and names are trimmed. Each group's ids
    /// are deduplicated ignoring case, so "12", "12" and " " become just "12".
    /// </summary>
    private void LoadPortalListsFromConfig(AppConfig config)
    {
        _favoriteIds.Clear();
        foreach (var streamId in config.FavoriteStreamIds.Where(id => !string.IsNullOrWhiteSpace(id)))
        {
            _favoriteIds.Add(streamId);
        }

        _customChannelGroups.Clear();
        foreach (var group in config.CustomChannelGroups.Where(group => !string.IsNullOrWhiteSpace(group.Name)))
        {
            // Builds a new group and a new id list, so later edits to the in-memory groups do not
            // change the lists held by the config.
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

        RefreshCustomGroupNames(null);
        // The VOD lists are rebuilt from the same config as the last step.
        LoadPortalVodListsFromConfig(config);
    }

    /// <summary>
    /// Rebuilds the VOD groups the same way as the channel groups. Items with a blank ItemKey are
    /// dropped and every other item is copied field by field; items are not deduplicated.
    /// </summary>
    private void LoadPortalVodListsFromConfig(AppConfig config)
    {
        _customVodGroups.Clear();
        foreach (var group in config.CustomVodGroups.Where(group => !string.IsNullOrWhiteSpace(group.Name)))
        {
            _customVodGroups.Add(new CustomVodGroup
            {
                Id = group.Id,
                Name = group.Name.Trim(),
                Items = group.Items
                    .Where(item => !string.IsNullOrWhiteSpace(item.ItemKey))
                    .Select(item => new CustomVodListItem
                    {
                        ItemKey = item.ItemKey,
                        Kind = item.Kind,
                        StreamId = item.StreamId,
                        SeriesId = item.SeriesId,
                        Title = item.Title,
                        IconUrl = item.IconUrl
                    })
                    .ToList()
            });
        }

        RefreshVodCustomGroupNames(config.SelectedCustomVodGroupName);
    }

    /// <summary>
    /// Overlays source onto target field by field. Text fields are taken from source only when they
    /// are not blank, so a blank snapshot value never wipes a stored one. StreamFormat and the two
    /// license fields are copied unconditionally. Favorites and custom groups are replaced with
    /// cleaned copies even when the source lists are empty. Cached profiles, watch progress, recent
    /// keys and snapshots are replaced only when the source collection has entries.
    /// </summary>
    private static void MergePortalConfig(AppConfig target, AppConfig source)
    {
        // Holds the target's own collections as the fallback for the count checks at the end of
        // the method.
        var cachedProfiles = target.CachedPortalProfiles;
        var profileSnapshots = target.PortalProfileSnapshots;

        target.ProfileName = string.IsNullOrWhiteSpace(source.ProfileName) ? target.ProfileName : source.ProfileName;
        // ServerUrl, Host and Port move together only when the source has a server URL, so
        // endpoint parts from two profiles are not mixed.
        if (!string.IsNullOrWhiteSpace(source.ServerUrl))
        {
            target.ServerUrl = source.ServerUrl;
            target.Host = source.Host;
            target.Port = source.Port;
        }

        if (!string.IsNullOrWhiteSpace(source.Username))
        {
            target.Username = source.Username;
        }

        if (!string.IsNullOrWhiteSpace(source.Password))
        {
            target.Password = source.Password;
        }

        if (!string.IsNullOrWhiteSpace(source.EpgUrl))
        {
            target.EpgUrl = source.EpgUrl;
        }

        if (!string.IsNullOrWhiteSpace(source.EpgPresetKey))
        {
            target.EpgPresetKey = source.EpgPresetKey;
        }

        // Copied even when it holds the type's default value, unlike the text fields around it.
        target.StreamFormat = source.StreamFormat;

        if (!string.IsNullOrWhiteSpace(source.SelectedRegionKey))
        {
            target.SelectedRegionKey = source.SelectedRegionKey;
        }

        if (!string.IsNullOrWhiteSpace(source.PortalAppToken))
        {
            target.PortalAppToken = source.PortalAppToken;
        }

        // Zero or negative ids in the source are ignored, and the target keeps its current id.
        if (source.PortalProfileId > 0)
        {
            target.PortalProfileId = source.PortalProfileId;
        }

        target.PortalBaseUrl = string.IsNullOrWhiteSpace(source.PortalBaseUrl) ? target.PortalBaseUrl : source.PortalBaseUrl;
        target.MachineId = string.IsNullOrWhiteSpace(source.MachineId) ? target.MachineId : source.MachineId;
        // License state always follows the source, so a snapshot's stored license result replaces
        // the current one.
        target.PortalLicenseActive = source.PortalLicenseActive;
        target.PortalLicenseMessage = source.PortalLicenseMessage;
        // A source with no favorites leaves the target with an empty list.
        target.FavoriteStreamIds = source.FavoriteStreamIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        target.CustomChannelGroups = source.CustomChannelGroups
            .Where(group => !string.IsNullOrWhiteSpace(group.Name))
            .Select(group => new CustomChannelGroup
            {
                Id = group.Id,
                Name = group.Name.Trim(),
                StreamIds = group.StreamIds
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList()
            })
            .ToList();
        target.CustomVodGroups = source.CustomVodGroups
            .Where(group => !string.IsNullOrWhiteSpace(group.Name))
            .Select(group => new CustomVodGroup
            {
                Id = group.Id,
                Name = group.Name.Trim(),
                Items = group.Items
                    .Where(item => !string.IsNullOrWhiteSpace(item.ItemKey))
                    .Select(item => new CustomVodListItem
                    {
                        ItemKey = item.ItemKey,
                        Kind = item.Kind,
                        StreamId = item.StreamId,
                        SeriesId = item.SeriesId,
                        Title = item.Title,
                        IconUrl = item.IconUrl
                    })
                    .ToList()
            })
            .ToList();
        target.SelectedCustomVodGroupName = string.IsNullOrWhiteSpace(source.SelectedCustomVodGroupName)
            ? target.SelectedCustomVodGroupName
            : source.SelectedCustomVodGroupName;
        // When the source has entries, the source's collection object itself is assigned, not a
        // copy; the same holds for the assignments that follow.
        target.CachedPortalProfiles = source.CachedPortalProfiles.Count > 0 ? source.CachedPortalProfiles : cachedProfiles;
        target.VodWatchProgress = source.VodWatchProgress.Count > 0
            ? source.VodWatchProgress
            : target.VodWatchProgress;
        target.VodRecentKeys = source.VodRecentKeys.Count > 0
            ? source.VodRecentKeys
            : target.VodRecentKeys;
        // A blank source marker never clears the target's marker.
        if (!string.IsNullOrWhiteSpace(source.VodProgressClearedAt))
        {
            // Ordinal string comparison keeps whichever marker sorts later. A null target counts
            // as empty, so any non-blank source value replaces it. An equal or smaller source
            // value keeps the target.
            if (string.CompareOrdinal(source.VodProgressClearedAt, target.VodProgressClearedAt ?? string.Empty) > 0)
            {
                target.VodProgressClearedAt = source.VodProgressClearedAt;
            }
        }

        target.PortalProfileSnapshots = source.PortalProfileSnapshots.Count > 0 ? source.PortalProfileSnapshots : profileSnapshots;
    }


    /// <summary>
    /// Walks from the outer exception inward. At each PortalApiException the tests run in order:
    /// HTML page, then 403 with invalid_token, then 401 or Unauthorized text. An API exception that
    /// matches none lets the walk continue to its inner exceptions. For example, a 403 without
    /// invalid_token moves on, and the fallback is returned if nothing deeper matches.
    /// </summary>
    private static string DescribePortalApiFailure(Exception ex, string fallbackMessage)
    {
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is PortalApiException portalEx)
            {
                var body = portalEx.ResponseBody ?? string.Empty;
                if (body.Contains("<html", StringComparison.OrdinalIgnoreCase))
                {
                    return "Nie udało się połączyć z portalem licencyjnym. IPTV działa w trybie ograniczonym.";
                }

                if (portalEx.StatusCode == 403 &&
                    (body.Contains("invalid_token", StringComparison.OrdinalIgnoreCase) ||
                     portalEx.Message.Contains("invalid_token", StringComparison.OrdinalIgnoreCase)))
                {
                    return "Sesja portalu wygasła. Sparuj aplikację ponownie w ustawieniach PORTAL.";
                }

                if (portalEx.StatusCode == 401 ||
                    body.Contains("401 Unauthorized", StringComparison.OrdinalIgnoreCase) ||
                    portalEx.Message.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase))
                {
                    return "Brak autoryzacji do portalu. Sprawdź parowanie w ustawieniach PORTAL.";
                }
            }
        }

        return fallbackMessage;
    }

    /// <summary>
    /// With no argument, the config is built from the view-model properties. License state is then
    /// written onto that object, not onto _currentConfig, and the config is not saved here.
    /// </summary>
    private async Task<PortalLicenseCheckResult> CheckPortalLicenseAsync(AppConfig config = null)
    {
        config ??= BuildConfigFromProperties();
        // Fills a blank machine id before any portal call, so the request always carries an id.
        EnsureConfigMachineId(config);
        // A missing app token returns Unpaired at once, with no network call.
        if (string.IsNullOrWhiteSpace(config.PortalAppToken))
        {
            const string unpairedMessage =
                "Aplikacja nie jest sparowana z portalem. Sparuj urzadzenie w ustawieniach PORTAL, aby korzystac z IPTV.";
            PortalStatus = unpairedMessage;
            return new PortalLicenseCheckResult(
                false,
                false,
                unpairedMessage,
                null,
                PortalLicenseIssueKind.Unpaired);
        }

        try
        {
            var status = await _portalService.CheckLicenseAsync(config, AppVersionValue);
            var message = FriendlyLicenseMessage(status.Message);
            // The config keeps the raw API message, while PortalStatus and the result show the
            // friendly text.
            config.PortalLicenseActive = status.Ok;
            config.PortalLicenseMessage = status.Message;
            PortalStatus = message;

            return status.Ok
                ? new PortalLicenseCheckResult(true, true, message, null, PortalLicenseIssueKind.None)
                : new PortalLicenseCheckResult(false, false, message, status.Message, PortalLicenseIssueKind.Denied);
        }
        catch (PortalApiException ex)
        {
            // An HTML error page, or any other API error except an expired session, goes to the
            // reachability fallback. That fallback allows playback only after an earlier confirmed
            // license.
            _logger.LogError("Portal license check failed.", ex);
            var details = ex.ResponseBody ?? string.Empty;
            if (details.Contains("<html", StringComparison.OrdinalIgnoreCase))
            {
                return CreatePortalReachabilityFallback(
                    config,
                    ex,
                    PortalLicenseIssueKind.Unreachable);
            }

            // A 403 with invalid_token in the body or message gets no grace period; playback is
            // refused even when a license was confirmed before.
            if (ex.StatusCode == 403 &&
                (details.Contains("invalid_token", StringComparison.OrdinalIgnoreCase) ||
                 ex.Message.Contains("invalid_token", StringComparison.OrdinalIgnoreCase)))
            {
                PortalStatus = "Sesja portalu wygasla. Sparuj aplikacje ponownie w ustawieniach PORTAL.";
                return new PortalLicenseCheckResult(
                    false,
                    false,
                    "Sesja portalu wygasla. Sparuj aplikacje ponownie w ustawieniach PORTAL.",
                    FriendlyPortalApiMessage(ex, ex.Message),
                    PortalLicenseIssueKind.SessionExpired);
            }

            return CreatePortalReachabilityFallback(
                config,
                ex,
                PortalLicenseIssueKind.Unreachable);
        }
        catch (Exception ex)
        {
            // Covers network and other non-API failures.
            _logger.LogError("Portal license check failed (network/unexpected).", ex);
            // Without an earlier confirmed license, playback is refused and PortalStatus is left
            // unchanged.
            if (!HasVerifiedPortalPairing(config))
            {
                return new PortalLicenseCheckResult(
                    false,
                    false,
                    "Nie udalo sie polaczyc z portalem. Sprawdz internet i sparuj aplikacje w ustawieniach PORTAL.",
                    ex.Message,
                    PortalLicenseIssueKind.Unreachable);
            }

            PortalStatus = "Portal chwilowo niedostepny. Korzystasz z ostatniego potwierdzonego statusu licencji.";
            // Same text as the grace branch of CreatePortalReachabilityFallback, but the technical
            // details hold the raw exception message.
            return new PortalLicenseCheckResult(
                false,
                true,
                "Portal chwilowo niedostepny. Korzystasz z ostatniego potwierdzonego statusu licencji.",
                ex.Message,
                PortalLicenseIssueKind.Unreachable);
        }
    }

    /// <summary>
    /// Needs both a token and a stored license result of exactly true; a result that is false or
    /// not yet known counts as unverified.
    /// </summary>
    private static bool HasVerifiedPortalPairing(AppConfig config) =>
        !string.IsNullOrWhiteSpace(config.PortalAppToken) &&
        config.PortalLicenseActive == true;

    /// <summary>
    /// Chooses between refusing playback and keeping the last confirmed license. Only the grace
    /// branch updates PortalStatus. Both branches pass the caller's issue kind through and run the
    /// exception through FriendlyPortalApiMessage for the details.
    /// </summary>
    private PortalLicenseCheckResult CreatePortalReachabilityFallback(
        AppConfig config,
        PortalApiException ex,
        PortalLicenseIssueKind kind)
    {
        if (!HasVerifiedPortalPairing(config))
        {
            return new PortalLicenseCheckResult(
                false,
                false,
                "Nie udalo sie zweryfikowac licencji w portalu. Odtwarzanie jest zablokowane do czasu polaczenia z portalem.",
                FriendlyPortalApiMessage(ex, ex.Message),
                kind);
        }

        PortalStatus = "Portal chwilowo niedostepny. Korzystasz z ostatniego potwierdzonego statusu licencji.";
        return new PortalLicenseCheckResult(
            false,
            true,
            "Portal chwilowo niedostepny. Korzystasz z ostatniego potwierdzonego statusu licencji.",
            FriendlyPortalApiMessage(ex, ex.Message),
            kind);
    }

    /// <summary>
    /// Turns a refused check into an InvalidOperationException that carries the user message. The
    /// fixed refusal texts all contain "portal", so IsPortalLicenseRelatedException recognises
    /// them. A Denied result can carry raw portal text, which may not contain any of its keywords.
    /// </summary>
    private async Task EnsurePortalLicenseAsync(AppConfig config = null)
    {
        var check = await CheckPortalLicenseAsync(config);
        if (!check.AllowPlayback)
        {
            throw new InvalidOperationException(check.UserMessage);
        }
    }

    private void PresentPortalLicenseGate(PortalLicenseCheckResult result)
    {
        // Returns early when playback may continue or an alert is already showing, so repeated
        // checks never replace an alert that is open.
        if (result.IsLicensed || result.AllowPlayback || IsPortalAlertVisible)
        {
            return;
        }

        var title = result.Kind switch
        {
            PortalLicenseIssueKind.Unpaired => "Wymagane parowanie",
            PortalLicenseIssueKind.SessionExpired => "Sesja portalu wygasla",
            PortalLicenseIssueKind.Denied => "Licencja niedostepna",
            PortalLicenseIssueKind.Unreachable => "Problem z portalem",
            _ => "Odtwarzanie niedostepne"
        };

        ShowPortalAlert(title, result.UserMessage, result.TechnicalDetails);
    }

    private async Task PresentPortalLicenseGateAsync()
    {
        // Checks against _currentConfig, so the license result is stored on the live config.
        PresentPortalLicenseGate(await CheckPortalLicenseAsync(_currentConfig));
    }

    private void ShowPortalAlert(string title, string message, string? details = null, bool isWarning = false)
    {
        PortalAlertTitle = title;
        PortalAlertMessage = message;
        PortalAlertDetails = details;
        // Details start collapsed on every new alert, even if the previous alert had them
        // expanded.
        IsPortalAlertDetailsVisible = false;
        IsPortalAlertWarning = isWarning;
        IsPortalAlertVisible = true;
    }

    private void HidePortalAlert()
    {
        IsPortalAlertVisible = false;
        IsPortalAlertDetailsVisible = false;
    }

    private void OpenPortalSettings()
    {
        // Closes the alert, opens settings, and then starts pairing only if the command can run
        // now.
        HidePortalAlert();
        IsSettingsOpen = true;

        if (PairWithPortalCommand.CanExecute(null))
        {
            PairWithPortalCommand.Execute(null);
        }
    }

    private async Task RetryPortalLicenseAsync()
    {
        // Uses a fresh config built from the properties, so values just entered in settings take
        // part in the retry.
        var check = await CheckPortalLicenseAsync();
        if (check.IsLicensed)
        {
            HidePortalAlert();
            PortalStatus = check.UserMessage;
            StatusMessage = "Licencja portalu zostala potwierdzona.";
            return;
        }

        // A grace result (playback allowed but not licensed) reaches the gate, which returns
        // early, so an alert that is already open stays visible.
        PresentPortalLicenseGate(check);
    }

    /// <summary>
    /// Picks the id in this order: the config's own id (trimmed), then the view model's MachineId
    /// passed to the id service, then a service call with null. Every path copies the result back
    /// to the MachineId property and returns it.
    /// </summary>
    private string EnsureConfigMachineId(AppConfig config)
    {
        if (!string.IsNullOrWhiteSpace(config.MachineId))
        {
            config.MachineId = config.MachineId.Trim();
            MachineId = config.MachineId;
            return config.MachineId;
        }

        if (!string.IsNullOrWhiteSpace(MachineId))
        {
            config.MachineId = _machineIdService.EnsureMachineId(MachineId);
            MachineId = config.MachineId;
            return config.MachineId;
        }

        config.MachineId = _machineIdService.EnsureMachineId(null);
        MachineId = config.MachineId;
        return config.MachineId;
    }

    /// <summary>
    /// Maps raw portal text to a user message; the first matching rule wins. "license expired"
    /// gives the inactive-license text, "device not found" the unregistered text, and "invalid
    /// token" the expired-session text.
    /// </summary>
    private static string FriendlyLicenseMessage(string? apiMessage)
    {
        if (string.IsNullOrWhiteSpace(apiMessage))
        {
            return "Brak informacji o licencji z portalu.";
        }

        // Any text that no rule matches is returned trimmed.
        var raw = apiMessage.Trim();
        if (string.Equals(raw, "missing_device_uuid", StringComparison.OrdinalIgnoreCase))
        {
            return "Aplikacja nie rozpoznaje ID urzadzenia. Sparuj ponownie w ustawieniach PORTAL.";
        }

        if (raw.Contains("license", StringComparison.OrdinalIgnoreCase) &&
            (raw.Contains("inactive", StringComparison.OrdinalIgnoreCase) ||
             raw.Contains("expired", StringComparison.OrdinalIgnoreCase) ||
             raw.Contains("denied", StringComparison.OrdinalIgnoreCase)))
        {
            return "Licencja dla tego urządzenia nie jest aktywna. Sprawdź status w portalu lub skontaktuj się z administratorem.";
        }

        if (raw.Contains("device", StringComparison.OrdinalIgnoreCase) &&
            raw.Contains("not", StringComparison.OrdinalIgnoreCase))
        {
            return "To urządzenie nie jest zarejestrowane w portalu. Sparuj je ponownie w ustawieniach PORTAL.";
        }

        if (raw.Contains("invalid", StringComparison.OrdinalIgnoreCase) &&
            raw.Contains("token", StringComparison.OrdinalIgnoreCase))
        {
            return "Sesja portalu wygasła. Sparuj aplikację ponownie w ustawieniach PORTAL.";
        }

        // Checked last because "token" also contains "ok". A short reply such as "OK" (2
        // characters) counts as active, while a text of 32 or more characters falls through to the
        // raw text.
        if (raw.Contains("ok", StringComparison.OrdinalIgnoreCase) && raw.Length < 32)
        {
            return "Licencja portalu jest aktywna.";
        }

        return raw;
    }

    /// <summary>
    /// Only the first PortalApiException in the chain is inspected, and it always ends the walk.
    /// When neither pattern matches, the fallback is returned, or a generic message if the fallback
    /// is blank. A chain with no API exception also gets the fallback.
    /// </summary>
    private static string FriendlyPortalApiMessage(Exception ex, string fallback)
    {
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is not PortalApiException portalEx)
            {
                continue;
            }

            var body = portalEx.ResponseBody ?? string.Empty;
            if (body.Contains("<html", StringComparison.OrdinalIgnoreCase))
            {
                return "Serwer portalu zwrócił stronę błędu zamiast odpowiedzi API. Odtwarzanie IPTV może nadal działać.";
            }

            if (portalEx.StatusCode == 403 &&
                (body.Contains("invalid_token", StringComparison.OrdinalIgnoreCase) ||
                 portalEx.Message.Contains("invalid_token", StringComparison.OrdinalIgnoreCase)))
            {
                return "Sesja portalu wygasła. Sparuj aplikację ponownie w ustawieniach PORTAL.";
            }

            if (!string.IsNullOrWhiteSpace(fallback))
            {
                return fallback;
            }

            return "Nie udało się połączyć z portalem licencyjnym.";
        }

        if (!string.IsNullOrWhiteSpace(fallback))
        {
            return fallback;
        }

        return "Nie udało się połączyć z portalem licencyjnym.";
    }

    /// <summary>
    /// Returns true for an HTML error body, or for status 403, 502, 503 or 504 without
    /// invalid_token. A 403 carrying invalid_token returns false at once. Other codes, such as 500,
    /// keep the walk going inward, and the method ends with false.
    /// </summary>
    private static bool IsPortalReachabilityException(Exception ex)
    {
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is not PortalApiException portalEx)
            {
                continue;
            }

            var body = portalEx.ResponseBody ?? string.Empty;
            if (body.Contains("<html", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (portalEx.StatusCode == 403 ||
                portalEx.StatusCode == 502 ||
                portalEx.StatusCode == 503 ||
                portalEx.StatusCode == 504)
            {
                return !body.Contains("invalid_token", StringComparison.OrdinalIgnoreCase) &&
                       !portalEx.Message.Contains("invalid_token", StringComparison.OrdinalIgnoreCase);
            }
        }

        return false;
    }

    /// <summary>
    /// Any PortalApiException in the chain counts as license-related. Otherwise only the outermost
    /// exception is matched by keyword, and only when it is an InvalidOperationException.
    /// </summary>
    private static bool IsPortalLicenseRelatedException(Exception ex)
    {
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is PortalApiException)
            {
                return true;
            }
        }

        if (ex is InvalidOperationException invalid &&
            (invalid.Message.Contains("portal", StringComparison.OrdinalIgnoreCase) ||
             invalid.Message.Contains("licenc", StringComparison.OrdinalIgnoreCase) ||
             invalid.Message.Contains("sparuj", StringComparison.OrdinalIgnoreCase) ||
             invalid.Message.Contains("sesja", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks the entered account only. There is no license check, and neither _currentConfig nor
    /// the saved config is changed.
    /// </summary>
    private async Task TestConnectionAsync()
    {
        await RunBusyAsync("Sprawdzam połączenie...", async () =>
        {
            // Validation throws before any network call when the server, login or password is
            // blank.
            var config = BuildConfigFromProperties();
            ValidateConfig(config);
            var account = await _xtreamApiService.GetAccountInfoAsync(config);
            UpdateAccountSummary(account);
            // Only an Auth value of 1 counts as success; a missing user info block reports failed
            // login.
            StatusMessage = account.UserInfo?.Auth == 1
                ? "Połączenie działa."
                : "Serwer odpowiedział, ale login lub hasło nie przeszły autoryzacji.";
        });
    }

    /// <summary>
    /// Both modes need a licensed result before fetching. A grace result also stops the refresh;
    /// the gate shows nothing for it, so only StatusMessage reports the reason.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (IsVodMode)
        {
            await RunBusyAsync("Pobieram VOD...", async () =>
            {
                var check = await CheckPortalLicenseAsync();
                if (!check.IsLicensed)
                {
                    PresentPortalLicenseGate(check);
                    StatusMessage = check.UserMessage;
                    return;
                }

                await RefreshVodCatalogAsync();
            });
            return;
        }

        await RunBusyAsync("Pobieram kanały...", async () =>
        {
            var check = await CheckPortalLicenseAsync();
            if (!check.IsLicensed)
            {
                PresentPortalLicenseGate(check);
                StatusMessage = check.UserMessage;
                return;
            }

            await LoadChannelsCoreAsync();
        });
    }

    /// <summary>
    /// _currentConfig is rebuilt from the properties only when its account is incomplete; a
    /// complete stored account is used as it stands. retryOnForbidden is passed to each of the
    /// three Xtream calls.
    /// </summary>
    private async Task LoadChannelsCoreAsync(bool retryOnForbidden = false)
    {
        if (!HasCompleteAccount(_currentConfig))
        {
            _currentConfig = BuildConfigFromProperties();
        }

        ValidateConfig(_currentConfig);

        // The three Xtream calls run in sequence, and any failure among them propagates to the
        // caller.
        var accountInfo = await _xtreamApiService.GetAccountInfoAsync(_currentConfig, retryOnForbidden: retryOnForbidden);
        UpdateAccountSummary(accountInfo);

        var categories = await _xtreamApiService.GetLiveCategoriesAsync(_currentConfig, retryOnForbidden: retryOnForbidden);
        ReplaceCategories(categories);

        var streams = await _xtreamApiService.GetLiveStreamsAsync(_currentConfig, retryOnForbidden: retryOnForbidden);

        IReadOnlyDictionary<int, M3uChannel> groups;
        try
        {
            // M3U grouping is optional; when it fails, an empty map is used and the status later
            // reports that M3U groups were skipped.
            groups = await _m3uPlaylistService.GetLiveGroupsAsync(_currentConfig);
        }
        catch (Exception ex)
        {
            _logger.LogError("Optional M3U grouping skipped.", ex);
            groups = new Dictionary<int, M3uChannel>();
        }

        await ApplyLoadedChannelsAsync(accountInfo, categories, streams, groups);
    }

    /// <summary>
    /// Shows a fetched channel list and writes it to the caches; shared by the manual load and the
    /// background refresh at start-up.
    /// </summary>
    private async Task ApplyLoadedChannelsAsync(
        XtreamAccountInfo accountInfo,
        IReadOnlyList<XtreamCategory> categories,
        IReadOnlyList<XtreamLiveStream> streams,
        IReadOnlyDictionary<int, M3uChannel> groups)
    {
        ReplaceChannels(streams, groups);
        // The category list is refreshed before the saved category and channel are restored, so
        // the selection is looked up among the new data.
        RefreshFilteredCategories();
        RestoreSelectedCategory();
        ApplyFilters();

        RestoreLastSelectedChannel();

        var groupInfo = groups.Count > 0 ? "Grupy z M3U są aktywne." : "Grupy M3U pominięte, używam kategorii z API.";
        // The N0 format groups digits using the current culture.
        StatusMessage = accountInfo.UserInfo?.Auth == 1
            ? $"Pobrano {_allChannels.Count:N0} kanałów. {groupInfo}"
            : "Konto nie przeszło autoryzacji.";

        // Settings close after every load that reaches this point, including one whose account
        // failed authorization.
        IsSettingsOpen = false;

        // Persist the fetched channel list so the next startup can show channels
        // before the panel responds.
        _currentConfig.CachedLiveCategories = categories
            .Where(category => !string.IsNullOrWhiteSpace(category.CategoryName))
            .Select(category => new XtreamCategory
            {
                CategoryId = category.CategoryId,
                CategoryName = category.CategoryName,
                ParentId = category.ParentId
            })
            .ToList();

        // An empty stream list leaves the cached streams and the cache file as they were, while
        // categories are still replaced and the config is still saved.
        if (streams.Count > 0)
        {
            // Streams use their own cache file.
            _currentConfig.CachedLiveStreams = streams.ToList();
            await _configService.SaveChannelCacheAsync(new LiveChannelCache
            {
                Categories = _currentConfig.CachedLiveCategories,
                Streams = _currentConfig.CachedLiveStreams
            });
        }

        await _configService.SaveAsync(_currentConfig);
    }

    /// <summary>
    /// A cache file with streams wins and is copied into the config. Otherwise, streams already
    /// held in the config are written out as a new cache file. Errors are logged and swallowed, so
    /// start-up continues without cached channels.
    /// </summary>
    private async Task HydrateChannelsFromDiskAsync()
    {
        try
        {
            var cache = await _configService.LoadChannelCacheAsync();
            if (cache?.Streams is { Count: > 0 })
            {
                // A cache file whose category list is null gives an empty list.
                _currentConfig.CachedLiveCategories = cache.Categories ?? new List<XtreamCategory>();
                _currentConfig.CachedLiveStreams = cache.Streams;
            }
            else if (_currentConfig.CachedLiveStreams.Count > 0)
            {
                // Older/legacy config migration path.
                await _configService.SaveChannelCacheAsync(new LiveChannelCache
                {
                    Categories = _currentConfig.CachedLiveCategories,
                    Streams = _currentConfig.CachedLiveStreams
                });
            }

            // The status changes only when the cache actually filled the channel list.
            if (TryPopulateChannelsFromCache())
            {
                StatusMessage = $"Załadowano {_allChannels.Count:N0} kanałów z zapisu.";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Cannot hydrate channel list from disk cache.", ex);
        }
    }


    /// <summary>
    /// The message names only the IPTV account, so IsPortalLicenseRelatedException never takes it
    /// for a portal failure.
    /// </summary>
    private static void ValidateConfig(AppConfig config)
    {
        if (string.IsNullOrWhiteSpace(config.ServerUrl) && string.IsNullOrWhiteSpace(config.Host))
        {
            throw new InvalidOperationException("Uzupełnij adres serwera IPTV.");
        }

        if (string.IsNullOrWhiteSpace(config.Username) || string.IsNullOrWhiteSpace(config.Password))
        {
            throw new InvalidOperationException("Uzupełnij login i hasło konta IPTV.");
        }
    }

    /// <summary>
    /// Uses the same conditions as ValidateConfig but returns false instead of throwing.
    /// </summary>
    private static bool HasCompleteAccount(AppConfig config)
    {
        return (!string.IsNullOrWhiteSpace(config.ServerUrl) || !string.IsNullOrWhiteSpace(config.Host)) &&
               !string.IsNullOrWhiteSpace(config.Username) &&
               !string.IsNullOrWhiteSpace(config.Password);
    }

    /// <summary>
    /// Blank or unusable text gives empty strings and the default port 80.
    /// </summary>
    private static (string ServerUrl, string Host, int Port) ParseServerUrl(string? text)
    {
        var serverUrl = UrlHelper.NormalizeAbsoluteUrl(text);
        // A URL without an explicit port gets the scheme's default from Uri, 80 for http and 443
        // for https.
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri))
        {
            return (string.Empty, string.Empty, 80);
        }

        return (serverUrl, uri.Host, uri.Port);
    }

    /// <summary>
    /// Older configs hold only Host and Port; the address is built from them.
    /// </summary>
    private static string BuildDisplayServerUrl(AppConfig config)
    {
        if (!string.IsNullOrWhiteSpace(config.ServerUrl))
        {
            return config.ServerUrl.Trim();
        }

        // Host is passed through ParseServerUrl so that only its host part is kept; its own port
        // is ignored in favour of config.Port.
        var (_, host, _) = ParseServerUrl(config.Host);
        if (string.IsNullOrWhiteSpace(host))
        {
            return string.Empty;
        }

        return new UriBuilder(Uri.UriSchemeHttp, host, config.Port > 0 ? config.Port : 80).Uri.ToString().TrimEnd('/');
    }

    /// <summary>
    /// Fills whichever side is missing. A blank ServerUrl is built from Host and Port and can end
    /// up empty. A blank Host with a ServerUrl is parsed from that URL. When both are present,
    /// nothing changes.
    /// </summary>
    private static void EnsureServerEndpoint(AppConfig config)
    {
        if (string.IsNullOrWhiteSpace(config.ServerUrl))
        {
            config.ServerUrl = BuildDisplayServerUrl(config);
            return;
        }

        if (string.IsNullOrWhiteSpace(config.Host))
        {
            var (_, host, port) = ParseServerUrl(config.ServerUrl);
            config.Host = host;
            config.Port = port;
        }
    }

    /// <summary>
    /// A preset is taken only while its address agrees with the saved one, because the
    /// SelectedEpgPreset setter overwrites EpgUrl; anything else is the custom source.
    /// </summary>
    private EpgSourcePreset ResolveEpgPreset(AppConfig config)
    {
        var epgUrl = config.EpgUrl?.Trim() ?? string.Empty;
        // Presets are matched on Key, ignoring case.
        var preset = EpgPresets.FirstOrDefault(item =>
            string.Equals(item.Key, config.EpgPresetKey, StringComparison.OrdinalIgnoreCase));
        if (preset is not null && !preset.IsCustom && string.Equals(preset.Url, epgUrl, StringComparison.OrdinalIgnoreCase))
        {
            return preset;
        }

        // Requires EpgPresets to contain a custom entry; First throws when it has none.
        return EpgPresets.First(item => item.IsCustom);
    }

    /// <summary>
    /// "Auto" clears the scale; the others set the matching 16:9 size.
    /// </summary>
    private async Task ApplyResolutionAsync(string? resolution)
    {
        (int? Width, int? Height) size = resolution switch
        {
            "360p" => (640, 360),
            "480p" => (854, 480),
            "720p" => (1280, 720),
            "1080p" => (1920, 1080),
            _ => (null, null)
        };

        try
        {
            // A null or unknown resolution, such as "Auto", falls to the default arm and passes
            // null sizes.
            await _player.SetVideoScaleAsync(size.Width, size.Height, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Player failures are logged and swallowed, so a failed scale change never reaches the
            // caller.
            _logger.LogError($"Cannot apply resolution {resolution}.", ex);
        }
    }
}
