/*
 * Builds one ReportDocument whose text is full of angle brackets, ampersands and quotes, then
 * renders it as HTML and as JSON through ReportGenerator. The tests check content, ordering, and
 * that no markup gets through unescaped; the last test does the same for ReceiptReport.ToHtml on
 * one receipt. Document() scores its four checks with HealthScoring.Assess, so the report carries
 * a real overall result.
 */
using System.Text.Json;
using Platform.Core.Diagnostics;
using Platform.Core.Inventory;
using Platform.Core.Software;
using Platform.Core.Software.Uninstaller;
using Platform.Reports;

namespace Platform.Tests.Reports;

public class ReportTests
{
    private static ReportDocument Document()
    {
        var ev = new Evidence(EvidenceKind.Wmi, "Win32_<Disk>", "Status \"Pred Fail\"", DateTimeOffset.UtcNow);
        // The two findings go in with the Low one first, so the ordering assertion further down
        // shows that the report sorts them. The other three checks cover the not-run, failed and
        // not-applicable outcomes.
        var checks = new List<CheckResult>
        {
            CheckResult.FromFindings("sto.smart", Area.Storage, "Drive health",
                [Finding.Create("H8", Area.Storage, Severity.Low, Certainty.Confirmed, "Low space", "Free some.", ev),
                 Finding.Create("H7", Area.Storage, Severity.Critical, Certainty.Likely, "Disk <b>failing</b>", "Back up & replace.", ev)]),
            CheckResult.NotRun("sec.bitlocker", Area.Security, "Encryption", "Needs <admin>"),
            CheckResult.Failed("net.dns", Area.Network, "Name lookup", "Timed out"),
            CheckResult.NotApplicable("hw.battery", Area.Hardware, "Battery", "No battery"),
        };
        var health = HealthScoring.Assess(checks, DateTimeOffset.UtcNow.AddSeconds(-3), DateTimeOffset.UtcNow);
        // Sizes are shifted by 30 bits, so 16UL << 30 is 16 GiB and 500UL << 30 is 500 GiB.
        var system = new SystemProfile("PC<1>", "Windows 11 Pro", "Professional", "24H2", "26100", "x64",
            TimeSpan.FromHours(50), false, "Maker", "Model & Co", "1.2", "CPU", 8, 16, 16UL << 30, 8UL << 30,
            ["GPU"], [new VolumeInfo("C:\\", "OS", "NTFS", "Fixed", 500UL << 30, 100UL << 30, true)],
            [new PhysicalDiskInfo("Disk <0>", "SSD", "NVMe", 512UL << 30, "Warning", ["Degraded"])], []);
        // The name with a script tag tests escaping. The JSON test expects InstallLocation, left
        // null here, to be missing from the output.
        var app = new InstalledApp("ArpMachine64:X", "Tool <script>", "Vendor & Sons", "1.0", new DateOnly(2024, 5, 1),
            null, null, AppSource.ArpMachine64, null, null, null, false);
        return new ReportDocument("Health <report>", "Product", "1.0", DateTimeOffset.UtcNow, system, health, [app], ["Note <i>"]);
    }

    [Fact]
    public void Html_report_lists_every_section_with_values_escaped()
    {
        var html = ReportGenerator.ToHtml(Document());

        Assert.Contains("<title>Health &lt;report&gt;</title>", html);
        Assert.Contains("PC&lt;1&gt;", html);
        Assert.Contains("Disk &lt;0&gt;", html);
        // The severity label carries a CSS class built from the enum name.
        Assert.Contains("<strong class=\"s-Critical\">Critical</strong>", html);
        // A software row lists name, publisher, version, install date as yyyy-MM-dd and the source
        // enum name, in that order.
        Assert.Contains("Tool &lt;script&gt;</td><td>Vendor &amp; Sons</td><td>1.0</td><td>2024-05-01</td><td>ArpMachine64", html);
        Assert.Contains("<div class=\"note\">Note &lt;i&gt;</div>", html);
        Assert.DoesNotContain("<script>", html);
        Assert.DoesNotContain("<b>failing", html);
        // Findings run from most to least severe.
        Assert.True(html.IndexOf("Disk &lt;b&gt;failing", StringComparison.Ordinal) < html.IndexOf("Low space", StringComparison.Ordinal));
        // Evidence renders as source, colon, summary, with the double quotes turned into &quot;.
        Assert.Contains("Win32_&lt;Disk&gt;: Status &quot;Pred Fail&quot;", html);
    }

