namespace Platform.Windows.Uninstaller;

/// <summary>
/// Total size and count of a folder's files, walking the tree on a worker.
///
/// Shown next to each leftover as decision support. Reparse points are
/// skipped, never followed (the same cycle discipline as the scan).
/// </summary>
public static class FolderSize
{
    /// <summary>
    /// truncated is true when any folder could not be read; bytes and files then undercount. A
    /// missing root folder also ends up as (0, 0, true).
    /// </summary>
    public static Task<(long bytes, int files, bool truncated)> MeasureAsync(string folder,
        CancellationToken ct) => Task.Run(() =>
    {
        long bytes = 0; int files = 0; bool truncated = false;
        var pending = new Stack<string>();
        pending.Push(folder);
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var current = pending.Pop();
            try
            {
                foreach (var entry in new DirectoryInfo(current).EnumerateFileSystemInfos())
                {
                    // Reparse points are skipped entirely, whether file or directory, so a linked
                    // file's size is not counted either.
                    if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                    if (entry is FileInfo file) { bytes += file.Length; files++; }
                    else pending.Push(entry.FullName);
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException
                or System.Security.SecurityException) { truncated = true; } // access denied / vanished: partial size
        }
        return (bytes, files, truncated);
    }, ct);
}
