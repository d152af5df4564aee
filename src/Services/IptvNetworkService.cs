/*
 * Builds the app's HttpClient on a pipeline handler over a SocketsHttpHandler whose proxy is one
 * shared HostScopedProxy. Proxy settings are applied to that proxy, to the most recently created
 * pipeline and to the player's proxy URL. HTTP proxies are handed to the player directly, while
 * SOCKS5 proxies go through a local HTTP-to-SOCKS bridge whose port forms the URL. A diagnostic
 * compares a direct probe with a probe through the given settings, using short-lived clients that
 * leave the shared proxy untouched. HostBlocked events from the pipeline are re-raised from this
 * service.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using IptvWpf.Models;

namespace IptvWpf.Services;

/// <summary>
/// Tworzy HttpClient-y kanału Xtream oraz zarządza warstwą proxy (HTTP/SOCKS).
/// </summary>
public sealed class IptvNetworkService
{
    private readonly IAppLogger _logger;
    /// <summary>
    /// Shared by every client built here, so ApplyProxySettings reaches them without rebuilding any
    /// client.
    /// </summary>
    private readonly HostScopedProxy _proxy = new();
    private readonly SocksHttpBridge _bridge;
    /// <summary>
    /// Only the last created pipeline is kept, so ReconfigureForProxy reaches that one alone.
    /// </summary>
    private IptvPipelineHandler? _pipeline;
    private string? _iptvHost;

    public IptvNetworkService(IAppLogger logger)
    {
        _logger = logger;
        _bridge = new SocksHttpBridge(logger);
    }

    /// <summary>
    /// Null when proxying is off or the bridge returned no port.
    /// </summary>
    public string? MpvHttpProxyUrl { get; private set; }

    public event EventHandler<string>? HostBlocked;

    public HttpClient CreateAppClient(string userAgent, TimeSpan timeout)
    {
        var pipeline = new IptvPipelineHandler(
            new SocketsHttpHandler
            {
                Proxy = _proxy,
                UseProxy = true,
                AllowAutoRedirect = true,
                ConnectTimeout = TimeSpan.FromSeconds(15),
                // Świeże połączenia — proxy często zamykają keep-alive ("Unable to read data").
                PooledConnectionLifetime = TimeSpan.FromSeconds(30),
                AutomaticDecompression = DecompressionMethods.All
            },
            _logger,
            2);

        // Re-raised with this service as sender, so subscribers never need the pipeline itself.
        pipeline.HostBlocked += (_, host) => HostBlocked?.Invoke(this, host);
        _pipeline = pipeline;

        var client = new HttpClient(pipeline)
        {
            Timeout = timeout
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        return client;
    }

    public void ApplyProxySettings(ProxySettings settings, string? iptvHostOrUrl)
    {
        // Runs before Update so the proxy scopes to the new host; a blank value yields an empty
        // string, which HostScopedProxy treats as no host, so nothing is proxied.
        _iptvHost = ExtractHost(iptvHostOrUrl);
        _proxy.Update(settings, _iptvHost);

        _pipeline?.ReconfigureForProxy(settings.IsUsable);

        if (settings.IsUsable)
        {
            if (settings.Type == ProxyType.Http)
            {
                // Switching to HTTP stops any bridge started for an earlier SOCKS5 setting.
                _bridge.Stop();
                MpvHttpProxyUrl = BuildHttpProxyUrl(settings);
            }
            else
            {
                // SOCKS5: lokalny most HTTP→SOCKS dla .NET i mpv
                var port = _bridge.Start(settings);
                // A port of 0 or less means the bridge did not start, so the player gets no proxy.
                MpvHttpProxyUrl = port > 0 ? $"http://127.0.0.1:{port}" : null;
            }
        }
        else
        {
            _bridge.Stop();
            MpvHttpProxyUrl = null;
        }

        // Logs only whether a player proxy is set, not the URL, which can carry the login.
        _logger.LogInfo($"Proxy applied: enabled={settings.Enabled}, type={settings.Type}, mpvProxy={(MpvHttpProxyUrl is null ? "none" : "set")}");
    }

    public async Task<ProxyDiagnosticResult> TestAsync(ProxySettings settings, Uri probeUri, CancellationToken cancellationToken = default)
    {
        // The direct probe always runs, even with proxying disabled.
        var result = new ProxyDiagnosticResult
        {
            DirectStatus = await ProbeAsync(probeUri, proxy: null, cancellationToken).ConfigureAwait(false)
        };

        string? proxyStatus = null;
        if (settings.IsUsable)
        {
            var webProxy = BuildWebProxy(settings);
            result.ProxyStatus = await ProbeAsync(probeUri, webProxy, cancellationToken).ConfigureAwait(false);
            result.OutboundIp = await ProbeOutboundIpAsync(webProxy, cancellationToken).ConfigureAwait(false);
            proxyStatus = result.ProxyStatus;
        }
        else
        {
            result.ProxyStatus = "proxy wyłączone lub niepełne";
        }

        result.Message = BuildMessage(result.DirectStatus, proxyStatus);
        // A 401 counts as success because the server answered through the proxy and only the login
        // was refused; with unusable settings proxyStatus stays null, so Success is false.
        result.Success = proxyStatus is not null &&
                         (proxyStatus.StartsWith("200", StringComparison.Ordinal) ||
                          proxyStatus.StartsWith("401", StringComparison.Ordinal));
        return result;
    }

    private async Task<string> ProbeAsync(Uri uri, IWebProxy? proxy, CancellationToken cancellationToken)
    {
        // The direct probe sets UseProxy to false so no proxy applies; redirects are off, so the
        // first status code is reported as is.
        using var handler = new SocketsHttpHandler
        {
            Proxy = proxy,
            UseProxy = proxy is not null,
            ConnectTimeout = TimeSpan.FromSeconds(12),
            AllowAutoRedirect = false
        };

        using var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("CrazyIPTV-Windows/0.4.42");

        try
        {
            // Only headers are awaited; the result reads like "403 Forbidden".
            using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            return $"{(int)response.StatusCode} {response.StatusCode}";
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached when the caller's token is not cancelled, meaning the 15-second client
            // timeout fired; a real cancellation propagates.
            return "timeout";
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogError($"Proxy probe failed: {uri.Scheme}://{uri.Host}{uri.AbsolutePath}", ex);
            return "błąd połączenia";
        }
    }

    private async Task<string> ProbeOutboundIpAsync(IWebProxy proxy, CancellationToken cancellationToken)
    {
        using var handler = new SocketsHttpHandler
        {
            Proxy = proxy,
            UseProxy = true,
            ConnectTimeout = TimeSpan.FromSeconds(12)
        };

        using var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("curl/8.0");

        try
        {
            // Plain-text address returned by a public echo service as seen from the proxy's exit;
            // any failure gives a placeholder string.
            var ip = await client.GetStringAsync("https://ifconfig.me/ip", cancellationToken).ConfigureAwait(false);
            return ip.Trim();
        }
        catch when (!cancellationToken.IsCancellationRequested)
        {
            return "nieznane";
        }
    }

    /// <summary>
    /// Unlike HostScopedProxy, this proxy covers every destination, including the IP check.
    /// </summary>
    private static IWebProxy BuildWebProxy(ProxySettings settings)
    {
        var scheme = settings.Type == ProxyType.Socks5 ? "socks5" : "http";
        var uri = new Uri($"{scheme}://{settings.Host}:{settings.Port}");
        var proxy = new WebProxy(uri);
        if (settings.HasCredentials)
        {
            proxy.Credentials = new NetworkCredential(settings.Username, settings.Password);
        }

        return proxy;
    }

    private static string BuildHttpProxyUrl(ProxySettings settings)
    {
        if (settings.HasCredentials)
        {
            // Escaped so that ':' or '@' in the login don't break the URL.
            var user = Uri.EscapeDataString(settings.Username);
            var pass = Uri.EscapeDataString(settings.Password);
            return $"http://{user}:{pass}@{settings.Host}:{settings.Port}";
        }

        return $"http://{settings.Host}:{settings.Port}";
    }

    private static string BuildMessage(string directStatus, string? proxyStatus)
    {
        // Only a 403 counts as a direct failure for the combined hint.
        var directFailed = directStatus.StartsWith("403", StringComparison.Ordinal);
        var proxyOk = proxyStatus is not null &&
                      (proxyStatus.StartsWith("200", StringComparison.Ordinal) ||
                       proxyStatus.StartsWith("401", StringComparison.Ordinal));

        if (directFailed && proxyOk)
        {
            return "Serwer odpowiada inaczej przez proxy; prawdopodobnie problem dotyczy adresu IP lub limitu połączeń.";
        }

        if (proxyStatus is null)
        {
            return $"Bez proxy: {directStatus}.";
        }

        return $"Bez proxy: {directStatus}. Przez proxy: {proxyStatus}.";
    }

    private static string? ExtractHost(string? hostOrUrl)
    {
        if (string.IsNullOrWhiteSpace(hostOrUrl))
        {
            return string.Empty;
        }

        var trimmed = hostOrUrl.Trim();
        // A bare "host:port/path" gets a scheme so Uri can parse it, and only the host part is
        // returned; unparseable input comes back trimmed.
        if (!trimmed.Contains("://", StringComparison.Ordinal))
        {
            trimmed = "http://" + trimmed;
        }

        return Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            ? uri.Host
            : hostOrUrl.Trim();
    }
}
