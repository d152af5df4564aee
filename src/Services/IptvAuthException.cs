/*
 * Request exception fixed to HTTP 401 Unauthorized, built from a message only.
 */
using System.Net;
using System.Net.Http;

namespace IptvWpf.Services;

/// <summary>401 — odmowa autoryzacji przez serwer.</summary>
public sealed class IptvAuthException : HttpRequestException
{
    public IptvAuthException(string message)
        : base(message, null, HttpStatusCode.Unauthorized)
    {
    }
}
