/*
 * Builds a self-contained HTML page for one uninstall receipt in a single StringBuilder pass.
 * ToHtml writes the head with an inline stylesheet, then a key/value table of the receipt's
 * fields, then optional before-and-after sections from the receipt's diff, then a list of
 * quarantined leftover paths. Receipt text and product strings pass through E before insertion, so
 * markup in app names or paths shows as literal text.
 */
using System.Net;
using System.Text;
using Platform.Core.Diagnostics;
using Platform.Core.Software.Uninstaller;

namespace Platform.Reports;

/// <summary>
/// Renders an uninstall receipt as an HTML report: what was requested, what actually ran, what
/// remained and what was moved to quarantine. The page is printable and works offline.
/// </summary>
public static class ReceiptReport
{
    /// <summary>
    /// Null becomes an empty string, so a missing field renders as an empty cell instead of
    /// failing.
    /// </summary>
    private static string E(string s) => WebUtility.HtmlEncode(s ?? "");

    private static void Row(StringBuilder sb, string k, string v) => sb.Append($"<tr><th>{E(k)}</th><td>{E(v)}</td></tr>");

    public static string ToHtml(UninstallReceipt r, string productName, string productVersion)
    {
        var sb = new StringBuilder();
        // The Content-Security-Policy blocks scripts and every external load and allows only the
        // inline style block.
        sb.Append($$"""
<!doctype html><html lang="en"><head><meta charset="utf-8">
<meta http-equiv="Content-Security-Policy" content="default-src 'none'; style-src 'unsafe-inline'">
<title>Uninstall receipt: {{E(r.AppName)}}</title>
<style>body{font:14px/1.5 "Segoe UI",sans-serif;color:#16202b;margin:0;padding:32px 40px;max-width:1000px}
h1{font-size:22px;margin:0 0 4px}h2{font-size:16px;margin:24px 0 6px;border-bottom:1px solid #dfe4ea}
table{border-collapse:collapse;width:100%}th,td{text-align:left;padding:4px 8px;border-bottom:1px solid #eef1f4;vertical-align:top}
th{width:180px;color:#5b6876;font-weight:600}.ev{font:12px Consolas,monospace;word-break:break-all}.meta{color:#5b6876;font-size:12px}</style></head><body>
<h1>Uninstall receipt: {{E(r.AppName)}}</h1>
<div class="meta">{{E(productName)}} {{E(productVersion)}} · {{r.At:yyyy-MM-dd HH:mm zzz}}</div><table>
""");

        Row(sb, "Program", $"{r.AppName} {r.Version} ({r.Publisher})");
        Row(sb, "Mode", r.Mode.ToString());
        // A null exit code gets an explanatory phrase instead of an empty cell.
        Row(sb, "Exit code", r.ExitCode is { } ec ? ec.ToString() : "none (not started, or the program handed over to another process)");
        Row(sb, "Result", r.VerifyText);
        Row(sb, "Message", r.Message);
        Row(sb, "Restart needed", r.RestartNeeded ? "Yes" : "No");
        Row(sb, "Restore point", r.RestorePoint ?? "none made by this app");
        Row(sb, "Audit sequence", r.AuditSeq is { } s ? s.ToString() : "n/a");
        Row(sb, "Before", $"{r.FilesBefore} file(s), {Format.Bytes(r.BytesBefore)}");
        sb.Append("</table>");

        if (r.Diff is { } d)
        {
            sb.Append($"<h2>Before and after</h2><p>{E(d.Summary)}</p>");
            // Sections always appear in this order, and an empty list produces no heading at all.
            foreach (var (title, items) in new (string title, IReadOnlyList<FootprintItem> items)[]
       {
            ("Removed", d.Removed),
            ("Still present", d.Remaining),
            ("New", d.Added),
       })
            {
                if (items.Count == 0)
                {
                    continue;
                }

                sb.Append($"<h2>{title} ({items.Count})</h2><table>");
                // Only non-file items get their own rows, capped at 500 per section. Files are
                // only counted: 3 registry items and 1200 files give 3 rows and one "1200 file(s)"
                // row.
                foreach (var i in items.Where(i => i.Kind != FootprintKind.File).Take(500))
                {
                    sb.Append($"<tr><td style=\"width:140px\">{E(i.Label)}</td><td class=\"ev\">{E(i.Id)}</td></tr>");
                }

                var fileCount = items.Count(i => i.Kind == FootprintKind.File);
                if (fileCount > 0)
                {
                    sb.Append($"<tr><td>Files</td><td>{fileCount} file(s)</td></tr>");
                }

                sb.Append("</table>");
            }
        }

        // The quarantine heading appears only when at least one path was moved.
        if (r.LeftoversMoved.Count > 0)
        {
            sb.Append("<h2>Leftovers moved to quarantine</h2><table>");
            foreach (var p in r.LeftoversMoved)
            {
                sb.Append($"<tr><td class=\"ev\">{E(p)}</td></tr>");
            }

            sb.Append("</table>");
        }

        sb.Append("</body></html>");
        return sb.ToString();
    }
}
