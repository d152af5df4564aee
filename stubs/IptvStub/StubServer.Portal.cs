// Stand-in for the pairing and licence portal: pairing codes approved through /pair, the licence
// check (always refused here: this stand-in has no licence to grant), and the profiles, favourite
// lists, VOD lists and VOD progress of each paired device. It seeds each device from the
// "portal" section of catalog.json and keeps what changes in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace IptvStub;

public sealed partial class StubServer
{
    private readonly ConcurrentDictionary<string, PairingSession> _pairingSessions = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, PortalDevice> _portalDevices = new(StringComparer.Ordinal);

    private JsonObject PortalData => Data["portal"] as JsonObject ?? new JsonObject();

    private IEnumerable<JsonObject> PortalProfiles => (PortalData["profiles"] as JsonArray ?? new JsonArray()).OfType<JsonObject>();

    private void MapPortal(WebApplication app)
    {
        app.MapPost("/api/pairing/windows/sessions", async (HttpRequest request) =>
        {
            var machineId = MachineIdOf(await ReadPortalBodyAsync(request));
            if (machineId.Length == 0)
            {
                return PortalJson(new JsonObject { ["ok"] = false, ["error"] = "missing_device_uuid" }, 400);
            }

            string code;
            do
            {
                code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6);
            }
            while (!_pairingSessions.TryAdd(code, new PairingSession(machineId)));

            return PortalJson(new JsonObject { ["code"] = code });
        });

        // The page the pairing window sends the user to; opening it approves the code for the
        // default profile.
        app.MapGet("/pair", (string? code) =>
        {
            if (string.IsNullOrWhiteSpace(code) || !_pairingSessions.TryGetValue(code.Trim(), out var session))
            {
                return Results.Content("<html><body><p>Nieznany kod parowania.</p></body></html>", "text/html; charset=utf-8", Encoding.UTF8, 404);
            }

            lock (session)
            {
                if (session.Token is null)
                {
                    var token = RandomNumberGenerator.GetHexString(32, lowercase: true);
                    _portalDevices[token] = new PortalDevice(session.MachineId, DefaultPortalProfileId());
                    session.Token = token;
                }
            }

            return Results.Content("<html><body><p>Urzadzenie sparowane. Wroc do aplikacji.</p></body></html>", "text/html; charset=utf-8", Encoding.UTF8);
        });

        app.MapGet("/api/pairing/sessions/{code}/config", (string code) =>
        {
            if (!_pairingSessions.TryGetValue(code, out var session))
            {
                return PortalJson(new JsonObject { ["status"] = "not_found", ["message"] = "Kod parowania nie istnieje." }, 404);
            }

            string? token;
            lock (session)
            {
                token = session.Token;
            }

            if (token is null)
            {
                return PortalJson(new JsonObject { ["status"] = "pending" });
            }

            var device = _portalDevices[token];
            lock (device)
            {
                var profile = FindPortalProfile(device.ProfileId);
                return profile is null
                    ? PortalJson(new JsonObject { ["status"] = "error", ["error"] = "profile_not_found" }, 404)
                    : PortalJson(new JsonObject { ["status"] = "ready", ["config"] = BuildPortalConfig(token, device, profile) });
            }
        });

        app.MapPost("/api/device/check", (HttpRequest request) => WithPortalDeviceAsync(request, (_, _, _) =>
            PortalJson(new JsonObject
            {
                ["ok"] = false,
                ["error"] = "license_inactive",
                ["message"] = LicenseMessage()
            })));

        MapProfilePost(app, "/api/pairing/config", (token, device, profile, _) =>
            PortalJson(new JsonObject { ["ok"] = true, ["config"] = BuildPortalConfig(token, device, profile) }));

        app.MapPost("/api/pairing/profiles/list", (HttpRequest request) => WithPortalDeviceAsync(request, (_, _, _) =>
            PortalJson(new JsonObject { ["ok"] = true, ["profiles"] = PortalProfileInfos() })));

        MapProfilePost(app, "/api/pairing/favorites/list", (_, device, profile, _) =>
            PortalJson(new JsonObject { ["ok"] = true, ["favorites"] = ToJsonArray(AllFavoriteIds(device.StateFor(profile)), id => id) }));

