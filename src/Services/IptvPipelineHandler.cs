/*
 * A delegating handler that shapes every outgoing IPTV request before it reaches the inner
 * handler. Hosts that recently answered 403 are refused at once, and fresh GET results for
 * player_api.php and get.php are served from memory. All other requests take a permit from a
 * semaphore and wait out a minimum spacing. A 429 is retried with backoff, and 401, 403 and a
 * final 429 become typed exceptions. The cache, block list, last-request time and current limit
 * are shared by all concurrent callers, and ReconfigureForProxy switches between two delay and
 * concurrency presets.
 */
using System.Collections.Concurrent;
using System.Net;

namespace IptvWpf.Services;

public sealed class IptvPipelineHandler : DelegatingHandler
{
    /// <summary>
    /// Bodies larger than 16 MiB (16,777,216 bytes) are still returned to the caller but are never
    /// stored in _cache.
    /// </summary>
    private const long MaxCacheBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Upper bound for both the clamped limit and the semaphore's maximum count, so the Release in
    /// AdjustConcurrency cannot exceed the semaphore's maximum.
    /// </summary>
    private const int MaxConcurrencyCeiling = 8;
    private readonly IAppLogger _logger;
    private readonly SemaphoreSlim _concurrency;
    /// <summary>
    /// Number of permits the semaphore is meant to hold; it is changed only under _limitLock.
    /// </summary>
    private int _currentLimit;

    /// <summary>
    /// Raised with the host name when a 403 puts that host on the block list, just before the
    /// exception is thrown.
    /// </summary>
    public event EventHandler<string>? HostBlocked;

    /// <summary>
    /// Makes EnforceDelayAsync run one caller at a time, so reading and updating _lastRequestUtc
    /// happen as one step.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _limitLock = new();
    private TimeSpan _minDelay = TimeSpan.FromMilliseconds(350);
    private readonly TimeSpan _blockDuration = TimeSpan.FromMinutes(15);
    private readonly ConcurrentDictionary<string, CachedResponse> _cache = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, DateTimeOffset> _blockedHosts = new(StringComparer.OrdinalIgnoreCase);
    private DateTimeOffset _lastRequestUtc = DateTimeOffset.MinValue;

    public IptvPipelineHandler(HttpMessageHandler inner, IAppLogger logger, int maxConcurrency = 2) : base(inner)
    {
        _logger = logger;
        // For example, maxConcurrency 0 becomes 1 and 20 becomes 8; the semaphore starts with that
        // many free permits.
        _currentLimit = Math.Clamp(maxConcurrency, 1, MaxConcurrencyCeiling);
        _concurrency = new SemaphoreSlim(_currentLimit, MaxConcurrencyCeiling);
    }

    public void ReconfigureForProxy(bool proxied)
    {
        // Clearing both means a host blocked before the switch is tried again at once and no
        // response fetched before the switch is reused.
        _blockedHosts.Clear();
        _cache.Clear();
        _minDelay = proxied ? TimeSpan.Zero : TimeSpan.FromMilliseconds(350);
        // Proxied mode allows 5 parallel requests with no spacing; direct mode allows 2 with 350
        // ms spacing.
        AdjustConcurrency(proxied ? 5 : 2);
        _logger.LogInfo($"Pipeline reconfigured: proxied={proxied}, minDelayMs={_minDelay.TotalMilliseconds}, concurrency={_currentLimit}");
    }

    private void AdjustConcurrency(int target)
    {
        target = Math.Clamp(target, 1, MaxConcurrencyCeiling);
        // Raising releases the difference as new permits. Lowering takes only permits free right
        // now via Wait(0) and never waits for in-flight requests, so the limit can stay above the
        // target. For example, limit 5, target 2, with 4 requests running drains one permit and
        // leaves the limit at 4.
        lock (_limitLock)
        {
            if (target > _currentLimit)
            {
                _concurrency.Release(target - _currentLimit);
                _currentLimit = target;
                return;
            }

            if (target < _currentLimit)
            {
                var toDrain = _currentLimit - target;
                for (var i = 0; i < toDrain; i++)
                {
                    if (!_concurrency.Wait(0)) break;
                    _currentLimit--;
                }
            }
        }
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var uri = request.RequestUri!;
        var host = uri.Host;
        var isGet = request.Method == HttpMethod.Get;
        var cacheKey = uri.AbsoluteUri;

        // Expired entries are removed here, on the first request to that host after the block
        // ends.
        if (_blockedHosts.TryGetValue(host, out var unblockAt))
        {
            if (DateTimeOffset.UtcNow < unblockAt)
            {
                throw new HostBlockedException("Serwer IPTV zablokował zapytania (403). Wstrzymano odpytywanie. Spróbuj później, zmień adres IP lub włącz proxy.");
            }

            _blockedHosts.TryRemove(host, out _);
        }

        // Cache hits skip the semaphore, the delay and the network. Only GETs are served, keyed by
        // the full absolute URI including the query.
        if (isGet
            && _cache.TryGetValue(cacheKey, out var cached)
            && cached.Expires > DateTimeOffset.UtcNow)
        {
            return cached.ToResponse(request);
        }

        // One permit is held across the delay and all retries, and the finally block returns it on
        // every exit, including exceptions.
        await _concurrency.WaitAsync(cancellationToken);
        try
        {
            await EnforceDelayAsync(cancellationToken);

            var attempt = 1;
            while (true)
            {
                // Only player_api.php calls get a 20-second cap linked to the caller's token;
                // reaching it cancels the send. The source is disposed at the end of each loop
                // pass.
                using var timeoutCts = NeedsShortTimeout(uri)
                    ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
                    : null;
                timeoutCts?.CancelAfter(TimeSpan.FromSeconds(20));
                var effectiveToken = timeoutCts?.Token ?? cancellationToken;

                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                var response = await base.SendAsync(request, effectiveToken);
                stopwatch.Stop();

                var status = (int)response.StatusCode;
                // The logged URI has no query string, user info or port.
                _logger.LogInfo($"IPTV HTTP {status} {RedactUri(uri)} ({stopwatch.ElapsedMilliseconds} ms)");

                // A 429 on attempts 1 to 3 waits and resends, and a fourth 429 throws. Without
                // Retry-After the waits are 1 s, 2 s and 4 s, and they observe only the caller's
                // token, not the 20-second one.
                if (status == 429 && attempt < 4)
                {
                    var delay = ComputeRetryDelay(response, attempt);
                    response.Dispose();
                    await Task.Delay(delay, cancellationToken);
                    attempt++;
                    continue;
                }

                if (status == 429)
                {
                    response.Dispose();
                    throw new RateLimitedException("Serwer IPTV ogranicza liczbę zapytań (429). Spróbuj ponownie za chwilę.");
                }

                if (status == 403)
                {
                    // The block covers the whole host for 15 minutes, and later requests to it
                    // fail at the top of SendAsync without touching the network.
                    _blockedHosts[host] = DateTimeOffset.UtcNow.Add(_blockDuration);
                    HostBlocked?.Invoke(this, host);
                    response.Dispose();
                    throw new HostBlockedException("Serwer IPTV odrzucił zapytanie (403). Wstrzymano dalsze odpytywanie tego serwera. Zmień adres IP lub włącz proxy.");
                }

                if (status == 401)
                {
                    response.Dispose();
                    throw new IptvAuthException("Błąd autoryzacji (401): sprawdź adres serwera, login i hasło.");
                }

                // Cacheable successful GETs are buffered and replaced by a clone; every other
                // response is returned with its stream untouched.
                if (isGet && response.IsSuccessStatusCode && ShouldCache(uri))
                {
                    return await CacheAndCloneAsync(cacheKey, uri, response, cancellationToken);
                }

                return response;
            }
        }
        finally
        {
            _concurrency.Release();
        }
    }

