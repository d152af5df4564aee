/*
 * Downloads an XMLTV programme guide, keeps its raw bytes for six hours and builds in-memory
 * lookups from them, then answers per-channel queries from those lookups. A query first makes sure
 * the bytes are cached, downloading and un-gzipping them when stale or forced. It then rebuilds
 * the index only when the indexed URI differs from the requested one or a refresh is forced.
 * Channels are found by EPG id, then by normalized display name, then by a token-overlap score.
 * One semaphore serializes the download and the index build, and readers use whichever set of
 * lookups was last swapped in.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using IptvWpf.Models;

namespace IptvWpf.Services;

public sealed class EpgService
{
    private readonly HttpClient _httpClient;
    private readonly XtreamApiService _xtreamApiService;
    private readonly IAppLogger _logger;
    /// <summary>
    /// Guards both the download in GetCachedEpgStreamAsync and the index build; SemaphoreSlim is
    /// not reentrant, so EnsureEpgIndexAsync takes it once per step, one step after the other,
    /// never nested.
    /// </summary>
    private readonly SemaphoreSlim _cacheLock = new(1, 1);
    private readonly TimeSpan _cacheTtl = TimeSpan.FromHours(6);
    private Uri? _cachedUri;
    private byte[]? _cachedEpgBytes;
    private DateTimeOffset _cachedAt;
    /// <summary>
    /// Null means the lookups don't belong to the cached bytes; a fresh download sets it back to
    /// null so the next EnsureEpgIndexAsync rebuilds.
    /// </summary>
    private Uri? _indexedUri;
    /// <summary>
    /// Keyed case-insensitively by each programme's channel attribute; the lists are handed
    /// straight to callers' LINQ queries, which only read them.
    /// </summary>
    private Dictionary<string, List<EpgProgram>> _programsByChannelId = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a normalized display name to the first channel id that declared it.
    /// </summary>
    private Dictionary<string, string> _channelIdByNormalizedName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One entry per non-empty normalized display name, including names that lost the exact-name
    /// slot to an earlier channel; FindBestChannelIdByName scans it linearly.
    /// </summary>
    private List<(string ChannelId, int Score, int Length, string Normalized)> _fuzzyChannelCandidates = [];

    public EpgService(HttpClient httpClient, XtreamApiService xtreamApiService, IAppLogger logger)
    {
        _httpClient = httpClient;
        _xtreamApiService = xtreamApiService;
        _logger = logger;
    }

    public async Task<IReadOnlyList<EpgProgram>> GetProgramsForChannelAsync(
        AppConfig config,
        string? epgChannelId,
        string? channelName,
        bool forceRefresh = false,
        CancellationToken cancellationToken = default)
    {
        // Built before the try so the catch can log it.
        var epgUri = _xtreamApiService.BuildEpgUri(config);

        try
        {
            // May download and parse the guide; an HTTP, gzip or XML error reaches the catch
            // below.
            await EnsureEpgIndexAsync(epgUri, forceRefresh, cancellationToken).ConfigureAwait(false);
            var programs = new List<EpgProgram>();
            // The id is trimmed and matched case-insensitively; a blank id skips the exact lookup.
            var normalizedEpgId = string.IsNullOrWhiteSpace(epgChannelId) ? null : epgChannelId.Trim();
            if (normalizedEpgId is not null && _programsByChannelId.TryGetValue(normalizedEpgId, out var exactMatches))
            {
                programs = exactMatches;
            }

            // Index lists are only created when a programme is added, so an empty result here
            // means the id was blank or unknown.
            if (programs.Count == 0 && !string.IsNullOrWhiteSpace(channelName))
            {
                var normalizedName = NormalizeChannelName(channelName);
                if (_channelIdByNormalizedName.TryGetValue(normalizedName, out var matchedChannelId) &&
                    _programsByChannelId.TryGetValue(matchedChannelId, out var byName))
                {
                    programs = byName;
                }
                else
                {
                    // Reached when the normalized name is not a key, or its channel has no
                    // programmes.
                    var fuzzyChannelId = FindBestChannelIdByName(channelName);
                    if (!string.IsNullOrWhiteSpace(fuzzyChannelId) &&
                        _programsByChannelId.TryGetValue(fuzzyChannelId, out var fuzzyMatches))
                    {
                        programs = fuzzyMatches;
                    }
                }
            }

            // Keeps programmes still running or upcoming, with a missing stop counted as current,
            // sorts by start and caps at 60; a null Start sorts first because the default nullable
            // comparer puts null before any value.
            return programs
                .Where(program => !program.Stop.HasValue || program.Stop.Value >= DateTimeOffset.Now)
                .OrderBy(program => program.Start)
                .Take(60)
                .ToList();
        }
        catch (Exception ex)
        {
            // Logged with the query replaced, then rethrown unchanged so callers see the original
            // exception.
            _logger.LogError("EPG request failed: " + RedactUri(epgUri), ex);
            throw;
        }
    }

    /// <summary>
    /// Loads and indexes the guide ahead of the first query; unlike GetProgramsForChannelAsync,
    /// failures are logged and swallowed.
    /// </summary>
    public async Task WarmUpAsync(AppConfig config, CancellationToken cancellationToken = default)
    {
        try
        {
            var epgUri = _xtreamApiService.BuildEpgUri(config);
            await EnsureEpgIndexAsync(epgUri, forceRefresh: false, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError("EPG warm-up failed.", ex);
        }
    }

    private async Task EnsureEpgIndexAsync(Uri uri, bool forceRefresh, CancellationToken cancellationToken)
    {
        // Only the caching side effect matters here: this fills or refreshes _cachedEpgBytes and
        // clears _indexedUri after a download.
        _ = await GetCachedEpgStreamAsync(uri, forceRefresh, cancellationToken).ConfigureAwait(false);

        // Fast path without the lock; repeated under the lock because another caller may finish a
        // build while this one waits.
        if (!forceRefresh &&
            _indexedUri is not null &&
            Uri.Compare(_indexedUri, uri, UriComponents.AbsoluteUri, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0)
        {
            return;
        }

        await _cacheLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!forceRefresh &&
                _indexedUri is not null &&
                Uri.Compare(_indexedUri, uri, UriComponents.AbsoluteUri, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return;
            }

            // Without downloaded bytes there is nothing to parse, so the old lookups stay and the
            // indexed URI stays unset.
            if (_cachedEpgBytes is null)
            {
                return;
            }

            // Parsing runs on the thread pool while the lock is held; the token only stops it from
            // starting, not mid-parse.
            await Task.Run(() => BuildEpgIndex(_cachedEpgBytes), cancellationToken).ConfigureAwait(false);
            _indexedUri = uri;
        }
        finally
        {
            _cacheLock.Release();
        }
    }

    /// <summary>
    /// Must run under the lock. It fills new lookups and swaps them in only after parsing, so
    /// readers never see them half-built, and a parse error keeps the old ones while the indexed
    /// URI stays unset, which forces another build on the next call.
    /// </summary>
    private void BuildEpgIndex(byte[] bytes)
    {
        var programsByChannelId = new Dictionary<string, List<EpgProgram>>(StringComparer.OrdinalIgnoreCase);
        var channelIdByNormalizedName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var fuzzyChannelCandidates = new List<(string ChannelId, int Score, int Length, string Normalized)>();

        // Wraps the cached array read-only; the array is shared with the cache, not copied.
        using var stream = new MemoryStream(bytes, writable: false);
        var settings = new XmlReaderSettings
        {
            IgnoreComments = true,
            IgnoreWhitespace = true
        };

        using var reader = XmlReader.Create(stream, settings);
        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element)
            {
                continue;
            }

            // Element names are compared case-sensitively.
            if (reader.Name == "channel")
            {
                var channelId = reader.GetAttribute("id") ?? string.Empty;
                // Channels with no id or a self-closing tag contribute no names.
                if (!string.IsNullOrWhiteSpace(channelId) && !reader.IsEmptyElement)
                {
                    using var subtree = reader.ReadSubtree();
                    // ReadElementContentAsString leaves the reader on the node after the end tag,
                    // so a plain Read would skip that node; the flag makes the loop inspect it
                    // first. Without it, the second of two adjacent display-name elements would be
                    // lost.
                    var advanced = false;
                    while (advanced || subtree.Read())
                    {
                        advanced = false;
                        if (subtree.NodeType == XmlNodeType.Element && subtree.Name == "display-name")
                        {
                            var normalized = NormalizeChannelName(subtree.ReadElementContentAsString());
                            advanced = true;
                            if (!string.IsNullOrWhiteSpace(normalized))
                            {
                                // When several channels share a name, the first keeps the
                                // exact-name slot, but each still gets a fuzzy candidate.
                                if (!channelIdByNormalizedName.ContainsKey(normalized))
                                {
                                    channelIdByNormalizedName[normalized] = channelId;
                                }
                                fuzzyChannelCandidates.Add((channelId, Score: 100, Length: normalized.Length, Normalized: normalized));
                            }
                        }
                    }
                }

                continue;
            }

            if (reader.Name != "programme")
            {
                continue;
            }

            // Programmes without a channel attribute cannot be bucketed and are skipped.
            var epgChannelId = reader.GetAttribute("channel") ?? string.Empty;
            if (string.IsNullOrWhiteSpace(epgChannelId))
            {
                continue;
            }

            // Start and stop become null when missing or unparseable.
            var start = ParseXmlTvDate(reader.GetAttribute("start"));
            var stop = ParseXmlTvDate(reader.GetAttribute("stop"));
            var title = string.Empty;
            var description = string.Empty;

            if (!reader.IsEmptyElement)
            {
                using var subtree = reader.ReadSubtree();
                var advanced = false;
                // Same flag pattern as for display-name; when a programme has several title or
                // desc elements, the last one wins, and a missing one leaves an empty string.
                while (advanced || subtree.Read())
                {
                    advanced = false;
                    if (subtree.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }

                    if (subtree.Name == "title")
                    {
                        title = subtree.ReadElementContentAsString();
                        advanced = true;
                    }
                    else if (subtree.Name == "desc")
                    {
                        description = subtree.ReadElementContentAsString();
                        advanced = true;
                    }
                }

                if (!programsByChannelId.TryGetValue(epgChannelId, out var bucket))
                {
                    bucket = [];
                    programsByChannelId[epgChannelId] = bucket;
                }

                bucket.Add(new EpgProgram
                {
                    ChannelId = epgChannelId,
                    Start = start,
                    Stop = stop,
                    Title = title,
                    Description = description
                });
            }
        }

        _programsByChannelId = programsByChannelId;
        _channelIdByNormalizedName = channelIdByNormalizedName;
        _fuzzyChannelCandidates = fuzzyChannelCandidates;
    }

    private string? FindBestChannelIdByName(string channelName)
    {
        // A name made only of tags or symbols, such as "HD", normalizes to empty and yields no
        // match.
        var wanted = NormalizeChannelName(channelName);
        if (string.IsNullOrWhiteSpace(wanted))
        {
            return null;
        }

        // Scores every candidate, drops zero scores, takes the highest and breaks ties by the
        // closest name length; OrderBy is stable, so among full ties the channel listed first in
        // the guide wins. For example, wanted "news one" against "news one" (100) and "news one
        // plus" (80) picks the first.
        return _fuzzyChannelCandidates
            .Select(candidate => (candidate.ChannelId,
                                  Score: ScoreChannelNameMatch(wanted, candidate.Normalized),
                                  candidate.Length))
            .Where(candidate => candidate.Score > 0)
            .OrderByDescending(candidate => candidate.Score)
            .ThenBy(candidate => Math.Abs(candidate.Length - wanted.Length))
            .Select(candidate => candidate.ChannelId)
            .FirstOrDefault();
    }

    private async Task<MemoryStream> GetCachedEpgStreamAsync(Uri uri, bool forceRefresh, CancellationToken cancellationToken)
    {
        // Cache hit without the lock; repeated under the lock because a concurrent caller may have
        // just downloaded.
        if (!forceRefresh && TryCreateStreamFromCache(uri, out var cachedStream))
        {
            return cachedStream;
        }

        await _cacheLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!forceRefresh && TryCreateStreamFromCache(uri, out cachedStream))
            {
                return cachedStream;
            }

            // The whole body is read and decompressed into memory while the lock is held, so
            // concurrent queries wait for this download instead of starting their own.
            await using var responseStream = await _httpClient.GetStreamAsync(uri, cancellationToken).ConfigureAwait(false);
            await using var seekableStream = await CreateSeekableEpgStreamAsync(responseStream, uri, cancellationToken).ConfigureAwait(false);
            // ToArray copies the buffer, so the bytes stay valid after the using disposes the
            // stream.
            var bytes = seekableStream.ToArray();
            _cachedUri = uri;
            _cachedEpgBytes = bytes;
            _cachedAt = DateTimeOffset.Now;
            // Invalidates the index so EnsureEpgIndexAsync rebuilds from these bytes.
            _indexedUri = null;

            return new MemoryStream(bytes, writable: false);
        }
        finally
        {
            _cacheLock.Release();
        }
    }

    private bool TryCreateStreamFromCache(Uri uri, out MemoryStream stream)
    {
        // A hit needs bytes, the same absolute URI compared without case, and an age under the
        // six-hour TTL.
        if (_cachedEpgBytes is not null &&
            _cachedUri is not null &&
            Uri.Compare(_cachedUri, uri, UriComponents.AbsoluteUri, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0 &&
            DateTimeOffset.Now - _cachedAt < _cacheTtl)
        {
            stream = new MemoryStream(_cachedEpgBytes, writable: false);
            return true;
        }

        // On a miss the out value is an empty stream rather than null.
        stream = new MemoryStream();
        return false;
    }

    private static async Task<MemoryStream> CreateSeekableEpgStreamAsync(Stream source, Uri uri, CancellationToken cancellationToken)
    {
        var target = new MemoryStream();
        // Compression is decided only by the path ending in ".gz", with the query ignored; other
        // bodies are copied as they are.
        if (uri.AbsolutePath.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
        {
            await using var gzip = new GZipStream(source, CompressionMode.Decompress);
            await gzip.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
        }

        // Rewound so a reader starts at the first byte.
        target.Position = 0;
        return target;
    }

    /// <summary>
    /// Returns 100 for an exact match. It returns 80 when at least 90% of wanted tokens appear and
    /// the lengths differ by at most 8, and 60 when at least 75% appear and both names have 8 or
    /// more characters; otherwise it returns 0. Example: "news one" vs "news one plus" shares 2 of
    /// 2 tokens with a 5-character gap, so 80; "movie max drama family" vs "movie max drama" shares
    /// 3 of 4, coverage 0.75 is below 0.9, so 60.
    /// </summary>
    private static int ScoreChannelNameMatch(string wanted, string display)
    {
        if (string.IsNullOrWhiteSpace(wanted) || string.IsNullOrWhiteSpace(display))
        {
            return 0;
        }

        if (string.Equals(display, wanted, StringComparison.OrdinalIgnoreCase))
        {
            return 100;
        }

        var wantedTokens = wanted.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var displayTokens = display.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (wantedTokens.Length == 0 || displayTokens.Length == 0)
        {
            return 0;
        }

        var displaySet = displayTokens.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Coverage counts only the wanted side: extra words in the display name don't lower it,
        // and a repeated wanted word counts once per occurrence.
        var sharedCount = wantedTokens.Count(displaySet.Contains);
        var coverage = (double)sharedCount / wantedTokens.Length;

        if (coverage >= 0.90 && Math.Abs(display.Length - wanted.Length) <= 8)
        {
            return 80;
        }

        if (coverage >= 0.75 && wanted.Length >= 8 && display.Length >= 8)
        {
            return 60;
        }

        return 0;
    }

    /// <summary>
    /// Lowercases, removes whole-word quality tags, turns runs of characters outside a-z, digits
    /// and the listed Polish letters into spaces, then collapses spaces. Example: "Sport 24 FHD"
    /// becomes "sport 24", while "hdx" stays because the tag pattern needs word boundaries.
    /// </summary>
    private static string NormalizeChannelName(string value)
    {
        var lowered = value.ToLowerInvariant();
        var noQualityTags = Regex.Replace(lowered, @"\b(uhd|fhd|hd|sd|4k|raw|pl|tv)\b", " ");
        var noDecorations = Regex.Replace(noQualityTags, @"[^a-z0-9ąćęłńóśźż]+", " ");
        return Regex.Replace(noDecorations, @"\s+", " ").Trim();
    }

    private static DateTimeOffset? ParseXmlTvDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Tried in turn by TryParseExact: with or without seconds, and with or without a space
        // before the offset.
        var formats = new[]
        {
            "yyyyMMddHHmmss zzz",
            "yyyyMMddHHmmsszzz",
            "yyyyMMddHHmmss K",
            "yyyyMMddHHmmss",
            "yyyyMMddHHmm zzz",
            "yyyyMMddHHmmzzz",
            "yyyyMMddHHmm"
        };

        var normalized = value.Trim();
        // XMLTV offsets such as "+0100" lack the colon that zzz expects, so one is inserted,
        // giving "+01:00". The minimum of 19 is 14 digits plus a five-character offset.
        if (normalized.Length >= 19 &&
            (normalized[^5] == '+' || normalized[^5] == '-') &&
            normalized[^3] != ':')
        {
            normalized = normalized.Insert(normalized.Length - 2, ":");
        }

        // AssumeLocal applies only to values without an offset; every result is converted to local
        // time.
        if (DateTimeOffset.TryParseExact(
                normalized,
                formats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal,
                out var parsed))
        {
            return parsed.ToLocalTime();
        }

        return null;
    }

    /// <summary>
    /// Replaces the whole query with a fixed marker so query values never reach the log; a URI
    /// without a query is logged unchanged.
    /// </summary>
    private static string RedactUri(Uri uri)
    {
        var builder = new UriBuilder(uri)
        {
            Query = string.IsNullOrEmpty(uri.Query) ? string.Empty : "redacted=true"
        };

        return builder.Uri.ToString();
    }
}
