/*
 * Checks UninstallerStore against a throwaway database from TempStore. Footprint snapshots and
 * uninstall receipts are written through the Save methods and read back through the Latest and
 * List queries, and one test reads a stored column with raw SQL. Each test makes its own store, so
 * no rows carry over between tests.
 */
using Platform.Core.Software.Uninstaller;
using Platform.Data;

namespace Platform.Tests.Data;

public class UninstallerStoreTests
{
    /// <summary>
    /// Every snapshot made here has the app key "ArpMachine64:App" and gives each file a size of
    /// 10, so two files add up to a TotalFileBytes of 20.
    /// </summary>
    private static FootprintSnapshot Snapshot(string kind, DateTimeOffset at, params string[] files) =>
        new("ArpMachine64:App", "App", kind, at,
            files.Select(f => new FootprintItem(FootprintKind.File, f, null, 10)).ToList(), false);

    /// <summary>
    /// Every receipt here has mode GuidedSweep, one removed registry key and no leftovers; the 30
    /// comes back as BytesBefore and the 7 as AuditSeq.
    /// </summary>
    internal static UninstallReceipt Receipt(string id, string appKey, DateTimeOffset at) =>
        new(id, "op1", appKey, "App", "Maker", "2.0", UninstallMode.GuidedSweep, at, 0, true, true, false,
            "Removed", new FootprintDiff([new FootprintItem(FootprintKind.RegistryKey, @"HKLM\Software\App")], [], [], false),
            3, 30, [], null, 7);

    [Fact]
    public void Snapshots_are_kept_and_the_latest_read_back_by_app_and_kind()
    {
        using var s = new TempStore();
        var store = new UninstallerStore(s.Db);
        var now = DateTimeOffset.UtcNow;
        store.SaveSnapshot(Snapshot("before-uninstall", now.AddMinutes(-2), @"C:\App\a.exe", @"C:\App\b.dll"), "op1");
        store.SaveSnapshot(Snapshot("after-uninstall", now.AddMinutes(-1), @"C:\App\b.dll"), "op1");
        // This one is saved without an operation id and is older than the others, so it is never
        // the latest; it still counts in the list by kind, which makes 2.
        store.SaveSnapshot(Snapshot("before-uninstall", now.AddMinutes(-3), @"C:\Old\x.exe"));

        var before = store.LatestSnapshot("ArpMachine64:App", "before-uninstall")!;
        Assert.Equal(new[] { @"C:\App\a.exe", @"C:\App\b.dll" }, before.Items.Select(i => i.Id));
        Assert.Equal(20, before.TotalFileBytes);
        Assert.Equal("after-uninstall", store.LatestSnapshot("ArpMachine64:App")!.Kind);
        Assert.Null(store.LatestSnapshot("ArpMachine64:Other"));
        Assert.Equal(2, store.ListSnapshots("before-uninstall").Count);
    }

    [Fact]
    public void Receipt_is_saved_read_back_and_takes_leftovers()
    {
        using var s = new TempStore();
        var store = new UninstallerStore(s.Db);
        var now = DateTimeOffset.UtcNow;
        store.SaveReceipt(Receipt("r-old", "ArpMachine64:App", now.AddDays(-1)));
        store.SaveReceipt(Receipt("r-new", "ArpMachine64:App", now) with { VerifiedGone = false });
        store.SaveReceipt(Receipt("r-other", "ArpMachine64:Other", now.AddHours(-1)));

        var back = store.ListReceipts();
        // Newest first: r-new at now, r-other an hour earlier, r-old a day earlier.
        Assert.Equal(new[] { "r-new", "r-other", "r-old" }, back.Select(r => r.Id));
        Assert.Equal((UninstallMode.GuidedSweep, 7L, 30L), (back[0].Mode, back[0].AuditSeq, back[0].BytesBefore));
        Assert.Equal(@"HKLM\Software\App", Assert.Single(back[0].Diff.Removed).Id);
        // The mode column holds the enum name, and the false VerifiedGone is stored as 0.
        Assert.Equal("GuidedSweep|0", s.Scalar("SELECT mode || '|' || verified FROM uninstall_receipt WHERE id = 'r-new';"));

        // Leftovers go to the newest receipt of the app (key matched without case), once each.
        store.AddLeftoversToReceipt("arpmachine64:app", [@"C:\App\cache", @"C:\App\log"]);
        // Only the new path is added, so the list reads cache, log, x in the order each was first
        // seen.
        store.AddLeftoversToReceipt("ArpMachine64:App", [@"C:\App\log", @"C:\App\x"]);
        // A key with no receipt changes nothing and adds no receipt, so the count stays 3.
        store.AddLeftoversToReceipt("ArpMachine64:Gone", [@"C:\Gone"]);

        var after = store.ListReceipts();
        Assert.Equal(3, after.Count);
        Assert.Equal(new[] { @"C:\App\cache", @"C:\App\log", @"C:\App\x" }, after[0].LeftoversMoved);
        Assert.All(after.Skip(1), r => Assert.Empty(r.LeftoversMoved));
    }

    [Fact]
    public void Receipts_sort_by_time_when_the_local_offset_changed_between_them()
    {
        using var s = new TempStore();
        var store = new UninstallerStore(s.Db);
        // Local time, as receipts are stamped, on the night clocks go back: the later one reads earlier.
        store.SaveReceipt(Receipt("first", "ArpMachine64:App", new DateTimeOffset(2026, 10, 25, 2, 50, 0, TimeSpan.FromHours(2))));
        // In UTC "first" is 00:50 and "second" is 01:10, so "second" is 20 minutes later even
        // though its local clock shows 02:10 against 02:50. Sorting therefore has to compare
        // instants, not local readings.
        store.SaveReceipt(Receipt("second", "ArpMachine64:App", new DateTimeOffset(2026, 10, 25, 2, 10, 0, TimeSpan.FromHours(1))));

        Assert.Equal(new[] { "second", "first" }, store.ListReceipts().Select(r => r.Id));
    }
}
