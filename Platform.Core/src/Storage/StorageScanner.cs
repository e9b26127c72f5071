/*
 * Measures a directory tree in stages. Files directly under the root are handled first on the
 * caller's thread. Each first-level subfolder then becomes one parallel task that walks its whole
 * subtree with an explicit stack. All workers share one ScanState through interlocked counters, a
 * locked priority queue and concurrent collections. After every worker finishes, Aggregate rolls
 * sizes and counts up the tree.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Core.Storage;

public sealed partial class StorageScanner
{
    /// <summary>
    /// With nothing in AttributesToSkip, hidden and system entries are included. With
    /// IgnoreInaccessible off, enumeration errors on protected folders are thrown rather than
    /// silently dropped.
    /// </summary>
    private static readonly EnumerationOptions EnumOptions = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = false,
        AttributesToSkip = FileAttributes.None,
        ReturnSpecialDirectories = false
    };

    /// <summary>
    /// Полный скан: параллельный обход под-папок на первом уровне root.
    /// <paramref name="progress"/> не чаще ~5 Гц.
    /// </summary>
    public async Task<StorageScanResult> ScanAsync(
        string root, StorageScanOptions options,
        IProgress<StorageScanProgress>? progress, CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        var rootDir = new DirectoryInfo(root);
        if (!rootDir.Exists) throw new DirectoryNotFoundException(root);

        var state = new ScanState(options, progress);
        var rootNode = new FolderNode { Name = rootDir.FullName, FullPath = rootDir.FullName };

        // Узлы первого уровня (под-папки root) обрабатываем параллельно.
        var tasks = new List<(DirectoryInfo Dir, FolderNode Node)>();
        // Fills tasks with the root's subfolders, so each one becomes one worker item.
        ScanFilesAndCollectDirs(rootDir, rootNode, state, tasks, ct);

        // If ct is cancelled, an OperationCanceledException comes out here and no result is
        // returned.
        await Parallel.ForEachAsync(tasks, new ParallelOptions
        {
            MaxDegreeOfParallelism = options.MaxDegreeOfParallelism,
            CancellationToken = ct
        },
            (item, token) =>
            {
                ScanTree(item.Dir, item.Node, state, token);
                return ValueTask.CompletedTask;
            });

        // Must come after every worker is done, because roll-up reads finished child totals.
        Aggregate(rootNode);

        // Sent directly, not through MaybeReport, so the final totals reach the listener whatever
        // the throttle window.
        progress?.Report(new StorageScanProgress(state.Files, state.Folders, state.Bytes, root));

        // UnorderedItems has no heap order, hence the explicit descending sort.
        var largest = state.Largest.UnorderedItems.Select(i => i.Element)
            .OrderByDescending(f => f.SizeBytes).ToList();
        var byExt = state.ByExt.ToDictionary(
            k => k.Key,
            v => (v.Value.Bytes, v.Value.Count),
            StringComparer.OrdinalIgnoreCase);

        return new StorageScanResult(
            rootNode, largest,
            byExt, state.All.ToList(),
            state.Denied, state.Reparse,
            DateTime.UtcNow - started);
    }

    /// <summary>Обход без рекурсии — защита от глубоких деревьев.</summary>
    private static void ScanTree(DirectoryInfo dir, FolderNode node, ScanState state, CancellationToken ct)
    {
        var stack = new Stack<(DirectoryInfo, FolderNode)>();
        stack.Push((dir, node));
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (d, n) = stack.Pop();
            var subs = new List<(DirectoryInfo, FolderNode)>();
            ScanFilesAndCollectDirs(d, n, state, subs, ct);
            // Depth-first: the last subfolder collected is scanned next.
            foreach (var s in subs) stack.Push(s);
        }
    }

    private static void Aggregate(FolderNode root)
    {
        // Итеративная пост-обработка: сначала собираем узлы обходом со стеком, потом обходим в обратном порядке.
        var order = new List<FolderNode>();
        var stack = new Stack<FolderNode>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            order.Add(n);
            foreach (var c in n.Children) stack.Push(c);
        }

        // Each node is recorded after its parent, so walking backwards finishes children first.
        // For a root R with children A and B the order is R, B, A, and this loop handles A, B,
        // then R.
        for (var i = order.Count - 1; i >= 0; i--)
        {
            var n = order[i];
            n.SizeBytes = n.OwnFilesBytes + n.Children.Sum(c => c.SizeBytes);
            // Adds onto the count already on the node, so Aggregate must run only once per tree;
            // SizeBytes, by contrast, is recomputed.
            n.FileCount += n.Children.Sum(c => c.FileCount);
            n.Children.Sort((a, b) => b.SizeBytes.CompareTo(a.SizeBytes));
        }
    }

    private sealed class ScanState
    {
        public readonly StorageScanOptions Options;
        public readonly IProgress<StorageScanProgress>? Progress;
        public long Files, Folders, Bytes, Denied, Reparse;
        private long _lastReport;

        public readonly PriorityQueue<FileEntry, long> Largest;
        public readonly object LargestLock;
        public readonly ConcurrentDictionary<string, ExtStat> ByExt;
        public readonly ConcurrentBag<FileEntry> All;

        public ScanState(StorageScanOptions options, IProgress<StorageScanProgress>? progress)
        {
            Options = options;
            Progress = progress;
            Largest = new PriorityQueue<FileEntry, long>();
            LargestLock = new object();
            ByExt = new ConcurrentDictionary<string, ExtStat>(StringComparer.OrdinalIgnoreCase);
            All = new ConcurrentBag<FileEntry>();
        }

        public void MaybeReport(string current)
        {
            var now = Environment.TickCount64;
            var last = Interlocked.Read(ref _lastReport);
            // For example, with last at 1000, a call at 1150 is skipped; a call at 1250 passes,
            // and the compare-exchange lets only one racing thread claim that window.
            if (now - last < 200) return;
            if (Interlocked.CompareExchange(ref _lastReport, now, last) != last) return;
            Progress?.Report(new StorageScanProgress(
                Interlocked.Read(ref Files),
                Interlocked.Read(ref Folders),
                Interlocked.Read(ref Bytes),
                current));
        }
    }

    private sealed class ExtStat { public long Bytes, Count; }
}
