namespace IptvWpf.Services;

/// <summary>
/// Wynik porównania połączeń bez proxy i przez skonfigurowane proxy.
/// </summary>
public sealed class ProxyDiagnosticResult
{
    public bool Success
    {
        get;
        set;
    }

    public string DirectStatus
    {
        get;
        set;
    } = "-";

    public string ProxyStatus
    {
        get;
        set;
    } = "-";

    public string OutboundIp
    {
        get;
        set;
    } = "-";

    public string Message
    {
        get;
        set;
    } = string.Empty;
}
