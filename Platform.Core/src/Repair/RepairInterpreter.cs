/*
 * Each tool method classifies one run of DISM, SFC or CHKDSK from its captured output and exit
 * code by testing recognised phrases in a fixed order, so the first rule that matches decides the
 * state even if later rules would also match. The line that matched is kept as the result's
 * evidence, and when nothing matches the result is Unknown. Outcome then combines a before scan,
 * the repair run and an after scan, all produced by these methods, into one RepairOutcome.
 */
namespace Platform.Core.Repair;

/// <summary>
/// Turns the real output of DISM, SFC and CHKDSK into a plain <see cref="IntegrityResult"/>.
///
/// Every rule here was written against captured output, not assumed:
///   <c>dism /online /cleanup-image /checkhealth</c>  →   "No component store corruption detected."
///   <c>sfc /scannow</c>                              →   "Windows Resource Protection did not find any integrity violations."
///   <c>chkdsk &lt;drive&gt;:  /scan</c>                          →   "Windows has scanned the file system and found no problems.
///                                                            No further action is required."
///
/// DISM and SFC print their message in the Windows display language, so matching on one language
/// is not enough.  A message this class does not recognise is reported as
/// <see cref="IntegrityState.Unknown"/> with the log file to look at — it is never guessed.
/// </summary>
public static class RepairInterpreter
{
    /// <summary>
    /// Case-insensitive substring test, so the phrases match whatever capitalisation the tool
    /// prints.
    /// </summary>
    private static bool Has(string s, string needle) =>
        s.Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Splits on '\n' and trims each line, which also drops the '\r' of CRLF output, then returns
    /// the last line containing any needle, or null when none does; e.g. output "A\r\nNo problems
    /// found.\r\nDone" with needle "no problems" returns "No problems found.".
    /// </summary>
    private static string? LastMatchingLine(string output, params string[] needles) =>
        output.Split('\n').Select(l => l.Trim()).LastOrDefault(
            l => needles.Any(n => Has(l, n)));

    /// <summary>
    /// The healthy message is tested first, so it wins over any later phrase in the same output.
    /// </summary>
    public static IntegrityResult Dism(string output, int exitCode)
    {
        string? says;

        if ((says = LastMatchingLine(output, "No component store corruption detected")) is not null)
            return new(IntegrityState.Healthy, "No component store corruption detected.", says);

        if ((says = LastMatchingLine(output, "The component store is repairable")) is not null)
            return new(IntegrityState.Damaged,
                "The component store is damaged and can be repaired (DISM /RestoreHealth).", says);

        // Runs after the "is repairable" check; that phrase is not a substring of "is not
        // repairable", so the two rules cannot both claim the same line.
        if ((says = LastMatchingLine(output, "The component store is not repairable", "cannot be repaired")) is not null)
            return new(IntegrityState.NotRepairable,
                "The component store is damaged and DISM reports it cannot be repaired. An in-place "
                + "upgrade (repair install) of Windows is the usual next step.", says);

        if ((says = LastMatchingLine(output, "The restore operation completed successfully")) is not null)
            return new(IntegrityState.Repaired, "DISM reports the repair completed. A fresh scan confirms it.", says);

        if ((says = LastMatchingLine(output, "The source files could not be found", "0x800f081f", "0x800f0906")) is not null)
            return new(IntegrityState.Failed,
                "DISM could not download repair files (no internet, or Windows Update is blocked). "
                + "Nothing was changed.", says);

        // Needs both a restart or reboot line and exit code 3010; a restart line with any other
        // code falls through to the later checks.
        if ((says = LastMatchingLine(output, "restart", "reboot")) is not null && exitCode == 3010)
            return new(IntegrityState.NeedsRestart, "A restart is needed to finish.", says);

        // Exit code 740 alone is enough, even with no matching text, in which case the evidence is
        // null.
        if (exitCode == 740 || Has(output, "Elevated permissions are required"))
            return new(IntegrityState.Failed, "DISM needs administrator rights.",
                LastMatchingLine(output, "Elevated"));

        // Falls back to the last line mentioning an error or operation as evidence, which may be
        // null.
        return new(IntegrityState.Unknown,
            $"DISM finished (exit code {exitCode}) but its result was not recognised. Check "
            + @"%windir%\Logs\DISM\dism.log.",
            LastMatchingLine(output, "Error", "operation"));
    }

