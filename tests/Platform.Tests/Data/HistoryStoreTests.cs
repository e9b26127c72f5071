/*
 * Tests HistoryStore, the SQLite-backed record of scans, volume samples, operations, baselines,
 * repair results and a hash-chained audit log, along with schema migration. TempStore creates a
 * migrated database in its own temporary folder and exposes raw SQL helpers. Tests use them to
 * check tables directly or to tamper with rows and watch the audit chain detect it.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Platform.Core.Diagnostics;
using Platform.Core.Inventory;
using Platform.Core.Preparation;
using Platform.Data;

namespace Platform.Tests.Data;

/// <summary>A migrated store in its own temporary file, removed afterwards.</summary>
public sealed class TempStore : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "platform-" + Guid.NewGuid().ToString("N"), "history.db");
    public Database Db { get; }
    public HistoryStore History { get; }

    /// <summary>
    /// Migrate runs before HistoryStore is built, so the store always starts on the full schema.
    /// </summary>
    public TempStore()
    {
        Db = new Database(Path);
        Db.Migrate();
        History = new HistoryStore(Db);
    }

    /// <summary>
    /// Runs raw SQL on a fresh connection; tests use it to drop tables or alter rows.
    /// </summary>
    public void Exec(string sql)
    {
        using var c = Db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// SQLite returns integers as long, which is why counts are compared with 3L and similar.
    /// </summary>
    public object? Scalar(string sql)
    {
        using var c = Db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }

    public void Dispose()
    {
        // Pooled connections keep the database file open; clearing the pools first lets the folder
        // be deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(System.IO.Path.GetDirectoryName(Path)!, recursive: true);
    }
}

public class HistoryStoreTests
{
    [Fact]
    public void Migrate_new_store_applies_all_steps_and_marks_running_scans_interrupted()
    {
        using var s = new TempStore();
        Assert.Equal(3L, s.Scalar("SELECT COUNT(*) FROM schema_version;"));
        Assert.Equal(1L, s.Scalar("SELECT COUNT(*) FROM sqlite_master WHERE name = 'uninstall_receipt';"));
        var id = s.History.BeginScan("Health", false, "1.0", "26100");

        // A restart: no step reruns, the scan left running is flagged.
        Assert.Equal(3, s.Db.Migrate());
        // Migrating again returns version 3 without adding rows and marks the scan left running as
        // Interrupted.
        Assert.Equal(3L, s.Scalar("SELECT COUNT(*) FROM schema_version;"));
        Assert.Equal("Interrupted", Assert.Single(s.History.ListScans()).Status);
        Assert.Equal(id, s.History.ListScans()[0].Id);
    }

    [Fact]
    public void Migrate_store_at_version_one_applies_only_the_later_steps()
    {
        using var s = new TempStore();
        s.History.Audit("User", "AppStarted", new { });
        // Dropping the later tables and version rows makes the store look as if it stopped at
        // version 1.
        s.Exec("DROP TABLE perf_baseline; DROP TABLE repair_result; DROP TABLE app_snapshot; DROP TABLE uninstall_receipt; DELETE FROM schema_version WHERE version > 1;");

        Assert.Equal(3, s.Db.Migrate());
        Assert.Equal(1L, s.Scalar("SELECT COUNT(*) FROM audit_log;"));
        Assert.Equal(0L, s.Scalar("SELECT COUNT(*) FROM perf_baseline;"));
        // The existing audit row survives, the dropped tables come back empty, and the version
        // reaches 3.
        Assert.Equal(3L, s.Scalar("SELECT MAX(version) FROM schema_version;"));
    }

    private static HealthAssessment Assessment()
    {
        var ev = new Evidence(EvidenceKind.EventLog, "System", "Event 41", DateTimeOffset.UtcNow);
        // One failing check with a High finding, one pass and one that did not run, so the summary
        // covers all three outcomes.
        var checks = new List<CheckResult>
        {
            CheckResult.FromFindings("stab.bugcheck", Area.Stability, "Unexpected restarts",
                [Finding.Create("H1", Area.Stability, Severity.High, Certainty.Confirmed, "Restarts", "It restarted.", ev)]),
            CheckResult.Pass("stab.other", Area.Stability, "Other"),
            CheckResult.NotRun("sto.smart", Area.Storage, "Drive health", "Needs administrator"),
        };
        return HealthScoring.Assess(checks, DateTimeOffset.UtcNow.AddSeconds(-5), DateTimeOffset.UtcNow);
    }

    [Fact]
    public void Health_scan_completed_is_listed_with_its_summary()
    {
        using var s = new TempStore();
        var a = Assessment();
        var id = s.History.BeginScan("Health", true, "1.0", "26100");
        s.History.CompleteHealthScan(id, a);

        var scan = Assert.Single(s.History.ListScans());
        // The listing carries the overall status, one finding, the ran and applicable counts and
        // the elevated flag given to BeginScan.
        Assert.Equal(("Completed", a.Overall.ToString(), 1, a.ChecksRan, a.ChecksApplicable, true),
            (scan.Status, scan.Overall, scan.FindingCount, scan.Ran, scan.Applicable, scan.Elevated));
        Assert.NotNull(scan.Finished);

        // Read back as the Doctor and History pages do; enums travel as names.
        var json = s.History.GetSummaryJson(id)!;
        // Enums are stored by name, such as "NotRun", and must be read back with the same
        // Json.Options.
        Assert.Contains("\"NotRun\"", json);
        var back = JsonSerializer.Deserialize<HealthAssessment>(json, Json.Options)!;
        Assert.Equal(a.Overall, back.Overall);
        Assert.Equal("Restarts", Assert.Single(back.AllFindings).Title);
        Assert.Equal(a.Checks.Select(c => c.Outcome), back.Checks.Select(c => c.Outcome));
    }

    [Fact]
    public void EndScan_without_summary_keeps_the_stored_one()
    {
        using var s = new TempStore();
        var id = s.History.BeginScan("Health", false, "1.0", "26100");
        s.History.CompleteHealthScan(id, Assessment());
        var json = s.History.GetSummaryJson(id);
        // Ending with only a status changes the status but leaves the stored summary as it was.
        s.History.EndScan(id, "Cancelled");
        Assert.Equal(json, s.History.GetSummaryJson(id));
        Assert.Equal("Cancelled", s.History.ListScans()[0].Status);
    }

    [Fact]
    public void Volume_samples_come_back_as_oldest_first_history_of_the_newest()
    {
        using var s = new TempStore();
        for (var i = 1; i <= 3; i++)
        {
            // C: gains 100 bytes of free space per round (100, 200, 300), and D: is a second
            // volume that must not leak into C:'s history.
            s.History.RecordVolumes([
                new VolumeInfo("C:\\", "OS", "NTFS", "Fixed", 1000, (ulong)(100 * i), true),
                new VolumeInfo("D:\\", "Data", "NTFS", "Fixed", 5000, 1, false)]);
            // The pause keeps sample timestamps distinct, so their order is fixed.
            Thread.Sleep(2);
        }
        var h = s.History.VolumeHistory("C:\\", 2);
        // Asking for 2 samples returns the newest two, oldest first: 200 then 300.
        Assert.Equal(new[] { 200L, 300L }, h.Select(x => x.Free));
        Assert.All(h, x => Assert.Equal(1000L, x.Total));
        Assert.True(h[0].At < h[1].At);
    }

    [Fact]
    public void Operation_is_recorded_with_its_journal_entry_and_audit()
    {
        using var s = new TempStore();
        var id = s.History.RecordOperation("StartupToggle", "Run\\App", "Completed", "Disabled", 0,
            "RegistryValue", new { enabled = true }, null, true, new { source = "test" });

        var op = Assert.Single(s.History.ListOperations());
        // The before state is stored as compact JSON exactly as given, and the null after state
        // becomes SQL NULL.
        Assert.Equal((id, "StartupToggle", "Run\\App", "Completed", "Disabled", true, "{\"enabled\":true}"),
            (op.Id, op.Kind, op.Target, op.Status, op.Outcome, op.Reversible, op.BeforeJson));
        Assert.Equal(DBNull.Value, s.Scalar("SELECT after_json FROM journal_entry;"));
        var audit = Assert.Single(s.History.ReadAudit());
        // The audit event is "Operation:" plus the kind, and its data holds the new operation id.
        Assert.Equal("Operation:StartupToggle", audit.Event);
        Assert.Contains(id, audit.DataJson);
    }

    [Fact]
    public void Baseline_is_saved_and_listed_newest_first()
    {
        using var s = new TempStore();
        var older = new PerfBaseline("b1", "Before", DateTimeOffset.UtcNow.AddHours(-1), 12.5, 40, 8_000_000_000, 120, 9, 31.2, 50_000_000_000);
        var newer = older with { Id = "b2", Label = "After", At = DateTimeOffset.UtcNow, EnabledStartupItems = null };
        s.History.SaveBaseline(newer);
        s.History.SaveBaseline(older);

        // Baselines are saved out of order and listed newest first, and the null startup count
        // survives the round trip.
        Assert.Equal(new[] { newer, older }, s.History.ListBaselines());
        Assert.Equal("BaselineCaptured", s.History.ReadAudit()[0].Event);
    }

    [Fact]
    public void Repair_result_is_saved_under_an_existing_operation_only()
    {
        using var s = new TempStore();
        var op = s.History.RecordOperation("SfcScanNow", "system", "Completed", "Repaired", 0,
            "Repair", null, null, false, null);
        s.History.SaveRepairResult(op, "SfcScanNow", "Repaired", "Files were repaired.", "CBS line", "tail");
        // A repair result may have no operation.
        s.History.SaveRepairResult(null, "DismCheckHealth", "Healthy", "No corruption.", null, null);

        Assert.Equal(2L, s.Scalar("SELECT COUNT(*) FROM repair_result;"));
        // The state and evidence are stored together under the operation's id.
        Assert.Equal("Repaired|CBS line", s.Scalar($"SELECT state || '|' || evidence FROM repair_result WHERE operation_id = '{op}';"));
        // Foreign keys are on for every connection.
        Assert.Throws<SqliteException>(() =>
            s.History.SaveRepairResult("missing", "SfcScanNow", "Failed", "x", null, null));
    }

    [Fact]
    public void Audit_chain_verifies_and_breaks_at_the_altered_row()
    {
        using var s = new TempStore();
        s.History.Audit("User", "AppStarted", new { version = "1.0" });
        s.History.Audit("User", "ReportExported", new { Format = Severity.High });
        s.History.Audit("User", "AppStarted", new { version = "1.1" });

        var log = s.History.ReadAudit();
        // ReadAudit returns the newest entry first.
        Assert.Equal(new[] { 3L, 2L, 1L }, log.Select(e => e.Seq));
        // The first entry links to GenesisHash, and every later one holds the hash of the entry
        // before it.
        Assert.Equal(HistoryStore.GenesisHash, log[2].PrevHash);
        Assert.Equal(log[1].Hash, log[0].PrevHash);
        Assert.Equal("{\"Format\":\"High\"}", log[1].DataJson);
        // Null means every link matched.
        Assert.Null(s.History.VerifyAuditChain());

        s.Exec("UPDATE audit_log SET data_json = '{\"Format\":\"Low\"}' WHERE seq = 2;");
        // Changing row 2's data breaks its own hash, so row 2 is reported.
        Assert.Equal(2L, s.History.VerifyAuditChain());
    }

    [Fact]
    public void Audit_chain_breaks_where_a_row_was_deleted()
    {
        using var s = new TempStore();
        for (var i = 0; i < 3; i++) s.History.Audit("User", "E" + i, new { i });
        s.Exec("DELETE FROM audit_log WHERE seq = 2;");
        // Deleting row 2 leaves row 3 pointing at a hash that no longer precedes it, so row 3 is
        // reported.
        Assert.Equal(3L, s.History.VerifyAuditChain());
    }
}
