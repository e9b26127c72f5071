using System.IO;

namespace Platform.Core.Storage;

/// <summary>A well-known temporary or cache folder, with how safe its contents are to clear.</summary>
public sealed record CleanupLocation(string Title, CleanupClass Class, string Explanation, string Path, bool RequiresAdmin);

/// <summary>What a location holds now. Bytes and Files count only what could be read.</summary>
public sealed record CleanupEstimate(CleanupLocation Location, bool Exists, long Bytes, long Files, bool PartiallyInaccessible);

/// <summary>
/// The known temporary and cache locations and a read-only measure of each. Nothing here deletes
/// anything.
/// </summary>
public static class CleanupClassifier
{
    /// <summary>
    /// The locations, with their environment variables expanded by <paramref name="expand"/>
    /// (the app passes <c>Environment.ExpandEnvironmentVariables</c>).
    /// </summary>
    public static IReadOnlyList<CleanupLocation> KnownLocations(Func<string, string> expand)
    {
        CleanupLocation L(string title, CleanupClass c, string why, string path, bool admin)
            => new(title, c, why, expand(path), admin);
        return new[]
        {
            L("Your temporary files", CleanupClass.SafeTemporary,
                "Scratch files programs write while they run; files still in use cannot be removed.", @"%TEMP%", false),
            L("Windows temporary files", CleanupClass.SafeTemporary,
                "Scratch files of Windows and of programs running as the system.", @"%SystemRoot%\Temp", true),
            L("Error reports", CleanupClass.SafeTemporary,
                "Crash and problem reports already prepared for sending.", @"%ProgramData%\Microsoft\Windows\WER", true),
            L("Program crash dumps", CleanupClass.SafeTemporary,
                "Memory dumps written when a program crashed.", @"%LOCALAPPDATA%\CrashDumps", false),
            L("Thumbnail cache", CleanupClass.ApplicationCache,
                "Picture previews Explorer rebuilds when they are needed.", @"%LOCALAPPDATA%\Microsoft\Windows\Explorer", false),
            L("Internet cache", CleanupClass.ApplicationCache,
                "Web content cached by Windows components.", @"%LOCALAPPDATA%\Microsoft\Windows\INetCache", false),
            L("Windows Update downloads", CleanupClass.ApplicationCache,
                "Update files already downloaded; Windows fetches them again if needed.", @"%SystemRoot%\SoftwareDistribution\Download", true),
            L("Downloads", CleanupClass.UserReview,
                "Files you downloaded. Only you can tell which are still needed.", @"%USERPROFILE%\Downloads", false),
            L("Windows component store", CleanupClass.ProtectedSystem,
                "Windows' own components. Never delete by hand; Windows cleans it up itself.", @"%SystemRoot%\WinSxS", true),
            L("Windows Installer cache", CleanupClass.ProtectedSystem,
                "Needed to repair and uninstall programs. Never delete by hand.", @"%SystemRoot%\Installer", true),
        };
    }

    /// <summary>
    /// Walks the folder and counts its files. Links are not followed; an unreadable folder is
    /// skipped and marks the estimate as partial.
    /// </summary>
    public static CleanupEstimate Measure(CleanupLocation location)
    {
        if (!Directory.Exists(location.Path))
            return new CleanupEstimate(location, false, 0, 0, false);
        long bytes = 0, files = 0;
        var partial = false;
        var options = new EnumerationOptions { RecurseSubdirectories = false, IgnoreInaccessible = false, AttributesToSkip = 0 };
        var stack = new Stack<DirectoryInfo>();
        stack.Push(new DirectoryInfo(location.Path));
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            try
            {
                foreach (var info in dir.EnumerateFileSystemInfos("*", options))
                {
                    if (info is FileInfo f)
                    {
                        bytes += f.Length;
                        files++;
                    }
                    else if (info is DirectoryInfo d && (d.Attributes & FileAttributes.ReparsePoint) == 0)
                    {
                        stack.Push(d);
                    }
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                partial = true;
            }
        }
        return new CleanupEstimate(location, true, bytes, files, partial);
    }
}
