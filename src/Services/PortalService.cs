/*
 * Wraps a portal's HTTP JSON API for pairing, config sync, license checks, device metadata,
 * channel and VOD favorites, and VOD watch progress. Most calls build a device payload with
 * CreateDevicePayload and post it through PostAuthenticatedJsonAsync, which adds the X-App-Token
 * header and resends once when an error body looks like HTML. ReadPortalResponseBodyAsync then
 * returns the body on success, or logs and throws PortalApiException. Bodies are read with one
 * shared case-insensitive JsonOptions instance. The license check and the metadata send write the
 * trimmed machine id back into the caller's AppConfig before posting.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using IptvWpf.Helpers;
using IptvWpf.Models;

namespace IptvWpf.Services;

/// <summary>
/// Raised for portal failures. It carries the HTTP status and the raw response body so callers can
/// inspect them beyond the message. For a 2xx reply whose content reports failure, StatusCode holds
/// that 2xx code.
/// </summary>
public sealed class PortalApiException : Exception
{
    public int StatusCode { get; }
    public string ResponseBody { get; }

    public PortalApiException(string message, int statusCode, string responseBody)
        : base(message)
    {
        StatusCode = statusCode;
        ResponseBody = responseBody;
    }
}

public sealed class PortalService
{
    /// <summary>
    /// Built once and shared by every serialize and deserialize call in this class.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();
    /// <summary>
    /// Used when a caller passes a blank appVersion. It is also the version sent by PostPortalAsync
    /// and TrySendDeviceMetadataAsync, which take no version argument.
    /// </summary>
    private const string AppVersionValue = "0.4.94";

    private readonly HttpClient _httpClient;
    private readonly IAppLogger _logger;

    public PortalService(HttpClient httpClient, IAppLogger logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>
    /// Posts without an app token, because no config exists before pairing. Identity comes only
    /// from the extra entries, which set deviceUuid and machineId to the trimmed machineId. A
    /// non-2xx reply throws, and a body that deserializes to null yields an empty
    /// PortalPairingCreated.
    /// </summary>
    public async Task<PortalPairingCreated> CreatePairingAsync(
        string portalBaseUrl,
        string machineId,
        string appVersion,
        CancellationToken cancellationToken = default)
    {
        var payload = CreateDevicePayload(
            config: null,
            appVersion: appVersion,
            extra: new Dictionary<string, object>
            {
                ["deviceUuid"] = machineId.Trim(),
                ["machineId"] = machineId.Trim()
            });

        var uri = BuildUri(portalBaseUrl, "/api/pairing/windows/sessions");
        var content = CreateJsonContent(payload);
        var response = await _httpClient.PostAsync(uri, content, cancellationToken);
        var responseBody = await ReadPortalResponseBodyAsync(response, "Tworzenie kodu parowania", cancellationToken);
        return JsonSerializer.Deserialize<PortalPairingCreated>(responseBody, JsonOptions)
               ?? new PortalPairingCreated();
    }

    public async Task<AppConfig?> PollPairingConfigAsync(string portalBaseUrl, string code, CancellationToken cancellationToken = default)
    {
        // The code is inserted into the path as given, without escaping.
        var uri = BuildUri(portalBaseUrl, $"/api/pairing/sessions/{code}/config");
        var response = await _httpClient.GetAsync(uri, cancellationToken);
        var responseBody = await ReadPortalResponseBodyAsync(response, "Odczyt statusu parowania", cancellationToken);
        var status = JsonSerializer.Deserialize<PortalPairingStatus>(responseBody, JsonOptions);
        // Any status other than "ready" (case-insensitive), or a null body, returns null, so the
        // caller can simply call again later.
        if (status is null || !string.Equals(status.Status, "ready", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return status.Config;
    }

    /// <summary>
    /// Unlike the other reads, a 2xx reply is not enough here. The body must also have Ok true and
    /// a non-null Config, otherwise this throws.
    /// </summary>
    public async Task<AppConfig?> GetPortalConfigAsync(AppConfig config, string appVersion, CancellationToken cancellationToken = default)
    {
        var payload = CreateDevicePayload(config, appVersion);

        var response = await PostAuthenticatedJsonAsync(
            config,
            BuildUri(config.PortalBaseUrl, "/api/pairing/config"),
            payload,
            cancellationToken);

        var responseBody = await ReadPortalResponseBodyAsync(response, "Synchronizacja konfiguracji portalu", cancellationToken);
        var result = DeserializePortalConfig(responseBody);
        if (result?.Ok == true && result.Config is not null)
        {
            return result.Config;
        }

        // The thrown exception carries the actual (2xx) status code and body. A blank portal
        // message falls back to a fixed text.
        var detail = result?.EffectiveMessage;
        if (string.IsNullOrWhiteSpace(detail))
        {
            detail = "Portal nie zwrocil konfiguracji.";
        }

        throw new PortalApiException(
            $"Synchronizacja konfiguracji portalu: {detail}",
            (int)response.StatusCode,
            responseBody);
    }

    /// <summary>
    /// Best-effort send: it returns silently when unpaired, and failures inside the request are
    /// logged rather than thrown. It reads the body itself instead of using
    /// ReadPortalResponseBodyAsync, so a non-2xx reply is logged and does not throw.
    /// </summary>
    public async Task TrySendDeviceMetadataAsync(AppConfig config, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(config.PortalAppToken))
        {
            return;
        }

        var deviceUuid = ResolveDeviceUuid(config);
        if (string.IsNullOrWhiteSpace(deviceUuid))
        {
            _logger.LogError("Wysylka metadanych urzadzenia: brak machineId/deviceUuid w konfiguracji.", null);
            return;
        }

        // Stores the trimmed id back on the caller's config, so later payloads carry the same
        // value.
        config.MachineId = deviceUuid;

        try
        {
            var payload = CreateDevicePayload(config, AppVersionValue);

            var response = await PostAuthenticatedJsonAsync(
                config,
                BuildUri(config.PortalBaseUrl, "/api/device/check"),
                payload,
                cancellationToken);

            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError($"Wysylka metadanych urzadzenia: portal zwrocil HTTP {(int)response.StatusCode}. Odpowiedz: {TrimForLog(body)}", null);
                return;
            }

            var parsed = DeserializePortalStatus(body);
            // An empty body parses to null and is treated as success; only an explicit ok:false is
            // logged, together with the payload that was sent.
            if (parsed is not null && !parsed.Ok)
            {
                var payloadJson = JsonSerializer.Serialize(payload, JsonOptions);
                _logger.LogError($"Wysylka metadanych urzadzenia: portal zwrocil ok:false. {parsed.EffectiveMessage}. Payload: {TrimForLog(payloadJson)}", null);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Wysylka metadanych urzadzenia nie powiodla sie.", ex);
        }
    }

    /// <summary>
    /// Posts the device payload to the device-check endpoint with the config's token.
    /// </summary>
    private Task<HttpResponseMessage> PostDeviceCheckAsync(
        AppConfig config,
        Dictionary<string, object> body,
        CancellationToken cancellationToken)
    {
        return PostAuthenticatedJsonAsync(
            config,
            BuildUri(config.PortalBaseUrl, "/api/device/check"),
            body,
            cancellationToken);
    }

    public async Task<IReadOnlyList<PortalProfileInfo>> GetProfilesAsync(AppConfig config, string appVersion, CancellationToken cancellationToken = default)
    {
        var payload = CreateDevicePayload(config, appVersion);

        var response = await PostAuthenticatedJsonAsync(
            config,
            BuildUri(config.PortalBaseUrl, "/api/pairing/profiles/list"),
            payload,
            cancellationToken);

        var responseBody = await ReadPortalResponseBodyAsync(response, "Pobieranie profili portalu", cancellationToken);
        var result = JsonSerializer.Deserialize<PortalProfilesResponse>(responseBody, JsonOptions);
        // A body that deserializes to null, or has no Profiles, gives an empty list rather than
        // null.
        return result?.Profiles ?? new List<PortalProfileInfo>();
    }

    public async Task<PortalLicenseStatus?> CheckLicenseAsync(AppConfig config, string appVersion, CancellationToken cancellationToken = default)
    {
        // With no app token, the app counts as running locally. It reports Ok true without
        // contacting the portal.
        if (string.IsNullOrWhiteSpace(config.PortalAppToken))
        {
            return new PortalLicenseStatus
            {
                Ok = true,
                Message = "Brak sparowania z portalem. Dziala tryb lokalny."
            };
        }

        var deviceUuid = ResolveDeviceUuid(config);
        // A blank machine id fails locally, and no request is sent.
        if (string.IsNullOrWhiteSpace(deviceUuid))
        {
            return new PortalLicenseStatus
            {
                Ok = false,
                Error = "missing_device_uuid",
                Message = "missing_device_uuid"
            };
        }

        config.MachineId = deviceUuid;
        var payload = CreateDevicePayload(config, appVersion);

        var response = await PostDeviceCheckAsync(config, payload, cancellationToken);

        // A non-2xx reply throws from here. Only a 2xx reply with an empty body reaches the
        // fallback status below.
        var responseBody = await ReadPortalResponseBodyAsync(response, "Sprawdzanie licencji urzadzenia", cancellationToken);
        var result = DeserializePortalStatus(responseBody);

        result ??= new PortalLicenseStatus
        {
            Ok = false,
            Message = "Portal nie zwrocil statusu licencji."
        };

        return result;
    }

    public async Task<IReadOnlyList<PortalFavoriteList>> GetFavoriteListsAsync(AppConfig config, CancellationToken cancellationToken = default)
    {
        var response = await PostPortalAsync<PortalFavoriteListsResponse>(config, "/api/pairing/favorites/lists", new { }, cancellationToken);
        return response?.Lists ?? new List<PortalFavoriteList>();
    }

    public async Task<IReadOnlyList<string>> GetFavoriteListItemsAsync(AppConfig config, int listId, CancellationToken cancellationToken = default)
    {
        var response = await PostPortalAsync<PortalFavoritesResponse>(config, "/api/pairing/favorites/list-items", new { listId }, cancellationToken);
        // Each favorite id is turned into a string with ToString, and a null response gives an
        // empty list.
        var favorites = response?.Favorites.Select(id => id.ToString()).ToList();
        return favorites ?? new List<string>();
    }

    public async Task<IReadOnlyList<string>> GetFavoritesAsync(AppConfig config, CancellationToken cancellationToken = default)
    {
        var response = await PostPortalAsync<PortalFavoritesResponse>(config, "/api/pairing/favorites/list", new { }, cancellationToken);
        var favorites = response?.Favorites.Select(id => id.ToString()).ToList();
        return favorites ?? new List<string>();
    }

    public async Task<PortalVodProgressResponse> GetVodProgressAsync(AppConfig config, CancellationToken cancellationToken = default)
    {
        // Progress is read by sending action "get" to the same endpoint that saves it with "save".
        return await PostPortalAsync<PortalVodProgressResponse>(config, "/api/vod/progress", new { action = "get" }, cancellationToken)
               ?? new PortalVodProgressResponse();
    }

    public async Task SaveVodProgressAsync(AppConfig config, IReadOnlyList<VodWatchProgress> entries, CancellationToken cancellationToken = default)
    {
        // An empty batch sends no request at all.
        if (entries.Count == 0)
        {
            return;
        }

        // The parsed response is discarded, but a non-2xx reply still throws from
        // ReadPortalResponseBodyAsync.
        await PostPortalAsync<PortalVodProgressResponse>(
            config,
            "/api/vod/progress",
            new
            {
                action = "save",
                entries
            },
            cancellationToken);
    }

    /// <summary>
    /// The portal answers with the list's favorites after the toggle, and those ids are returned as
    /// strings.
    /// </summary>
    public async Task<IReadOnlyList<string>> ToggleFavoriteListItemAsync(AppConfig config, int listId, string streamId, string channelName, CancellationToken cancellationToken = default)
    {
        var response = await PostPortalAsync<PortalFavoritesResponse>(
            config,
            "/api/pairing/favorites/list-toggle",
            new
            {
                listId,
                streamId,
                channelName
            },
            cancellationToken);

        var favorites = response?.Favorites.Select(id => id.ToString()).ToList();
        return favorites ?? new List<string>();
    }

    public async Task<IReadOnlyList<PortalFavoriteList>> GetVodFavoriteListsAsync(AppConfig config, CancellationToken cancellationToken = default)
    {
        var response = await PostPortalAsync<PortalFavoriteListsResponse>(config, "/api/pairing/vod/favorites/lists", new { }, cancellationToken);
        return response?.Lists ?? new List<PortalFavoriteList>();
    }

    public async Task<IReadOnlyList<CustomVodListItem>> GetVodFavoriteListItemsAsync(AppConfig config, int listId, CancellationToken cancellationToken = default)
    {
        var response = await PostPortalAsync<PortalVodFavoriteItemsResponse>(
            config,
            "/api/pairing/vod/favorites/list-items",
            new { listId },
            cancellationToken);
        return response?.Items ?? new List<CustomVodListItem>();
    }

    /// <summary>
    /// Sends the item's identifying fields, with a null IconUrl replaced by an empty string. It
    /// returns the list's items from the response, or an empty list.
    /// </summary>
    public async Task<IReadOnlyList<CustomVodListItem>> ToggleVodFavoriteListItemAsync(AppConfig config, int listId, CustomVodListItem item, CancellationToken cancellationToken = default)
    {
        var response = await PostPortalAsync<PortalVodFavoriteItemsResponse>(
            config,
            "/api/pairing/vod/favorites/list-toggle",
            new
            {
                listId,
                itemKey = item.ItemKey,
                kind = item.Kind,
                streamId = item.StreamId,
                seriesId = item.SeriesId,
                title = item.Title,
                iconUrl = item.IconUrl ?? string.Empty
            },
            cancellationToken);
        return response?.Items ?? new List<CustomVodListItem>();
    }

    /// <summary>
    /// Shared path for the favorites and VOD calls. It builds the device payload, overwrites
    /// serverUrl and username with the raw config values (not the trimmed forms CreateDevicePayload
    /// stores), and then copies each public property of extra into the body by reflection. Example:
    /// new { listId = 5 } adds body["listId"] = 5. Because extra is copied last, its properties
    /// override any same-named device field.
    /// </summary>
    private async Task<T?> PostPortalAsync<T>(AppConfig config, string path, object extra, CancellationToken cancellationToken)
    {
        var body = CreateDevicePayload(config, AppVersionValue);
        body["serverUrl"] = config.ServerUrl;
        body["username"] = config.Username;
        foreach (var p in extra.GetType().GetProperties())
        {
            body[p.Name] = p.GetValue(extra)!;
        }

        var response = await PostAuthenticatedJsonAsync(config, BuildUri(config.PortalBaseUrl, path), body, cancellationToken);
        var json = await ReadPortalResponseBodyAsync(response, $"Zapytanie portalu {path}", cancellationToken);
        return JsonSerializer.Deserialize<T>(json, JsonOptions);
    }

    /// <summary>
    /// Overload that takes the token from config.PortalAppToken.
    /// </summary>
    private Task<HttpResponseMessage> PostAuthenticatedJsonAsync(
        AppConfig config,
        Uri uri,
        Dictionary<string, object> body,
        CancellationToken cancellationToken)
    {
        return PostAuthenticatedJsonAsync(config, uri, body, config.PortalAppToken, cancellationToken);
    }

    /// <summary>
    /// A 2xx reply is returned untouched. Any other reply has its body read once and is returned as
    /// a rebuilt response with the same status and that text, so later code can read the body
    /// again. Only a failure whose body contains "&lt;html" is disposed and resent once after a 400
    /// ms wait. The second reply is returned whatever its status, with no further retry.
    /// </summary>
    private async Task<HttpResponseMessage> PostAuthenticatedJsonAsync(
        AppConfig config,
        Uri uri,
        Dictionary<string, object> body,
        string appToken,
        CancellationToken cancellationToken)
    {
        var response = await SendAuthenticatedRequestAsync(config, uri, body, appToken, cancellationToken);
        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        var responseText = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!responseText.Contains("<html", StringComparison.OrdinalIgnoreCase))
        {
            return RecreatePortalResponse(response.StatusCode, responseText);
        }

        response.Dispose();
        _logger.LogError($"Portal API returned HTML instead of JSON for {uri}. Retrying once.", null);
        await Task.Delay(400, cancellationToken);
        return await SendAuthenticatedRequestAsync(config, uri, body, appToken, cancellationToken);
    }

    /// <summary>
    /// Builds a fresh HttpRequestMessage on each call, because the retry path cannot resend an
    /// already-sent request. The body dictionary is serialized again each time.
    /// </summary>
    private Task<HttpResponseMessage> SendAuthenticatedRequestAsync(
        AppConfig config,
        Uri uri,
        Dictionary<string, object> body,
        string appToken,
        CancellationToken cancellationToken)
    {
        // An explicit token takes precedence; a blank one falls back to the config's token.
        var resolvedAppToken = string.IsNullOrWhiteSpace(appToken) ? config?.PortalAppToken : appToken;
        // Removes any "token" key from the caller's dictionary so the token travels only in the
        // header. When both token sources are blank, no header is added.
        body.Remove("token");
        var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = CreateJsonContent(body)
        };
        if (!string.IsNullOrWhiteSpace(resolvedAppToken))
        {
            request.Headers.TryAddWithoutValidation("X-App-Token", resolvedAppToken);
        }

        return _httpClient.SendAsync(request, cancellationToken);
    }

    private static StringContent CreateJsonContent(Dictionary<string, object> body)
    {
        return new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json");
    }

    /// <summary>
    /// Wraps already-read text in a new response so the status and body survive after the original
    /// content has been consumed.
    /// </summary>
    private static HttpResponseMessage RecreatePortalResponse(System.Net.HttpStatusCode statusCode, string body)
    {
        return new HttpResponseMessage(statusCode)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
    }

    /// <summary>
    /// A null config yields an empty string, which callers treat as "no device id".
    /// </summary>
    private static string ResolveDeviceUuid(AppConfig? config)
    {
        if (config == null)
        {
            return string.Empty;
        }

        return config.MachineId.Trim();
    }

    /// <summary>
    /// Sets deviceUuid and machineId to the same value. A blank id leaves the payload unchanged, so
    /// an earlier value is kept.
    /// </summary>
    private static void ApplyDeviceIdentity(Dictionary<string, object> payload, string deviceUuid)
    {
        if (string.IsNullOrWhiteSpace(deviceUuid))
        {
            return;
        }

        payload["deviceUuid"] = deviceUuid;
        payload["machineId"] = deviceUuid;
    }

    /// <summary>
    /// Builds the common request body in layers, with keys compared case-sensitively. First come
    /// the device fields, then the config fields: profileId only when positive, serverUrl trimmed
    /// and stripped of trailing slashes, and username trimmed. Next the raw extra entries are
    /// copied in, and the config's machine id overwrites both identity keys. Finally the extra's
    /// own deviceUuid, or its machineId if that is blank, is trimmed and applied last. Example:
    /// config MachineId "abc" with extra deviceUuid " xyz " ends with both keys "xyz".
    /// </summary>
    private static Dictionary<string, object> CreateDevicePayload(AppConfig? config, string appVersion, IReadOnlyDictionary<string, object>? extra = null)
    {
        var resolvedAppVersion = string.IsNullOrWhiteSpace(appVersion) ? AppVersionValue : appVersion.Trim();
        var payload = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["deviceName"] = MachineIdService.GetDeviceDisplayName(),
            ["platform"] = "Windows",
            ["osVersion"] = Environment.OSVersion.VersionString,
            ["appVersion"] = resolvedAppVersion,
            ["macAddress"] = MachineIdService.GetPrimaryMacAddress()
        };

        if (config is not null)
        {
            if (config.PortalProfileId > 0)
            {
                payload["profileId"] = config.PortalProfileId;
            }

            if (!string.IsNullOrWhiteSpace(config.ServerUrl))
            {
                payload["serverUrl"] = config.ServerUrl.Trim().TrimEnd('/');
            }

            if (!string.IsNullOrWhiteSpace(config.Username))
            {
                payload["username"] = config.Username.Trim();
            }
        }

        if (extra != null)
        {
            foreach (var pair in extra)
            {
                payload[pair.Key] = pair.Value;
            }
        }

        var fromConfig = ResolveDeviceUuid(config);
        ApplyDeviceIdentity(payload, fromConfig);

        if (extra != null)
        {
            string? uuidExtra = null;
            if (extra.TryGetValue("deviceUuid", out var uVal))
            {
                uuidExtra = uVal?.ToString();
            }

            // machineId is consulted only when the extra has no usable deviceUuid.
            if (string.IsNullOrWhiteSpace(uuidExtra) && extra.TryGetValue("machineId", out var mVal))
            {
                uuidExtra = mVal?.ToString();
            }

            ApplyDeviceIdentity(payload, (uuidExtra ?? string.Empty).Trim());
        }

        return payload;
    }

    /// <summary>
    /// Returns the raw body, possibly empty, for any 2xx reply. For other replies it builds a
    /// message, logs it and throws PortalApiException carrying the status and full body.
    /// </summary>
    private async Task<string> ReadPortalResponseBodyAsync(
        HttpResponseMessage response,
        string operation,
        CancellationToken cancellationToken)
    {
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (response.IsSuccessStatusCode)
        {
            return body;
        }

        var detail = $"{operation}: portal zwrocil HTTP {(int)response.StatusCode} {response.ReasonPhrase}.";
        var trimmed = body.TrimStart();
        // For a JSON object body, a string "error" property takes priority over "message". If
        // "error" is a string but blank, "message" is not checked and the generic HTTP text stays.
        // Example: 401 with {"error":"invalid_token"} gives "Sprawdzanie licencji urzadzenia:
        // invalid_token".
        if (trimmed.StartsWith("{", StringComparison.Ordinal))
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error", out var errorProp) && errorProp.ValueKind == JsonValueKind.String)
                {
                    var err = errorProp.GetString();
                    if (!string.IsNullOrWhiteSpace(err))
                    {
                        detail = $"{operation}: {err}";
                    }
                }
                else if (doc.RootElement.TryGetProperty("message", out var msgProp) && msgProp.ValueKind == JsonValueKind.String)
                {
                    var msg = msgProp.GetString();
                    if (!string.IsNullOrWhiteSpace(msg))
                    {
                        detail = $"{operation}: {msg}";
                    }
                }
            }
            catch (JsonException)
            {
            }
        }

        // Only non-JSON bodies, such as HTML or plain text, are appended to the message, shortened
        // by TrimForLog.
        if (!string.IsNullOrWhiteSpace(body) && !trimmed.StartsWith("{", StringComparison.Ordinal))
        {
            detail += $" Odpowiedz: {TrimForLog(body)}";
        }

        _logger.LogError(detail, null);
        throw new PortalApiException(detail, (int)response.StatusCode, body);
    }

    /// <summary>
    /// A blank body returns null without parsing. Otherwise NormalizeMessage runs on the parsed
    /// status before it is returned.
    /// </summary>
    private PortalLicenseStatus? DeserializePortalStatus(string responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return null;
        }

        var status = JsonSerializer.Deserialize<PortalLicenseStatus>(responseBody, JsonOptions);
        status?.NormalizeMessage();
        return status;
    }

    /// <summary>
    /// Same pattern as DeserializePortalStatus, for the config-sync reply that GetPortalConfigAsync
    /// checks.
    /// </summary>
    private PortalConfigResponse? DeserializePortalConfig(string responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return null;
        }

        var status = JsonSerializer.Deserialize<PortalConfigResponse>(responseBody, JsonOptions);
        status?.NormalizeMessage();
        return status;
    }

    /// <summary>
    /// Turns line breaks into spaces so a body stays on one log line. It caps the text at 500
    /// characters plus "...", e.g. 1200 characters become 503.
    /// </summary>
    private static string TrimForLog(string value)
    {
        value = value.Replace("\r", " ").Replace("\n", " ").Trim();
        return value.Length <= 500 ? value : value[..500] + "...";
    }

    private static Uri BuildUri(string baseUrl, string path)
    {
        // A base URL that normalizes to blank falls back to the fixed default address.
        var normalizedBaseUrl = UrlHelper.NormalizeAbsoluteUrl(baseUrl, "https://tv-portal.example");
        if (string.IsNullOrWhiteSpace(normalizedBaseUrl))
        {
            normalizedBaseUrl = "https://tv-portal.example";
        }

        var normalizedPath = UrlHelper.NormalizePortalPath(path);
        // The address is a plain concatenation of the normalized base and the normalized path, so
        // any separator between them must come from those helpers.
        return new Uri($"{normalizedBaseUrl}{normalizedPath}");
    }

    /// <summary>
    /// Case-insensitive matching maps the portal's JSON property names onto the model properties,
    /// and enums are read and written as their names rather than numbers.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions()
    {
        return new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };
    }
}
