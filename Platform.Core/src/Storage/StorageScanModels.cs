/*
 * Data types for a folder-size scan. FolderNode is a mutable tree whose internal setters the
 * scanner fills in. FileEntry records describe single files. StorageScanOptions steers the walk,
 * StorageScanProgress carries running counts, and StorageScanResult bundles the tree with the
 * largest files, per-extension totals, and counts of denied folders and skipped reparse points.
 */
namespace Platform.Core.Storage;

public sealed class FolderNode
{
    public required string Name { get; init; }
    public required string FullPath { get; init; }
    public long SizeBytes { get; internal set; }
    public long FileCount { get; internal set; }
    public bool IsReparsePoint { get; init; }
    public bool AccessDenied { get; internal set; }

    /// <summary>Байты файлов непосредственно в этой папке (без подпапок).</summary>
    public long OwnFilesBytes { get; internal set; }
    public List<FolderNode> Children { get; } = new();
}

public sealed record FileEntry(string FullPath, long SizeBytes, DateTime LastWriteUtc);

public sealed record StorageScanOptions
{
    public bool FollowReparsePoints { get; init; } = false;
    public int LargeFileCount { get; init; } = 200;
    /// <summary>
    /// Clamped to 2..8, so 16 cores give 8 and a single core gives 2.
    /// </summary>
    public int MaxDegreeOfParallelism { get; init; } = Math.Clamp(Environment.ProcessorCount, 2, 8);
    /// <summary>Собрать плоский список всех файлов.</summary>
    public bool CollectAllFiles { get; init; } = false;
}

public sealed record StorageScanProgress(long Files, long Folders, long Bytes, string Current);

public sealed record StorageScanResult(
    FolderNode Root,
    IReadOnlyList<FileEntry> LargestFiles,
    IReadOnlyDictionary<string, (long Bytes, long Count)> ByExtension,
    IReadOnlyList<FileEntry> AllFiles,
    long InaccessibleFolders,
    long SkippedReparsePoints,
    TimeSpan Elapsed);
