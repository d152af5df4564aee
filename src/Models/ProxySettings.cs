/*
 * Proxy settings copied out of AppConfig by FromConfig, with Clone returning a separate copy.
 */
namespace IptvWpf.Models;

public sealed class ProxySettings
{
    public bool Enabled { get; set; }
    public ProxyType Type { get; set; } = ProxyType.Socks5;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// Only Username is checked, so a username with a blank password still counts as having
    /// credentials.
    /// </summary>
    public bool HasCredentials => !string.IsNullOrWhiteSpace(Username);

    /// <summary>
    /// Requires the proxy to be enabled, a non-blank host and a port from 1 to 65535; a default
    /// Port of 0 fails, as does 65536.
    /// </summary>
    public bool IsUsable => Enabled && !string.IsNullOrWhiteSpace(Host) && Port is > 0 and <= 65535;

    public static ProxySettings FromConfig(AppConfig config)
    {
        return new ProxySettings
        {
            Enabled = config.ProxyEnabled,
            Type = config.ProxyType,
            Host = config.ProxyHost,
            Port = config.ProxyPort,
            Username = config.ProxyUsername,
            Password = config.ProxyPassword
        };
    }

    public ProxySettings Clone() => new()
    {
        Enabled = Enabled,
        Type = Type,
        Host = Host,
        Port = Port,
        Username = Username,
        Password = Password
    };
}
