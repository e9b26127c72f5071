using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Platform.Core.Software.Uninstaller;

namespace Platform.Data;

/// <summary>
/// Persists full-app footprint snapshots (captured BEFORE an uninstall, so they survive the
/// wiped registry/pack entry and can be restored to undo it) and the uninstall receipts — the
/// user's browsable “what did Anvil remove, when, and from what”.
/// </summary>
public sealed class UninstallerStore
{
    private readonly Database _db;
    public UninstallerStore(Database db) => _db = db;

    /// <summary>Store a footprint snapshot (the restorable pre-uninstall image).</summary>
    public string SaveSnapshot(FootprintSnapshot snap, string? operationId = null)
    {
        // A fresh id per call, so every save adds a new row and older snapshots are kept.
        var id = System.Guid.NewGuid().ToString("N");
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "INSERT INTO app_snapshot(id, operation_id, app_key, app_name, kind, captured_utc, snapshot_json) " +
            "VALUES ($id, $op, $k, $n, $kind, $t, $j);";
        cmd.Parameters.AddWithValue("$id", id);
        // A null operation id is stored as SQL NULL; passing null itself would leave the parameter
        // without a value.
        cmd.Parameters.AddWithValue("$op", operationId ?? (object)System.DBNull.Value);
        cmd.Parameters.AddWithValue("$k", snap.AppKey);
        cmd.Parameters.AddWithValue("$n", snap.AppName);
        cmd.Parameters.AddWithValue("$kind", snap.Kind);
        // Round-trip "O" format keeps timestamps sortable as text, which the ORDER BY on
        // captured_utc and created_utc depends on.
        cmd.Parameters.AddWithValue("$t", snap.At.ToString("O"));
        cmd.Parameters.AddWithValue("$j", JsonSerializer.Serialize(snap, Json.Options));
        cmd.ExecuteNonQuery();
        return id;
    }

    /// <summary>The most recent snapshot for an app/kind (rollback & restore read this).</summary>
    public FootprintSnapshot? LatestSnapshot(string appKey, string? kind = null)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        // A null kind makes "$kind IS NULL" true, so any kind matches and the newest snapshot for
        // the app wins.
        cmd.CommandText = "SELECT snapshot_json FROM app_snapshot WHERE app_key = $k AND ($kind IS NULL OR kind = $kind) ORDER BY captured_utc DESC LIMIT 1;";
        cmd.Parameters.AddWithValue("$k", appKey);
        cmd.Parameters.AddWithValue("$kind", (object?)kind ?? System.DBNull.Value);
        // A missing row yields null from ExecuteScalar, so this returns null rather than throwing.
        return cmd.ExecuteScalar() is string s ? JsonSerializer.Deserialize<FootprintSnapshot>(s, Json.Options) : null;
    }

    public IReadOnlyList<FootprintSnapshot> ListSnapshots(string kind, int limit = 50)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT snapshot_json FROM app_snapshot WHERE kind = $kind ORDER BY captured_utc DESC LIMIT $n;";
        cmd.Parameters.AddWithValue("$kind", kind); cmd.Parameters.AddWithValue("$n", limit);
        using var r = cmd.ExecuteReader();
        var outp = new List<FootprintSnapshot>();
        // Rows whose JSON deserializes to null are skipped, so fewer than limit items may come
        // back.
        while (r.Read()) { var one = JsonSerializer.Deserialize<FootprintSnapshot>(r.GetString(0), Json.Options); if (one is not null) outp.Add(one); }
        return outp;
    }

    public void SaveReceipt(UninstallReceipt r)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "INSERT OR REPLACE INTO uninstall_receipt(id, operation_id, app_key, app_name, mode, created_utc, verified, receipt_json) " +
            "VALUES ($id, $op, $k, $n, $m, $t, $v, $j);";
        cmd.Parameters.AddWithValue("$id", r.Id);
        cmd.Parameters.AddWithValue("$op", r.OperationId);
        cmd.Parameters.AddWithValue("$k", r.AppKey);
        cmd.Parameters.AddWithValue("$n", r.AppName);
        cmd.Parameters.AddWithValue("$m", r.Mode.ToString());
        // Receipts are stamped in local time; stored as UTC so text order stays time order when
        // the offset changes (daylight saving).
        cmd.Parameters.AddWithValue("$t", r.At.ToUniversalTime().ToString("O"));
        // A null VerifiedGone counts as verified; only an explicit false stores 0.
        cmd.Parameters.AddWithValue("$v", r.VerifiedGone != false ? 1 : 0);
        cmd.Parameters.AddWithValue("$j", JsonSerializer.Serialize(r, Json.Options));
        cmd.ExecuteNonQuery();
    }

    public IReadOnlyList<UninstallReceipt> ListReceipts(int limit = 200)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT receipt_json FROM uninstall_receipt ORDER BY created_utc DESC LIMIT $n;";
        cmd.Parameters.AddWithValue("$n", limit);
        using var r = cmd.ExecuteReader();
        var outp = new List<UninstallReceipt>();
        while (r.Read()) { var one = JsonSerializer.Deserialize<UninstallReceipt>(r.GetString(0), Json.Options); if (one is not null) outp.Add(one); }
        return outp;
    }

    /// <summary>Append post-uninstall leftover paths to the latest receipt for an app (so the
    /// receipt reflects everything Anvil moved to Recovery for it).</summary>
    public void AddLeftoversToReceipt(string appKey, IEnumerable<string> moved)
    {
        // Only the 200 newest receipts are searched; an app whose latest receipt is older than
        // that gets nothing appended. Match on app key ignores case.
        var latest = ListReceipts(200).FirstOrDefault(r => r.AppKey.Equals(appKey, System.StringComparison.OrdinalIgnoreCase));
        if (latest is null) return;
        // Existing leftovers come first, then new paths, with duplicates dropped by exact string
        // match, so repeated cleanups of the same path don't grow the list.
        var updated = latest with
        {
            LeftoversMoved = (latest.LeftoversMoved ?? new List<string>()).Concat(moved).Distinct().ToList()
        };
        // INSERT OR REPLACE keyed on the same id overwrites the receipt row rather than adding a
        // second one.
        SaveReceipt(updated);
    }
}
