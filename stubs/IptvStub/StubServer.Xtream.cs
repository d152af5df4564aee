// Stands in for an Xtream Codes IPTV server: player_api.php (account, categories, channels, films,
// series), get.php (the m3u_plus playlist of the live channels) and xmltv.php (the guide), plus
// the same guide gzipped under /epg/guide.xml.gz, the kind of file a custom EPG address points
// to. Everything is built from the "xtream" section of catalog.json; guide times are relative to
// now.
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace IptvStub;

public sealed partial class StubServer
{
    private JsonObject Xtream => Data["xtream"]!.AsObject();

    private void MapXtream(WebApplication app)
    {
        // Only the username and password query parameters are checked: the status and exp_date
        // that the account answer reports are never enforced, so a disabled or expired account is
        // still served here, unlike on a real Xtream Codes server.
        app.MapGet("/player_api.php", (HttpRequest request) =>
        {
            // Real servers answer a wrong login with auth 0 and status 200, whatever the action.
            if (!IsXtreamLogin(request))
            {
                return JsonResult(new JsonObject { ["user_info"] = new JsonObject { ["auth"] = 0 } });
            }

            string? categoryId = request.Query["category_id"];
            return JsonResult(request.Query["action"].ToString() switch
            {
                "" => XtreamAccount(request),
                "get_live_categories" => XtreamCategories("live_categories"),
                "get_vod_categories" => XtreamCategories("vod_categories"),
                "get_series_categories" => XtreamCategories("series_categories"),
                "get_live_streams" => XtreamLiveStreams(categoryId),
                "get_vod_streams" => XtreamFilms(categoryId),
                "get_series" => XtreamSeriesList(categoryId),
                "get_series_info" => XtreamSeriesInfo(request.Query["series_id"]),
                "get_vod_info" => XtreamFilmInfo(request.Query["vod_id"]),
                _ => new JsonArray()
            });
        });

        app.MapGet("/get.php", (HttpRequest request) =>
        {
            if (!IsXtreamLogin(request))
            {
                return Results.StatusCode(StatusCodes.Status401Unauthorized);
            }

            var extension = request.Query["output"].ToString() is "m3u8" or "hls" ? "m3u8" : "ts";
            var login = $"{Uri.EscapeDataString(XtreamText("username"))}/{Uri.EscapeDataString(XtreamText("password"))}";
            var playlist = new StringBuilder("#EXTM3U\n");
            foreach (var stream in Xtream["live_streams"]!.AsArray())
            {
                var name = stream!["name"]!.ToString();
                var group = CategoryName("live_categories", stream["category_id"]!.ToString());
                playlist.Append($"#EXTINF:-1 tvg-id=\"{stream["epg_channel_id"]}\" tvg-name=\"{name}\" tvg-logo=\"\" group-title=\"{group}\",{name}\n");
                playlist.Append($"{request.Scheme}://{request.Host}/live/{login}/{stream["stream_id"]}.{extension}\n");
            }

            return Results.Text(playlist.ToString(), "audio/x-mpegurl");
        });

        app.MapGet("/xmltv.php", (HttpRequest request) => IsXtreamLogin(request)
            ? Results.Text(BuildXmlTv(), "application/xml", Encoding.UTF8)
            : Results.StatusCode(StatusCodes.Status401Unauthorized));

        app.MapGet("/epg/guide.xml.gz", () =>
        {
            using var packed = new MemoryStream();
            using (var gzip = new GZipStream(packed, CompressionLevel.Fastest))
            {
                gzip.Write(Encoding.UTF8.GetBytes(BuildXmlTv()));
            }

            return Results.Bytes(packed.ToArray(), "application/gzip");
        });
    }

    private bool IsXtreamLogin(HttpRequest request) =>
        request.Query["username"] == XtreamText("username") && request.Query["password"] == XtreamText("password");

    private string XtreamText(string key) => Xtream[key]?.ToString() ?? string.Empty;

    private static IResult JsonResult(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");

    private static string Added(int daysAgo) => DateTimeOffset.UtcNow.AddDays(-daysAgo).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);

    private IEnumerable<JsonObject> XtreamItems(string section, string? categoryId) =>
        Xtream[section]!.AsArray()
            .Select(item => item!.AsObject())
            .Where(item => string.IsNullOrEmpty(categoryId) || item["category_id"]!.ToString() == categoryId);

    private string CategoryName(string section, string categoryId) =>
        XtreamItems(section, categoryId).Select(category => category["category_name"]!.ToString()).FirstOrDefault() ?? string.Empty;

