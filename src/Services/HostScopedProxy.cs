/*
 * Acts as the proxy for an HTTP handler: only requests whose host equals the configured IPTV host
 * go through the configured proxy, and all others go direct. Update replaces the proxy address,
 * login and host under one lock. GetProxy, IsBypassed and GetCredential read them under that same
 * lock, so a change applies to later requests without replacing the handler.
 */
using System;
using System.Net;
using IptvWpf.Models;

namespace IptvWpf.Services;

/// <summary>
/// Kieruje przez proxy tylko ruch do serwera IPTV z konfiguracji — reszta (np. check IP) idzie bezpośrednio.
/// </summary>
public sealed class HostScopedProxy : IWebProxy, ICredentials
{
    private readonly object _sync = new();
    private Uri? _proxyUri;
    private ICredentials? _credentials;
    private string? _iptvHost;

    /// <summary>
    /// The handler reads this once, at its first request, so it gets the proxy itself, which hands
    /// out the login of the latest Update.
    /// </summary>
    public ICredentials? Credentials
    {
        get => this;
        set { lock (_sync) _credentials = value; }
    }

    public NetworkCredential? GetCredential(Uri uri, string authType)
    {
        lock (_sync) return _credentials?.GetCredential(uri, authType);
    }

    public void Update(ProxySettings? settings, string? iptvHost)
    {
        lock (_sync)
        {
            _iptvHost = NormalizeHost(iptvHost);
            // The host is stored even when proxying is off; unusable or null settings clear both
            // proxy and login, so every request goes direct.
            if (settings is null || !settings.IsUsable)
            {
                _proxyUri = null;
                _credentials = null;
                return;
            }

            var scheme = settings.Type == ProxyType.Socks5 ? "socks5" : "http";
            // Socks5 maps to the socks5 scheme; any other type is treated as an HTTP proxy.
            _proxyUri = new Uri($"{scheme}://{settings.Host}:{settings.Port}");
            _credentials = settings.HasCredentials
                ? new NetworkCredential(settings.Username, settings.Password)
                : null;
        }
    }

    public Uri? GetProxy(Uri destination)
    {
        lock (_sync)
        {
            if (_proxyUri is null || _iptvHost is null)
            {
                return null;
            }

            return HostMatches(destination) ? _proxyUri : null;
        }
    }

    public bool IsBypassed(Uri host)
    {
        lock (_sync)
        {
            if (_proxyUri is null || _iptvHost is null)
            {
                return true;
            }

            return !HostMatches(host);
        }
    }

    private bool HostMatches(Uri uri)
    {
        // Compares hosts only, so a different port or scheme on the same host still goes through
        // the proxy.
        var host = NormalizeHost(uri.Host);
        return host is not null && string.Equals(host, _iptvHost, StringComparison.OrdinalIgnoreCase);
    }

    private static string? NormalizeHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return null;
        }

        var trimmed = host.Trim();
        if (trimmed.Contains("://", StringComparison.Ordinal) && Uri.TryCreate(trimmed, UriKind.Absolute, out var full))
        {
            return full.Host.ToLowerInvariant();
        }

        return trimmed.TrimEnd('/').ToLowerInvariant();
    }
}