        MapProfilePost(app, "/api/pairing/favorites/lists", (_, device, profile, _) =>
            PortalJson(new JsonObject { ["ok"] = true, ["lists"] = ListHeads(device.StateFor(profile).FavoriteLists) }));

        MapProfilePost(app, "/api/pairing/favorites/list-items", (_, device, profile, body) =>
            FindList(device.StateFor(profile).FavoriteLists, body) is { } list
                ? PortalJson(new JsonObject { ["ok"] = true, ["favorites"] = list["streamIds"]?.DeepClone() ?? new JsonArray() })
                : ListNotFound());

        MapProfilePost(app, "/api/pairing/favorites/list-toggle", (_, device, profile, body) =>
        {
            if (FindList(device.StateFor(profile).FavoriteLists, body) is not { } list)
            {
                return ListNotFound();
            }

            if (!int.TryParse(body["streamId"]?.ToString(), out var streamId))
            {
                return PortalJson(new JsonObject { ["ok"] = false, ["error"] = "invalid_stream_id" }, 400);
            }

            var streamIds = list["streamIds"] as JsonArray ?? new JsonArray();
            list["streamIds"] = streamIds;
            var present = streamIds.FirstOrDefault(node => IntOf(node) == streamId);
            if (present is null)
            {
                streamIds.Add(streamId);
            }
            else
            {
                streamIds.Remove(present);
            }

            return PortalJson(new JsonObject { ["ok"] = true, ["favorites"] = streamIds.DeepClone() });
        });

        MapProfilePost(app, "/api/pairing/vod/favorites/lists", (_, device, profile, _) =>
            PortalJson(new JsonObject { ["ok"] = true, ["lists"] = ListHeads(device.StateFor(profile).VodLists) }));

        MapProfilePost(app, "/api/pairing/vod/favorites/list-items", (_, device, profile, body) =>
            FindList(device.StateFor(profile).VodLists, body) is { } list
                ? PortalJson(new JsonObject { ["ok"] = true, ["items"] = list["items"]?.DeepClone() ?? new JsonArray() })
                : ListNotFound());

        MapProfilePost(app, "/api/pairing/vod/favorites/list-toggle", (_, device, profile, body) =>
        {
            if (FindList(device.StateFor(profile).VodLists, body) is not { } list)
            {
                return ListNotFound();
            }

            var itemKey = body["itemKey"]?.ToString().Trim() ?? string.Empty;
            if (itemKey.Length == 0)
            {
                return PortalJson(new JsonObject { ["ok"] = false, ["error"] = "missing_item_key" }, 400);
            }

            var items = list["items"] as JsonArray ?? new JsonArray();
            list["items"] = items;
            var present = items.FirstOrDefault(node => string.Equals(node?["itemKey"]?.ToString(), itemKey, StringComparison.OrdinalIgnoreCase));
            if (present is null)
            {
                items.Add(new JsonObject
                {
                    ["itemKey"] = itemKey,
                    ["kind"] = body["kind"]?.DeepClone(),
                    ["streamId"] = IntOf(body["streamId"]),
                    ["seriesId"] = IntOf(body["seriesId"]),
                    ["title"] = body["title"]?.DeepClone(),
                    ["iconUrl"] = body["iconUrl"]?.DeepClone()
                });
            }
            else
            {
                items.Remove(present);
            }

            return PortalJson(new JsonObject { ["ok"] = true, ["items"] = items.DeepClone() });
        });