    /// <summary>The account: numbers such as exp_date and max_connections go out as strings, as real servers send them.</summary>
    private JsonObject XtreamAccount(HttpRequest request)
    {
        var now = DateTimeOffset.UtcNow;
        // active_cons is always "0", https_port and timezone are fixed, and url and port echo the
        // request's host, whereas a real Xtream Codes server reports its current connection count
        // and its own configured settings.
        return new JsonObject
        {
            ["user_info"] = new JsonObject
            {
                ["username"] = XtreamText("username"),
                ["password"] = XtreamText("password"),
                ["message"] = string.Empty,
                ["auth"] = 1,
                ["status"] = XtreamText("status"),
                ["exp_date"] = now.AddDays((int)Xtream["expires_in_days"]!).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
                ["is_trial"] = "0",
                ["active_cons"] = "0",
                ["created_at"] = Added(365),
                ["max_connections"] = XtreamText("max_connections"),
                ["allowed_output_formats"] = new JsonArray("m3u8", "ts")
            },
            ["server_info"] = new JsonObject
            {
                ["url"] = request.Host.Host,
                ["port"] = (request.Host.Port ?? 80).ToString(CultureInfo.InvariantCulture),
                ["https_port"] = "443",
                ["server_protocol"] = request.Scheme,
                ["timezone"] = "UTC",
                ["timestamp_now"] = now.ToUnixTimeSeconds(),
                ["time_now"] = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            }
        };
    }

    private JsonArray XtreamCategories(string section) =>
        new(XtreamItems(section, null).Select(category => (JsonNode)new JsonObject
        {
            ["category_id"] = category["category_id"]!.ToString(),
            ["category_name"] = category["category_name"]!.ToString(),
            ["parent_id"] = 0
        }).ToArray());

    /// <summary>Live channels; tv_archive_duration goes out as a string, as many servers send it.</summary>
    private JsonArray XtreamLiveStreams(string? categoryId) =>
        new(XtreamItems("live_streams", categoryId).Select((stream, index) =>
        {
            var archiveDays = (int?)stream["tv_archive_duration"] ?? 0;
            return (JsonNode)new JsonObject
            {
                ["num"] = index + 1,
                ["name"] = stream["name"]!.ToString(),
                ["stream_type"] = "live",
                ["stream_id"] = (int)stream["stream_id"]!,
                ["stream_icon"] = string.Empty,
                ["epg_channel_id"] = stream["epg_channel_id"]?.ToString(),
                ["added"] = Added(30),
                ["category_id"] = stream["category_id"]!.ToString(),
                ["custom_sid"] = string.Empty,
                ["tv_archive"] = archiveDays > 0 ? 1 : 0,
                ["direct_source"] = string.Empty,
                ["tv_archive_duration"] = archiveDays.ToString(CultureInfo.InvariantCulture)
            };
        }).ToArray());

    private JsonArray XtreamFilms(string? categoryId) =>
        new(XtreamItems("films", categoryId).Select((film, index) => (JsonNode)new JsonObject
        {
            ["num"] = index + 1,
            ["name"] = film["name"]!.ToString(),
            ["stream_type"] = "movie",
            ["stream_id"] = (int)film["stream_id"]!,
            ["stream_icon"] = string.Empty,
            ["rating"] = film["rating"]!.ToString(),
            ["rating_5based"] = (double)film["rating"]! / 2,
            ["added"] = Added(10),
            ["category_id"] = film["category_id"]!.ToString(),
            ["container_extension"] = film["container_extension"]!.ToString(),
            ["custom_sid"] = string.Empty,
            ["direct_source"] = string.Empty
        }).ToArray());

    private JsonArray XtreamSeriesList(string? categoryId) =>
        new(XtreamItems("series", categoryId).Select((series, index) => (JsonNode)new JsonObject
        {
            ["num"] = index + 1,
            ["name"] = series["name"]!.ToString(),
            ["series_id"] = (int)series["series_id"]!,
            ["cover"] = string.Empty,
            ["plot"] = series["plot"]!.ToString(),
            ["cast"] = string.Empty,
            ["director"] = string.Empty,
            ["genre"] = series["genre"]!.ToString(),
            ["releaseDate"] = series["year"]!.ToString(),
            ["last_modified"] = Added(5),
            ["rating"] = series["rating"]!.ToString(),
            ["category_id"] = series["category_id"]!.ToString()
        }).ToArray());