    /// <summary>
    /// Example: if the previous request started 100 ms ago and _minDelay is 350 ms, this waits 250
    /// ms. The gate stays held during the wait, so queued callers start at least _minDelay apart;
    /// with a zero delay it only records the time.
    /// </summary>
    private async Task EnforceDelayAsync(CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            var elapsed = DateTimeOffset.UtcNow - _lastRequestUtc;
            if (elapsed < _minDelay)
            {
                await Task.Delay(_minDelay - elapsed, token);
            }

            _lastRequestUtc = DateTimeOffset.UtcNow;
        }
        finally
        {
            _gate.Release();
        }
    }

    private static TimeSpan ComputeRetryDelay(HttpResponseMessage response, int attempt)
    {
        // A positive Retry-After delta wins; the date form has no Delta and falls back to
        // 2^(attempt-1) seconds.
        var retryAfter = response.Headers.RetryAfter?.Delta;
        if (retryAfter is { } delta && delta > TimeSpan.Zero)
        {
            return delta;
        }

        return TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
    }

    private static bool NeedsShortTimeout(Uri uri) =>
        uri.AbsolutePath.EndsWith("player_api.php", StringComparison.OrdinalIgnoreCase);

    private static bool ShouldCache(Uri uri) =>
        uri.AbsolutePath.EndsWith("player_api.php", StringComparison.OrdinalIgnoreCase)
        || uri.AbsolutePath.EndsWith("get.php", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// get.php results are kept 10 minutes and player_api.php results 60 seconds.
    /// </summary>
    private static TimeSpan CacheTtl(Uri uri) =>
        uri.AbsolutePath.EndsWith("get.php", StringComparison.OrdinalIgnoreCase)
            ? TimeSpan.FromMinutes(10)
            : TimeSpan.FromSeconds(60);

    /// <summary>
    /// Reads the whole body, stores it if small enough, disposes the original and returns a new
    /// response with the same status, body and Content-Type; other headers from the original are
    /// not carried over.
    /// </summary>
    private async Task<HttpResponseMessage> CacheAndCloneAsync(
        string key, Uri uri, HttpResponseMessage response, CancellationToken token)
    {
        var bytes = await response.Content.ReadAsByteArrayAsync(token);
        var mediaType = response.Content.Headers.ContentType?.ToString();

        if (bytes.Length <= MaxCacheBytes)
        {
            _cache[key] = new CachedResponse(response.StatusCode, bytes, mediaType, DateTimeOffset.UtcNow.Add(CacheTtl(uri)));
        }

        var status = response.StatusCode;
        var requestMessage = response.RequestMessage;
        response.Dispose();

        var clone = new HttpResponseMessage(status)
        {
            Content = new ByteArrayContent(bytes),
            RequestMessage = requestMessage
        };
        if (mediaType is not null)
        {
            clone.Content.Headers.TryAddWithoutValidation("Content-Type", mediaType);
        }

        return clone;
    }

    private static string RedactUri(Uri uri) => uri.Scheme + "://" + uri.Host + uri.AbsolutePath;

    private sealed record CachedResponse(HttpStatusCode Status, byte[] Body, string? MediaType, DateTimeOffset Expires)
    {
        /// <summary>
        /// Each cache hit gets its own response object, tied to the current request rather than the
        /// one that filled the cache.
        /// </summary>
        public HttpResponseMessage ToResponse(HttpRequestMessage request)
        {
            var response = new HttpResponseMessage(Status)
            {
                Content = new ByteArrayContent(Body),
                RequestMessage = request
            };
            if (MediaType is not null)
            {
                response.Content.Headers.TryAddWithoutValidation("Content-Type", MediaType);
            }

            return response;
        }
    }
}