        MapProfilePost(app, "/api/vod/progress", (_, device, profile, body) =>
        {
            var state = device.StateFor(profile);
            var action = body["action"]?.ToString();
            if (action == "save")
            {
                // An entry is kept only when it is newer than the last clear and than the entry
                // already stored under its key.
                foreach (var entry in (body["entries"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    var key = entry["key"]?.ToString() ?? string.Empty;
                    var updatedAt = UpdatedAtOf(entry);
                    if (key.Length > 0 &&
                        updatedAt > UpdatedAtOf(state.ClearedAt) &&
                        (!state.Progress.TryGetValue(key, out var stored) || updatedAt >= UpdatedAtOf(stored)))
                    {
                        state.Progress[key] = (JsonObject)entry.DeepClone();
                    }
                }
            }
            else if (action != "get")
            {
                return PortalJson(new JsonObject { ["ok"] = false, ["error"] = "unknown_action" }, 400);
            }

            return PortalJson(new JsonObject
            {
                ["ok"] = true,
                ["clearedAt"] = state.ClearedAt,
                ["progress"] = ToJsonArray(state.Progress.Values.OrderByDescending(UpdatedAtOf), entry => entry.DeepClone())
            });
        });
    }

    /// <summary>Maps a call made for one profile: the body's profileId, or the paired one.</summary>
    private void MapProfilePost(WebApplication app, string path, Func<string, PortalDevice, JsonObject, JsonObject, IResult> handle)
    {
        app.MapPost(path, (HttpRequest request) => WithPortalDeviceAsync(request, (token, device, body) =>
        {
            var profileId = body["profileId"] is { } requested ? IntOf(requested) : device.ProfileId;
            return FindPortalProfile(profileId) is { } profile
                ? handle(token, device, profile, body)
                : PortalJson(new JsonObject { ["ok"] = false, ["error"] = "profile_not_found", ["message"] = "Profil nie istnieje." }, 404);
        }));
    }

    /// <summary>
    /// Lets through only a known app token sent by the device it was issued to.
    /// </summary>
    private async Task<IResult> WithPortalDeviceAsync(HttpRequest request, Func<string, PortalDevice, JsonObject, IResult> handle)
    {
        var body = await ReadPortalBodyAsync(request);
        var token = request.Headers["X-App-Token"].ToString();
        if (!_portalDevices.TryGetValue(token, out var device))
        {
            return PortalJson(new JsonObject { ["ok"] = false, ["error"] = "invalid_token", ["message"] = "Nieprawidlowy albo wygasly token aplikacji." }, 403);
        }

        if (MachineIdOf(body) != device.MachineId)
        {
            return PortalJson(new JsonObject { ["ok"] = false, ["error"] = "device_mismatch", ["message"] = "Token nalezy do innego urzadzenia." }, 403);
        }

        lock (device)
        {
            return handle(token, device, body);
        }
    }

    private JsonObject BuildPortalConfig(string token, PortalDevice device, JsonObject profile)
    {
        var state = device.StateFor(profile);
        var server = new Uri(BaseUrl);
        return new JsonObject
        {
            ["profileName"] = profile["name"]?.DeepClone(),
            ["profileId"] = IntOf(profile["id"]),
            ["serverUrl"] = BaseUrl,
            ["host"] = server.Host,
            ["port"] = server.Port,
            ["username"] = XtreamLogin("username"),
            ["password"] = XtreamLogin("password"),
            ["streamFormat"] = profile["streamFormat"]?.ToString() ?? "Ts",
            ["selectedRegionKey"] = profile["startupFilter"]?.ToString() ?? "all",
            ["appToken"] = token,
            ["portalBaseUrl"] = BaseUrl,
            ["machineId"] = device.MachineId,
            ["portalLicenseActive"] = false,
            ["portalLicenseMessage"] = LicenseMessage(),
            ["favoriteStreamIds"] = ToJsonArray(AllFavoriteIds(state), id => id.ToString()),
            ["customChannelGroups"] = ToJsonArray(state.FavoriteLists.OfType<JsonObject>(), list => new JsonObject
            {
                ["id"] = IntOf(list["id"]),
                ["name"] = list["name"]?.DeepClone(),
                ["streamIds"] = ToJsonArray((list["streamIds"] as JsonArray ?? new JsonArray()).Select(IntOf), id => id.ToString())
            }),
            ["customVodGroups"] = state.VodLists.DeepClone(),
            ["cachedPortalProfiles"] = PortalProfileInfos(),
            ["vodProgressClearedAt"] = state.ClearedAt
        };
    }

    private JsonArray PortalProfileInfos() => ToJsonArray(PortalProfiles, profile => new JsonObject
    {
        ["id"] = IntOf(profile["id"]),
        ["name"] = profile["name"]?.DeepClone(),
        ["serverUrl"] = BaseUrl,
        ["username"] = XtreamLogin("username"),
        ["startupFilter"] = profile["startupFilter"]?.DeepClone(),
        ["streamFormat"] = profile["streamFormat"]?.DeepClone(),
        ["isDefault"] = profile["isDefault"]?.GetValue<bool>() ?? false
    });

    private JsonObject? FindPortalProfile(int profileId) => PortalProfiles.FirstOrDefault(profile => IntOf(profile["id"]) == profileId);

    private int DefaultPortalProfileId()
    {
        var profile = PortalProfiles.FirstOrDefault(item => item["isDefault"]?.GetValue<bool>() == true) ?? PortalProfiles.FirstOrDefault();
        return IntOf(profile?["id"]);
    }

    private string LicenseMessage() => PortalData["licenseMessage"]?.ToString() ?? "Licencja tego urzadzenia nie jest aktywna.";

    private string XtreamLogin(string field) => Data["xtream"]?[field]?.ToString() ?? string.Empty;

    private static IResult ListNotFound() =>
        PortalJson(new JsonObject { ["ok"] = false, ["error"] = "list_not_found", ["message"] = "Lista nie istnieje." }, 404);

    private static JsonObject? FindList(JsonArray lists, JsonObject body)
    {
        var listId = IntOf(body["listId"]);
        return lists.OfType<JsonObject>().FirstOrDefault(list => IntOf(list["id"]) == listId);
    }

    private static JsonArray ListHeads(JsonArray lists) => ToJsonArray(lists.OfType<JsonObject>(), list => new JsonObject
    {
        ["id"] = IntOf(list["id"]),
        ["name"] = list["name"]?.DeepClone()
    });

    /// <summary>The profile's favourites: every channel on any of its lists.</summary>
    private static IEnumerable<int> AllFavoriteIds(PortalProfileState state) => state.FavoriteLists
        .OfType<JsonObject>()
        .SelectMany(list => (list["streamIds"] as JsonArray ?? new JsonArray()).Select(IntOf))
        .Distinct()
        .Order();

    private static JsonArray ToJsonArray<T>(IEnumerable<T> items, Func<T, JsonNode?> map) => new(items.Select(map).ToArray());

    private static int IntOf(JsonNode? node) => int.TryParse(node?.ToString(), out var value) ? value : 0;

    private static DateTimeOffset UpdatedAtOf(JsonObject entry) => UpdatedAtOf(entry["updatedAt"]?.ToString());

    private static DateTimeOffset UpdatedAtOf(string? value) =>
        DateTimeOffset.TryParse(value, out var parsed) ? parsed : DateTimeOffset.MinValue;

    private static string MachineIdOf(JsonObject body) =>
        (body["deviceUuid"]?.ToString() ?? body["machineId"]?.ToString() ?? string.Empty).Trim();

    private static async Task<JsonObject> ReadPortalBodyAsync(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            return new JsonObject();
        }
    }

