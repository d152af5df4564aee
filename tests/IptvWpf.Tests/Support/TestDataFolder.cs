using System.Runtime.CompilerServices;

namespace IptvWpf.Tests.Support;

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a fresh temporary folder for the whole
/// test process, before any test creates a FileLogger or a ConfigService.
/// </summary>
internal static class TestDataFolder
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "app-tests-" + Guid.NewGuid().ToString("N"));

#pragma warning disable CA2255 // The test process is the only user of this module.
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void Initialize()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
        };
    }
}
