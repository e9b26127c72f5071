/*
 * Opens SQLite connections to one database file and brings its schema up to date. The constructor
 * creates the file's folder and fixes a connection string, and Open returns a new open connection
 * with per-connection settings applied, which the caller must dispose. Migrate works through Open,
 * records applied versions in schema_version, applies newer Migrations in version order, then
 * marks unfinished scan runs.
 */
using Microsoft.Data.Sqlite;

namespace Platform.Data;

public sealed class Database
{
    /// <summary>
    /// Built once in the constructor and reused by every Open call.
    /// </summary>
    private readonly string _cs;
    public string Path { get; }
    public Database(string path)
    {
        // GetFullPath turns a relative path into an absolute one so its parent folder can be
        // found; CreateDirectory does nothing when the folder already exists, and ReadWriteCreate
        // lets SQLite create the file itself.
        Path = path; Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
        _cs = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString();
    }
    public SqliteConnection Open() { var c = new SqliteConnection(_cs); c.Open(); using var cmd = c.CreateCommand(); cmd.CommandText = "PRAGMA foreign_keys = ON; PRAGMA journal_mode = WAL; PRAGMA busy_timeout = 5000;"; cmd.ExecuteNonQuery(); return c; }

    /// <summary>
    /// Each entry pairs a version with a multi-statement script; Migrate applies only entries above
    /// the highest stored version, so editing a script changes nothing for databases that already
    /// ran it, and a new change needs a new, higher number.
    /// </summary>
    public static readonly IReadOnlyList<(int V, string Sql)> Migrations = [ (1, """
CREATE TABLE scan_run (
  id TEXT PRIMARY KEY, kind TEXT NOT NULL,
  started_utc TEXT NOT NULL, finished_utc TEXT,
  status TEXT NOT NULL, elevated INTEGER NOT NULL, app_version TEXT NOT NULL, os_build TEXT NOT NULL,
  coverage_ran INTEGER, coverage_applicable INTEGER, overall TEXT, summary_json TEXT);
CREATE TABLE finding (
  id INTEGER PRIMARY KEY, scan_id TEXT NOT NULL REFERENCES scan_run(id) ON DELETE CASCADE,
  rule_id TEXT NOT NULL, area TEXT NOT NULL, severity TEXT NOT NULL, certainty TEXT NOT NULL,
  title TEXT NOT NULL, detail_json TEXT NOT NULL, status TEXT NOT NULL DEFAULT 'Open');
CREATE TABLE operation (
  id TEXT PRIMARY KEY, kind TEXT NOT NULL, target TEXT NOT NULL,
  requested_utc TEXT NOT NULL, approved_utc TEXT, finished_utc TEXT,
  status TEXT NOT NULL, outcome TEXT, exit_code INTEGER, finding_id INTEGER REFERENCES finding(id), detail_json TEXT);
CREATE TABLE journal_entry (
  id INTEGER PRIMARY KEY, operation_id TEXT NOT NULL REFERENCES operation(id),
  seq INTEGER NOT NULL, change_kind TEXT NOT NULL, target TEXT NOT NULL,
  before_json TEXT, after_json TEXT, backup_ref TEXT, reversible INTEGER NOT NULL, reverted_utc TEXT);
CREATE TABLE storage_sample (id INTEGER PRIMARY KEY, volume TEXT NOT NULL, captured_utc TEXT NOT NULL, total_bytes INTEGER, free_bytes INTEGER);
CREATE TABLE audit_log (
  seq INTEGER PRIMARY KEY, ts_utc TEXT NOT NULL, actor TEXT NOT NULL, event TEXT NOT NULL,
  data_json TEXT NOT NULL, prev_hash TEXT NOT NULL, hash TEXT NOT NULL);
CREATE TABLE setting (key TEXT PRIMARY KEY, value_json TEXT NOT NULL);
CREATE INDEX ix_finding_scan ON finding(scan_id);
CREATE INDEX ix_scan_started ON scan_run(started_utc);
CREATE INDEX ix_storage_volume ON storage_sample(volume, captured_utc);
"""), (2, """
CREATE TABLE perf_baseline (id TEXT PRIMARY KEY, captured_utc TEXT NOT NULL, label TEXT, metrics_json TEXT NOT NULL);
CREATE TABLE repair_result (
  id INTEGER PRIMARY KEY, operation_id TEXT REFERENCES operation(id), check_kind TEXT NOT NULL,
  captured_utc TEXT NOT NULL, state TEXT NOT NULL, summary TEXT NOT NULL, evidence TEXT, raw_tail TEXT);
"""), (3, """
CREATE TABLE app_snapshot (
  id TEXT PRIMARY KEY, operation_id TEXT, app_key TEXT NOT NULL, app_name TEXT NOT NULL, kind TEXT NOT NULL,
  captured_utc TEXT NOT NULL, snapshot_json TEXT NOT NULL);
CREATE INDEX ix_snapshot_app ON app_snapshot(app_key, captured_utc);
CREATE TABLE uninstall_receipt (
  id TEXT PRIMARY KEY, operation_id TEXT, app_key TEXT NOT NULL, app_name TEXT NOT NULL, mode TEXT NOT NULL,
  created_utc TEXT NOT NULL, verified INTEGER NOT NULL, receipt_json TEXT NOT NULL);
CREATE INDEX ix_receipt_created ON uninstall_receipt(created_utc);
""") ];

    public int Migrate()
    {
        using var c = Open();
        using (var cmd = c.CreateCommand()) { cmd.CommandText = "CREATE TABLE IF NOT EXISTS schema_version (version INTEGER PRIMARY KEY, applied_utc TEXT NOT NULL);"; cmd.ExecuteNonQuery(); }
        // COALESCE yields 0 on an empty table, so a fresh database runs every migration; with
        // version 1 stored, only 2 and 3 run.
        int current; using (var cmd = c.CreateCommand()) { cmd.CommandText = "SELECT COALESCE(MAX(version), 0) FROM schema_version;"; current = Convert.ToInt32(cmd.ExecuteScalar()); }
        foreach (var (v, sql) in Migrations.Where(m => m.V > current).OrderBy(m => m.V))
        {
            // The script and its version row share one transaction, so a failing script leaves no
            // row behind and is tried again on the next call, while earlier versions stay
            // committed.
            using var tx = c.BeginTransaction();
            using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = sql; cmd.ExecuteNonQuery(); }
            using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "INSERT INTO schema_version(version, applied_utc) VALUES ($v, $t);"; cmd.Parameters.AddWithValue("$v", v); cmd.Parameters.AddWithValue("$t", DateTimeOffset.UtcNow.ToString("O")); cmd.ExecuteNonQuery(); }
            tx.Commit(); current = v;
        }
        using (var cmd = c.CreateCommand())
        {
            // Startup recovery: runs left "Running" by a crash are flagged interrupted.
            cmd.CommandText = "UPDATE scan_run SET status = 'Interrupted' WHERE status = 'Running';"; cmd.ExecuteNonQuery();
        }
        // Returns the highest version now applied, such as 3 after a full run.
        return current;
    }
}
