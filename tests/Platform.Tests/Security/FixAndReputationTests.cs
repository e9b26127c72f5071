/*
 * Covers how a threat check turns findings into fix candidates and how ThreatCheckViewModel
 * presents the result. It also covers how ReputationEnricher caps and reports online hash lookups,
 * and how each reputation provider builds its HTTP request and maps every kind of reply to a
 * verdict. Inputs come from the ThreatRulesTests helpers, imported statically. The provider tests
 * never reach the network: a handler records the request and returns a canned reply.
 */
using System.Net;
using Platform.Core.Diagnostics;
using Platform.Core.Inventory;
using Platform.Core.Monitoring;
using Platform.Security;
using Platform.Security.Ui;
using static Platform.Tests.Security.ThreatRulesTests;

namespace Platform.Tests.Security;

public class FixAndReputationTests
{
    /// <summary>
    /// This is the temp folder of ThreatRulesTests.Env, so every program placed here sits in a temp
    /// location.
    /// </summary>
    const string Tmp = @"C:\Users\Ann\AppData\Local\Temp\";

    [Fact]
    public async Task A_check_plans_fixes_for_what_the_findings_name()
    {
        // The inputs are three start-up entries (user Run key, startup folder, machine Run key), a
        // proxy that is on, and two unsigned tasks under temp, one of them under
        // \Microsoft\Windows.
        var inputs = Clean(null,
            Start("Updater", Tmp + "upd.exe"),
            Start("Tool", @"C:\Users\Ann\AppData\Roaming\t\tool.exe", where: "Startup folder (this user)"),
            Start("AllUsers", Tmp + "all.exe", where: @"HKLM\Software\Microsoft\Windows\CurrentVersion\Run")) with
        {
            Network = Collected<NetworkHijackSettings>.Ok(new(true, "10.0.0.1:8080", null, [], [], false)),
            Tasks = Collected<IReadOnlyList<ScheduledTaskSubject>>.Ok([
                new(@"\Sync\Job", Tmp + "job.exe", true, true, false, SignatureState.Unsigned, "", false, false),
                new(@"\Microsoft\Windows\Job", Tmp + "ms.exe", true, true, false, SignatureState.Unsigned, "", false, false)]),
        };
        var result = await ThreatCheckService.AssembleAsync(inputs, [], null, Now, CancellationToken.None);
        Assert.Equal(ThreatVerdict.AtRisk, result.Report.Verdict);
        // Each start-up or task fix is followed by quarantine of its file. The machine Run key and
        // the \Microsoft\Windows task get "-admin" ids. Tool, under the roaming profile, comes
        // after the tasks and gets no quarantine, and the proxy reset is last.
        Assert.Equal([
            "startup:RunHkcu:Updater", "quarantine:" + Tmp + "upd.exe",
            "startup-admin:AllUsers", "quarantine:" + Tmp + "all.exe",
            "task:\\Sync\\Job", "quarantine:" + Tmp + "job.exe",
            "task-admin:\\Microsoft\\Windows\\Job", "quarantine:" + Tmp + "ms.exe",
            "startup:StartupFolderUser:Tool", "proxy:user"], result.Fixes!.Select(f => f.Id));
        Assert.Equal(FixKind.ResetProxy, result.Fixes!.Last().Kind);
    }

    /// <summary>
    /// Audits nothing, opens no host page and ignores completion, so the view model runs on its
    /// own.
    /// </summary>
    sealed class Host : ISecurityHost
    {
        public void Audit(string evt, object data) { }
        public bool OpenHostPage(string actionId) => false;
        public void CheckCompleted(ThreatScanResult result) { }
    }

    [Fact]
    public async Task The_page_lists_serious_findings_first_with_their_fixes_and_notes()
    {
        // Defender is in passive mode beside another enabled antivirus; the temp start-up entry
        // supplies the one serious finding.
        var passive = Collected<DefenderStatus>.Ok(Defender(mode: "Passive"));
        var inputs = Clean(passive, Start("Updater", Tmp + "upd.exe")) with
        {
            Security = new SecurityStatus(true, [new AntivirusProduct("Other AV", true, true)], [], true),
        };
        var vm = new ThreatCheckViewModel(new Host(), new SecuritySettings());
        vm.Show(await ThreatCheckService.AssembleAsync(inputs, ["a note"], null, Now, CancellationToken.None));
        Assert.Equal([Severity.High, Severity.Info], vm.Findings.Select(f => f.Severity));
        // Only the High finding counts as serious, not the Info one.
        Assert.Equal((AreaStatus.NeedsAttention, "Action needed", 1), (vm.VerdictStatus, vm.Headline, vm.SeriousCount));
        Assert.Equal(["startup:RunHkcu:Updater", "quarantine:" + Tmp + "upd.exe"], vm.Fixes.Select(f => f.Candidate.Id));
        Assert.Equal(["a note"], vm.Notes);
        Assert.Equal("1 finding", vm.Checks.Single(c => c.Check.CheckId == "THR-006").OutcomeText);
    }

