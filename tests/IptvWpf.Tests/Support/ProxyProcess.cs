using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace IptvWpf.Tests.Support;

/// <summary>
/// A proxy server from the system packages (microsocks for SOCKS5, tinyproxy for HTTP), run on a
/// free 127.0.0.1 port until stopped.
/// </summary>
public sealed class ProxyProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();
    private readonly string? _tempDir;

    private ProxyProcess(Process process, int port, string? tempDir)
    {
        _process = process;
        Port = port;
        _tempDir = tempDir;
    }

    public int Port { get; }

    public static Task<ProxyProcess> StartSocksAsync(string? user = null, string? password = null)
    {
        var port = FreePort();
        var args = new List<string> { "-i", "127.0.0.1", "-p", port.ToString() };
        if (user is not null)
        {
            // A user without a password still passes -P, with an empty value.
            args.AddRange(["-u", user, "-P", password ?? string.Empty]);
        }

        return StartAsync("microsocks", args, port, null);
    }

    /// <summary>
    /// tinyproxy with a login; CONNECT is allowed to port 1 only, so no tunnel to an outside host
    /// (such as an https address lookup) opens.
    /// </summary>
    public static Task<ProxyProcess> StartHttpAsync(string user, string password)
    {
        var port = FreePort();
        var dir = Directory.CreateTempSubdirectory("tinyproxy-").FullName;
        var config = Path.Combine(dir, "tinyproxy.conf");
        // User and password are written unquoted on one line, so each must be a single word
        // without spaces or line breaks.
        File.WriteAllText(config, $"Port {port}\nListen 127.0.0.1\nAllow 127.0.0.1\nConnectPort 1\nBasicAuth {user} {password}\n");
        // -d keeps tinyproxy in the foreground, so the process started here is the one that is
        // watched and killed.
        return StartAsync("tinyproxy", ["-d", "-c", config], port, dir);
    }

    /// <summary>A 127.0.0.1 port nothing listens on right now.</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The listener is stopped so the proxy can bind the port itself; nothing holds the port
        // between this return and the proxy starting.
        listener.Stop();
        return port;
    }

    private static async Task<ProxyProcess> StartAsync(string name, IEnumerable<string> args, int port, string? tempDir)
    {
        // PATH is split on ':' and /usr/sbin is searched after it even when PATH lacks it; the
        // first existing file wins.
        var path = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(':')
            .Append("/usr/sbin")
            .Select(dir => Path.Combine(dir, name))
            .FirstOrDefault(File.Exists)
            ?? throw new InvalidOperationException($"'{name}' is not installed; the proxy tests need the Debian package that provides it.");

        var info = new ProcessStartInfo(path, args)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        var process = Process.Start(info)!;
        var proxy = new ProxyProcess(process, port, tempDir);
        // The handlers are attached before reading begins, so no early line is lost; the output is
        // kept for the startup error message.
        process.OutputDataReceived += (_, e) => proxy.Append(e.Data);
        process.ErrorDataReceived += (_, e) => proxy.Append(e.Data);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // The port is polled every 100 ms for up to 30 s.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                using var probe = new TcpClient();
                await probe.ConnectAsync(IPAddress.Loopback, port);
                return proxy;
            }
            catch (SocketException) when (!process.HasExited && DateTime.UtcNow < deadline)
            {
                await Task.Delay(100);
            }
            catch (SocketException)
            {
                // Dispose kills the proxy and removes its temporary folder before the error is
                // raised.
                proxy.Dispose();
                throw new InvalidOperationException($"'{name}' did not listen on 127.0.0.1:{port}: {proxy._output}");
            }
        }
    }

    private void Append(string? line)
    {
        // Output and error lines arrive on separate threads, so appends are serialised.
        lock (_output) _output.AppendLine(line);
    }

    /// <summary>Kills the proxy and waits for it to end; safe to call twice.</summary>
    public void Stop()
    {
        // HasExited, Kill and WaitForExit raise InvalidOperationException when no process is left
        // to act on; ignoring it lets Stop run more than once.
        try
        {
            if (!_process.HasExited)
            {
                _process.Kill(entireProcessTree: true);
            }

            // Waits up to 15 s; a timeout is not treated as an error.
            _process.WaitForExit(15000);
        }
        catch (InvalidOperationException)
        {
        }
    }

    public void Dispose()
    {
        Stop();
        _process.Dispose();
        // Only tinyproxy has a folder; it is deleted after the process has ended.
        if (_tempDir is not null && Directory.Exists(_tempDir))
        {
            Directory.Delete(_tempDir, recursive: true);
        }
    }
}
