using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Core.Storage;

/// <summary>Files of identical content: one size, two or more paths.</summary>
public sealed record DuplicateGroup(long FileSizeBytes, IReadOnlyList<string> Paths)
{
    /// <summary>What removing every copy but one would free.</summary>
    public long ReclaimableBytes => FileSizeBytes * (Paths.Count - 1);
}

/// <summary>
/// Finds files with identical content: files are grouped by size first, and only same-size files are
/// read and compared by SHA-256. Read-only.
/// </summary>
public static class DuplicateFinder
{
    /// <summary>
    /// Groups of identical files of at least <paramref name="minBytes"/>, most reclaimable space
    /// first. A file that cannot be read is left out. <paramref name="percent"/> reports 0-100 over
    /// the files that need hashing.
    /// </summary>
    public static async Task<IReadOnlyList<DuplicateGroup>> FindAsync(IReadOnlyList<FileEntry> files, long minBytes,
        IProgress<int>? percent, CancellationToken ct)
    {
        var candidates = files.Where(f => f.SizeBytes >= minBytes)
            .GroupBy(f => f.SizeBytes)
            .Where(g => g.Count() > 1)
            .ToList();
        var total = candidates.Sum(g => g.Count());
        var done = 0;
        var groups = new List<DuplicateGroup>();
        percent?.Report(0);
        foreach (var sameSize in candidates)
        {
            var byHash = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var file in sameSize)
            {
                ct.ThrowIfCancellationRequested();
                var hash = await HashAsync(file.FullPath, ct).ConfigureAwait(false);
                if (hash != null)
                {
                    if (!byHash.TryGetValue(hash, out var paths)) byHash[hash] = paths = new List<string>();
                    paths.Add(file.FullPath);
                }
                percent?.Report((int)(++done * 100L / total));
            }
            groups.AddRange(byHash.Values.Where(p => p.Count > 1)
                .Select(p => new DuplicateGroup(sameSize.Key, p.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList())));
        }
        return groups.OrderByDescending(g => g.ReclaimableBytes).ToList();
    }

    private static async Task<string?> HashAsync(string path, CancellationToken ct)
    {
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
                1 << 16, FileOptions.Asynchronous | FileOptions.SequentialScan);
            return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
