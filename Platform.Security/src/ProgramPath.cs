using Platform.Core.Software.Uninstaller;

namespace Platform.Security;

/// <summary>
/// The program a service ImagePath, a ServiceDll value or a task's command runs.
/// </summary>
public static class ProgramPath
{
    /// <summary>
    /// The program path, or null when the command names none. Variables are expanded and quotes,
    /// arguments and the native "\??\" prefix dropped; "\SystemRoot\…" and relative paths such as
    /// "system32\…" are rooted at the Windows folder, and a bare file name at its System32 folder.
    /// </summary>
    public static string? Extract(string? command, string windowsDir)
    {
        var target = Footprints.CommandTarget(command)?.Trim();
        if (string.IsNullOrEmpty(target))
        {
            return null;
        }
        if (target.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
        {
            return Path.Combine(windowsDir, target[@"\SystemRoot\".Length..]);
        }
        if (Path.IsPathRooted(target))
        {
            return target;
        }
        return target.Contains('\\')
            ? Path.Combine(windowsDir, target)
            : Path.Combine(windowsDir, "System32", target);
    }
}
