/*
 * Request exception fixed to HTTP 429 Too Many Requests, built from a message only.
 */
using System.Net;
using System.Net.Http;

namespace IptvWpf.Services;

/// <summary>429 — serwer ogranicza liczbę żądań.</summary>
public sealed class RateLimitedException : HttpRequestException
{
    public RateLimitedException(string message)
        : base(message, null, HttpStatusCode.TooManyRequests)
    {
    }
}
