using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using IptvWpf.Models;

namespace IptvWpf.Services;

/// <summary>
/// Lokaler HTTP‑CONNECT → SOCKS5-Proxy. SocketsHttpHandler kann nativ nur
/// HTTP/HTTPS‑Proxies (kein SOCKS). Diese kleine Bridge lauscht auf
/// 127.0.0.1 und leitet jede Verbindung über den SOCKS5‑Upstream weiter
/// (inkl. optionaler User/Pass‑Authentifizierung).
///
/// Rückgabe von <see cref="Start"/>: der lokale Port, auf den der HttpClient
/// als HTTP-Proxy zeigen muss.
/// </summary>
public sealed class SocksHttpBridge
{
    /// <summary>
    /// Local HTTP proxy that forwards each client connection through one SOCKS5 upstream;
    /// HttpClient points at the returned port because SocketsHttpHandler has no SOCKS support of
    /// its own here.
    /// </summary>
    private readonly IAppLogger _logger;
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private ProxySettings? _settings;
    private int _port;
    private readonly object _sync = new();

    public SocksHttpBridge(IAppLogger logger) => _logger = logger;

    /// <summary>
    /// Restarts the bridge on every call: the previous listener is stopped first, and a fresh
    /// loopback port is chosen by the OS, so callers must re-read the returned port each time.
    /// </summary>
    public int Start(ProxySettings settings)
    {
        lock (_sync)
        {
            StopNoLock();
            // Settings are cloned so later edits by the caller do not change in-flight
            // connections.
            _settings = settings.Clone();
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            _port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            var listener = _listener;
            // The listener and token are captured into locals so that a later Start/Stop, which
            // nulls the fields, cannot swap them under the running loop.
            _ = Task.Run(() => AcceptLoopAsync(listener, token), token);
            _logger.LogInfo($"SOCKS->HTTP bridge listening on 127.0.0.1:{_port}");
            return _port;
        }
    }

    public void Stop()
    {
        lock (_sync) StopNoLock();
    }

    /// <summary>
    /// Caller must hold _sync. Cancel comes before Stop so pending accepts and pumps end; _port
    /// returns to 0 as the stopped marker.
    /// </summary>
    private void StopNoLock()
    {
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        _cts?.Dispose();
        _cts = null;
        _listener = null;
        _port = 0;
    }

