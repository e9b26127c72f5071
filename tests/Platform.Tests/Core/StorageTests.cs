/*
 * Tests the storage scanner, the duplicate finder and the cleanup classifier against real files in
 * a fresh temporary folder. Each test instance creates its own root and Dispose deletes it with
 * everything inside. Write lays out files of known sizes, so the expected totals can be added up
 * by hand.
 */
using Platform.Core.Storage;

namespace Platform.Tests.Core;

public sealed class StorageTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "storage-" + Guid.NewGuid().ToString("N"));

    public StorageTests() => Directory.CreateDirectory(_root);
    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Creates any missing parent folders and fills the file with the given byte, so equal size and
    /// fill give identical content.
    /// </summary>
    string Write(string relative, int bytes, byte fill = 1)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Enumerable.Repeat(fill, bytes).ToArray());
        return path;
    }

    [Fact]
    public async Task A_scan_sizes_the_tree_and_keeps_the_largest_files_and_extensions()
    {
        Write("top.txt", 100);
        Write("a/one.LOG", 1000);
        Write("a/deep/two.log", 3000);
        Write("b/three.bin", 500);
        Write("b/noext", 7);
        Directory.CreateDirectory(Path.Combine(_root, "empty"));
        Directory.CreateSymbolicLink(Path.Combine(_root, "link"), Path.Combine(_root, "a"));

        // LargeFileCount = 2 keeps the two biggest files, and CollectAllFiles fills AllFiles.
        var r = await new StorageScanner().ScanAsync(_root, new StorageScanOptions { LargeFileCount = 2, CollectAllFiles = true }, null, default);

        // 100 + 1000 + 3000 + 500 + 7 = 4607; the link adds nothing.
        Assert.Equal(4607, r.Root.SizeBytes);
        Assert.Equal(5, r.Root.FileCount);
        // Own bytes count only files directly in the folder: top.txt's 100.
        Assert.Equal(100, r.Root.OwnFilesBytes);
        // Children are ordered by size: a holds 4000 and b holds 507.
        Assert.Equal(["a", "b"], r.Root.Children.Take(2).Select(c => c.Name));
        var a = r.Root.Children[0];
        // a includes its deep subfolder in size and count, but owns only one.LOG's 1000 bytes.
        Assert.Equal((4000L, 2L, 1000L), (a.SizeBytes, a.FileCount, a.OwnFilesBytes));
        Assert.Equal([3000L, 1000L], r.LargestFiles.Select(f => f.SizeBytes));
        // Extensions are grouped without regard to case: one.LOG and two.log give 4000 bytes in 2
        // files.
        Assert.Equal((4000L, 2L), r.ByExtension[".log"]);
        Assert.Equal((7L, 1L), r.ByExtension["(none)"]);
        Assert.Equal(5, r.AllFiles.Count);
        // The link is listed but not followed, so its target is not counted twice.
        Assert.True(r.Root.Children.Single(c => c.Name == "link").IsReparsePoint);
        Assert.Equal(1, r.SkippedReparsePoints);
        Assert.Equal(0, r.InaccessibleFolders);
    }

    [Fact]
    public async Task A_missing_root_or_a_cancelled_scan_throws()
    {
        // A missing root throws. An already-cancelled token throws OperationCanceledException or a
        // subtype, hence ThrowsAny.
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => new StorageScanner().ScanAsync(Path.Combine(_root, "none"), new(), null, default));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new StorageScanner().ScanAsync(_root, new(), null, new CancellationToken(true)));
    }

    [Fact]
    public async Task Duplicates_are_same_size_files_with_the_same_content()
    {
        // Three identical 4096-byte files, a same-size file with other content, an identical
        // 10-byte pair, and below that a listed file that does not exist.
        var files = new[]
        {
            Write("x/a.bin", 4096, 7), Write("y/a-copy.bin", 4096, 7), Write("z/a-copy2.bin", 4096, 7),
            Write("x/same-size-other.bin", 4096, 8), Write("x/small1", 10, 7), Write("x/small2", 10, 7),
        }.Select(p => new FileEntry(p, new FileInfo(p).Length, DateTime.UtcNow)).ToList();
        files.Add(new FileEntry(Path.Combine(_root, "gone.bin"), 4096, DateTime.UtcNow));
        var reports = new List<int>();

        // The 10-byte pair is identical yet not reported, so files under the 1024-byte limit are
        // left out.
        var groups = await DuplicateFinder.FindAsync(files, 1024, new SyncProgress(reports), default);

        var g = Assert.Single(groups);
        Assert.Equal(4096, g.FileSizeBytes);
        Assert.Equal(3, g.Paths.Count);
        // Reclaimable space is size × (copies − 1) = 4096 × 2 = 8192; the missing file neither
        // joins nor breaks the group.
        Assert.Equal(8192, g.ReclaimableBytes);
        Assert.Equal(100, reports[^1]);
    }

    /// <summary>
    /// Records reports on the calling thread. Progress&lt;T&gt; would post them elsewhere, so the
    /// last value might not be there when the assertion runs.
    /// </summary>
    sealed class SyncProgress(List<int> values) : IProgress<int>
    {
        public void Report(int value) => values.Add(value);
    }

    [Fact]
    public void Cleanup_locations_expand_and_measure_read_only()
    {
        // The expand function maps %TEMP% to the test root, so the temp location measures files
        // written here.
        var locations = CleanupClassifier.KnownLocations(p => p.Replace("%TEMP%", _root));
        var temp = locations.Single(l => l.Path == _root);
        Assert.Equal(CleanupClass.SafeTemporary, temp.Class);
        Write("t/a.tmp", 300);
        Write("b.tmp", 200);

        // The measurement includes the subfolder: 300 + 200 = 500 bytes in 2 files.
        Assert.Equal(new CleanupEstimate(temp, true, 500, 2, false), CleanupClassifier.Measure(temp));
        // A missing folder is reported as not existing instead of throwing.
        Assert.False(CleanupClassifier.Measure(temp with { Path = Path.Combine(_root, "missing") }).Exists);
    }
}
