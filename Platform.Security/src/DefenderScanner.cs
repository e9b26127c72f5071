namespace Platform.Security;

/// <summary>How a Microsoft Defender scan ended, and what to tell the user.</summary>
public sealed record DefenderScanResult(DefenderScanOutcome Outcome, string Detail);

/// <summary>
/// Finds Microsoft Defender's command-line tool, reads what a scan run came back with, and runs
/// the report-only scan of a file or folder.
/// </summary>
public static class DefenderScanner
{
    /// <summary>MpCmdRun's exit code when the scan found malware.</summary>
    private const int ThreatsExitCode = 2;

    /// <summary>
    /// The newest MpCmdRun.exe of Defender's updatable platform folder, else the one installed with
    /// Windows; null when neither is there.
    /// </summary>
    public static string? FindTool()
    {
        var platform = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Microsoft", "Windows Defender", "Platform");
        try
        {
            if (Directory.Exists(platform))
            {
                var newest = Directory.EnumerateDirectories(platform)
                    .Select(d => (Dir: d, Version: Version.TryParse(Path.GetFileName(d).Split('-')[0], out var v) ? v : null))
                    .Where(d => d.Version is not null && File.Exists(Path.Combine(d.Dir, "MpCmdRun.exe")))
                    .OrderByDescending(d => d.Version)
                    .FirstOrDefault();
                if (newest.Dir is not null)
                {
                    return Path.Combine(newest.Dir, "MpCmdRun.exe");
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        var inbox = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Defender", "MpCmdRun.exe");
        return File.Exists(inbox) ? inbox : null;
    }

    /// <summary>
    /// What a scan run means. <paramref name="remediates"/> is false for the report-only scan, where
    /// Defender was told to leave what it finds in place.
    /// </summary>
    public static DefenderScanResult FromRun(ProcessRunResult run, TimeSpan timeout, bool remediates)
    {
        if (run.StartError is not null)
            return new(DefenderScanOutcome.Unavailable, "Microsoft Defender's scan tool could not be started: " + run.StartError);
        if (run.Cancelled)
            return new(DefenderScanOutcome.Cancelled, "The scan was cancelled.");
        if (run.TimedOut)
            return new(DefenderScanOutcome.Failed, $"The scan did not finish within {timeout.TotalMinutes:0} minutes and was stopped.");
        var said = run.Output.Trim();
        var tail = said.Length == 0 ? "" : "\n" + (said.Length > 400 ? said[^400..] : said);
        return run.ExitCode switch
        {
            0 => new(DefenderScanOutcome.Clean, "Microsoft Defender found no threats." + tail),
            ThreatsExitCode => new(DefenderScanOutcome.ThreatsFound, (remediates
                ? "Microsoft Defender found threats and dealt with them in its usual way. See Windows Security, Protection history."
                : "Microsoft Defender found threats. Nothing was removed; scan the item from the Scan tab to have Defender deal with it.") + tail),
            _ => new(DefenderScanOutcome.Failed, $"Microsoft Defender's scan ended with code {run.ExitCode}." + tail),
        };
    }

    /// <summary>
    /// Scans a file or folder and only reports: Defender is told not to act on what it finds.
    /// </summary>
    public static async Task<DefenderScanResult> ScanPathAsync(string path, TimeSpan timeout, CancellationToken ct)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
            return new(DefenderScanOutcome.Failed, "The file or folder does not exist.");
        var tool = FindTool();
        if (tool is null)
            return new(DefenderScanOutcome.Unavailable,
                "Microsoft Defender's scan tool was not found on this PC. Use your antivirus product's own scan.");
        var runner = new SystemProcessRunner();
        var run = await runner.RunAsync(tool, [.. DefenderActions.CustomArguments(Path.GetFullPath(path)), "-DisableRemediation"], timeout, ct);
        // A stopped run is ended with the tool's own cancel, as DefenderActions does.
        if (run.Cancelled || run.TimedOut)
            await runner.RunAsync(tool, DefenderActions.CancelArguments, TimeSpan.FromSeconds(20), CancellationToken.None);
        return FromRun(run, timeout, false);
    }
}
