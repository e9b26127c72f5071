/*
 * Persists diagnostic history to SQLite through a shared Database, opening a fresh connection per
 * call: scan runs with their findings, storage samples per volume, operations with a single undo
 * journal entry, performance baselines, repair-verification results, and an append-only audit log.
 * Timestamps are stored as round-trip "O" strings at UTC, which lets queries order by the text
 * columns and lets readers rebuild them with DateTimeOffset.Parse. Writes that touch several
 * tables run in one transaction, so they commit or roll back together. Each audit row carries a
 * SHA-256 hash over its content and the previous row's hash, and VerifyAuditChain recomputes that
 * chain from the first row.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Platform.Core.Diagnostics;
using Platform.Core.Preparation;

namespace Platform.Data;

/// <summary>
/// Stores scan history, the operation log, performance baselines, storage samples
/// and the hash-chained audit log.
/// </summary>
public sealed class HistoryStore
{
    /// <summary>
    /// Source of connections; every method opens its own connection and disposes it before
    /// returning, so the store holds no open connection between calls.
    /// </summary>
    private readonly Database _db;

    public HistoryStore(Database db) => _db = db;

    // ---- scans --------------------------------------------------------------

    /// <summary>Opens a scan record and returns its id.</summary>
    public string BeginScan(string kind, bool elevated, string appVersion, string osBuild)
    {
        // The "N" format gives 32 hex digits with no hyphens, and the same id is returned so the
        // caller can later pass it to CompleteHealthScan or EndScan. The row starts as 'Running'
        // with no finish time, and elevated is stored as 1 or 0, which ListScans reads back as a
        // bool.
        var id = Guid.NewGuid().ToString("N");
        using var cn = _db.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO scan_run(id, kind, started_utc, status, elevated, app_version, os_build)
            VALUES ($id, $k, $s, 'Running', $e, $v, $b);
            """;
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$k", kind);
        cmd.Parameters.AddWithValue("$s", DateTimeOffset.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$e", elevated ? 1 : 0);
        cmd.Parameters.AddWithValue("$v", appVersion);
        cmd.Parameters.AddWithValue("$b", osBuild);
        cmd.ExecuteNonQuery();
        return id;
    }

    /// <summary>
    /// Marks a scan completed from a health assessment and writes one finding row per entry of
    /// AllFindings, all in one transaction. If any insert throws, the transaction is disposed
    /// without Commit and the scan update is rolled back too. The whole assessment is also
    /// serialized into summary_json, which GetSummaryJson returns later.
    /// </summary>
    public void CompleteHealthScan(string id, HealthAssessment a)
    {
        using var cn = _db.Open();
        using var tx = cn.BeginTransaction();
        using (var cmd = cn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                UPDATE scan_run SET finished_utc = $f, status = 'Completed', coverage_ran = $r, coverage_applicable = $a,
                  overall = $o, summary_json = $j WHERE id = $id;
                """;
            // The finish time comes from the assessment rather than the clock, converted to UTC so
            // it matches the format of started_utc.
            cmd.Parameters.AddWithValue("$f", a.FinishedAt.ToUniversalTime().ToString("O"));
            cmd.Parameters.AddWithValue("$r", a.ChecksRan);
            cmd.Parameters.AddWithValue("$a", a.ChecksApplicable);
            cmd.Parameters.AddWithValue("$o", a.Overall.ToString());
            cmd.Parameters.AddWithValue("$j", JsonSerializer.Serialize(a, Json.Options));
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        foreach (var f in a.AllFindings)
        {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO finding(scan_id, rule_id, area, severity, certainty, title, detail_json)
                VALUES ($s, $r, $a, $sev, $c, $t, $d);
                """;
            cmd.Parameters.AddWithValue("$s", id);
            cmd.Parameters.AddWithValue("$r", f.RuleId);
            // Enums are stored by name via ToString, so renaming an enum member changes the text
            // that later rows contain.
            cmd.Parameters.AddWithValue("$a", f.Area.ToString());
            cmd.Parameters.AddWithValue("$sev", f.Severity.ToString());
            cmd.Parameters.AddWithValue("$c", f.Certainty.ToString());
            cmd.Parameters.AddWithValue("$t", f.Title);
            cmd.Parameters.AddWithValue("$d", JsonSerializer.Serialize(f, Json.Options));
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Closes a scan with any status string and stamps the current time. COALESCE keeps the stored
    /// summary when summaryJson is null: EndScan(id, "Failed") leaves an existing summary_json
    /// untouched, while passing text replaces it.
    /// </summary>
    public void EndScan(string id, string status, string? summaryJson = null)
    {
        using var cn = _db.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText =
            "UPDATE scan_run SET finished_utc = $f, status = $st, summary_json = COALESCE($j, summary_json) WHERE id = $id;";
        cmd.Parameters.AddWithValue("$f", DateTimeOffset.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$st", status);
        cmd.Parameters.AddWithValue("$j", summaryJson is null ? DBNull.Value : summaryJson);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the newest scans first, at most limit rows (200 by default). Columns 5 to 7 may be
    /// NULL for scans that never went through CompleteHealthScan, and they map to null. The
    /// correlated subquery counts each scan's finding rows, giving 0 when there are none.
    /// </summary>
    public IReadOnlyList<ScanSummary> ListScans(int limit = 200)
    {
        using var cn = _db.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = """
            SELECT s.id, s.kind, s.started_utc, s.finished_utc, s.status, s.overall, s.coverage_ran, s.coverage_applicable,
                   (SELECT COUNT(*) FROM finding f WHERE f.scan_id = s.id), s.os_build, s.elevated
            FROM scan_run s ORDER BY s.started_utc DESC LIMIT $n;
            """;
        cmd.Parameters.AddWithValue("$n", limit);
        var list = new List<ScanSummary>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new ScanSummary(
                r.GetString(0),
                r.GetString(1),
                DateTimeOffset.Parse(r.GetString(2)),
                r.IsDBNull(3) ? null : DateTimeOffset.Parse(r.GetString(3)),
                r.GetString(4),
                r.IsDBNull(5) ? null : r.GetString(5),
                r.IsDBNull(6) ? null : r.GetInt32(6),
                r.IsDBNull(7) ? null : r.GetInt32(7),
                r.GetInt32(8),
                r.GetString(9),
                r.GetInt32(10) == 1));
        }
        return list;
    }

    /// <summary>
    /// Returns null both when no scan has this id, because ExecuteScalar yields null, and when
    /// summary_json is NULL, because the as cast turns DBNull into null.
    /// </summary>
    public string? GetSummaryJson(string scanId)
    {
        using var cn = _db.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT summary_json FROM scan_run WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", scanId);
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// All volumes share one timestamp and one transaction, so a single call yields one snapshot
    /// whose rows commit together.
    /// </summary>
    public void RecordVolumes(IEnumerable<Platform.Core.Inventory.VolumeInfo> volumes)
    {
        using var cn = _db.Open();
        using var tx = cn.BeginTransaction();
        var now = DateTimeOffset.UtcNow.ToString("O");
        foreach (var v in volumes)
        {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO storage_sample(volume, captured_utc, total_bytes, free_bytes) VALUES ($v, $t, $tot, $free);";
            cmd.Parameters.AddWithValue("$v", v.RootPath);
            cmd.Parameters.AddWithValue("$t", now);
            cmd.Parameters.AddWithValue("$tot", (long)v.TotalBytes);
            cmd.Parameters.AddWithValue("$free", (long)v.FreeBytes);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Selects the newest limit samples for the volume, then reverses them so the result runs
    /// oldest to newest. With 200 samples stored and the default limit of 90, it returns the latest
    /// 90 in chronological order. The volume must exactly match the RootPath used when recording.
    /// </summary>
    public IReadOnlyList<(DateTimeOffset At, long Free, long Total)> VolumeHistory(string volume, int limit = 90)
    {
        using var cn = _db.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT captured_utc, free_bytes, total_bytes FROM storage_sample WHERE volume = $v ORDER BY captured_utc DESC LIMIT $n;";
        cmd.Parameters.AddWithValue("$v", volume);
        cmd.Parameters.AddWithValue("$n", limit);
        var list = new List<(DateTimeOffset, long, long)>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add((DateTimeOffset.Parse(r.GetString(0)), r.GetInt64(1), r.GetInt64(2)));
        list.Reverse();
        return list;
    }

    // ---- operations + undo (the journal is operation-level) -----------------

    public string RecordOperation(string kind, string target, string status, string? outcome,
        int? exitCode, string changeKind, object? before, object? after, bool reversible, object? detail)
    {
        // Writes the operation row, its single journal entry with seq 1, and an audit entry in one
        // transaction, so none of the three is kept without the others. The requested, approved
        // and finished times all receive the same instant. A null detail or before is serialized
        // by System.Text.Json to the text "null", while a null after is stored as SQL NULL.
        var id = Guid.NewGuid().ToString("N");
        var now = DateTimeOffset.UtcNow.ToString("O");
        using var cn = _db.Open();
        using var tx = cn.BeginTransaction();
        using (var cmd = cn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO operation(id, kind, target, requested_utc, approved_utc, finished_utc, status, outcome, exit_code, detail_json)
                VALUES ($id, $k, $t, $n, $n, $n, $s, $o, $e, $d);
                """;
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$k", kind);
            cmd.Parameters.AddWithValue("$t", target);
            cmd.Parameters.AddWithValue("$n", now);
            cmd.Parameters.AddWithValue("$s", status);
            cmd.Parameters.AddWithValue("$o", outcome ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$e", exitCode ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$d", JsonSerializer.Serialize(detail, Json.Options));
            cmd.ExecuteNonQuery();
        }
        using (var cmd = cn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO journal_entry(operation_id, seq, change_kind, target, before_json, after_json, reversible)
                VALUES ($op, 1, $ck, $t, $b, $a, $r);
                """;
            cmd.Parameters.AddWithValue("$op", id);
            cmd.Parameters.AddWithValue("$ck", changeKind);
            cmd.Parameters.AddWithValue("$t", target);
            cmd.Parameters.AddWithValue("$b", JsonSerializer.Serialize(before, Json.Options));
            cmd.Parameters.AddWithValue("$a", after is null ? DBNull.Value : JsonSerializer.Serialize(after, Json.Options));
            cmd.Parameters.AddWithValue("$r", reversible ? 1 : 0);
            cmd.ExecuteNonQuery();
        }
        // AuditCore runs on this connection and transaction, so the audit row is read from and
        // appended to the chain inside the same commit as the operation.
        AuditCore(cn, tx, "User", "Operation:" + kind, new { operationId = id, target, status, outcome });
        tx.Commit();
        return id;
    }

    /// <summary>
    /// Joins each operation to its seq 1 journal entry. An operation with no such entry still
    /// appears, with Reversible false through COALESCE and a null BeforeJson. Rows come newest
    /// first, up to limit rows.
    /// </summary>
    public IReadOnlyList<OperationRow> ListOperations(int limit = 100)
    {
        using var cn = _db.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = """
            SELECT o.id, o.kind, o.target, o.requested_utc, o.status, o.outcome, COALESCE(j.reversible, 0), j.before_json
            FROM operation o LEFT JOIN journal_entry j ON j.operation_id = o.id AND j.seq = 1
            ORDER BY o.requested_utc DESC LIMIT $n;
            """;
        cmd.Parameters.AddWithValue("$n", limit);
        var list = new List<OperationRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new OperationRow(
                r.GetString(0),
                r.GetString(1),
                r.GetString(2),
                DateTimeOffset.Parse(r.GetString(3)),
                r.GetString(4),
                r.IsDBNull(5) ? null : r.GetString(5),
                r.GetInt32(6) == 1,
                r.IsDBNull(7) ? null : r.GetString(7)));
        }
        return list;
    }

    /// <summary>
    /// One row of ListOperations; BeforeJson is the raw journal text, left for the caller to
    /// deserialize.
    /// </summary>
    public sealed record OperationRow(
        string Id, string Kind, string Target, DateTimeOffset At, string Status,
        string? Outcome, bool Reversible, string? BeforeJson);

    // ---- baselines ----------------------------------------------------------

    public void SaveBaseline(PerfBaseline b)
    {
        // The full baseline is serialized into metrics_json, which is the only column
        // ListBaselines reads back. captured_utc is kept separately so that listing can sort by
        // it.
        using var cn = _db.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "INSERT INTO perf_baseline(id, captured_utc, label, metrics_json) VALUES ($i, $t, $l, $j);";
        cmd.Parameters.AddWithValue("$i", b.Id);
        cmd.Parameters.AddWithValue("$t", b.At.ToUniversalTime().ToString("O"));
        cmd.Parameters.AddWithValue("$l", b.Label);
        cmd.Parameters.AddWithValue("$j", JsonSerializer.Serialize(b, Json.Options));
        cmd.ExecuteNonQuery();
        // Audit opens its own connection and transaction, so this entry is committed after the
        // baseline insert rather than together with it.
        Audit("User", "BaselineCaptured", new { b.Id, b.Label });
    }

    /// <summary>
    /// Returns at most the 100 newest baselines; rows whose JSON deserializes to null are skipped
    /// rather than added.
    /// </summary>
    public IReadOnlyList<PerfBaseline> ListBaselines()
    {
        using var cn = _db.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT metrics_json FROM perf_baseline ORDER BY captured_utc DESC LIMIT 100;";
        using var r = cmd.ExecuteReader();
        var list = new List<PerfBaseline>();
        while (r.Read())
        {
            var b = JsonSerializer.Deserialize<PerfBaseline>(r.GetString(0), Json.Options);
            if (b is not null) list.Add(b);
        }
        return list;
    }

    /// <summary>Persists a repair-verification result with its raw output.</summary>
    public void SaveRepairResult(string? operationId, string checkKind, string state, string summary,
        string? evidence, string? rawTail)
    {
        using var cn = _db.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO repair_result(operation_id, check_kind, captured_utc, state, summary, evidence, raw_tail)
            VALUES ($o, $k, $t, $s, $m, $e, $r);
            """;
        // Optional values become SQL NULL; a null operationId lets a result be recorded without an
        // operation.
        cmd.Parameters.AddWithValue("$o", operationId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$k", checkKind);
        cmd.Parameters.AddWithValue("$t", DateTimeOffset.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$s", state);
        cmd.Parameters.AddWithValue("$m", summary);
        cmd.Parameters.AddWithValue("$e", evidence ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$r", rawTail ?? (object)DBNull.Value);
        cmd.ExecuteNonQuery();
        // Only the check kind and state go into the audit data; summary, evidence and raw output
        // stay in repair_result.
        Audit("User", "IntegrityCheckRecorded", new { checkKind, state });
    }

    // ---- audit ---------------------------------------------------------------

    public const string GenesisHash = "0000000000000000000000000000000000000000000000000000000000000000";

    /// <summary>
    /// Appends one audit entry in its own transaction and returns it with the sequence number
    /// assigned on insert. Callers that already hold a transaction use AuditCore directly instead.
    /// </summary>
    public AuditEntry Audit(string actor, string evt, object data)
    {
        using var cn = _db.Open();
        using var tx = cn.BeginTransaction();
        var e = AuditCore(cn, tx, actor, evt, data);
        tx.Commit();
        return e;
    }

    /// <summary>
    /// Chains each new entry to the latest one: it reads the hash of the row with the highest seq,
    /// hashes that together with this entry's fields, and stores both the previous and the new hash
    /// on the inserted row.
    /// </summary>
    private AuditEntry AuditCore(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction tx,
        string actor, string evt, object data)
    {
        string prev;
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT hash FROM audit_log ORDER BY seq DESC LIMIT 1;";
            // An empty log yields null here, so the first entry links to GenesisHash, which
            // VerifyAuditChain also expects before the first row.
            prev = cmd.ExecuteScalar() as string ?? GenesisHash;
        }
        var ts = DateTimeOffset.UtcNow;
        // The data is serialized once, and that exact text is both hashed and stored, so
        // verification can rehash the stored string without reserializing any object.
        var json = JsonSerializer.Serialize(data, Json.Options);
        var hash = ComputeHash(prev, ts, actor, evt, json);
        long seq;
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO audit_log(ts_utc, actor, event, data_json, prev_hash, hash) VALUES ($t, $a, $e, $d, $p, $h);
                SELECT last_insert_rowid();
                """;
            cmd.Parameters.AddWithValue("$t", ts.ToString("O"));
            cmd.Parameters.AddWithValue("$a", actor);
            cmd.Parameters.AddWithValue("$e", evt);
            cmd.Parameters.AddWithValue("$d", json);
            cmd.Parameters.AddWithValue("$p", prev);
            cmd.Parameters.AddWithValue("$h", hash);
            // The second statement returns the rowid of the inserted row, which becomes the
            // entry's Seq.
            seq = (long)cmd.ExecuteScalar()!;
        }
        return new AuditEntry(seq, ts, actor, evt, json, prev, hash);
    }

    /// <summary>
    /// Returns the newest entries first, at most limit rows (500 by default). Values come back as
    /// stored, without any check of the hashes.
    /// </summary>
    public IReadOnlyList<AuditEntry> ReadAudit(int limit = 500)
    {
        using var cn = _db.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT seq, ts_utc, actor, event, data_json, prev_hash, hash FROM audit_log ORDER BY seq DESC LIMIT $n;";
        cmd.Parameters.AddWithValue("$n", limit);
        var list = new List<AuditEntry>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new AuditEntry(r.GetInt64(0), DateTimeOffset.Parse(r.GetString(1)),
                r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6)));
        }
        return list;
    }

    /// <summary>Walks the chain and recomputes every hash. Returns the first broken seq, or null if intact.</summary>
    public long? VerifyAuditChain()
    {
        using var cn = _db.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT seq, ts_utc, actor, event, data_json, prev_hash, hash FROM audit_log ORDER BY seq ASC;";
        using var r = cmd.ExecuteReader();
        // Rows are read in ascending seq order; each must name the previous row's hash as
        // prev_hash, and its stored hash must equal a recomputed one. For rows with seq 1, 2 and 3
        // where row 2's data_json was edited, row 2's recomputed hash differs and 2 is returned.
        // An empty log returns null.
        var expectedPrev = GenesisHash;
        while (r.Read())
        {
            var ts = DateTimeOffset.Parse(r.GetString(1));
            var prev = r.GetString(5);
            var hash = r.GetString(6);
            // A row whose stored hash was also recomputed after an edit still fails at the next
            // row, whose prev_hash no longer matches the expected value.
            if (prev != expectedPrev || ComputeHash(prev, ts, r.GetString(2), r.GetString(3), r.GetString(4)) != hash)
                return r.GetInt64(0);
            expectedPrev = hash;
        }
        return null;
    }

    /// <summary>
    /// Hashes the previous hash, timestamp, actor, event and JSON joined by newlines, as SHA-256
    /// over UTF-8, returned as uppercase hex. Any change to this layout or encoding makes every
    /// existing row fail VerifyAuditChain.
    /// </summary>
    private static string ComputeHash(string prev, DateTimeOffset ts, string actor, string evt, string json)
    {
        // The timestamp is normalized to UTC in "O" format, so the value parsed back from ts_utc
        // hashes the same as the one written.
        var payload = $"{prev}\n{ts.ToUniversalTime():O}\n{actor}\n{evt}\n{json}";
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(payload)));
    }
}