    [Fact]
    public void Html_report_lists_checks_that_did_not_run_or_failed_only()
    {
        var html = ReportGenerator.ToHtml(Document());
        var start = html.IndexOf("Checks that did not run", StringComparison.Ordinal);
        Assert.True(start > 0);
        // Cutting from the heading to the next </table> keeps the assertions to that one table.
        var table = html[start..html.IndexOf("</table>", start, StringComparison.Ordinal)];
        Assert.Contains("Encryption", table);
        Assert.Contains("Needs &lt;admin&gt;", table);
        Assert.Contains("<td>Failed</td><td>Timed out</td>", table);
        // Not-applicable checks and checks that ran stay out of this table.
        Assert.DoesNotContain("Battery", table);
        Assert.DoesNotContain("Drive health", table);
    }

    [Fact]
    public void Json_report_writes_enums_as_names_and_leaves_out_nulls()
    {
        using var json = JsonDocument.Parse(ReportGenerator.ToJson(Document()));
        var root = json.RootElement;
        // JSON keeps the raw title; the escaping is only for HTML.
        Assert.Equal("Health <report>", root.GetProperty("Title").GetString());
        Assert.Equal("Critical", root.GetProperty("Health").GetProperty("Overall").GetString());
        var app = root.GetProperty("Software")[0];
        Assert.Equal("ArpMachine64", app.GetProperty("Source").GetString());
        Assert.False(app.TryGetProperty("InstallLocation", out _));
        // All four checks appear in the JSON, including the two left out of the HTML table.
        Assert.Equal(4, root.GetProperty("Health").GetProperty("Checks").GetArrayLength());
    }

    [Fact]
    public void Receipt_html_shows_what_happened_with_values_escaped()
    {
        // One registry key and two files of 10 and 20 bytes, all placed in the diff's
        // still-present group.
        var items = new List<FootprintItem>
        {
            new(FootprintKind.RegistryKey, @"HKLM\Software\<App>"),
            new(FootprintKind.File, @"C:\App\a.exe", null, 10),
            new(FootprintKind.File, @"C:\App\b.dll", null, 20),
        };
        // The null exit code and the audit sequence 12 are both asserted below. The one leftover
        // path holds angle brackets to test escaping.
        var receipt = new UninstallReceipt("r1", "op1", "ArpMachine64:App", "App <x>", "Maker & Co", "2.0",
            UninstallMode.Quiet, DateTimeOffset.UtcNow, null, true, false, true, "Exit \"3010\"",
            new FootprintDiff([], items, [], false), 2, 30, [@"C:\App\<cache>"], null, 12);

        var html = ReceiptReport.ToHtml(receipt, "Product", "1.0");

        Assert.Contains("<title>Uninstall receipt: App &lt;x&gt;</title>", html);
        Assert.Contains("<tr><th>Program</th><td>App &lt;x&gt; 2.0 (Maker &amp; Co)</td></tr>", html);
        Assert.Contains("<tr><th>Mode</th><td>Quiet</td></tr>", html);
        Assert.Contains("<td>none (not started, or the program handed over to another process)</td>", html);
        // VerifyText is worked out by the receipt itself and must appear verbatim.
        Assert.Contains(receipt.VerifyText, html);
        Assert.Contains("<td>Exit &quot;3010&quot;</td>", html);
        Assert.Contains("<tr><th>Restart needed</th><td>Yes</td></tr>", html);
        Assert.Contains("<tr><th>Restore point</th><td>none made by this app</td></tr>", html);
        Assert.Contains("<tr><th>Audit sequence</th><td>12</td></tr>", html);
        // Only the non-empty group is shown; files are counted, not listed.
        Assert.Contains("<h2>Still present (3)</h2>", html);
        // The removed group is empty, so it gets no heading at all.
        Assert.DoesNotContain("Removed (", html);
        Assert.Contains(@"HKLM\Software\&lt;App&gt;", html);
        Assert.Contains("<td>Files</td><td>2 file(s)</td>", html);
        Assert.DoesNotContain("a.exe", html);
        Assert.Contains(@"C:\App\&lt;cache&gt;", html);
        Assert.DoesNotContain("<x>", html);
    }
}
