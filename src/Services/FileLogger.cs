/*
 * Appends timestamped INFO and ERROR lines to app.log in a logs folder under the app's data
 * directory. The folder is created on construction, and writes are serialized by a lock within
 * this instance.
 */
using System.IO;

namespace IptvWpf.Services;

public sealed class FileLogger : IAppLogger
{
    private readonly string _logFilePath;
    private readonly object _sync = new();

    /// <summary>
    /// The app's data folder under LocalApplicationData; the logs and the saved settings live in it.
    /// </summary>
    public static string AppDataDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CRAZY IPTV");

    public FileLogger()
    {
        var directory = Path.Combine(AppDataDirectory, "logs");

        Directory.CreateDirectory(directory);
        _logFilePath = Path.Combine(directory, "app.log");
    }

    public void LogInfo(string message)
    {
        Write("INFO", message, null);
    }

    public void LogError(string message, Exception? exception = null)
    {
        Write("ERROR", message, exception);
    }

    private void Write(string level, string message, Exception? exception)
    {
        // Format is "[timestamp with offset] [LEVEL] message", followed by the exception's full
        // ToString on the following lines.
        var line = $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}] [{level}] {message}";
        if (exception is not null)
        {
            line += Environment.NewLine + exception;
        }

        lock (_sync)
        {
            // Opens, appends to and closes the file on each call.
            File.AppendAllText(_logFilePath, line + Environment.NewLine);
        }
    }
}
