using System.IO;
using System.Threading;

namespace Platform.Core.Storage;

public sealed partial class StorageScanner
{
    /// <summary>
    /// Reads one folder: its own files are counted into <paramref name="node"/> and the totals, and
    /// each subfolder gets a child node; subfolders to descend into are added to
    /// <paramref name="subdirs"/>. Links are listed but only queued when the options follow them.
    /// </summary>
    private static void ScanFilesAndCollectDirs(DirectoryInfo dir, FolderNode node, ScanState state,
        List<(DirectoryInfo, FolderNode)> subdirs, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            foreach (var info in dir.EnumerateFileSystemInfos("*", EnumOptions))
            {
                var reparse = (info.Attributes & FileAttributes.ReparsePoint) != 0;
                if (info is DirectoryInfo sub)
                {
                    Interlocked.Increment(ref state.Folders);
                    var child = new FolderNode { Name = sub.Name, FullPath = sub.FullName, IsReparsePoint = reparse };
                    node.Children.Add(child);
                    if (reparse) Interlocked.Increment(ref state.Reparse);
                    if (!reparse || state.Options.FollowReparsePoints) subdirs.Add((sub, child));
                }
                else if (info is FileInfo file)
                {
                    AddFile(file, node, state);
                }
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // What was read before the failure stays counted; the folder is marked as not fully read.
            node.AccessDenied = true;
            Interlocked.Increment(ref state.Denied);
        }
        state.MaybeReport(dir.FullName);
    }

    private static void AddFile(FileInfo file, FolderNode node, ScanState state)
    {
        var size = file.Length;
        var entry = new FileEntry(file.FullName, size, file.LastWriteTimeUtc);
        node.OwnFilesBytes += size;
        node.FileCount++;
        Interlocked.Increment(ref state.Files);
        Interlocked.Add(ref state.Bytes, size);

        var ext = file.Extension.Length == 0 ? "(none)" : file.Extension.ToLowerInvariant();
        var stat = state.ByExt.GetOrAdd(ext, _ => new ExtStat());
        Interlocked.Add(ref stat.Bytes, size);
        Interlocked.Increment(ref stat.Count);

        // The queue is a min-heap on size: once full, a bigger file pushes out the smallest kept.
        if (state.Options.LargeFileCount > 0)
        {
            lock (state.LargestLock)
            {
                if (state.Largest.Count < state.Options.LargeFileCount)
                    state.Largest.Enqueue(entry, size);
                else if (state.Largest.TryPeek(out _, out var smallest) && size > smallest)
                    state.Largest.EnqueueDequeue(entry, size);
            }
        }
        if (state.Options.CollectAllFiles) state.All.Add(entry);
    }
}
