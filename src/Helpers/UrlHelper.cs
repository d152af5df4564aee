namespace IptvWpf.Helpers;

/// <summary>
/// Normalizes the server, guide and portal addresses the user types in.
/// </summary>
public static class UrlHelper
{
    /// <summary>
    /// Trims, adds "http://" when the scheme is missing and drops the trailing "/". Blank text, or
    /// text that is not an absolute http(s) address, gives the fallback (or empty).
    /// </summary>
    public static string NormalizeAbsoluteUrl(string? url, string? fallback = null)
    {
        var value = url?.Trim() ?? string.Empty;
        if (value.Length == 0)
        {
            return fallback ?? string.Empty;
        }

        if (!value.Contains("://", StringComparison.Ordinal))
        {
            value = "http://" + value;
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
            string.IsNullOrWhiteSpace(uri.Host))
        {
            return fallback ?? string.Empty;
        }

        return value.TrimEnd('/');
    }

    public static Uri NormalizeAbsoluteUri(string? url, string fallback)
    {
        return new Uri(NormalizeAbsoluteUrl(url, fallback));
    }

    /// <summary>
    /// The path with exactly one leading "/".
    /// </summary>
    public static string NormalizePortalPath(string? path)
    {
        return "/" + (path ?? string.Empty).Trim().TrimStart('/');
    }
}