    [Fact]
    public async Task Lookups_stop_at_the_limit_and_unhashable_files_are_counted()
    {
        // The expected message gives the limit as 10, so this makes 12 start-up files.
        var starts = Enumerable.Range(0, ReputationEnricher.MaxLookups + 2).Select(n => Start("S" + n, Tmp + $"f{n}.exe")).ToArray();
        // The hasher returns null for f0.exe, which counts it as unreadable, and a fixed hash for
        // the rest.
        var enricher = new ReputationEnricher(new ReputationService(), p => p.EndsWith("f0.exe") ? null : "hash");
        var run = await enricher.EnrichAsync(Report(Clean(null, starts)), Clean(null, starts), ReputationProviderKind.MalwareBazaar, null, Now, CancellationToken.None);
        // The limit is applied first, so 10 of the 12 files are taken and 2 are left out. Among
        // the 10, f0.exe fails to hash, and the other 9 get no answer because no key is stored.
        Assert.Equal([
            "Online hash lookup (MalwareBazaar) gave no answer for 9 file(s): No API key is stored for MalwareBazaar, so nothing was sent.",
            "Online hash lookup: 2 more file(s) were not looked up (limit 10 per check).",
            "Online hash lookup: 1 file(s) could not be read or are too large to hash."], run.Activity);
    }

    /// <summary>
    /// Records the last request and its body text, then returns whatever the given function builds.
    /// Each use of Client wraps this handler in a new HttpClient.
    /// </summary>
    sealed class Answering(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public HttpRequestMessage? Request;
        public string? Body;
        public HttpClient Client => new(this);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Request = request;
            Body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
            return answer(request);
        }
    }

    /// <summary>
    /// Runs one lookup for hash "0a1b" with a fixed key, answering with the given status and body.
    /// It returns both the result and the handler that recorded the request.
    /// </summary>
    static async Task<(ReputationResult Result, Answering Handler)> Ask(ReputationProviderKind kind, HttpStatusCode code, string body)
    {
        var handler = new Answering(_ => new(code) { Content = new StringContent(body) });
        var result = await ReputationService.ProviderFor(kind).LookupAsync(handler.Client, "0a1b", "my-key-123", CancellationToken.None);
        return (result, handler);
    }

    [Fact]
    public async Task MalwareBazaar_posts_the_hash_with_the_key_and_reads_each_answer()
    {
        // A query_status of "ok" with data means KnownMalicious, even when the signature is null.
        var (known, handler) = await Ask(ReputationProviderKind.MalwareBazaar, HttpStatusCode.OK, """{"query_status":"ok","data":[{"signature":null}]}""");
        Assert.Equal((HttpMethod.Post, "https://mb-api.abuse.ch/api/v1/"), (handler.Request!.Method, handler.Request.RequestUri!.ToString()));
        Assert.Equal("query=get_info&hash=0a1b", handler.Body);
        Assert.Equal("my-key-123", handler.Request.Headers.GetValues("Auth-Key").Single());
        Assert.Equal((ReputationVerdict.KnownMalicious, "0a1b"), (known.Verdict, known.Sha256));
        // hash_not_found means NotKnown. An auth-key error status, an HTTP error, or a body that
        // is not JSON each give Failed.
        Assert.Equal(ReputationVerdict.NotKnown, (await Ask(ReputationProviderKind.MalwareBazaar, HttpStatusCode.OK, """{"query_status":"hash_not_found"}""")).Result.Verdict);
        Assert.Equal(ReputationVerdict.Failed, (await Ask(ReputationProviderKind.MalwareBazaar, HttpStatusCode.OK, """{"query_status":"unknown_auth_key"}""")).Result.Verdict);
        Assert.Equal(ReputationVerdict.Failed, (await Ask(ReputationProviderKind.MalwareBazaar, HttpStatusCode.Unauthorized, "")).Result.Verdict);
        Assert.Equal(ReputationVerdict.Failed, (await Ask(ReputationProviderKind.MalwareBazaar, HttpStatusCode.OK, "<html>")).Result.Verdict);
    }

    [Fact]
    public async Task VirusTotal_gets_the_file_report_with_the_key_and_reads_each_answer()
    {
        const string stats = """{"data":{"attributes":{"last_analysis_stats":{"malicious":MAL,"suspicious":0,"undetected":60,"harmless":0}}}}""";
        var (flagged, handler) = await Ask(ReputationProviderKind.VirusTotal, HttpStatusCode.OK, stats.Replace("MAL", "3"));
        Assert.Equal((HttpMethod.Get, "https://www.virustotal.com/api/v3/files/0a1b"), (handler.Request!.Method, handler.Request.RequestUri!.ToString()));
        Assert.Equal("my-key-123", handler.Request.Headers.GetValues("x-apikey").Single());
        // The engine total is the sum of the four counts: 3 + 0 + 60 + 0 = 63.
        Assert.Equal((ReputationVerdict.KnownMalicious, "3 of 63 engines on VirusTotal flag this file as malicious."), (flagged.Verdict, flagged.Summary));
        // A malicious count of 0 means Seen and 404 means NotKnown. Both 429 and a reply without
        // the stats mean Failed.
        Assert.Equal(ReputationVerdict.Seen, (await Ask(ReputationProviderKind.VirusTotal, HttpStatusCode.OK, stats.Replace("MAL", "0"))).Result.Verdict);
        Assert.Equal(ReputationVerdict.NotKnown, (await Ask(ReputationProviderKind.VirusTotal, HttpStatusCode.NotFound, "{}")).Result.Verdict);
        Assert.Equal(ReputationVerdict.Failed, (await Ask(ReputationProviderKind.VirusTotal, HttpStatusCode.TooManyRequests, "{}")).Result.Verdict);
        Assert.Equal(ReputationVerdict.Failed, (await Ask(ReputationProviderKind.VirusTotal, HttpStatusCode.OK, """{"data":{}}""")).Result.Verdict);
    }
}
