/*
 * Two enumerations: the proxy protocol and the stream format. Only ProxyType is read from and
 * written to JSON as its member name rather than as a number.
 */
using System.Text.Json.Serialization;

namespace IptvWpf.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ProxyType
{
    Http = 0,
    Socks5 = 1,
}

public enum StreamFormat
{
    Ts,
    Hls,
}