    /// <summary>
    /// Any accept failure, including cancellation or listener stop, ends the loop; each client runs
    /// on its own task with the shared token.
    /// </summary>
    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(token);
            }
            catch
            {
                break;
            }
            _ = Task.Run(() => HandleClientAsync(client, token), token);
        }
    }

    /// <summary>
    /// Handles one proxied request. Every failure closes the client silently, with no HTTP error
    /// response sent.
    /// </summary>
    private async Task HandleClientAsync(TcpClient client, CancellationToken token)
    {
        using (client)
        {
            try
            {
                client.NoDelay = true;
                var stream = client.GetStream();
                var (method, target, headBlock, bodyStart) = await ReadHttpRequestHeadAsync(stream, token);
                // A malformed or oversized request head ends the connection without reply.
                if (method == null || target == null) return;

                bool isConnect = string.Equals(method, "CONNECT", StringComparison.OrdinalIgnoreCase);
                string targetHost;
                int targetPort;
                if (isConnect)
                {
                    (targetHost, targetPort) = ParseHostPort(target, 443);
                }
                else if (Uri.TryCreate(target, UriKind.Absolute, out var uri))
                {
                    targetHost = uri.Host;
                    targetPort = uri.IsDefaultPort ? (uri.Scheme == Uri.UriSchemeHttps ? 443 : 80) : uri.Port;
                }
                else
                {
                    return;
                }

                // Settings are read once, so a concurrent Stop/Start cannot change them
                // mid-connection.
                var settings = _settings;
                if (settings == null) return;

                using var upstreamClient = new TcpClient { NoDelay = true };
                await upstreamClient.ConnectAsync(settings.Host, settings.Port, token);
                var upstream = upstreamClient.GetStream();

                // On a rejected handshake the client gets no response; the connection just closes.
                if (!await Socks5HandshakeAsync(upstream, settings, targetHost, targetPort, token))
                    return;

                // CONNECT callers expect a 200 before tunnelling; plain HTTP requests are instead
                // replayed to the origin with the path-only form.
                if (isConnect)
                {
                    var ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n");
                    await stream.WriteAsync(ok, token);
                }
                else
                {
                    var rewritten = RebuildOriginRequest(method, target, headBlock);
                    await upstream.WriteAsync(rewritten, token);
                    await upstream.WriteAsync(bodyStart, token);
                }

                await PumpAsync(stream, upstream, token);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Reads until the blank line ending the header block and returns the start line's method and
    /// target, with the bytes read past the header (the start of a body). Gives up once more than
    /// 64 KiB has been buffered without a header end.
    /// </summary>
    private static async Task<(string? method, string? target, string headBlock, byte[] bodyStart)> ReadHttpRequestHeadAsync(
        NetworkStream stream, CancellationToken token)
    {
        var buffer = new byte[8192];
        using var ms = new MemoryStream();
        do
        {
            int read = await stream.ReadAsync(buffer.AsMemory(), token);
            if (read <= 0) break;
            ms.Write(buffer, 0, read);
            // Bis zur ersten empfangenen Anfrage (CONNECT oder GET etc.).
            var data = Encoding.ASCII.GetString(ms.GetBuffer(), 0, (int)ms.Length);
            int headerEnd = data.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (headerEnd >= 0)
            {
                var head = data.Substring(0, headerEnd);
                int firstNewline = head.IndexOf("\r\n", StringComparison.Ordinal);
                var startLine = firstNewline >= 0 ? head.Substring(0, firstNewline) : head;
                var parts = startLine.Split(' ');
                var bodyStart = ms.GetBuffer()[(headerEnd + 4)..(int)ms.Length];
                if (parts.Length < 2)
                    return (null, null, head, bodyStart);
                return (parts[0], parts[1], head, bodyStart);
            }
        } while (ms.Length <= 65536);
        return (null, null, string.Empty, []);
    }

    private static byte[] RebuildOriginRequest(string method, string absoluteTarget, string headBlock)
    {
        // absoluteTarget ist die volle URL (z. B. http://example.com/path).
        // Beim Weiterreichen via SOCKS reichen wir den Origin-Form-Pfad weiter.
        var originPath = absoluteTarget;
        if (Uri.TryCreate(absoluteTarget, UriKind.Absolute, out var uri))
            originPath = uri.PathAndQuery;

        var sb = new StringBuilder();
        sb.Append(method).Append(' ').Append(originPath).Append(" HTTP/1.1\r\n");
        // Header des Client durchreichen, hop-by-hop Header filtern.
        var lines = headBlock.Split("\r\n");
        // Index 0 is the original start line, which was replaced above.
        for (int i = 1; i < lines.Length; i++)
        {
            var line = lines[i];
            if (line.Length == 0) continue;
            if (line.StartsWith("Proxy-Connection", StringComparison.OrdinalIgnoreCase)) continue;
            if (line.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase)) continue;
            sb.Append(line).Append("\r\n");
        }
        // Only this request is rewritten; the origin closes after it, so the client sends its next
        // request on a new connection, which may be for another origin.
        sb.Append("Connection: close\r\n");
        sb.Append("\r\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Splits at the last colon, so "host:8443" gives port 8443 and a string without a numeric
    /// suffix keeps the default. A leading colon (index 0) is not treated as a separator.
    /// </summary>
    private static (string host, int port) ParseHostPort(string authority, int defaultPort)
    {
        int colon = authority.LastIndexOf(':');
        if (colon > 0 && int.TryParse(authority[(colon + 1)..], out var port))
            return (authority[..colon], port);
        return (authority, defaultPort);
    }

    /// <summary>
    /// Performs the SOCKS5 greeting, optional username/password sub-negotiation, then CONNECT by
    /// domain name. Returns false on any protocol mismatch or early stream end.
    /// </summary>
    private static async Task<bool> Socks5HandshakeAsync(
        NetworkStream s, ProxySettings settings, string host, int port, CancellationToken token)
    {
        bool useAuth = settings.HasCredentials;
        // Greeting
        byte[] greeting = useAuth ? new byte[] { 0x05, 0x02, 0x00, 0x02 }
                                  : new byte[] { 0x05, 0x01, 0x00 };
        await s.WriteAsync(greeting, token);
        var resp = new byte[2];
        if (!await ReadExactAsync(s, resp, token) || resp[0] != 0x05) return false;
        var method = resp[1];
        // 0x02 is username/password; it is accepted only if credentials were offered in the
        // greeting.
        if (method == 0x02)
        {
            if (!useAuth) return false;
            var userBytes = Encoding.UTF8.GetBytes(settings.Username);
            var passBytes = Encoding.UTF8.GetBytes(settings.Password);
            // Each length is stored in one byte, so usernames or passwords longer than 255 UTF-8
            // bytes are truncated in the length field.
            var auth = new byte[3 + userBytes.Length + passBytes.Length];
            auth[0] = 0x01;
            auth[1] = (byte)userBytes.Length;
            Array.Copy(userBytes, 0, auth, 2, userBytes.Length);
            auth[2 + userBytes.Length] = (byte)passBytes.Length;
            Array.Copy(passBytes, 0, auth, 3 + userBytes.Length, passBytes.Length);
            await s.WriteAsync(auth, token);
            var authResp = new byte[2];
            if (!await ReadExactAsync(s, authResp, token) || authResp[1] != 0x00) return false;
        }
        else if (method != 0x00)
        {
            return false;
        }

        // CONNECT request: VER CMD RSV ATYP ADDR PORT
        var hostBytes = Encoding.ASCII.GetBytes(host);
        var request = new byte[7 + hostBytes.Length];
        request[0] = 0x05;
        request[1] = 0x01;
        request[2] = 0x00;
        // ATYP 0x03 means the host is sent as a length-prefixed name and the proxy resolves it.
        request[3] = 0x03;
        request[4] = (byte)hostBytes.Length;
        Array.Copy(hostBytes, 0, request, 5, hostBytes.Length);
        // Port is big-endian: 443 becomes 0x01 0xBB.
        request[5 + hostBytes.Length] = (byte)(port >> 8);
        request[6 + hostBytes.Length] = (byte)(port & 0xff);
        await s.WriteAsync(request, token);
        var head = new byte[4];
        if (!await ReadExactAsync(s, head, token) || head[1] != 0x00) return false;
        // The reply's bound address is read and discarded so the stream is positioned at tunnel
        // data: 4 bytes for IPv4, 16 for IPv6, or a length byte plus the name for a domain.
        int addrLen = head[3] switch
        {
            0x01 => 4,
            0x04 => 16,
            _ => 0
        };
        if (head[3] == 0x03)
        {
            var lenByte = new byte[1];
            if (!await ReadExactAsync(s, lenByte, token)) return false;
            addrLen = lenByte[0];
        }
        var rest = new byte[addrLen + 2];
        return await ReadExactAsync(s, rest, token);
    }

    /// <summary>
    /// Loops because a single read may return fewer bytes than requested; returns false if the peer
    /// closes first.
    /// </summary>
    private static async Task<bool> ReadExactAsync(NetworkStream s, byte[] buffer, CancellationToken token)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            int r = await s.ReadAsync(buffer.AsMemory(offset), token);
            if (r <= 0) return false;
            offset += r;
        }
        return true;
    }

    /// <summary>
    /// Returns as soon as either direction ends, and the caller then disposes both sockets, which
    /// stops the other copy.
    /// </summary>
    private static async Task PumpAsync(NetworkStream client, NetworkStream upstream, CancellationToken token)
    {
        var t1 = CopyAsync(client, upstream, token);
        var t2 = CopyAsync(upstream, client, token);
        await Task.WhenAny(t1, t2);
    }

    private static async Task CopyAsync(NetworkStream from, NetworkStream to, CancellationToken token)
    {
        var buffer = new byte[16384];
        try
        {
            int read;
            while ((read = await from.ReadAsync(buffer.AsMemory(), token)) > 0)
                await to.WriteAsync(buffer.AsMemory(0, read), token);
        }
        catch
        {
        }
    }
}