    public static IntegrityResult Sfc(string output, int exitCode)
    {
        string? says;

        if ((says = LastMatchingLine(output, "did not find any integrity violations")) is not null)
            return new(IntegrityState.Healthy, "Windows Resource Protection found no integrity violations.", says);

        if ((says = LastMatchingLine(output, "found corrupt files and successfully repaired them")) is not null)
            return new(IntegrityState.Repaired, "Corrupt system files were found and repaired.", says);

        // Tested before the general "found integrity violations" rule, so a partial repair is not
        // reported as plain damage.
        if ((says = LastMatchingLine(output, "found corrupt files but was unable to fix some of them")) is not null)
            return new(IntegrityState.PartlyRepaired,
                "Some corrupt system files could not be repaired. Repair the component store with DISM, "
                + "then run SFC again.", says);

        if ((says = LastMatchingLine(output, "found integrity violations")) is not null)
            return new(IntegrityState.Damaged, "Integrity violations were found. SFC /scannow can repair them.", says);

        if ((says = LastMatchingLine(output, "There is a system repair pending", "requires a reboot")) is not null)
            return new(IntegrityState.NeedsRestart,
                "A system repair is pending; restart Windows and run the check again.", says);

        if ((says = LastMatchingLine(output, "could not perform the requested operation",
                                              "could not start the repair service")) is not null)
            return new(IntegrityState.Failed,
                "SFC could not run. Try again after a restart, or run it from Safe Mode.", says);

        // Searches the whole output rather than single lines, and the evidence is whichever line
        // last mentions administrator.
        if (Has(output, "must be an administrator"))
            return new(IntegrityState.Failed, "SFC needs administrator rights.",
                LastMatchingLine(output, "administrator"));

        return new(IntegrityState.Unknown,
            $"SFC finished (exit code {exitCode}) but its message was not recognised (it prints in the "
            + @"Windows display language). Check %windir%\Logs\CBS\CBS.log.",
            LastMatchingLine(output, "Windows Resource Protection"));
    }

    public static IntegrityResult Chkdsk(string output, int exitCode)
    {
        string? says;

        // Healthy either by phrase, or by exit code 0 together with "No further action is
        // required"; in the second case says is null, so the evidence comes from the "No further
        // action" line instead.
        if ((says = LastMatchingLine(output, "found no problems")) is not null
            || (exitCode == 0 && Has(output, "No further action is required")))
            return new(IntegrityState.Healthy, "The online scan found no file system problems.",
                says ?? LastMatchingLine(output, "No further action"));

        // Exit codes 2 or 3 mark damage even without matching text, leaving the evidence null.
        if ((says = LastMatchingLine(output, "found problems", "corruption", "spotfix", "/offlinescanandfix")) is not null
            || exitCode is 2 or 3)
            return new(IntegrityState.Damaged,
                "The scan found file system problems. A repair (chkdsk /spotfix) needs a restart or "
                + "taking the drive offline; it is not run automatically.", says);

        // Any mention of "administrator" anywhere in the output, in any case, counts as a rights
        // failure.
        if (Has(output, "Access Denied") || Has(output, "administrator"))
            return new(IntegrityState.Failed, "CHKDSK needs administrator rights.",
                LastMatchingLine(output, "Access", "administrator"));

        // No evidence line is attached here.
        return new(IntegrityState.Unknown,
            $"CHKDSK finished (exit code {exitCode}) but its message was not recognised.", null);
    }

    /// <summary>
    /// Summarises a repair and its before/after scans into one verdict.  A check that is Unknown
    /// after the repair is not reported as improved.
    /// </summary>
    public static RepairOutcome Outcome(
        IntegrityResult before, IntegrityResult repair, IntegrityResult after)
    {
        // A pending restart from either the repair or the after scan outranks every other verdict,
        // including a healthy after scan.
        if (repair.State == IntegrityState.NeedsRestart || after.State == IntegrityState.NeedsRestart)
            return RepairOutcome.NeedsRestart;

        // A healthy after scan is Resolved whatever the before scan showed.
        if (after.State is IntegrityState.Healthy)
            return before.State is IntegrityState.Healthy
                ? RepairOutcome.Resolved       // nothing was wrong; the repair changed nothing
                : RepairOutcome.Resolved;

        if (repair.State == IntegrityState.Failed && after.State is not IntegrityState.Healthy)
            return RepairOutcome.Failed;

        // Only a repair that fixed something but left the after scan Damaged or PartlyRepaired
        // counts as partial progress.
        if (repair.State is IntegrityState.Repaired or IntegrityState.PartlyRepaired
            && after.State is IntegrityState.Damaged or IntegrityState.PartlyRepaired)
            return RepairOutcome.PartiallyResolved;

        // Everything else lands here, including an after scan that is Unknown; e.g. repair
        // Repaired with after Unknown gives Unresolved.
        return RepairOutcome.Unresolved;
    }
}
