using IptvStub;
using IptvWpf.Services;

namespace IptvWpf.Tests.Support;

/// <summary>
/// One stand-in server for the whole test run, started on a free 127.0.0.1 port.
/// </summary>
public static class SharedStub
{
    private static readonly Lazy<Task<StubServer>> Server = new(() => StubServer.StartAsync());

    public static Task<StubServer> GetAsync() => Server.Value;
}

/// <summary>
/// Keeps what the code under test logs, so a test can show it when it fails.
/// </summary>
public sealed class RecordingLogger : IAppLogger
{
    public List<string> Lines { get; } = new();

    public void LogInfo(string message)
    {
        lock (Lines) Lines.Add("INFO " + message);
    }

    public void LogError(string message, Exception? exception = null)
    {
        lock (Lines) Lines.Add("ERROR " + message + (exception is null ? string.Empty : " " + exception.Message));
    }
}
