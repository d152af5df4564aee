using System.Net;
using System.Net.Http;

namespace IptvWpf.Services;

/// <summary>
/// Serwer zablokował bieżący adres — wymaga nowego proxy / IP.
/// </summary>
public sealed class HostBlockedException : HttpRequestException
{
    public HostBlockedException(string message)
        : base(message, null, HttpStatusCode.Forbidden)
    {
    }
}
