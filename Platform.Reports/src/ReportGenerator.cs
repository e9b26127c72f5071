/*
 * Renders a ReportDocument either as indented JSON through the shared JsonOpts or as one
 * self-contained HTML string. ToHtml fills a single StringBuilder in a fixed order: the head with
 * its policy and stylesheet, then notes, then system and storage tables, then the health summary,
 * findings and checks that did not run, then installed software. The system, health and software
 * sections appear only when their data are present. String fields pass through E, directly or
 * through Row, before they are inserted; enum values, numbers and formatted dates are written as
 * they are.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Platform.Core.Diagnostics;
using Platform.Core.Inventory;
using Platform.Core.Software;

namespace Platform.Reports;

/// <summary>
/// Renders a <see cref="ReportDocument"/> into an HTML page or into JSON.
///
/// The HTML embeds a strict Content-Security-Policy that permits inline styles and nothing else:
/// no scripts, images, fonts or network references. Telemetry values (device names, model strings,
/// service names) flow into this output, so everything is encoded before it is written.
/// </summary>
public static class ReportGenerator
{
    /// <summary>
    /// JsonOpts writes enums by name, leaves out null properties and indents the output, so a
    /// document with no Health has no "health" key at all.
    /// </summary>
    public static string ToJson(ReportDocument doc) =>
        JsonSerializer.Serialize(doc, JsonOpts);

    /// <summary>
    /// A null value becomes an empty string. HtmlEncode then escapes characters such as &lt;, &gt;,
    /// &amp; and quotes, so "A&lt;B" is written as "A&amp;lt;B" in both element text and
    /// double-quoted attributes.
    /// </summary>
    private static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

    // ---------------------------------------------------------------- HTML

    private const string Css = """
        <style>
        :root{--ink:#16202b;--muted:#5b6876;--line:#dfe4ea;--bg:#ffffff;--accent:#0f5fa6;--crit:#a4262c;--high:#c2410c;--med:#a16207;--low:#4b5563;--ok:#15803d}
        body{font:14px/1.5 "Segoe UI",system-ui,sans-serif;color:var(--ink);background:var(--bg);margin:0;padding:32px 40px;max-width:1100px}
        h1{font-size:24px;margin:0 0 4px} h2{font-size:17px;margin:28px 0 8px;padding-bottom:4px;border-bottom:1px solid var(--line)}
        .meta{color:var(--muted);font-size:12px}
        table{border-collapse:collapse;width:100%;margin:6px 0 12px} th,td{text-align:left;padding:5px 8px;border-bottom:1px solid var(--line);vertical-align:top}
        th{font-weight:600;color:var(--muted);font-size:12px;text-transform:uppercase;letter-spacing:.03em}
        .pill{display:inline-block;padding:1px 8px;border-radius:10px;font-size:12px;font-weight:600;color:#fff}
        .Critical{background:var(--crit)} .High{background:var(--high)} .Medium{background:var(--med)} .Low,.Info{background:var(--low)}
        .s-Critical{color:var(--crit)} .s-NeedsAttention{color:var(--high)} .s-MinorIssues{color:var(--med)} .s-NoIssuesFound{color:var(--ok)} .s-InsufficientData{color:var(--muted)}
        .finding{border:1px solid var(--line);border-radius:6px;padding:10px 12px;margin:8px 0;page-break-inside:avoid}
        .ev{font:12px Consolas,monospace;color:var(--muted);white-space:pre-wrap;word-break:break-word}
        .note{background:#f5f7fa;border-left:3px solid var(--accent);padding:8px 12px;margin:12px 0}
        @media print{body{padding:0}}
        </style>
        """;

    public static string ToHtml(ReportDocument d)
    {
        var sb = new StringBuilder();
        // Css is a constant and is inserted without encoding. The zzz format adds the UTC offset,
        // for example "2024-05-01 09:30 +02:00". The machine name is appended only when System is
        // set.
        sb.Append($"""
            <!doctype html><html lang="en"><head><meta charset="utf-8">
            <meta name="viewport" content="width=device-width, initial-scale=1">
            <meta http-equiv="Content-Security-Policy" content="default-src 'none'; style-src 'unsafe-inline'">
            <title>{E(d.Title)}</title>
            {Css}</head><body>
            <h1>{E(d.Title)}</h1>
            <div class="meta">{E(d.ProductName)} {E(d.ProductVersion)} · generated {d.GeneratedAt:yyyy-MM-dd HH:mm zzz}{(d.System is { } system ? " · " + E(system.MachineName) : "")}</div>
            """);

        // Each note gets its own encoded block above every other section.
        foreach (var n in d.Notes) sb.Append($"<div class=\"note\">{E(n)}</div>");

        if (d.System is { } p)
        {
            sb.Append("<h2>System</h2><table>");
            // Row encodes the whole composed string, so each piece, such as OsCaption, is escaped
            // exactly once.
            Row(sb, "Operating system", $"{p.OsCaption} {p.DisplayVersion} (build {p.Build}, {p.Architecture})");
            Row(sb, "Edition", p.Edition);
            // Trim drops the joining space when one part is empty, so an empty Manufacturer with
            // Model "X1" gives "X1".
            Row(sb, "Device", $"{p.Manufacturer} {p.Model}".Trim());
            Row(sb, "Firmware", p.BiosVersion);
            Row(sb, "Processor", $"{p.CpuName} · {p.CpuCores} cores / {p.CpuLogicalProcessors} threads");
            Row(sb, "Memory", $"{Format.Bytes(p.TotalMemoryBytes)} ({Format.Percent(p.MemoryUsedFraction)} in use at scan time)");
            Row(sb, "Graphics", string.Join(", ", p.Gpus));
            // TotalDays is truncated to whole days and Hours is the 0–23 remainder, so 50 hours
            // prints as "2 d 2 h".
            Row(sb, "Uptime", $"{(int)p.Uptime.TotalDays} d {p.Uptime.Hours} h");
            Row(sb, "Scan ran as", p.IsElevated ? "Administrator" : "Standard user (some checks limited)");
            sb.Append("</table><h2>Storage</h2><table><tr><th>Volume</th><th>File system</th><th>Type</th><th>Size</th><th>Free</th></tr>");
            foreach (var v in p.Volumes)
                sb.Append($"<tr><td>{E(v.RootPath)} {E(v.Label)}{(v.IsSystem ? " (system)" : "")}</td><td>{E(v.FileSystem)}</td><td>{E(v.DriveType)}</td><td>{Format.Bytes(v.TotalBytes)}</td><td>{Format.Bytes(v.FreeBytes)} ({Format.Percent(v.FreeFraction)})</td></tr>");
            sb.Append("</table>");
            // The physical disk table and its caveat are written only when at least one disk was
            // reported.
            if (p.PhysicalDisks.Count > 0)
            {
                sb.Append("<table><tr><th>Physical disk</th><th>Media</th><th>Bus</th><th>Size</th><th>Reported health</th></tr>");
                foreach (var dk in p.PhysicalDisks)
                    sb.Append($"<tr><td>{E(dk.FriendlyName)}</td><td>{E(dk.MediaType)}</td><td>{E(dk.BusType)}</td><td>{Format.Bytes(dk.SizeBytes)}</td><td>{E(dk.HealthStatus)}</td></tr>");
                sb.Append("</table><div class=\"meta\">Reported health is what the drive and its driver report. A clean report means no warning signs were reported; it is not a guarantee the drive will not fail.</div>");
            }
        }

        if (d.Health is { } h)
        {
            // The raw status name becomes a CSS class, for example s-NeedsAttention, which the
            // stylesheet colours. Describe supplies the readable label.
            sb.Append($"<h2>Health assessment</h2><p>Overall: <strong class=\"s-{h.Overall}\">{E(HealthScoring.Describe(h.Overall))}</strong> · {h.ChecksRan} of {h.ChecksApplicable} applicable checks ran</p>");
            sb.Append("<table><tr><th>Area</th><th>Status</th><th>Checks run</th><th>Findings</th></tr>");
            foreach (var a in h.Areas)
                sb.Append($"<tr><td>{a.Area}</td><td class=\"s-{a.Status}\">{E(HealthScoring.Describe(a.Status))}</td><td>{a.ChecksRan} / {a.ChecksApplicable}</td><td>{a.Findings.Count}</td></tr>");
            sb.Append("</table>");

            // Findings are sorted by the numeric value of the Severity enum, highest first. The
            // sort is stable, so findings of equal severity keep their original order.
            var ordered = h.AllFindings.OrderByDescending(f => f.Severity).ToList();
            if (ordered.Count > 0) sb.Append("<h2>Findings</h2>");
            foreach (var f in ordered)
            {
                // The severity name is also the pill's class, so it must match a class in Css,
                // such as .Critical or .High, to get a colour.
                sb.Append($"<div class=\"finding\"><span class=\"pill {f.Severity}\">{f.Severity}</span> <strong>{E(f.Title)}</strong> <span class=\"meta\">· {f.Area} · {f.Certainty} · {E(f.RuleId)}</span><div>{E(f.Explanation)}</div>");
                // The evidence time is printed without an offset, unlike the header timestamp.
                foreach (var ev in f.Evidence)
                    sb.Append($"<div class=\"ev\">Evidence [{ev.Kind}] {E(ev.Source)}: {E(ev.Summary)} ({ev.CollectedAt:yyyy-MM-dd HH:mm})</div>");
                sb.Append("</div>");
            }

            // Only NotRun and Failed are listed here. Other outcomes, such as checks that
            // did not apply, are left out so the table shows just checks that should have run but
            // did not.
            var skipped = h.Checks.Where(c => c.Outcome is CheckOutcome.NotRun or CheckOutcome.Failed).ToList();
            if (skipped.Count > 0)
            {
                sb.Append("<h2>Checks that did not run</h2><table><tr><th>Check</th><th>Result</th><th>Reason</th></tr>");
                foreach (var c in skipped)
                    sb.Append($"<tr><td>{E(c.Name)} <span class=\"meta\">{E(c.CheckId)}</span></td><td>{c.Outcome}</td><td>{E(c.Reason)}</td></tr>");
                sb.Append("</table>");
            }

            // This text is fixed and is not computed here, so it must be edited by hand if
            // HealthScoring's rules change.
            sb.Append("<p class=\"meta\">Scoring rules: any Critical finding gives Critical; any High finding or three or more Medium findings give Needs attention; other findings give Minor issues. No findings counts as No issues found only when at least 80% of applicable checks ran; otherwise the result is Insufficient data.</p>");
        }

        var apps = d.Software;
        // A null or empty Software list leaves out the whole section, heading included.
        if (apps is not null && apps.Count > 0)
        {
            sb.Append($"<h2>Installed software ({apps.Count})</h2><table><tr><th>Name</th><th>Publisher</th><th>Version</th><th>Installed</th><th>Source</th></tr>");
            foreach (var a in apps)
                sb.Append($"<tr><td>{E(a.Name)}</td><td>{E(a.Publisher)}</td><td>{E(a.Version)}</td><td>{a.InstallDate?.ToString("yyyy-MM-dd")}</td><td>{a.Source}</td></tr>");
            sb.Append("</table>");
        }

        // Every earlier section has closed its own tables and blocks, so only body and html remain
        // open here.
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Both label and value are encoded. The inline width style works because the policy permits
    /// 'unsafe-inline' styles.
    /// </summary>
    private static void Row(StringBuilder sb, string k, string v) =>
        sb.Append($"<tr><th style=\"width:180px\">{E(k)}</th><td>{E(v)}</td></tr>");

    /// <summary>
    /// These options are built once and reused by every ToJson call. The enum converter makes
    /// values such as Severity appear as names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
