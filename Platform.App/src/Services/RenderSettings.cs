using System.IO;
using System.Windows.Media;
using Platform.Core.Diagnostics;

namespace Platform.App.Services;

/// <summary>
/// The rendering mode, stored as a single word in a file in the app's data folder.
/// Hardware rendering needs an exact "hardware" in the file; a missing, unreadable or
/// different value means software rendering.
/// </summary>
public static class RenderSettings
{
    /// <summary>
    /// One word per file, read whole and trimmed, so a trailing newline written by hand still
    /// counts.
    /// </summary>
    private static string FilePath => Path.Combine(AppInfo.DataDirectory, "render-mode.txt");

    /// <summary>The environment variable overrides the file in either direction.</summary>
    public static bool UseHardware
    {
        get
        {
            // Only the exact lower-case words override; any other value, or none, falls through to
            // the file.
            var forced = Environment.GetEnvironmentVariable("WIP_RENDER");
            if (forced == "hardware") return true;
            if (forced == "software") return false;
            try
            {
                // The file match ignores case, unlike the environment variable, so "Hardware" in
                // the file enables hardware.
                return File.Exists(FilePath)
                    && File.ReadAllText(FilePath).Trim()
                           .Equals("hardware", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return false; // unreadable counts as unset
            }
        }
    }

    /// <summary>
    /// May throw on IO or permission errors; callers handle that, unlike the getter.
    /// </summary>
    public static void Save(bool useHardware)
    {
        Directory.CreateDirectory(AppInfo.DataDirectory);
        File.WriteAllText(FilePath, useHardware ? "hardware" : "software");
    }

    /// <summary>
    /// Must run before any window is created, as ProcessRenderMode applies process-wide. Hardware
    /// mode leaves the WPF default untouched.
    /// </summary>
    public static void Apply()
    {
        if (!UseHardware) RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
    }
}
