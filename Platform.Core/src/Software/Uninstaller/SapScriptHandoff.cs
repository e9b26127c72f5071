using System.Text;
using System.Text.RegularExpressions;

namespace Platform.Core.Software.Uninstaller;

/// <summary>
/// Writes the T-SQL a DBA can review and run by hand, instead of the app running it. Confirm before destructive work,
/// and no secret is needed to make this file because it is only a script. The file never executes.
/// </summary>
public static class SapScriptHandoff
{
    /// <summary>The read-only diagnostics, plus a commented backup template sized to the databases found.</summary>
    public static string Build(SapEvidence e, DateTimeOffset now)
    {
        var sb = new StringBuilder();
        sb.AppendLine("/*");
        sb.AppendLine($"  Argus Nexus: SQL Server hand-off for {e.Computer}, prepared {now:yyyy-MM-dd HH:mm}.");
        sb.AppendLine("  For a DBA to REVIEW and run by hand. Argus Nexus never runs this file and never connects to SQL Server.");
        sb.AppendLine("  Everything below is read-only except the commented-out backup template, which you adapt to your own backup location.");
        sb.AppendLine("  Run the read-only part first. Do not uninstall SQL Server or delete database folders until step 3 is verified.");
        sb.AppendLine("*/");
        sb.AppendLine("SET NOCOUNT ON;");
        sb.AppendLine();
        sb.AppendLine("-- 1. User databases, state, size, recovery model, last backup, last good CHECKDB");
        sb.AppendLine("SELECT d.name, d.state_desc, d.recovery_model_desc,");
        sb.AppendLine("       CAST(SUM(f.size) / 128.0 AS decimal(18,1)) AS size_mb,");
        sb.AppendLine("       (SELECT MAX(b.backup_finish_date) FROM msdb.dbo.backupset b WHERE b.database_name = d.name AND b.type = 'D') AS last_full_backup,");
        sb.AppendLine("       DATABASEPROPERTYEX(d.name, 'LastGoodCheckDbTime') AS last_good_checkdb");
        sb.AppendLine("FROM sys.databases d JOIN sys.master_files f ON f.database_id = d.database_id");
        sb.AppendLine("WHERE d.database_id > 4 GROUP BY d.name, d.state_desc, d.recovery_model_desc ORDER BY size_mb DESC;");
        sb.AppendLine();
        sb.AppendLine("-- 2. Where the files are (logical and physical names)");
        sb.AppendLine("SELECT DB_NAME(database_id) AS db, name AS logical_name, physical_name, type_desc, CAST(size / 128.0 AS decimal(18,1)) AS size_mb");
        sb.AppendLine("FROM sys.master_files WHERE database_id > 4 ORDER BY db, type_desc;");
        sb.AppendLine();
        sb.AppendLine("-- 3. Backup template (commented out). Choose the folder, run it, then verify. Replace the names with the databases from step 1.");
        // Step 3 stays present even with no databases so the numbered steps in the header still
        // line up.
        if (e.LiveDbs.Count == 0) sb.AppendLine("--   (the scan found no live databases; run step 1 to list them)");
        // Capped at 40 databases to keep the script readable; the rest appear in the step 1 query.
        foreach (var db in e.LiveDbs.Take(40))
        {
            // Doubling ']' keeps a database name inside its bracketed identifier, and line breaks are
            // stripped so the name cannot end the comment line.
            var safe = db.Name.Replace("]", "]]").Replace("\r", "").Replace("\n", "");
            // The file name uses a separately sanitised name, since brackets and quotes are not
            // valid for a path.
            sb.AppendLine($"-- BACKUP DATABASE [{safe}] TO DISK = N'D:\\SQLBackups\\{SafeFile(db.Name)}.bak' WITH CHECKSUM, COMPRESSION, INIT;");
            sb.AppendLine($"-- RESTORE VERIFYONLY FROM DISK = N'D:\\SQLBackups\\{SafeFile(db.Name)}.bak' WITH CHECKSUM;");
        }
        if (e.UserDbFiles.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("-- 4. Database files the scan found on disk under Program Files\\Microsoft SQL Server (do not delete these folders):");
            // Line breaks are stripped so a file name cannot end the comment line and put live
            // T-SQL into the script. Capped at 60 files.
            foreach (var f in e.UserDbFiles.Take(60)) sb.AppendLine($"--   {f.File.Replace("\r", "").Replace("\n", "")} ({f.Mb:0.#} MB)");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Every character other than a letter, digit, underscore or hyphen becomes '_'; for example
    /// "Sales 2024.v2" becomes "Sales_2024_v2".
    /// </summary>
    private static string SafeFile(string s) => Regex.Replace(s, @"[^\p{L}\p{N}_\-]", "_");
}