    private static IResult PortalJson(JsonNode node, int statusCode = 200) =>
        Results.Content(node.ToJsonString(), "application/json", Encoding.UTF8, statusCode);

    private sealed class PairingSession(string machineId)
    {
        public string MachineId { get; } = machineId;

        public string? Token { get; set; }
    }

    /// <summary>A paired device: its machine id, the profile it paired with and each profile's lists.</summary>
    private sealed class PortalDevice(string machineId, int profileId)
    {
        private readonly Dictionary<int, PortalProfileState> _states = new();

        public string MachineId { get; } = machineId;

        public int ProfileId { get; } = profileId;

        public PortalProfileState StateFor(JsonObject profile)
        {
            var id = IntOf(profile["id"]);
            if (!_states.TryGetValue(id, out var state))
            {
                state = new PortalProfileState(
                    profile["favoriteLists"]?.DeepClone() as JsonArray ?? new JsonArray(),
                    profile["vodLists"]?.DeepClone() as JsonArray ?? new JsonArray(),
                    profile.Root["portal"]?["vodProgressClearedAt"]?.ToString() ?? string.Empty);
                _states[id] = state;
            }

            return state;
        }
    }

    private sealed class PortalProfileState(JsonArray favoriteLists, JsonArray vodLists, string clearedAt)
    {
        public JsonArray FavoriteLists { get; } = favoriteLists;

        public JsonArray VodLists { get; } = vodLists;

        public string ClearedAt { get; } = clearedAt;

        public Dictionary<string, JsonObject> Progress { get; } = new(StringComparer.Ordinal);
    }
}
