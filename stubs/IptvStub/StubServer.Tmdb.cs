// Stand-in for TMDB API v3 (api.themoviedb.org/3): film and series search and their details with
// credits, answered from the "tmdb" section of catalog.json. An api_key not listed there gets
// TMDB's 401 answer, an unknown id its 404 answer.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace IptvStub;

public sealed partial class StubServer
{
    private void MapTmdb(WebApplication app)
    {
        app.MapGet("/3/search/movie", (HttpRequest request) => TmdbSearch(request, "movies", "title", "original_title"));
        app.MapGet("/3/search/tv", (HttpRequest request) => TmdbSearch(request, "tv", "name", "original_name"));
        app.MapGet("/3/movie/{id:int}", (HttpRequest request, int id) => TmdbDetails(request, "movies", id));
        app.MapGet("/3/tv/{id:int}", (HttpRequest request, int id) => TmdbDetails(request, "tv", id));
    }

    private IEnumerable<JsonObject> TmdbEntries(string section) =>
        (Data["tmdb"]?[section]?.AsArray() ?? []).OfType<JsonObject>();

    /// <summary>Search hits: entries whose title or original title contains the query, without their details.</summary>
    private IResult TmdbSearch(HttpRequest request, string section, params string[] titleFields)
    {
        if (TmdbRefusal(request) is { } refusal)
        {
            return refusal;
        }

        string query = request.Query["query"].ToString().Trim();
        var results = new JsonArray();
        foreach (JsonObject entry in TmdbEntries(section))
        {
            if (query.Length > 0 && titleFields.Any(field => (entry[field]?.GetValue<string>() ?? string.Empty).Contains(query, StringComparison.OrdinalIgnoreCase)))
            {
                JsonObject hit = entry.DeepClone().AsObject();
                hit.Remove("credits");
                hit.Remove("genres");
                hit.Remove("created_by");
                results.Add(hit);
            }
        }

        // Every hit comes back on one page and any page parameter is ignored, unlike TMDB, which
        // splits search results into pages of 20.
        return TmdbJson(new JsonObject { ["page"] = 1, ["results"] = results, ["total_pages"] = 1, ["total_results"] = results.Count });
    }

    /// <summary>An entry's details; its credits only when append_to_response asks for them.</summary>
    private IResult TmdbDetails(HttpRequest request, string section, int id)
    {
        if (TmdbRefusal(request) is { } refusal)
        {
            return refusal;
        }

        JsonObject? entry = TmdbEntries(section).FirstOrDefault(item => item["id"]?.GetValue<int>() == id);
        if (entry is null)
        {
            return TmdbJson(new JsonObject { ["status_code"] = 34, ["status_message"] = "The resource you requested could not be found.", ["success"] = false }, 404);
        }

        JsonObject details = entry.DeepClone().AsObject();
        if (!request.Query["append_to_response"].ToString().Split(',').Contains("credits"))
        {
            details.Remove("credits");
        }

        return TmdbJson(details);
    }

    /// <summary>
    /// Only the api_key query parameter is checked, so a request carrying TMDB's bearer token in
    /// the Authorization header instead gets the 401 body here, though TMDB itself accepts that
    /// token.
    /// </summary>
    private IResult? TmdbRefusal(HttpRequest request)
    {
        string key = request.Query["api_key"].ToString();
        bool known = (Data["tmdb"]?["apiKeys"]?.AsArray() ?? []).Any(item => item?.GetValue<string>() == key);
        return known
            ? null
            : TmdbJson(new JsonObject { ["status_code"] = 7, ["status_message"] = "Invalid API key: You must be granted a valid key.", ["success"] = false }, 401);
    }

    private static IResult TmdbJson(JsonNode body, int statusCode = 200) =>
        Results.Content(body.ToJsonString(), "application/json", statusCode: statusCode);
}
