using System.Diagnostics;
using System.Security;
using Platform.Core.Inventory;
using Platform.Core.Monitoring;
using Platform.Core.Software;
using Platform.Windows;

namespace Platform.Security;

/// <summary>
/// The read-only threat check: reads Defender, Windows' protections and every persistence point
/// through the readers, runs <see cref="ThreatRules"/>, adds the online hash lookups when they are
/// on, and plans the fixes. Nothing is changed.
/// </summary>
public sealed class ThreatCheckService(SignatureVerifier verifier)
{
    /// <summary>How many start-up and running programs get a signature check in one run.</summary>
    public const int MaxSignatureChecks = 300;

    public async Task<ThreatScanResult> RunAsync(IProgress<string> progress, CancellationToken ct,
        IReadOnlyList<InstalledApp>? installedPrograms, ReputationLookup? lookup)
    {
        var notes = new List<string>();
        var env = ThreatEnvironment.Current();
        progress.Report("Reading Windows Security");
        var security = (await new SecurityCollector().CollectAsync(ct)).Value;
        progress.Report("Reading start-up programs");
        var autostart = await ReadAutostartAsync(env, notes, ct);
        var inputs = await Task.Run(() =>
        {
            progress.Report("Reading Microsoft Defender's status and history");
            var defender = DefenderReader.ReadStatus();
            var detections = DefenderReader.ReadDetections();
            progress.Report("Reading Windows' protections");
            var protections = ProtectionsReader.Read(security);
            progress.Report("Checking running programs");
            var running = ReadRunning(env, notes, ct);
            progress.Report("Reading scheduled tasks");
            var tasks = ScheduledTaskReader.Read(verifier, env, notes, ct);
            progress.Report("Reading services");
            var services = ServiceReader.Read(verifier, env, notes, ct);
            progress.Report("Reading registry hijack points, proxy and browser policies");
            return new ThreatInputs(env, defender, autostart, running)
            {
                Security = security,
                Detections = detections,
                Protections = protections,
                Programs = installedPrograms,
                Hosts = ReadHosts(env),
                Tasks = tasks,
                Services = services,
                Hijacks = HijackReader.Read(ct),
                Network = NetworkHijackReader.Read(),
            };
        }, ct);
        progress.Report(lookup is null ? "Weighing what was found" : "Looking up flagged files online");
        return await AssembleAsync(inputs, notes, lookup, DateTimeOffset.Now, ct);
    }

    /// <summary>
    /// Turns what was read into the result: the rules' report, enriched by the lookup when one is
    /// given (its activity joins the notes), and the fixes planned from it.
    /// </summary>
    public static async Task<ThreatScanResult> AssembleAsync(ThreatInputs inputs, List<string> notes, ReputationLookup? lookup,
        DateTimeOffset at, CancellationToken ct)
    {
        var report = new ThreatReport(at, ThreatRules.Evaluate(inputs, at));
        if (lookup is not null)
        {
            var run = await lookup.Enricher.EnrichAsync(report, inputs, lookup.Provider, lookup.ApiKey, at, ct);
            report = run.Report;
            notes.AddRange(run.Activity);
        }
        return new ThreatScanResult(report, notes, FixPlanner.Plan(report, inputs));
    }

    /// <summary>The enabled start-up entries, with where each was found in the words the fix planner reads.</summary>
    private async Task<Collected<IReadOnlyList<AutostartSubject>>> ReadAutostartAsync(ThreatEnvironment env, List<string> notes, CancellationToken ct)
    {
        IReadOnlyList<StartupItem> items;
        try
        {
            items = await new StartupInventory(verifier).ReadAsync(ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            return Collected<IReadOnlyList<AutostartSubject>>.Fail("The start-up programs could not be read: " + e.Message);
        }
        var budget = new SignatureBudget(verifier, env.WindowsDir, MaxSignatureChecks);
        List<AutostartSubject> list = [];
        foreach (var item in items.Where(x => x.Enabled))
        {
            var path = ProgramPath.Extract(item.TargetPath ?? item.Command, env.WindowsDir);
            if (path is null)
                continue;
            var exists = File.Exists(path);
            var sig = exists ? budget.Check(path) : SignatureInfo.NotChecked;
            list.Add(new AutostartSubject(item.Name, path, exists, sig.State, sig.Signer ?? "", WhereOf(item.Location), sig.Tampered));
        }
        if (budget.Skipped > 0)
            notes.Add($"{budget.Skipped} start-up programs were not signature-checked (limit {MaxSignatureChecks} files per run).");
        return Collected<IReadOnlyList<AutostartSubject>>.Ok(list);
    }

    /// <summary>Per-user entries are named "HKCU\…" or "Startup folder (this user)", the two places a user can switch off without administrator rights.</summary>
    private static string WhereOf(StartupLocation location) => location switch
    {
        StartupLocation.RunHkcu => @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run",
        StartupLocation.RunHklm64 => @"HKLM\Software\Microsoft\Windows\CurrentVersion\Run",
        StartupLocation.RunHklm32 => @"HKLM\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
        StartupLocation.StartupFolderUser => "Startup folder (this user)",
        _ => "Startup folder (all users)",
    };

    /// <summary>Every running process with its program file, each file signature-checked once.</summary>
    private Collected<IReadOnlyList<ProcessIdentity>> ReadRunning(ThreatEnvironment env, List<string> notes, CancellationToken ct)
    {
        var budget = new SignatureBudget(verifier, env.WindowsDir, MaxSignatureChecks);
        var checkedFiles = new Dictionary<string, SignatureInfo>(StringComparer.OrdinalIgnoreCase);
        List<ProcessIdentity> list = [];
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                ct.ThrowIfCancellationRequested();
                string name;
                int session;
                try
                {
                    name = process.ProcessName;
                    session = process.SessionId;
                }
                catch (InvalidOperationException)
                {
                    continue; // it ended meanwhile
                }
                // Without rights to the process its image path is withheld.
                var path = ProcessSampler.ImagePath(process.Id);
                var sig = SignatureInfo.NotChecked;
                if (path is not null && !checkedFiles.TryGetValue(path, out sig))
                {
                    sig = checkedFiles[path] = File.Exists(path) ? budget.Check(path) : SignatureInfo.NotChecked;
                }
                list.Add(new ProcessIdentity(process.Id, name, path, sig, session, process.Id == Environment.ProcessId, path is null));
            }
        }
        if (budget.Skipped > 0)
            notes.Add($"{budget.Skipped} running programs were not signature-checked (limit {MaxSignatureChecks} files per run).");
        return Collected<IReadOnlyList<ProcessIdentity>>.Ok(list);
    }

    private static Collected<string> ReadHosts(ThreatEnvironment env)
    {
        var path = Path.Combine(env.WindowsDir, "System32", "drivers", "etc", "hosts");
        try
        {
            // No hosts file redirects nothing.
            return Collected<string>.Ok(File.Exists(path) ? File.ReadAllText(path) : "");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Collected<string>.Fail("The hosts file could not be read: " + e.Message);
        }
    }
}