    /// <summary>Seasons, details and episodes grouped under the season number; episode ids go out as strings.</summary>
    private JsonObject XtreamSeriesInfo(string? seriesId)
    {
        var series = XtreamItems("series", null).FirstOrDefault(item => item["series_id"]!.ToString() == seriesId);
        if (series is null)
        {
            return new JsonObject { ["seasons"] = new JsonArray(), ["info"] = new JsonObject(), ["episodes"] = new JsonObject() };
        }

        var seasons = new JsonArray();
        var episodes = new JsonObject();
        foreach (var season in series["seasons"]!.AsArray())
        {
            var number = (int)season!["season_number"]!;
            var list = season["episodes"]!.AsArray();
            seasons.Add(new JsonObject
            {
                ["season_number"] = number,
                ["name"] = $"Sezon {number}",
                ["episode_count"] = list.Count,
                ["overview"] = string.Empty,
                ["cover"] = string.Empty
            });
            // episode_num is the episode's position in the season's list, counted from 1, not a
            // stored episode number such as a real server sends.
            episodes[number.ToString(CultureInfo.InvariantCulture)] = new JsonArray(list.Select((episode, index) => (JsonNode)new JsonObject
            {
                ["id"] = episode!["id"]!.ToString(),
                ["episode_num"] = index + 1,
                ["title"] = episode["title"]!.ToString(),
                ["container_extension"] = episode["container_extension"]!.ToString(),
                ["info"] = new JsonObject
                {
                    ["movie_image"] = string.Empty,
                    ["plot"] = string.Empty,
                    ["duration_secs"] = (int)episode["minutes"]! * 60,
                    ["duration"] = TimeSpan.FromMinutes((int)episode["minutes"]!).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture)
                },
                ["custom_sid"] = string.Empty,
                ["added"] = Added(5),
                ["season"] = number,
                ["direct_source"] = string.Empty
            }).ToArray());
        }

        return new JsonObject
        {
            ["seasons"] = seasons,
            ["info"] = new JsonObject
            {
                ["name"] = series["name"]!.ToString(),
                ["cover"] = string.Empty,
                ["plot"] = series["plot"]!.ToString(),
                ["genre"] = series["genre"]!.ToString(),
                ["rating"] = series["rating"]!.ToString(),
                ["category_id"] = series["category_id"]!.ToString()
            },
            ["episodes"] = episodes
        };
    }

    private JsonObject XtreamFilmInfo(string? vodId)
    {
        var film = XtreamItems("films", null).FirstOrDefault(item => item["stream_id"]!.ToString() == vodId);
        if (film is null)
        {
            return new JsonObject();
        }

        return new JsonObject
        {
            ["info"] = new JsonObject
            {
                ["name"] = film["name"]!.ToString(),
                ["plot"] = film["plot"]!.ToString(),
                ["rating"] = film["rating"]!.ToString(),
                ["releasedate"] = film["year"]!.ToString(),
                ["duration_secs"] = (int)film["minutes"]! * 60,
                ["duration"] = TimeSpan.FromMinutes((int)film["minutes"]!).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture),
                ["movie_image"] = string.Empty
            },
            ["movie_data"] = new JsonObject
            {
                ["stream_id"] = (int)film["stream_id"]!,
                ["name"] = film["name"]!.ToString(),
                ["added"] = Added(10),
                ["category_id"] = film["category_id"]!.ToString(),
                ["container_extension"] = film["container_extension"]!.ToString(),
                ["custom_sid"] = string.Empty,
                ["direct_source"] = string.Empty
            }
        };
    }

    /// <summary>The guide as XMLTV; each programme starts start_minutes from now and lasts its minutes.</summary>
    private string BuildXmlTv()
    {
        var now = DateTimeOffset.UtcNow;
        string Time(int minutes) => now.AddMinutes(minutes).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + " +0000";
        var guide = Xtream["guide"]!;
        var tv = new XElement("tv", new XAttribute("generator-info-name", "stand-in"));
        foreach (var channel in guide["channels"]!.AsArray())
        {
            tv.Add(new XElement("channel",
                new XAttribute("id", channel!["id"]!.ToString()),
                new XElement("display-name", channel["display_name"]!.ToString())));
        }

        foreach (var programme in guide["programmes"]!.AsArray())
        {
            var start = (int)programme!["start_minutes"]!;
            tv.Add(new XElement("programme",
                new XAttribute("start", Time(start)),
                new XAttribute("stop", Time(start + (int)programme["minutes"]!)),
                new XAttribute("channel", programme["channel"]!.ToString()),
                new XElement("title", new XAttribute("lang", "pl"), programme["title"]!.ToString()),
                new XElement("desc", new XAttribute("lang", "pl"), programme["desc"]!.ToString())));
        }

        return new XDocument(new XDeclaration("1.0", "utf-8", null), tv).Declaration + "\n" + tv;
    }
}
