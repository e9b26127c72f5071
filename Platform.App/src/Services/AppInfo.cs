using System.IO;
using System.Reflection;

namespace Platform.App.Services;

// The bits the About box reads, pulled out of MainWindow so the window is mostly layout.
public static class AppInfo
{
    // `WIP_DATA_DIR` lets verification use an isolated database.
    public static string DataDirectory => Environment.GetEnvironmentVariable("WIP_DATA_DIR") is { Length: > 0 } dir
                                          ? dir
                                          : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WindowsPlatform");

    /// <summary>
    /// The text after '+' is dropped, so "1.2.3+abc" shows as "1.2.3"; with no attribute it falls
    /// back to "0.0.0".
    /// </summary>
    public static string Version => Assembly.GetExecutingAssembly()
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? "0.0.0";

    public static string ProductName => Assembly.GetExecutingAssembly()
        .GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? "Argus Nexus";
}
